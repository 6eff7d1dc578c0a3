/*
 * Exercises the pure rules behind the jobs through xUnit theories, each row giving inputs and the
 * exact result expected from ArrayPlanner, SizeParser, Numbering, Region2, PreviewLod or
 * GarvoriaSettings. No drawing is needed except in the settings tests, which create a fresh
 * Drawing before reading or writing values.
 */
using System;
using GARVORIA.Acad;
using GARVORIA.Core;
using Xunit;

namespace Garvoria.Tests
{
    /// <summary>The rules the jobs rest on: planning, parsing, numbering, regions, preview LOD and stored settings.</summary>
    public class CoreRulesTests
    {
        // Basis u = (10, 0); the counts are whole steps (toward zero) plus one, a negative drag flips its step.
        [Theory]
        [InlineData(35, 12, 0, 5, 3, 4, 1, 1)]          // rect
        [InlineData(-35, -12, 0, 5, 3, 4, -1, -1)]      // negative drag
        [InlineData(25, 12, 3, 5, 3, 2, 1, 1)]          // skew basis: 25,12 = 1.78·u + 2.4·v
        [InlineData(-21, 14, 3, 5, 3, 3, -1, 1)]        // skew, negative column: -2.94·u + 2.8·v
        [InlineData(29.9999999999, 0, 0, 5, 1, 4, 1, 1)] // within the tolerance of 3 steps
        [InlineData(1e9, 0, 0, 5, 1, 2001, 1, 1)]       // clamped to MaxDragPerAxis
        [InlineData(35, 12, 20, 0, 1, 4, 1, 1)]         // v parallel to u: projected on u alone
        public void FromDrag_DecomposesAndTruncates(double dx, double dy, double vx, double vy, int rows, int cols, int cs, int rs)
        {
            // Worked case: a (35, 12) drag with v = (0, 5) gives 35/10 = 3.5 and 12/5 = 2.4, which
            // truncate to 3 and 2 steps and so to 4 columns and 3 rows. The clamped row's 2001
            // columns are 2000 steps plus one.
            V2 u = new V2(10, 0), v = new V2(vx, vy);
            var g = ArrayPlanner.FromDrag(new V2(dx, dy), u, v);
            Assert.Equal((rows, cols), (g.Rows, g.Cols));
            // Steps are compared as printed text, so they must match as V2 formats them; cs and rs
            // of -1 expect the reversed basis vector.
            Assert.Equal((u * cs).ToString(), g.ColStep.ToString());
            Assert.Equal((v * rs).ToString(), g.RowStep.ToString());
        }

        /// <summary>
        /// With size 4 and gap 1 the step is 5; the third argument is 1 in every row.
        /// </summary>
        [Theory]
        [InlineData(4, 1, 5)]
        [InlineData(4, -6, 4)]   // the gap swallows the object: the size itself
        [InlineData(0, -1, 1)]   // nothing to measure either: 1
        public void GapSpacing_FallsBackWhenTheStepIsNotPositive(double size, double gap, double step) =>
            Assert.Equal(step, ArrayPlanner.GapSpacing(size, gap, 1));

        /// <summary>
        /// A full 360 divides by n (360/6 = 60), while a partial fill puts items at both ends and
        /// divides by n-1 (180/4 = 45, -90/3 = -30); results are compared to 9 decimals.
        /// </summary>
        [Theory]
        [InlineData(6, 360, 60)]
        [InlineData(5, 180, 45)]
        [InlineData(4, -90, -30)]
        public void PolarStep_FullCircleOrBothEnds(int n, double fill, double step) => Assert.Equal(step, ArrayPlanner.PolarStep(n, fill), 9);

