using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GARVORIA.Core
{
    /// <summary>A 2D point or vector (UCS coordinates).</summary>
    public struct V2
    {
        public readonly double X, Y;
        public V2(double x, double y) { X = x; Y = y; }
        public static readonly V2 Zero = new V2(0, 0);

        public static V2 operator +(V2 a, V2 b) { return new V2(a.X + b.X, a.Y + b.Y); }
        public static V2 operator -(V2 a, V2 b) { return new V2(a.X - b.X, a.Y - b.Y); }
        public static V2 operator -(V2 a) { return new V2(-a.X, -a.Y); }
        public static V2 operator *(V2 a, double k) { return new V2(a.X * k, a.Y * k); }
        public static V2 operator *(double k, V2 a) { return new V2(a.X * k, a.Y * k); }
        public static V2 operator /(V2 a, double k) { return new V2(a.X / k, a.Y / k); }

        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
        public double LengthSq { get { return X * X + Y * Y; } }
        /// <summary>Angle from +X in radians, in (-π, π].</summary>
        public double Angle { get { return Math.Atan2(Y, X); } }
        /// <summary>Rotated +90°, same length: the row direction that goes with a column step.</summary>
        public V2 Perp { get { return new V2(-Y, X); } }
        public double Dot(V2 o) { return X * o.X + Y * o.Y; }
        /// <summary>Z of the 3D cross product: positive when o lies counter-clockwise of this.</summary>
        public double Cross(V2 o) { return X * o.Y - Y * o.X; }
        /// <summary>Unit vector; the zero vector stays zero instead of turning into NaN.</summary>
        public V2 Normalized() { double l = Length; return l > 0 ? new V2(X / l, Y / l) : Zero; }
        public bool IsZero(double tol = 1e-9) { return Length <= tol; }
        public double DistanceTo(V2 o) { return (this - o).Length; }
        public override string ToString()
        {
            return "(" + X.ToString(CultureInfo.InvariantCulture) + ", " + Y.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>An axis-aligned box; Empty is inverted so that the first Add sets it.</summary>
    public struct Box2
    {
        public readonly double MinX, MinY, MaxX, MaxY;
        public Box2(double minX, double minY, double maxX, double maxY) { MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY; }
        public static readonly Box2 Empty = new Box2(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
        public bool IsEmpty { get { return MinX > MaxX || MinY > MaxY; } }
        /// <summary>Returns the grown box; the struct itself is immutable.</summary>
        public Box2 Add(V2 p) { return new Box2(Math.Min(MinX, p.X), Math.Min(MinY, p.Y), Math.Max(MaxX, p.X), Math.Max(MaxY, p.Y)); }
        public V2 Center { get { return new V2((MinX + MaxX) / 2, (MinY + MaxY) / 2); } }
        public double Width { get { return MaxX - MinX; } }
        public double Height { get { return MaxY - MinY; } }
    }

    /// <summary>
    /// Closed rings read with the even-odd rule, so a ring inside another one (an island) is a hole.
    /// Arcs are flattened when a ring is added, so every query works on straight edges only.
    /// </summary>
    public sealed class Region2
    {
        /// <summary>Each ring is closed implicitly: its last vertex joins the first.</summary>
        public List<V2[]> Rings { get; } = new List<V2[]>();

        /// <summary>
        /// Adds a ring; bulge i (tan of a quarter of the swept angle, positive = counter-clockwise)
        /// belongs to edge i→i+1, and the last edge closes the ring. Each arc becomes chords whose
        /// sagitta stays within chordTol.
        /// </summary>
        public void AddRing(IList<V2> points, IEnumerable<double> bulges, double chordTol)
        {
            var b = bulges?.ToArray();
            var ring = new List<V2>();
            int n = points.Count;
            for (int i = 0; i < n; i++)
            {
                V2 a = points[i], e = points[(i + 1) % n];
                ring.Add(a);
                double bu = b != null && i < b.Length ? b[i] : 0;
                if (Math.Abs(bu) < 1e-12 || (e - a).IsZero(1e-12)) continue;
                // The centre lies on the chord's bisector; (1 - b²)/(4b) of the chord, measured to
                // its left, puts it there for both signs of the bulge.
                V2 c = (a + e) / 2 + (e - a).Perp * ((1 - bu * bu) / (4 * bu));
                double r = (a - c).Length, a0 = (a - c).Angle, sweep = 4 * Math.Atan(bu);
                // A chord spanning angle t strays r(1 - cos(t/2)) from the arc, so this is the widest
                // step within chordTol. The cap stops a zero or tiny tolerance from asking for
                // unbounded points.
                double step = 2 * Math.Acos(Math.Max(-1, 1 - chordTol / r));
                int segs = (int)Math.Min(4096, Math.Ceiling(Math.Abs(sweep) / step));
                for (int k = 1; k < segs; k++)
                {
                    double t = a0 + sweep * k / segs;
                    ring.Add(c + new V2(Math.Cos(t), Math.Sin(t)) * r);
                }
            }
            // Fewer than three vertices enclose nothing, so callers can test Rings.Count for success.
            if (ring.Count >= 3) Rings.Add(ring.ToArray());
        }

        /// <summary>Even-odd over every ring, so points inside an island are outside the region.</summary>
        public bool Contains(V2 p)
        {
            bool inside = false;
            foreach (var ring in Rings) if (InRing(ring, p)) inside = !inside;
            return inside;
        }

        /// <summary>Inside, and at least clearance from every edge (outer boundary and islands alike).</summary>
        public bool ContainsWithClearance(V2 p, double clearance)
        {
            if (!Contains(p)) return false;
            double c2 = clearance * clearance;
            foreach (var ring in Rings)
                for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                {
                    V2 ab = ring[i] - ring[j], ap = p - ring[j];
                    double t = ab.LengthSq > 0 ? Math.Max(0, Math.Min(1, ap.Dot(ab) / ab.LengthSq)) : 0;
                    if ((ap - ab * t).LengthSq < c2) return false;
                }
            return true;
        }

        public Box2 Bounds
        {
            get
            {
                var b = Box2.Empty;
                foreach (var ring in Rings) foreach (var p in ring) b = b.Add(p);
                return b;
            }
        }

        /// <summary>
        /// A ring nested inside an odd number of other rings is a hole and subtracts. Nesting is
        /// used instead of orientation because traced islands come with the same winding as the
        /// outer loop.
        /// </summary>
        public double Area
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < Rings.Count; i++)
                {
                    var ring = Rings[i];
                    double a = 0;
                    for (int k = 0, j = ring.Length - 1; k < ring.Length; j = k++) a += ring[j].Cross(ring[k]);
                    int depth = 0;
                    for (int j = 0; j < Rings.Count; j++) if (j != i && InRing(Rings[j], ring[0])) depth++;
                    sum += (depth % 2 == 0 ? 0.5 : -0.5) * Math.Abs(a);
                }
                return sum;
            }
        }

        // Crossing test of a horizontal ray to +X against one ring.
        private static bool InRing(V2[] ring, V2 p)
        {
            bool inside = false;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                V2 a = ring[i], b = ring[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
    }
}
