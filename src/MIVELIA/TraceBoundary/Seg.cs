using System;
using System.Collections.Generic;

namespace MIVELIA.TraceBoundary
{
    /// <summary>
    /// One edge piece in plan: a straight segment (Bulge 0) or a circular arc from A to B whose
    /// Bulge is tan(θ/4) of the swept angle θ, positive counter-clockwise, as in a polyline.
    /// </summary>
    public readonly struct Seg
    {
        public readonly Vec2 A;
        public readonly Vec2 B;
        public readonly double Bulge;

        /// <summary>Index of the source entity in EdgeCollector.Sources.</summary>
        public readonly int Src;

        public Seg(Vec2 a, Vec2 b, double bulge, int src)
        {
            A = a;
            B = b;
            Bulge = bulge;
            Src = src;
        }

        /// <summary>
        /// Signed bulge of the arc that runs from a through mid to b; 0 when the points are collinear.
        /// </summary>
        public static double BulgeFrom3(Vec2 a, Vec2 mid, Vec2 b)
        {
            Vec2 u = a - mid;
            Vec2 v = b - mid;
            double c = u.Cross(v);
            if (c == 0.0)
            {
                return 0.0;
            }
            // The angle at mid subtends the chord, and π minus it is half the swept angle.
            // atan2 of the raw cross and dot products keeps this exact for nearly flat arcs,
            // where a cosine formula would cancel. mid to the right of a→b (c < 0) is a
            // counter-clockwise arc, hence the signs.
            return Math.Tan(Math.Atan2(-c, -u.Dot(v)) / 2.0);
        }

        internal bool IsArc => Bulge != 0.0;

        /// <summary>Swept angle θ = 4·atan(bulge), signed like the bulge.</summary>
        internal double Sweep => 4.0 * Math.Atan(Bulge);

        /// <summary>Centre of the arc: it lies left of the chord for a counter-clockwise arc of less than half a turn.</summary>
        internal Vec2 Center => (A + B) * 0.5 + (B - A).Perp * ((1.0 - Bulge * Bulge) / (4.0 * Bulge));

        internal double Radius => (B - A).Length * (1.0 + Bulge * Bulge) / (4.0 * Math.Abs(Bulge));

        /// <summary>
        /// Point at parameter t (0 = A, 1 = B); on an arc t runs linearly with the swept angle.
        /// The ends are returned as stored, so pieces that share an end keep sharing it exactly.
        /// </summary>
        internal Vec2 PointAt(double t)
        {
            if (t <= 0.0)
            {
                return A;
            }
            if (t >= 1.0)
            {
                return B;
            }
            if (!IsArc)
            {
                return A + (B - A) * t;
            }
            Vec2 c = Center;
            double r = Radius;
            double a = (A - c).Angle + Sweep * t;
            return new Vec2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }

        /// <summary>The piece between parameters t0 and t1, on the same line or circle.</summary>
        internal Seg Part(double t0, double t1)
        {
            return new Seg(PointAt(t0), PointAt(t1), IsArc ? Math.Tan(Sweep * (t1 - t0) / 4.0) : 0.0, Src);
        }

        /// <summary>Parameter (0..1) of the point of this piece nearest to p, with the distance to it.</summary>
        internal double Project(Vec2 p, out double dist)
        {
            Vec2 d = B - A;
            if (!IsArc)
            {
                double len2 = d.Dot(d);
                double t = len2 > 0.0 ? Math.Max(0.0, Math.Min(1.0, (p - A).Dot(d) / len2)) : 0.0;
                dist = p.DistanceTo(A + d * t);
                return t;
            }
            Vec2 c = Center;
            double th = Sweep;
            // Angle from the start, measured in the arc's own direction and wrapped into [0, 2π),
            // so a point just before the start reads as far past the end.
            double m = ((p - c).Angle - (A - c).Angle) * Math.Sign(th);
            m -= 2.0 * Math.PI * Math.Floor(m / (2.0 * Math.PI));
            double u = m / Math.Abs(th);
            if (u <= 1.0)
            {
                dist = Math.Abs(p.DistanceTo(c) - Radius);
                return u;
            }
            // Outside the arc's span the nearest point is one of the ends.
            double da = p.DistanceTo(A);
            double db = p.DistanceTo(B);
            dist = Math.Min(da, db);
            return da <= db ? 0.0 : 1.0;
        }

        /// <summary>A box that holds the whole piece.</summary>
        internal Box Bounds
        {
            get
            {
                var b = new Box(A).Add(B);
                if (!IsArc)
                {
                    return b;
                }
                if (Math.Abs(Bulge) <= 1.0)
                {
                    // An arc of at most half a turn stays within its sagitta of the chord.
                    double s = Math.Abs(Bulge) * (B - A).Length / 2.0;
                    return new Box(b.X0 - s, b.Y0 - s, b.X1 + s, b.Y1 + s);
                }
                Vec2 c = Center;
                double r = Radius;
                return new Box(c.X - r, c.Y - r, c.X + r, c.Y + r);
            }
        }

        /// <summary>
        /// Adds the points where the line or circle carrying a meets the one carrying b. Contacts
        /// within tol of tangency count as one touching point. Callers check that each point lies
        /// on both pieces.
        /// </summary>
        internal static void Crossings(Seg a, Seg b, double tol, List<Vec2> output)
        {
            if (!a.IsArc && !b.IsArc)
            {
                Vec2 d1 = a.B - a.A;
                Vec2 d2 = b.B - b.A;
                double den = d1.Cross(d2);
                // Parallel lines have no single crossing; overlaps are found from their ends.
                if (Math.Abs(den) <= 1e-15 * d1.Length * d2.Length)
                {
                    return;
                }
                output.Add(a.A + d1 * ((b.A - a.A).Cross(d2) / den));
                return;
            }
            if (!a.IsArc || !b.IsArc)
            {
                Seg ln = a.IsArc ? b : a;
                Seg arc = a.IsArc ? a : b;
                Vec2 c = arc.Center;
                double r = arc.Radius;
                Vec2 d = ln.B - ln.A;
                Vec2 foot = ln.A + d * ((c - ln.A).Dot(d) / d.Dot(d));
                double h = foot.DistanceTo(c);
                if (h > r + tol)
                {
                    return;
                }
                if (h >= r - tol)
                {
                    output.Add(foot);
                    return;
                }
                double k = Math.Sqrt(r * r - h * h) / d.Length;
                output.Add(foot + d * k);
                output.Add(foot - d * k);
                return;
            }
            Vec2 c1 = a.Center;
            Vec2 c2 = b.Center;
            double r1 = a.Radius;
            double r2 = b.Radius;
            Vec2 v = c2 - c1;
            double dist = v.Length;
            // Arcs on one circle (or concentric ones) meet only where their ends touch.
            if (dist <= tol || dist > r1 + r2 + tol || dist < Math.Abs(r1 - r2) - tol)
            {
                return;
            }
            double along = (dist * dist + r1 * r1 - r2 * r2) / (2.0 * dist);
            double h2 = r1 * r1 - along * along;
            Vec2 mid = c1 + v * (along / dist);
            if (h2 <= tol * tol)
            {
                output.Add(mid);
                return;
            }
            Vec2 off = v.Perp * (Math.Sqrt(h2) / dist);
            output.Add(mid + off);
            output.Add(mid - off);
        }
    }

    /// <summary>An axis-aligned box in plan.</summary>
    internal readonly struct Box
    {
        public readonly double X0;
        public readonly double Y0;
        public readonly double X1;
        public readonly double Y1;

        public Box(double x0, double y0, double x1, double y1)
        {
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
        }

        public Box(Vec2 p) : this(p.X, p.Y, p.X, p.Y)
        {
        }

        public Box Add(Vec2 p) => Add(new Box(p));

        public Box Add(Box o) => new Box(Math.Min(X0, o.X0), Math.Min(Y0, o.Y0), Math.Max(X1, o.X1), Math.Max(Y1, o.Y1));

        public bool Contains(Vec2 p) => p.X >= X0 && p.X <= X1 && p.Y >= Y0 && p.Y <= Y1;

        public bool Contains(Box o) => o.X0 >= X0 && o.X1 <= X1 && o.Y0 >= Y0 && o.Y1 <= Y1;
    }
}
