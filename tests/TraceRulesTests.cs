/*
 * Small helpers build segments from coordinates, run a fresh tracer for each query and print
 * segment ends as rounded text, so each fact compares exact areas, point counts or formatted
 * endpoints. Tracer and clip facts feed hand-made segment sets. Edge-collector facts build blocks,
 * layers and clip boundaries in a Drawing and read the resulting segments back in world
 * coordinates. Sampling facts check spacing, coverage, caps and that equal seeds give equal
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GARVORIA.Core;
using MIVELIA.TraceBoundary;
using MIVELIA.TraceBoundary.Acad;
using Xunit;

namespace Garvoria.Tests
{
    /// <summary>The rules RAR rests on: face tracing, clipping, edge collection and Poisson sampling.</summary>
    public class TraceRulesTests
    {
        static Vec2 V(double x, double y) => new Vec2(x, y);
        /// <summary>
        /// The bulge defaults to 0, which makes a straight segment; 1 gives a half circle turning
        /// left from A to B.
        /// </summary>
        static Seg S(double x0, double y0, double x1, double y1, double bulge = 0) => new Seg(V(x0, y0), V(x1, y1), bulge, 0);
        static IEnumerable<Seg> Square(double x0, double y0, double x1, double y1) => new[]
        { S(x0, y0, x1, y0), S(x1, y0, x1, y1), S(x1, y1, x0, y1), S(x0, y1, x0, y0) };
        /// <summary>
        /// Each query builds a new tracer over the same segments with default settings, so no state
        /// carries over between picks.
        /// </summary>
        static TraceResult Trace(IEnumerable<Seg> segs, double x, double y) => new PlanarTracer(segs.ToList(), new TraceSettings()).TraceAt(V(x, y));
        /// <summary>
        /// Coordinates are rounded to three decimals and bulges to four, so expected strings
        /// survive floating-point noise from clipping and transforms.
        /// </summary>
        static string Ends(IEnumerable<Seg> segs) => string.Join(" ", segs.Select(s => $"{s.A.X:0.###},{s.A.Y:0.###}>{s.B.X:0.###},{s.B.Y:0.###}/{s.Bulge:0.####}"));

        // ---- tracer ----

        [Fact]
        public void Tracer_CrossingLines_SplitAndDanglingEndsPruned()
        {
            // A # of four long lines: the middle square closes, the overhangs dangle.
            var hash = new[] { S(0, -5, 0, 15), S(10, -5, 10, 15), S(-5, 0, 15, 0), S(-5, 10, 15, 10) };
            // Only the middle 10 by 10 square closes, so its area is 100. The point (-2, 5) lies
            // among open overhangs, so no face is found there.
            var r = Trace(hash, 5, 5);
            Assert.True(r.Found);
            Assert.Equal(100, r.Outer.Area, 9);
            Assert.Equal(4, r.Outer.Points.Count);
            Assert.False(Trace(hash, -2, 5).Found);
            // A tail hanging into the area and a branch off it are dangling too.
            var tail = Trace(hash.Concat(new[] { S(0, 5, 4, 5), S(4, 5, 4, 8) }), 5, 5).Outer;
            Assert.Equal(100, tail.Area, 9);
            // The tail's foot at (0, 5) splits the left edge and stays as a fifth vertex, even
            // though the tail itself is pruned.
            Assert.Equal(5, tail.Points.Count);   // the corners and the tail's foot
        }

        [Fact]
        public void Tracer_TJunctions_SplitTheTouchedEdge()
        {
            // The divider meets the bottom and top edges at x = 10 and splits them, giving two 10
            // by 10 faces of area 100 each.
            var r = Square(0, 0, 20, 10).Concat(new[] { S(10, 0, 10, 10) }).ToList();
            Assert.Equal(100, Trace(r, 5, 5).Outer.Area, 9);
            Assert.Equal(100, Trace(r, 15, 5).Outer.Area, 9);
        }

        [Fact]
        public void Tracer_Arcs_CountExactly_CutByLinesAndTangents()
        {
            // Half disc of radius 10 above the X axis, cut by y = 5.
            var half = new[] { S(-10, 0, 10, 0), S(10, 0, -10, 0, 1) };
            Assert.Equal(50 * Math.PI, Trace(half, 0, 5).Outer.Area, 9);
            var below = Trace(half.Concat(new[] { S(-12, 5, 12, 5) }), 0, 2);
            // The face below y = 5 is two triangles from the origin to (±√75, 5), together 5·√75,
            // plus two 30° sectors of radius 10, together 100π/6.
            Assert.Equal(5 * Math.Sqrt(75) + 100 * Math.PI / 6, below.Outer.Area, 9);
            Assert.Contains(below.Outer.Bulges, b => b != 0);
            // A circle (two half arcs) touching all four sides of its square: four corner faces.
            var inset = Square(0, 0, 10, 10).Concat(new[] { S(10, 5, 0, 5, 1), S(0, 5, 10, 5, 1) });
            // Each corner face is a quarter of the square minus the disc, (100 − 25π)/4. The
            // looser six-decimal tolerance covers the tangent touch points.
            Assert.Equal((100 - 25 * Math.PI) / 4, Trace(inset, 0.5, 0.5).Outer.Area, 6);
            Assert.Equal((100 - 25 * Math.PI) / 4, Trace(inset, 9.5, 9.5).Outer.Area, 6);
            Assert.Equal(25 * Math.PI, Trace(inset, 5, 5).Outer.Area, 6);
        }

        [Fact]
        public void Tracer_NestedIslands_AreEveryRimInsideTheArea()
        {
            var rings = Square(0, 0, 100, 100).Concat(Square(20, 20, 80, 80)).Concat(Square(40, 40, 60, 60)).Concat(Square(200, 0, 210, 10));
            var r = Trace(rings, 10, 10);
            Assert.Equal(10000, r.Outer.Area, 9);
            // From (10, 10), both inner squares count as islands, the 60-wide one and the 20-wide
            // one nested inside it. The square at x = 200 lies outside and is not counted.
            Assert.Equal(new[] { 400.0, 3600.0 }, r.Islands.Select(i => i.Area).OrderBy(a => a));
            r = Trace(rings, 30, 30);
            Assert.Equal(3600, r.Outer.Area, 9);
            Assert.Equal(400, r.Islands.Single().Area, 9);
            Assert.Empty(Trace(rings, 50, 50).Islands);
        }

        // ---- ClipRegion ----

        static List<Seg> Clip(Seg s, bool inverted, params double[] xy)
        {
            var poly = new List<Vec2>();
            // The flat array is read in pairs, (x, y) for each polygon vertex.
            for (int i = 0; i < xy.Length; i += 2) poly.Add(V(xy[i], xy[i + 1]));
            var output = new List<Seg>();
            new ClipRegion(poly, inverted).Clip(s, output);
            return output;
        }

        [Fact]
        public void ClipRegion_KeepsTheInsideOfALine_OrTheOutsideWhenInverted()
        {
            var box = new double[] { 0, 0, 10, 0, 10, 10, 0, 10 };
            // Only the part between the box walls at x = 0 and x = 10 is kept. Inverting keeps the
            // two overhangs instead, and a line fully inside leaves nothing.
            Assert.Equal("0,5>10,5/0", Ends(Clip(S(-5, 5, 15, 5), false, box)));
            Assert.Equal("-5,5>0,5/0 10,5>15,5/0", Ends(Clip(S(-5, 5, 15, 5), true, box)));
            Assert.Equal("2,5>8,5/0", Ends(Clip(S(2, 5, 8, 5), false, box)));
            Assert.Empty(Clip(S(2, 5, 8, 5), true, box));
            // Three collinear points enclose no area, so the region is invalid.
            Assert.False(new ClipRegion(new[] { V(0, 0), V(5, 0), V(10, 0) }, false).IsValid);
        }

        [Fact]
        public void ClipRegion_CutsAnArcIntoArcsOfTheSameCircle()
        {
            // Upper half circle of radius 10 through a band |x| ≤ 5: it leaves the band at 60° and 120°.
            var band = new double[] { -5, -20, 5, -20, 5, 20, -5, 20 };
            // A bulge is tan(θ/4). Each kept arc spans 60°, from 60° to 120°, so its bulge is
            // tan(15°). The crossing points are (±5, √75).
            double b = Math.Tan(Math.PI / 12);
            Assert.Equal(Ends(new[] { S(5, Math.Sqrt(75), -5, Math.Sqrt(75), b) }), Ends(Clip(S(10, 0, -10, 0, 1), false, band)));
            Assert.Equal(Ends(new[] { S(10, 0, 5, Math.Sqrt(75), b), S(-5, Math.Sqrt(75), -10, 0, b) }), Ends(Clip(S(10, 0, -10, 0, 1), true, band)));
        }

        // ---- EdgeCollector ----

        static EdgeCollector Collect(Drawing d, CollectOptions opt, params ObjectId[] ids)
        {
            // The collector is returned after this transaction is disposed, and the facts then
            // read its Segs and Sources.
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                var ec = new EdgeCollector(tr, opt);
                ec.AddRange(ids);
                return ec;
            }
        }

        [Fact]
        public void EdgeCollector_NestedBlocks_CarryEveryTransform()
        {
            var d = new Drawing();
            var inner = Rar.Def(d, "In", new Line(Rar.P(0, 0), Rar.P(10, 0)));
            var outer = Rar.Def(d, "Out", new BlockReference(Rar.P(1, 0), inner) { Rotation = Math.PI / 2, ScaleFactors = new Scale3d(2) });
            var id = d.Add(new BlockReference(Rar.P(100, 0), outer) { ScaleFactors = new Scale3d(3) })[0];
            var ec = Collect(d, null, id);
            // The inner line (0,0)→(10,0), turned 90°, scaled by 2 and moved to (1, 0), becomes
            // (1,0)→(1,20). Scaled by 3 and moved to (100, 0), it becomes (103,0)→(103,60).
            Assert.Equal("103,0>103,60/0", Ends(ec.Segs));
            Assert.Equal(new[] { id }, ec.Sources);
            // The line lies two block levels deep, so a depth limit of 1 yields no segments.
            Assert.Empty(Collect(d, new CollectOptions { MaxBlockDepth = 1 }, id).Segs);
        }

        [Fact]
        public void EdgeCollector_SkipsHiddenLayers_EvenInsideBlocks()
        {
            var d = new Drawing();
            var def = Rar.Def(d, "H", new Line(Rar.P(0, 0), Rar.P(1, 0)) { Layer = Rar.Layer(d, "Frozen", false, true) });
            var ids = d.Add(new Line(Rar.P(0, 1), Rar.P(1, 1)) { Layer = Rar.Layer(d, "Off", true, false) },
                            new BlockReference(Rar.P(0, 0), def), new Line(Rar.P(0, 2), Rar.P(1, 2)));
            var ec = Collect(d, null, ids);
            Assert.Equal("0,2>1,2/0", Ends(ec.Segs));
            // Two lines are skipped: the one on "Off" and the one on "Frozen" inside the block.
            Assert.Equal(2, ec.Skipped);
            Assert.Equal(3, Collect(d, new CollectOptions { SkipHiddenLayers = false }, ids).Segs.Count);
        }

        [Fact]
        public void EdgeCollector_Xclip_KeepsOnlyTheClippedPart_InvertedTheRest()
        {
            var d = new Drawing();
            var def = Rar.Def(d, "X", new Line(Rar.P(0, 5), Rar.P(100, 5)), new Arc(Rar.P(40, 0), 10, 0, Math.PI));
            // The inverted clip sits on a reference nested in a block placed at (0, 200).
            var nested = new BlockReference(Rar.P(0, 0), def);
            var ids = d.Add(new BlockReference(Rar.P(0, 100), def), new BlockReference(Rar.P(0, 200), Rar.Def(d, "XO", nested)));
            // The clip box runs from (20, −5) to (40, 12) in block coordinates. The reference at y
            // = 100 keeps only its inside, and the nested reference under y = 200 keeps only its
            // outside.
            Rar.Xclip(ids[0], false, 20, -5, 40, 12);
            Rar.Xclip(nested.ObjectId, true, 20, -5, 40, 12);
            // The arc crosses x = 40 at its top, (40, 10): a quarter of it stays, an arc of the same circle.
            Assert.Equal("20,105>40,105/0 40,110>30,100/0.4142", Ends(Collect(d, null, ids[0]).Segs));
            Assert.Equal("0,205>20,205/0 40,205>100,205/0 50,200>40,210/0.4142", Ends(Collect(d, null, ids[1]).Segs));
            // With clipping off, the full line and the whole semicircle from (50, 0) to (30, 0)
            // come back, with bulge tan(45°) = 1.
            Assert.Equal("0,205>100,205/0 50,200>30,200/1", Ends(Collect(d, new CollectOptions { ApplyXclip = false }, ids[1]).Segs));
        }

        // ---- PoissonDisk ----

        [Fact]
        public void PoissonDisk_SpacingKept_EveryPartFilled_RepeatablePerSeed()
        {
            // Two separate squares, the left one with a hole: each part gets points, none in the hole.
            Func<V2, bool> accept = p => (p.X < 10 && !(p.X > 3 && p.X < 7 && p.Y > 3 && p.Y < 7)) || p.X > 90;
            var bounds = new Box2(0, 0, 100, 10);
            // The arguments are the bounds, a spacing of 1, the accept test, seed 9 and a cap of
            // 100000 points. The cap is far above what fits.
            var pts = PoissonDisk.Sample(bounds, 1, accept, 9, 100000);
            Assert.All(pts, p => Assert.True(accept(p)));
            // No two distinct points are closer than the spacing of 1. Equals excludes each
            // point's comparison with itself.
            Assert.All(pts, p => Assert.DoesNotContain(pts, q => !q.Equals(p) && p.DistanceTo(q) < 1));
            Assert.Contains(pts, p => p.X < 3); Assert.Contains(pts, p => p.X > 7 && p.X < 10); Assert.Contains(pts, p => p.X > 90);
            Assert.Equal(pts, PoissonDisk.Sample(bounds, 1, accept, 9, 100000));
            Assert.NotEqual(pts, PoissonDisk.Sample(bounds, 1, accept, 10, 100000));
            // A cap of 7 stops sampling at exactly 7 points.
            Assert.Equal(7, PoissonDisk.Sample(bounds, 1, accept, 9, 7).Count);
        }

        [Fact]
        public void PoissonDisk_Thin_KeepsTheRoundedShareInOrder_RepeatablePerSeed()
        {
            var pts = Enumerable.Range(0, 40).Select(i => new V2(i, 0)).ToList();
            // A share of 0.25 of 40 points keeps 10, in their input order. The same seed keeps the
            // same ones, and a share of 1 keeps every point.
            var kept = PoissonDisk.Thin(pts, 0.25, 3);
            Assert.Equal(10, kept.Count);
            Assert.Equal(kept.OrderBy(p => p.X), kept);
            Assert.Equal(kept, PoissonDisk.Thin(pts, 0.25, 3));
            Assert.Equal(pts, PoissonDisk.Thin(pts, 1, 3));
        }
    }
}
