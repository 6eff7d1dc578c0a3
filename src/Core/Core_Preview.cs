using System;

namespace GARVORIA.Core
{
    /// <summary>An inclusive range of rows R0..R1 and columns C0..C1; empty when nothing is visible.</summary>
    public struct CellRange
    {
        public readonly int R0, R1, C0, C1;
        public CellRange(int r0, int r1, int c0, int c1) { R0 = r0; R1 = r1; C0 = c0; C1 = c1; }
        public bool IsEmpty { get { return R1 < R0 || C1 < C0; } }
        public long Count { get { return IsEmpty ? 0 : (long)(R1 - R0 + 1) * (C1 - C0 + 1); } }
    }

    /// <summary>How much the preview draws per cell (see ArrayJig.WorldDraw).</summary>
    public enum LodLevel { Full, Box, Outline }

    /// <summary>Level of detail of the array preview: what is visible, and how much of it to draw.</summary>
    public static class PreviewLod
    {
        // Full geometry is drawn for at most this many cells, and at most this many entities in all.
        public const int FullMaxCells = 1000;
        public const int FullMaxEntities = 10000;
        // Below this pitch a copy's details merge into a blot, so its box says as much.
        public const double FullMinCellPixels = 8;
        // Boxes are drawn for at most this many cells, and only while each box stays distinct
        // (the outline level itself stops drawing cells under 3 px).
        public const int BoxMaxCells = 20000;
        public const double BoxMinCellPixels = 4;

        /// <summary>
        /// Rows and columns of every cell whose box srcBox + basePt + plan.Offset(r, c) meets the view,
        /// clamped to the plan. For a skewed grid the range is the bounding range of those cells.
        /// </summary>
        public static CellRange Visible(GridPlan plan, V2 basePt, Box2 view, Box2 srcBox)
        {
            // A cell meets the view when its offset lies in the view shrunk by the source box, so
            // each row is a line of offsets clipped to that box; one pass per row also handles
            // zero or parallel steps.
            double x0 = view.MinX - srcBox.MaxX - basePt.X, x1 = view.MaxX - srcBox.MinX - basePt.X;
            double y0 = view.MinY - srcBox.MaxY - basePt.Y, y1 = view.MaxY - srcBox.MinY - basePt.Y;
            int r0 = 0, r1 = -1, c0 = int.MaxValue, c1 = -1;
            for (int r = 0; r < plan.Rows; r++)
            {
                V2 o = plan.RowStep * r;
                double t0 = 0, t1 = plan.Cols - 1;
                if (!Clip(o.X, plan.ColStep.X, x0, x1, ref t0, ref t1) || !Clip(o.Y, plan.ColStep.Y, y0, y1, ref t0, ref t1)) continue;
                // The small slack keeps a cell that touches the view edge up to rounding.
                int a = (int)Math.Ceiling(t0 - 1e-9), b = (int)Math.Floor(t1 + 1e-9);
                if (a > b) continue;
                if (r1 < 0) r0 = r;
                r1 = r; c0 = Math.Min(c0, a); c1 = Math.Max(c1, b);
            }
            return r1 < 0 ? new CellRange(0, -1, 0, -1) : new CellRange(r0, r1, c0, c1);
        }

        // Narrows the column parameter t so that o + u*t stays within lo..hi on one axis.
        private static bool Clip(double o, double u, double lo, double hi, ref double t0, ref double t1)
        {
            if (u == 0) return o >= lo && o <= hi;
            double a = (lo - o) / u, b = (hi - o) / u;
            t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            return t0 <= t1;
        }

        /// <summary>Full for a few hundred readable cells, Box for thousands or small cells, else Outline.</summary>
        public static LodLevel Choose(long visibleCells, int entitiesPerCell, double cellPixels)
        {
            if (visibleCells <= FullMaxCells && visibleCells * Math.Max(1, entitiesPerCell) <= FullMaxEntities
                && cellPixels >= FullMinCellPixels) return LodLevel.Full;
            if (visibleCells <= BoxMaxCells && cellPixels >= BoxMinCellPixels) return LodLevel.Box;
            return LodLevel.Outline;
        }
    }

    /// <summary>Maps grid cells onto an image for the mosaic.</summary>
    public static class MosaicSampler
    {
        /// <summary>
        /// Centre pixel of the image area cell (r, c) covers. Row 0 is the bottom of the image,
        /// because drawing Y points up while image rows are stored top-down.
        /// </summary>
        public static void Pixel(int w, int h, int rows, int cols, int r, int c, out int x, out int y)
        {
            x = Math.Min(w - 1, (int)((c + 0.5) * w / cols));
            y = Math.Min(h - 1, (int)((rows - 1 - r + 0.5) * h / rows));
        }
    }
}
