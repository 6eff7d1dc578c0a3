/*
 * Each test builds a drawing in a Drawing host, types a session's answers through Rar.Run and
 * checks both the transcript and the block references the session left behind. Rar's helpers make
 * the boundaries, samples, block definitions, layers and XCLIP filters, and then turn the results
 * into numbers and strings that can be compared. References from earlier sessions stay in the
 * drawing. Run therefore compares ObjectIds from before and after each session, so every call
 * returns only its own placements. Layout fingerprints are compared to show that a seed gives the
 * same placement every time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using GARVORIA.Commands;
using Xunit;

namespace Garvoria.Tests
{
    /// <summary>Drawings for the RAR jobs and the trace rules.</summary>
    internal static class Rar
    {
        /// <summary>
        /// All test geometry lies in the z = 0 plane.
        /// </summary>
        public static Point3d P(double x, double y) => new Point3d(x, y, 0);
        /// <summary>
        /// The edges are four separate Lines meeting end to end, so an area they bound is closed
        /// only when the lines are joined.
        /// </summary>
        public static Line[] Rect(double x0, double y0, double x1, double y1) => new[]
        { new Line(P(x0, y0), P(x1, y0)), new Line(P(x1, y0), P(x1, y1)), new Line(P(x1, y1), P(x0, y1)), new Line(P(x0, y1), P(x0, y0)) };
        public static Circle Disc(double x, double y, double r) => new Circle(P(x, y), Vector3d.ZAxis, r);

        /// <summary>A closed polyline; bulges default to 0.</summary>
        public static Polyline Poly(double[] xy, params double[] bulges)
        {
            var pl = new Polyline { Closed = true };
            // Each x,y pair becomes one vertex, and bulge i shapes the segment from vertex i to
            // the next; start and end widths are 0.
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), i < bulges.Length ? bulges[i] : 0, 0, 0);
            return pl;
        }

        /// <summary>
        /// Adds a named block definition that holds the given entities, appends them and commits
        /// before returning the definition's id.
        /// </summary>
        public static ObjectId Def(Drawing d, string name, params Entity[] ents)
        {
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(d.Db.BlockTableId, OpenMode.ForWrite);
                var btr = new BlockTableRecord { Name = name };
                var id = bt.Add(btr);
                foreach (var e in ents) btr.AppendEntity(e);
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// Returns the name so a test can set an entity's Layer in the same expression it adds the
        /// layer in.
        /// </summary>
        public static string Layer(Drawing d, string name, bool off, bool frozen)
        {
            ((LayerTable)d.Db.LayerTableId.GetObject(OpenMode.ForWrite)).Add(new LayerTableRecord { Name = name, IsOff = off, IsFrozen = frozen });
            return name;
        }

        /// <summary>An XCLIP on the reference: a boundary in block space (two points = a rectangle's diagonal).</summary>
        public static void Xclip(ObjectId brId, bool inverted, params double[] xy)
        {
            // The chain is extension dictionary, then ACAD_FILTER, then SPATIAL, where the spatial
            // filter holds the clip boundary.
            var br = (BlockReference)brId.GetObject(OpenMode.ForWrite);
            br.CreateExtensionDictionary();
            var ext = (DBDictionary)br.ExtensionDictionary.GetObject(OpenMode.ForWrite);
            var filters = new DBDictionary();
            ext.SetAt("ACAD_FILTER", filters);
            var pts = new Point2dCollection();
            // Values are read in pairs, each pair giving one boundary point.
            for (int i = 0; i < xy.Length; i += 2) pts.Add(new Point2d(xy[i], xy[i + 1]));
            filters.SetAt("SPATIAL", new SpatialFilter { Definition = new SpatialFilterDefinition(pts, Vector3d.ZAxis, 0, 0, 0, true), Inverted = inverted });
        }

        /// <summary>
        /// The name of the block definition a reference points to.
        /// </summary>
        public static string Name(BlockReference b) => ((BlockTableRecord)b.BlockTableRecord.GetObject(OpenMode.ForRead)).Name;

        /// <summary>Runs one RAR session behind the licence check; returns what it printed and the inserts it placed that are still live.</summary>
        public static (string Said, BlockReference[] Items) Run(Drawing d, params string[] typed)
        {
            // Taken before the session, so copies from earlier sessions in the same drawing, and
            // references the test placed itself, are not counted.
            var before = new HashSet<ObjectId>(d.All<BlockReference>().Select(b => b.ObjectId));
            string said = d.Run(() => new RarCommand.RarSession(d.Doc).Run(), typed);
            // A reference is returned only if it is new, still present after the run, and its
            // definition name starts with the command's block prefix.
            return (said, d.All<BlockReference>().Where(b => !before.Contains(b.ObjectId) && Name(b).StartsWith(RarCommand.BlockPrefix)).ToArray());
        }

        /// <summary>(count, area) of each fill the transcript reports.</summary>
        public static (int N, double Area)[] Fills(string said) => Regex.Matches(said, @"placed (\d+) items in \d+ ms \(area ([\d.]+)\)").Cast<Match>()
            .Select(m => (int.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToArray();

        /// <summary>
        /// Inclusive bounds: extents that touch a side still count as inside.
        /// </summary>
        public static bool Within(Extents3d e, double x0, double y0, double x1, double y1) =>
            e.MinPoint.X >= x0 && e.MinPoint.Y >= y0 && e.MaxPoint.X <= x1 && e.MaxPoint.Y <= y1;

        /// <summary>
        /// Strict bounds: a point on a side counts as outside.
        /// </summary>
        public static bool Within(Point3d p, double x0, double y0, double x1, double y1) => p.X > x0 && p.Y > y0 && p.X < x1 && p.Y < y1;

        /// <summary>The extents of an item whose sample is a circle of radius r about the block origin.</summary>
        public static Extents3d Box(BlockReference b, double r) =>
            new Extents3d(b.Position - new Vector3d(r, r, 0) * b.ScaleFactors.X, b.Position + new Vector3d(r, r, 0) * b.ScaleFactors.X);

        /// <summary>
        /// Order-insensitive fingerprint of a fill: position, rotation and X scale of each item,
        /// rounded to three decimals and sorted ordinally, so two fills match when their placements
        /// match.
        /// </summary>
        public static string Layout(IEnumerable<BlockReference> items) => string.Join(" ", items
            .Select(b => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###}@{2:0.###}x{3:0.###}", b.Position.X, b.Position.Y, b.Rotation, b.ScaleFactors.X)).OrderBy(s => s, StringComparer.Ordinal));
    }

    /// <summary>The RAR jobs, typed as a user would.</summary>
    public class RarTests
    {
        /// <summary>
        /// The window runs from 198 to 206 in x and from −2 to 4 in y. The empty answer that
        /// follows it in each run ends the selection.
        /// </summary>
        const string Sample = "W 198,-2 206,4";   // selects the sample drawn at (200, 0)

        [Fact]
        public void PickPoint_FillsAroundTheIsland_InsideTheEdges_SampleNeverBounds()
        {
            var d = new Drawing();
            d.Add(Rar.Rect(0, 0, 100, 60));
            // The fill area is the 100 × 60 rectangle minus the island: 6000 − π·10² ≈ 5685.84.
            d.Add(Rar.Disc(50, 30, 10), Rar.Disc(20, 30, 1.5));   // island, sample inside the area
            // The second pick lies inside the sample: it must find the same area, not the sample's circle.
            var (said, items) = Rar.Run(d, "W 18,28 22,32", "", "Seed", "3", "5,5", "20,30", "");
            // Two picks, so two fills, and both must report the same area.
            var fills = Rar.Fills(said);
            Assert.Equal(2, fills.Length);
            Assert.Equal(fills[0].Area, fills[1].Area);
            Assert.InRange(fills[0].Area, 6000 - 100 * Math.PI - 1, 6000 - 100 * Math.PI + 1);
            // The items are exactly the two fills' placements, with nothing else added.
            Assert.Equal(fills[0].N + fills[1].N, items.Length);
            // Each item is the sample's circle, radius 1.5 × its scale: wholly inside, clear of the island.
            Assert.All(items, b => Assert.True(Rar.Within(Rar.Box(b, 1.5), 0, 0, 100, 60) && b.Position.DistanceTo(Rar.P(50, 30)) >= 10 + 1.5 * b.ScaleFactors.X, Rar.Layout(new[] { b })));
            // The fill reaches every side of the island.
            Assert.Contains(items, b => b.Position.X < 40); Assert.Contains(items, b => b.Position.X > 60);
            // Items below and above the island near x = 50 show the fill passes around it on both
            // sides.
            Assert.Contains(items, b => b.Position.Y < 20 && Math.Abs(b.Position.X - 50) < 5);
            Assert.Contains(items, b => b.Position.Y > 40 && Math.Abs(b.Position.X - 50) < 5);
        }

        [Fact]
        public void OpenSpacePick_AndUndoWithNothing_SayWhy()
        {
            var d = new Drawing();
            d.Add(Rar.Rect(0, 0, 100, 60));
            d.Add(Rar.Disc(201, 1, 1));
            // Undo comes before any fill, and (300, 300) lies outside every boundary in the
            // drawing.
            var (said, items) = Rar.Run(d, Sample, "", "Undo", "300,300", "");
            Assert.Contains("Nothing to undo.", said);
            Assert.Contains("No closed area found around the point.", said);
            Assert.Empty(items);
        }

        [Fact]
        public void Object_FillsEachPickedClosedCurve()
        {
            var d = new Drawing();
            d.Add(Rar.Poly(new double[] { 0, 0, 40, 0, 40, 40, 0, 40 }),
                  Rar.Poly(new double[] { 80, 0, 120, 0, 120, 40, 80, 40 }, 0, 1, 0, 1),   // a slot 60..140 with round ends
                  Rar.Disc(180, 20, 15), Rar.Disc(201, 1, 1));
            // The window reaches only to x = 200, so the sample disc (x 200..202) is not wholly
            // inside it; only the square, the slot and the large disc are picked.
            var (said, items) = Rar.Run(d, Sample, "", "Seed", "2", "Object", "W -10,-10 200,50", "", "");
            Assert.Equal(3, Rar.Fills(said).Length);
            // Items are circles of radius = scale; each lies wholly inside its boundary.
            var square = items.Where(b => Rar.Within(Rar.Box(b, 1), 0, 0, 40, 40)).ToArray();
            // Keeps items within 20 − r of the slot's centre segment from (80, 20) to (120, 20):
            // Max(0, |x − 100| − 20) is the horizontal distance beyond that segment. For r = 1 at
            // y = 20 this allows x up to 139.
            var slot = items.Where(b => Math.Abs(b.Position.Y - 20) <= 20 - b.ScaleFactors.X && Math.Max(0, Math.Abs(b.Position.X - 100) - 20) <= Math.Sqrt(Math.Pow(20 - b.ScaleFactors.X, 2) - Math.Pow(b.Position.Y - 20, 2))).ToArray();
            var disc = items.Where(b => b.Position.DistanceTo(Rar.P(180, 20)) <= 15 - b.ScaleFactors.X).ToArray();
            Assert.NotEmpty(square); Assert.NotEmpty(disc);
            Assert.Contains(slot, b => b.Position.X < 80); Assert.Contains(slot, b => b.Position.X > 120);   // the round ends are filled
            // The three groups are disjoint, so this sum shows that no item falls outside every
            // boundary.
            Assert.Equal(items.Length, square.Length + slot.Length + disc.Length);
        }

        [Fact]
        public void Settings_ChangeTheNextFill_SameSeedSameLayout_UndoRemovesTheLastFill()
        {
            var d = new Drawing();
            d.Add(Rar.Rect(0, 0, 100, 60));
            d.Add(Rar.Poly(new double[] { 200, 0, 204, 0, 204, 2, 200, 2 }));   // radius √5
            var a = Rar.Run(d, Sample, "", "Seed", "5", "50,30", "").Items;
            // A new session keeps the seed; the first session's copies do not bound it.
            var b = Rar.Run(d, Sample, "", "50,30", "").Items;
            Assert.Equal(Rar.Layout(a), Rar.Layout(b));
            // With the scale and angle left at their defaults, scales stay in 0.8..1 and some
            // rotations go past π.
            Assert.All(a, x => Assert.InRange(x.ScaleFactors.X, 0.8, 1));
            Assert.Contains(a, x => x.Rotation > Math.PI);
            Assert.NotEqual(Rar.Layout(a), Rar.Layout(Rar.Run(d, Sample, "", "Seed", "6", "50,30", "").Items));

            var r = Rar.Run(d, Sample, "", "Seed", "5", "Radius", "10", "50,30", "").Items;
            Assert.True(r.Length < a.Length);
            // Radius 10 keeps every pair of insertion points at least 10 apart, which is why there
            // are fewer items than in the first fill.
            Assert.All(r, x => Assert.All(r.Where(y => y != x), y => Assert.True(x.Position.DistanceTo(y.Position) >= 10)));

            // Radius 0 removes the spacing limit again, Scale 0.5 widens the range down to 0.5,
            // and Angle 0 fixes every rotation at 0.
            var s = Rar.Run(d, Sample, "", "Radius", "0", "Scale", "0.5", "Angle", "0", "50,30", "").Items;
            Assert.All(s, x => Assert.InRange(x.ScaleFactors.X, 0.5, 1));
            Assert.Contains(s, x => x.ScaleFactors.X < 0.8);
            Assert.All(s, x => Assert.Equal(0, x.Rotation));

            // Undo erases the last fill, and the next fill repeats it; Density 0.5 keeps half of Density 1's points.
            var full = Rar.Run(d, Sample, "", "Density", "1", "50,30", "").Items;
            // Fill, undo, fill again: the undone items are erased, so Run returns only the second
            // fill, and it must match the first.
            var (said, redo) = Rar.Run(d, Sample, "", "50,30", "Undo", "50,30", "");
            Assert.Contains("Removed " + full.Length + " items of the last fill.", said);
            Assert.Equal(Rar.Layout(full), Rar.Layout(redo));
            // Example: 37 points at Density 1 give Math.Round(18.5) = 18 at 0.5, because
            // Math.Round rounds half to even.
            Assert.Equal((int)Math.Round(full.Length * 0.5), Rar.Run(d, Sample, "", "Density", "0.5", "50,30", "").Items.Length);

            // Scale above 1: scales run 1..1.5 and the clearance still keeps them inside; Inside off lets them cross.
            var big = Rar.Run(d, Sample, "", "Scale", "1.5", "Angle", "360", "50,30", "").Items;
            Assert.All(big, x => Assert.True(x.ScaleFactors.X >= 1 && x.ScaleFactors.X <= 1.5 && Rar.Within(x.GeometricExtents, 0, 0, 100, 60)));
            // "Inside" is typed with no value; the transcript shows it turns keeping items inside
            // off.
            var (off, loose) = Rar.Run(d, Sample, "", "Inside", "50,30", "");
            Assert.Contains("keep inside=No", off);
            Assert.All(loose, x => Assert.True(Rar.Within(x.Position, 0, 0, 100, 60)));
            // Insertion points stay inside the rectangle, but at least one item's extents now
            // cross its edge.
            Assert.Contains(loose, x => !Rar.Within(x.GeometricExtents, 0, 0, 100, 60));
        }

        [Fact]
        public void SelectedBlocksBecomeVariants_LooseGeometryOneSample()
        {
            var d = new Drawing();
            d.Add(Rar.Rect(0, 0, 100, 60));
            var defs = new[] { Rar.Def(d, "A", Rar.Disc(0, 0, 1)), Rar.Def(d, "B", Rar.Poly(new double[] { 0, 0, 2, 0, 2, 2, 0, 2 })) };
            // Both references lie wholly inside the sample window: A spans 199..201 and B spans
            // 203..205.
            d.Add(new BlockReference(Rar.P(200, 0), defs[0]), new BlockReference(Rar.P(203, 0), defs[1]));
            var (said, items) = Rar.Run(d, Sample, "", "Seed", "4", "50,30", "");
            Assert.Contains("variants=2", said);
            // Each variant holds one of the blocks, and each is placed.
            var held = items.GroupBy(b => b.BlockTableRecord).Select(g => ((BlockTableRecord)g.Key.GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(i => (BlockReference)i.GetObject(OpenMode.ForRead)).Single().BlockTableRecord).ToList();
            Assert.Equal(2, held.Count);
            // Together, the two variants hold blocks A and B, one each.
            Assert.Equal(new HashSet<ObjectId>(defs), new HashSet<ObjectId>(held));

            d = new Drawing();
            d.Add(Rar.Rect(0, 0, 100, 60));
            // Loose entities, a circle and a line, are selected together as the sample and become
            // one variant holding both.
            d.Add(Rar.Disc(201, 1, 1), new Line(Rar.P(200, 3), Rar.P(204, 3)));
            (said, items) = Rar.Run(d, Sample, "", "Seed", "4", "50,30", "");
            Assert.Contains("variants=1", said);
            var def = (BlockTableRecord)items.Select(b => b.BlockTableRecord).Distinct().Single().GetObject(OpenMode.ForRead);
            var parts = def.Cast<ObjectId>().Select(i => (Entity)i.GetObject(OpenMode.ForRead)).ToArray();
            Assert.Equal(2, parts.Length);
            // The sample's extents centre (202, 1.5) sits at the block origin.
            var e = parts[0].GeometricExtents; e.AddExtents(parts[1].GeometricExtents);
            // The sample spans 200..204 by 0..3, so after recentring it spans −2..2 by −1.5..1.5.
            Assert.Equal(Rar.P(-2, -1.5), e.MinPoint);
            Assert.Equal(Rar.P(2, 1.5), e.MaxPoint);
        }

        [Fact]
        public void Boundaries_NestedBlocks_OffLayerSkipped_XclipCuts()
        {
            var d = new Drawing();
            d.Add(Rar.Disc(401, 1, 1));
            // Nested: a 10 × 10 rectangle, scaled 5 inside an outer block, placed at (100, 100).
            var inner = Rar.Def(d, "Inner", Rar.Rect(0, 0, 10, 10));
            var outer = Rar.Def(d, "Outer", new BlockReference(Rar.P(0, 0), inner) { ScaleFactors = new Scale3d(5) });
            d.Add(new BlockReference(Rar.P(100, 100), outer));
            d.Add(new Circle(Rar.P(125, 125), Vector3d.ZAxis, 10) { Layer = Rar.Layer(d, "Off", true, false) });
            // XCLIP: a 100 × 60 rectangle split at x = 50, clipped at x = 60: only its left half stays closed.
            var split = Rar.Def(d, "Split", Rar.Rect(0, 0, 100, 60).Append(new Line(Rar.P(50, 0), Rar.P(50, 60))).ToArray());
            // d.Add returns the new ids; the XCLIP goes on the reference just placed at (200, 0).
            Rar.Xclip(d.Add(new BlockReference(Rar.P(200, 0), split))[0], false, -10, -10, 60, 70);
            // In block space the picks fall at (25, 30) in the kept left half and at (75, 30) in
            // the right half, which the clip at x = 60 leaves open.
            var (said, items) = Rar.Run(d, "W 398,-2 406,4", "", "Seed", "8", "125,125", "225,30", "275,30", "");
            var fills = Rar.Fills(said);
            // The left half has area 50 × 60 = 3000, and the fills are reported in pick order.
            Assert.Equal(new[] { 2500.0, 3000.0 }, fills.Select(f => f.Area));
            Assert.Contains("No closed area found around the point.", said);
            Assert.Contains(items, b => b.Position.DistanceTo(Rar.P(125, 125)) < 8);   // the hidden circle is no island
            // Every item lies within either the nested square or the clipped block's left half.
            Assert.All(items, b => Assert.True(Rar.Within(b.GeometricExtents, 100, 100, 150, 150) || Rar.Within(b.GeometricExtents, 200, 0, 250, 60)));
        }
    }
}