        /// <summary>
        /// A single number means one row of that many columns. 10000×100 reaches the total of
        /// 1000000 and passes, while 10000×101 exceeds it. Signs, decimals, a third value and empty
        /// text are all refused, and the normalised text is always "rows,cols".
        /// </summary>
        [Theory]
        [InlineData("3,4", true, 3, 4)]
        [InlineData("7", true, 1, 7)]
        [InlineData(" 10000 , 100 ", true, 10000, 100)]
        [InlineData("0,5", false, 0, 0)]
        [InlineData("10001,1", false, 0, 0)]
        [InlineData("10000,101", false, 0, 0)]
        [InlineData("1,2,3", false, 0, 0)]
        [InlineData("+5", false, 0, 0)]
        [InlineData("2.5", false, 0, 0)]
        [InlineData("", false, 0, 0)]
        public void SizeParser_Limits(string text, bool ok, int rows, int cols)
        {
            Assert.Equal(ok, SizeParser.TryParse(text, false, out int r, out int c, out string norm));
            if (ok) Assert.Equal((rows, cols, rows + "," + cols), (r, c, norm));
        }

        /// <summary>
        /// The grid is 2 rows by 3 columns, so row order numbers cell (r, c) as 3r + c and column
        /// order as 2c + r, times step. For example, C01 at (1, 2) is index 5 and gives C06; in
        /// column order it is index 5 × 2 = 10 and gives C11. Digits keep their width until they
        /// outgrow it (C99 to C100), letters carry like digits (Z to AA, xaz to xba), and a seed
        /// with no digit, letter or template gets 1 + index appended from the second item on.
        /// </summary>
        [Theory]
        [InlineData("C01", 0, 0, NumberOrder.Row, 1, "C01")]
        [InlineData("C01", 1, 2, NumberOrder.Row, 1, "C06")]
        [InlineData("C01", 1, 2, NumberOrder.Column, 2, "C11")]
        [InlineData("C99", 0, 1, NumberOrder.Row, 1, "C100")]
        [InlineData("1", 1, 1, NumberOrder.Row, 1, "5")]
        [InlineData("A", 0, 2, NumberOrder.Row, 12, "Y")]
        [InlineData("Z", 0, 1, NumberOrder.Row, 1, "AA")]
        [InlineData("xaz", 0, 1, NumberOrder.Row, 1, "xba")]
        [InlineData("P{N:000}", 0, 0, NumberOrder.Row, 1, "P001")]
        [InlineData("P{N:000}", 1, 0, NumberOrder.Column, 1, "P002")]
        [InlineData("#", 0, 0, NumberOrder.Row, 1, "#")]
        [InlineData("#", 0, 2, NumberOrder.Row, 1, "#3")]
        public void Numbering_DigitsLettersTemplate(string seed, int r, int c, NumberOrder order, int step, string label) =>
            Assert.Equal(label, Numbering.Label(seed, r, c, 2, 3, order, step));

        // A 2×2 square whose bottom edge bulges: positive (counter-clockwise) out of a counter-clockwise ring, negative in.
        [Theory]
        [InlineData(1, 4 + Math.PI / 2)]
        [InlineData(-1, 4 - Math.PI / 2)]
        [InlineData(0, 4)]
        public void Region2_BulgedRingArea(double bulge, double area)
        {
            // A bulge of ±1 on the 2-long bottom edge is a half circle of radius 1, adding or
            // removing π/2 from the square's area of 4; the point (1, -0.5) lies inside only when
            // the arc bulges out.
            var g = new Region2();
            g.AddRing(new[] { new V2(0, 0), new V2(2, 0), new V2(2, 2), new V2(0, 2) }, new[] { bulge, 0, 0, 0 }, 1e-5);
            Assert.Equal(area, g.Area, 3);
            Assert.Equal(bulge > 0, g.Contains(new V2(1, -0.5)));
        }

        [Fact]
        public void Region2_HoleIsOutside_ClearanceFromEveryEdge()
        {
            // The second ring lies inside the first and becomes a hole: 100 - 4 = 96.
            var g = new Region2();
            g.AddRing(new[] { new V2(0, 0), new V2(10, 0), new V2(10, 10), new V2(0, 10) }, null, 0.01);
            g.AddRing(new[] { new V2(2, 2), new V2(4, 2), new V2(4, 4), new V2(2, 4) }, null, 0.01);
            Assert.Equal(96, g.Area, 9);
            Assert.False(g.Contains(new V2(3, 3)));
            Assert.True(g.ContainsWithClearance(new V2(1, 7), 0.9));
            Assert.False(g.ContainsWithClearance(new V2(1, 7), 1.1));   // outer edge 1 away
            Assert.False(g.ContainsWithClearance(new V2(5, 3), 1.1));   // hole edge 1 away
        }

