using System;
using System.Collections.Generic;
using System.Linq;

namespace GARVORIA.Core
{
    /// <summary>Poisson-disk points for the random fill: no two closer than the spacing, repeatable per seed.</summary>
    public static class PoissonDisk
    {
        // Candidates tried around an active point before it is retired (Bridson's k).
        private const int Tries = 30;

        /// <summary>
        /// Points in bounds that pass accept, at most max. Growth from one seed stops at gaps in the
        /// accepted area, so every empty grid cell of the bounds gets one try as a new seed: separate
        /// parts and the far sides of holes are filled too.
        /// </summary>
        public static List<V2> Sample(Box2 bounds, double spacing, Func<V2, bool> accept, int seed, int max)
        {
            var pts = new List<V2>();
            if (bounds.IsEmpty || !(spacing > 0) || max <= 0) return pts;
            var rnd = new Random(seed);
            // A cell of side spacing/√2 can hold only one point, so one slot per cell is enough and
            // a point's rivals lie within two cells.
            double cs = spacing / Math.Sqrt(2), s2 = spacing * spacing;
            int gw = (int)(bounds.Width / cs) + 1, gh = (int)(bounds.Height / cs) + 1;
            var grid = new int[gw * gh];                // index + 1 of the cell's point, 0 = empty
            var active = new List<int>();

            bool TryAdd(V2 p)
            {
                if (p.X < bounds.MinX || p.X > bounds.MaxX || p.Y < bounds.MinY || p.Y > bounds.MaxY) return false;
                int gx = (int)((p.X - bounds.MinX) / cs), gy = (int)((p.Y - bounds.MinY) / cs);
                for (int y = Math.Max(0, gy - 2); y <= Math.Min(gh - 1, gy + 2); y++)
                    for (int x = Math.Max(0, gx - 2); x <= Math.Min(gw - 1, gx + 2); x++)
                    {
                        int q = grid[y * gw + x] - 1;
                        if (q >= 0 && (pts[q] - p).LengthSq < s2) return false;
                    }
                // accept is the costly test (edges of the region), so it runs last.
                if (!accept(p)) return false;
                grid[gy * gw + gx] = pts.Count + 1;
                active.Add(pts.Count);
                pts.Add(p);
                return true;
            }

            for (int cell = 0; cell < grid.Length && pts.Count < max; cell++)
            {
                if (grid[cell] != 0) continue;
                if (!TryAdd(new V2(bounds.MinX + (cell % gw + rnd.NextDouble()) * cs, bounds.MinY + (cell / gw + rnd.NextDouble()) * cs))) continue;
                // Bridson growth: candidates in the ring spacing..2·spacing around a random active point.
                while (active.Count > 0 && pts.Count < max)
                {
                    int ai = rnd.Next(active.Count);
                    V2 a = pts[active[ai]];
                    bool found = false;
                    for (int k = 0; k < Tries && !found && pts.Count < max; k++)
                    {
                        double ang = 2 * Math.PI * rnd.NextDouble(), rad = spacing * (1 + rnd.NextDouble());
                        found = TryAdd(a + new V2(Math.Cos(ang), Math.Sin(ang)) * rad);
                    }
                    if (!found) { active[ai] = active[active.Count - 1]; active.RemoveAt(active.Count - 1); }
                }
            }
            return pts;
        }

        /// <summary>
        /// Keeps round(density × count) of the points, picked at random but in their original
        /// order. The stream is offset from Sample's, which shares the seed.
        /// </summary>
        public static List<V2> Thin(IList<V2> points, double density, int seed)
        {
            var rnd = new Random(seed ^ 0x3C6EF372);
            var idx = Enumerable.Range(0, points.Count).ToArray();
            int keep = (int)Math.Min(points.Count, Math.Round(points.Count * Math.Max(0, density)));
            for (int i = 0; i < keep; i++) { int j = rnd.Next(i, idx.Length); (idx[i], idx[j]) = (idx[j], idx[i]); }
            return idx.Take(keep).OrderBy(i => i).Select(i => points[i]).ToList();
        }
    }

    /// <summary>Seeded random picks: an index by weight, and uniform doubles from the same stream.</summary>
    public sealed class WeightedPicker
    {
        private readonly double[] cum;
        private readonly Random rnd;

        public WeightedPicker(IList<double> weights, int seed)
        {
            cum = new double[weights.Count];
            double s = 0;
            for (int i = 0; i < cum.Length; i++) cum[i] = s += weights[i];
            rnd = new Random(seed);
        }

        public int Next()
        {
            double u = rnd.NextDouble() * cum[cum.Length - 1];
            for (int i = 0; i < cum.Length; i++) if (u < cum[i]) return i;
            // Only reached by rounding at the top end or by all-zero weights.
            return cum.Length - 1;
        }

        public double NextDouble() { return rnd.NextDouble(); }
    }
}
