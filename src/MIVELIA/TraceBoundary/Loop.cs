using System;
using System.Collections.Generic;

namespace MIVELIA.TraceBoundary
{
    /// <summary>
    /// A closed boundary: vertex i runs to vertex i+1 along a line or an arc given by Bulges[i],
    /// and the last vertex runs back to the first.
    /// </summary>
    public sealed class Loop
    {
        public readonly List<Vec2> Points;
        public readonly List<double> Bulges;

        /// <summary>Enclosed area with arcs counted exactly; positive when the loop runs counter-clockwise.</summary>
        internal readonly double SignedArea;

        internal readonly Box Box;

        internal Loop(List<Vec2> points, List<double> bulges)
        {
            Points = points;
            Bulges = bulges;
            Box = new Box(points[0]);
            double twice = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                var s = Edge(i);
                twice += s.A.Cross(s.B);
                Box = Box.Add(s.Bounds);
                if (s.IsArc)
                {
                    // The arc adds the circular segment between it and its chord, signed with
                    // the sweep: r²(θ - sin θ), doubled like the shoelace sum.
                    double th = s.Sweep;
                    double r = s.Radius;
                    twice += r * r * (th - Math.Sin(th));
                }
            }
            SignedArea = twice / 2.0;
        }

        /// <summary>Enclosed area (always positive).</summary>
        public double Area => Math.Abs(SignedArea);

        internal Seg Edge(int i) => new Seg(Points[i], Points[(i + 1) % Points.Count], Bulges[i], 0);

        /// <summary>
        /// Even-odd test by a ray from p towards +X. An arc is cut where its circle turns up or
        /// down, so each piece is monotone in Y and crosses the ray's line at most once; every
        /// piece then follows the same half-open rule as a line, and a crossing at a shared vertex
        /// counts once.
        /// </summary>
        internal bool Contains(Vec2 p)
        {
            if (!Box.Contains(p))
            {
                return false;
            }
            bool inside = false;
            var ts = new List<double>();
            for (int i = 0; i < Points.Count; i++)
            {
                var s = Edge(i);
                if (!s.IsArc)
                {
                    if ((s.A.Y > p.Y) != (s.B.Y > p.Y) && p.X < s.A.X + (p.Y - s.A.Y) * (s.B.X - s.A.X) / (s.B.Y - s.A.Y))
                    {
                        inside = !inside;
                    }
                    continue;
                }
                Vec2 c = s.Center;
                double r = s.Radius;
                double th = Math.Abs(s.Sweep);
                ts.Clear();
                ts.Add(0.0);
                // The circle's top and bottom lie at π/2 + kπ; m is how far along the sweep the
                // first of them comes.
                double m = (Math.PI / 2.0 - (s.A - c).Angle) * Math.Sign(s.Bulge);
                m -= Math.PI * Math.Floor(m / Math.PI);
                for (; m < th; m += Math.PI)
                {
                    ts.Add(m / th);
                }
                ts.Add(1.0);
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    Vec2 p0 = s.PointAt(ts[k]);
                    Vec2 p1 = s.PointAt(ts[k + 1]);
                    if ((p0.Y > p.Y) == (p1.Y > p.Y))
                    {
                        continue;
                    }
                    // A monotone piece lies in one half of the circle, left or right of the centre.
                    double side = s.PointAt((ts[k] + ts[k + 1]) / 2.0).X < c.X ? -1.0 : 1.0;
                    double dy = p.Y - c.Y;
                    if (p.X < c.X + side * Math.Sqrt(Math.Max(0.0, r * r - dy * dy)))
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }
    }
}