        /// <summary>
        /// Cells sit at c·u and r·(0, 10), each widened by the ±1 cell box. In the first row,
        /// columns need 10c + 1 ≥ 25 and 10c - 1 ≤ 55, so they run 3..5, and rows need 10r + 1 ≥ -5
        /// and 10r - 1 ≤ 35, so they run 0..3. An empty result is mapped to (0, -1, 0, -1) so it
        /// can be compared as a tuple.
        /// </summary>
        [Theory]
        [InlineData(10, 25, -5, 55, 35, 0, 3, 3, 5)]
        [InlineData(-10, -55, -5, -25, 35, 0, 3, 3, 5)]           // negative column step
        [InlineData(10, -1e6, -1e6, 1e6, 1e6, 0, 99, 0, 99)]       // clamped to the plan
        [InlineData(10, 2000, 2000, 3000, 3000, 0, -1, 0, -1)]     // beyond the plan: empty
        public void PreviewLod_VisibleRange(double ux, double x0, double y0, double x1, double y1, int r0, int r1, int c0, int c1)
        {
            var plan = new GridPlan(100, 100, new V2(ux, 0), new V2(0, 10));
            var v = PreviewLod.Visible(plan, V2.Zero, new Box2(x0, y0, x1, y1), new Box2(-1, -1, 1, 1));
            Assert.Equal((r0, r1, c0, c1), v.IsEmpty ? (0, -1, 0, -1) : (v.R0, v.R1, v.C0, v.C1));
        }

        /// <summary>
        /// Arguments are cell count, entities per cell and cell size; each row changes one of them
        /// from the Full case to show which limit drops the level.
        /// </summary>
        [Theory]
        [InlineData(100, 1, 20, LodLevel.Full)]
        [InlineData(100, 200, 20, LodLevel.Box)]    // too many entities
        [InlineData(5000, 1, 20, LodLevel.Box)]     // too many cells
        [InlineData(100, 1, 5, LodLevel.Box)]       // cells too small for detail
        [InlineData(100, 1, 3, LodLevel.Outline)]
        [InlineData(30000, 1, 20, LodLevel.Outline)]
        public void PreviewLod_Choose(long cells, int perCell, double px, LodLevel level) =>
            Assert.Equal(level, PreviewLod.Choose(cells, perCell, px));

        [Theory]
        [InlineData("1,5", 1.5)]
        [InlineData("2.25", 2.25)]
        [InlineData("junk", 7.0)]
        public void Settings_StoredDoubleText(string raw, double value)
        {
            // A fresh Drawing is created before GarvoriaSettings.Garvoria is used, as in the next
            // test.
            new Drawing();
            GarvoriaSettings.Garvoria.Set("T", raw);
            // "1,5" reads as 1.5, so a comma is taken as the decimal separator; text that is not a
            // number yields the default.
            Assert.Equal(value, GarvoriaSettings.Garvoria.Get("T", 7.0));
        }

        [Fact]
        public void Settings_BoolsAndIntsFromText()
        {
            new Drawing();
            var s = GarvoriaSettings.Garvoria;
            // Bool text is read without case ("YES" is true, "0" false); unreadable text returns
            // whichever default is passed in.
            s.Set("B", "YES"); Assert.True(s.Get("B", false));
            s.Set("B", "0"); Assert.False(s.Get("B", true));
            s.Set("B", "junk"); Assert.True(s.Get("B", true)); Assert.False(s.Get("B", false));
            s.Set("I", "12"); Assert.Equal(12, s.Get("I", 3));
            // "1.5" is not a whole number, so the int default comes back, while an int stored as 4
            // reads back as the double 4.0.
            s.Set("I", "1.5"); Assert.Equal(3, s.Get("I", 3));
            s.Set("I", 4); Assert.Equal(4.0, s.Get("I", 0.0));
        }
    }
}
