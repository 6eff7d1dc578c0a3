using System;
using System.Collections.Generic;

namespace MIVELIA.TraceBoundary
{
    /// <summary>
    /// A clip polygon (an XCLIP boundary in plan) that cuts edge pieces down to the parts inside it,
    /// or outside it when inverted. Arcs are cut into arcs of the same circle, not flattened.
    /// </summary>
    public sealed class ClipRegion
    {
        readonly List<Vec2> poly = new List<Vec2>();
        readonly bool inverted;
        readonly double tol;
        // Reused by Clip, which runs once per collected piece.
        readonly List<Vec2> hits = new List<Vec2>();
        readonly List<double> cuts = new List<double>();

        /// <summary>False when the polygon encloses no area; such a clip must not be applied.</summary>
        public bool IsValid { get; }

        public ClipRegion(IList<Vec2> polygon, bool inverted)
        {
            this.inverted = inverted;
            foreach (var p in polygon)
            {
                // Repeated points would make zero-length edges.
                if (poly.Count == 0 || p.DistanceTo(poly[poly.Count - 1]) > 0.0)
                {
                    poly.Add(p);
                }
            }
            if (poly.Count > 1 && poly[0].DistanceTo(poly[poly.Count - 1]) == 0.0)
            {
                poly.RemoveAt(poly.Count - 1);
            }
            double area = 0.0;
            var box = poly.Count > 0 ? new Box(poly[0]) : new Box(0, 0, 0, 0);
            for (int i = 0; i < poly.Count; i++)
            {
                area += poly[i].Cross(poly[(i + 1) % poly.Count]);
                box = box.Add(poly[i]);
            }
            IsValid = poly.Count >= 3 && Math.Abs(area) > 0.0;
            // Crossings are accepted within a tolerance relative to the polygon's size.
            tol = 1e-9 * Math.Max(box.X1 - box.X0, box.Y1 - box.Y0);
        }

        /// <summary>Adds to output the parts of seg that the clip keeps, in order along seg.</summary>
        public void Clip(Seg seg, List<Seg> output)
        {
            cuts.Clear();
            cuts.Add(0.0);
            cuts.Add(1.0);
            for (int i = 0; i < poly.Count; i++)
            {
                var edge = new Seg(poly[i], poly[(i + 1) % poly.Count], 0.0, 0);
                hits.Clear();
                Seg.Crossings(seg, edge, tol, hits);
                foreach (var h in hits)
                {
                    double de;
                    double ds;
                    edge.Project(h, out de);
                    double t = seg.Project(h, out ds);
                    if (de <= tol && ds <= tol)
                    {
                        cuts.Add(t);
                    }
                }
            }
            cuts.Sort();
            // Between two neighbouring cuts the piece is wholly in or out, so its middle decides.
            // Kept neighbours are joined, so an untouched piece comes out whole.
            double start = -1.0;
            for (int k = 0; k + 1 < cuts.Count; k++)
            {
                double t0 = cuts[k];
                double t1 = cuts[k + 1];
                if (t1 <= t0)
                {
                    continue;
                }
                bool keep = Inside(seg.PointAt((t0 + t1) / 2.0)) != inverted;
                if (keep && start < 0.0)
                {
                    start = t0;
                }
                else if (!keep && start >= 0.0)
                {
                    output.Add(seg.Part(start, t0));
                    start = -1.0;
                }
            }
            if (start == 0.0)
            {
                output.Add(seg);
            }
            else if (start > 0.0)
            {
                output.Add(seg.Part(start, 1.0));
            }
        }

        /// <summary>Even-odd test, so a self-overlapping boundary behaves as XCLIP draws it.</summary>
        bool Inside(Vec2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Vec2 a = poly[i];
                Vec2 b = poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
