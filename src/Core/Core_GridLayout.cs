using System;

namespace GARVORIA.Core
{
    /// <summary>A rectangular grid layout: rows/cols counts plus the column and row step vectors (UCS).</summary>
    public struct GridPlan
    {
        public readonly int Rows, Cols;
        public readonly V2 ColStep, RowStep;
        public GridPlan(int rows, int cols, V2 colStep, V2 rowStep) { Rows = rows; Cols = cols; ColStep = colStep; RowStep = rowStep; }
        /// <summary>
        /// Widened to long so large counts such as 50000 x 50000 don't overflow.
        /// </summary>
        public long Count { get { return (long)Rows * Cols; } }
        public V2 Offset(int r, int c) { return ColStep * c + RowStep * r; }
        public override string ToString() { return Rows + " x " + Cols + " = " + Count; }
    }

    /// <summary>Pure array math for the drag-arrow and gap commands.</summary>
    public static class ArrayPlanner
    {
        public const int MaxDragPerAxis = 2000;

        /// <summary>Decompose a drag vector into whole counts along two basis vectors. Basis (u, v) can be non-orthogonal.</summary>
        public static void Decompose(V2 drag, V2 u, V2 v, int maxAbs, out int a, out int b)
        {
            a = 0; b = 0;
            if (u.IsZero(1e-12)) return;
            double va = 0, vb = 0;
            double det = u.Cross(v);
            // When v is zero or parallel to u, the drag is projected onto u alone and b stays 0.
            if (v.IsZero(1e-12) || Math.Abs(det) < 1e-12 * u.Length * Math.Max(v.Length, 1e-300))
            { va = drag.Dot(u) / u.LengthSq; vb = 0; }
            else { va = drag.Cross(v) / det; vb = u.Cross(drag) / det; }
            a = Trunc(va, maxAbs);
            b = v.IsZero(1e-12) ? 0 : Trunc(vb, maxAbs);
        }
        private static int Trunc(double t, int maxAbs)
        {
            if (double.IsNaN(t)) return 0;
            // Truncates toward zero with a 1e-9 tolerance, so 2.9999999999 gives 3 and -2.5 gives
            // -2.
            double k = t >= 0 ? Math.Floor(t + 1e-9) : -Math.Floor(-t + 1e-9);
            if (k > maxAbs) k = maxAbs;
            if (k < -maxAbs) k = -maxAbs;
            return (int)k;
        }

        /// <summary>Counts plus effective steps (direction preserved, magnitude = the decomposed component).</summary>
        public static GridPlan FromDrag(V2 drag, V2 u, V2 v, int maxAbs = MaxDragPerAxis)
        {
            Decompose(drag, u, v, maxAbs, out int a, out int b);
            // A count is the component's size plus one, and a negative component flips its step.
            // Example: a = -3 gives 4 columns stepping along -u.
            return new GridPlan(Math.Abs(b) + 1, Math.Abs(a) + 1, a < 0 ? -u : u, b < 0 ? -v : v);
        }

        /// <summary>Fit To Size: the total span is divided into (count-1) equal intervals.</summary>
        public static V2 FitStep(V2 total, int n) { return n < 2 ? total : total / (n - 1); }

        /// <summary>Gap spacing: one object extent plus the gap, in the pick direction.</summary>
        public static double GapSpacing(double objectSize, double gap, double dirSign)
        {
            double step = Math.Abs(objectSize) + gap;
            // A non-positive step, when the gap is at most -size, falls back to the size itself,
            // or to 1 when the size is 0.
            if (step <= 0) step = Math.Abs(objectSize) > 0 ? Math.Abs(objectSize) : 1;
            return dirSign < 0 ? -step : step;
        }

        /// <summary>Polar angular step: full circle (or more) with N copies -> fill/N, else fill/(count-1).</summary>
        public static double PolarStep(int count, double fillDeg)
        {
            if (count < 2) return 0;
            // Example: 360 degrees with 6 items gives a step of 60, while 180 degrees with 5 items
            // gives 45. A negative fill keeps its sign, so the direction is preserved.
            if (Math.Abs(Math.Abs(fillDeg) - 360) < 1e-9 || Math.Abs(fillDeg) > 360) return fillDeg / count;
            return fillDeg / (count - 1);
        }
    }
}
