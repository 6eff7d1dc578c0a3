/*
 * Drives whole GARVORIA runs end to end: each test builds a Drawing, adds source entities, replays
 * a script of user answers through an ArraySession, and then checks both the printed transcript
 * and the entities left in the drawing. An answer led by ~ only moves the cursor and draws a
 * preview without picking, as the preview test shows. The helpers print points rounded to three
 * decimals and sort them, so expected and actual sets compare without regard to the order in which
 * entities were created.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GARVORIA.Acad;
using GARVORIA.Commands;
using Xunit;

namespace Garvoria.Tests
{
    /// <summary>The GARVORIA, QARL and QARF jobs, run behind the licence check as a user types them.</summary>
    public class GarvoriaTests
    {
        /// <summary>
        /// mosaic selects the QARF image run and last selects the QARL repeat run; the returned
        /// string is the transcript of prompts and messages.
        /// </summary>
        static string Session(Drawing d, ObjectId[] ids, bool mosaic, bool last, params string[] a) =>
            d.Run(() => new GarvoriaCommands.ArraySession(d.Doc, ids, mosaic).Run(last), a);
        static string Grid(Drawing d, ObjectId[] ids, params string[] a) => Session(d, ids, false, false, a);

        /// <summary>
        /// Turns associativity off so runs leave separate copies in model space instead of one
        /// array block reference.
        /// </summary>
        static Drawing Loose() { var d = new Drawing(); GarvoriaSettings.Garvoria.Set("Assoc", 0); return d; }
        static ObjectId[] Dot(Drawing d, double x = 0, double y = 0, double r = 1) => d.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, r));

        /// <summary>
        /// Adding 0.0 turns a rounded -0 into 0, so "-0" is never printed; invariant culture keeps
        /// the dot as the decimal separator.
        /// </summary>
        static string P(double x, double y) =>
            (Math.Round(x, 3) + 0.0).ToString(CultureInfo.InvariantCulture) + "," + (Math.Round(y, 3) + 0.0).ToString(CultureInfo.InvariantCulture);
        static string P(Point3d p) => P(p.X, p.Y);
        /// <summary>
        /// Ordinal sorting makes the text independent of creation order; duplicates are kept, so
        /// the counts still have to match.
        /// </summary>
        static string Set(IEnumerable<string> s) => string.Join(" ", s.OrderBy(x => x, StringComparer.Ordinal));
        static string Centres(IEnumerable<Circle> cs) => Set(cs.Select(c => P(c.Center)));
        static string Cells(int rows, int cols, Func<int, int, string> f) =>
            Set(from r in Enumerable.Range(0, rows) from c in Enumerable.Range(0, cols) select f(r, c));
        static string Ends(IEnumerable<Line> ls) => Set(ls.Select(l => P(l.StartPoint) + "-" + P(l.EndPoint)));

        /// <summary>The live entities inside the one associative array of model space.</summary>
        static Entity[] ArrayItems(Drawing d)
        {
            // Single throws unless exactly one block reference exists, which also checks that the
            // run made just one array.
            var br = d.All<BlockReference>().Single();
            var def = (BlockTableRecord)br.BlockTableRecord.GetObject(OpenMode.ForRead);
            // Enumerating the definition yields only entities that are not erased.
            return def.Cast<ObjectId>().Select(i => (Entity)i.GetObject(OpenMode.ForRead)).ToArray();
        }

        [Fact]
        public void GridByDrag_CopiesWithAssocNo_OneArrayWithAssocYes()
        {
            var d = new Drawing();
            var ids = d.Add(new Circle(Point3d.Origin, Vector3d.ZAxis, 2), new DBText { Position = new Point3d(-1, -4, 0), TextString = "A" });
            // Script: base point 0,0; a preview at 10,0; spacing 10,5; Assoc set to No; a preview;
            // then a drag to 30,10. That drag gives 30/10 = 3 column steps and 10/5 = 2 row steps,
            // so 4 columns by 3 rows.
            var t = Grid(d, ids, "0,0", "~10,0", "10,5", "Assoc", "No", "~40,20", "30,10");
            Assert.Contains("GARVORIA: 12 items (3×4) –", t);
            Assert.Equal(Cells(3, 4, (r, c) => P(10 * c, 5 * r)), Centres(d.All<Circle>()));
            Assert.Equal(Cells(3, 4, (r, c) => P(10 * c - 1, 5 * r - 4)), Set(d.All<DBText>().Select(x => P(x.Position))));

            // Yes, with rows dragged downwards (a left-handed pair of axes for the array).
            d = new Drawing();
            ids = d.Add(new Circle(Point3d.Origin, Vector3d.ZAxis, 2), new DBText { Position = new Point3d(-1, -4, 0), TextString = "A" });
            t = Grid(d, ids, "0,0", "10,5", "Assoc", "Yes", "30,-10");
            Assert.Contains("GARVORIA: 12 items (3×4), associative", t);
            // With Assoc Yes the sources are erased and moved into the array, so no circle remains
            // directly in model space.
            Assert.True(ids.All(i => i.IsErased));
            Assert.Empty(d.All<Circle>());
            var items = ArrayItems(d);
            // 12 cells times the 2 source entities (circle and text).
            Assert.Equal(24, items.Length);
            Assert.Equal(Cells(3, 4, (r, c) => P(10 * c, -5 * r)), Centres(items.OfType<Circle>()));
        }

        [Fact]
        public void LineAtBasePoint_SkewAtSpacingPrompt_AsksRowVector()
        {
            var d = Loose();
            // "Line" lays one row along the second pick: step (10, 2), and a drag to 35,7 gives
            // 3.5, which truncates to 3 steps and so 4 items.
            var t = Grid(d, Dot(d), "Line", "0,0", "10,2", "35,7");
            Assert.Contains("Base point [line] or", t);
            Assert.Contains("GARVORIA: 4 items (4)", t);
            Assert.Equal(Cells(1, 4, (r, c) => P(10 * c, 2 * c)), Centres(d.All<Circle>()));

            d = Loose();
            // After "Skew" the steps are u = (10, 0) and v = (3, 5); the drag 25,12 equals 1.78u +
            // 2.4v, so 2 columns by 3 rows.
            t = Grid(d, Dot(d), "0,0", "Skew", "10,0", "3,5", "25,12");
            Assert.Contains("Point for row spacing & direction", t);
            Assert.Contains("GARVORIA: 6 items (3×2)", t);
            Assert.Equal(Cells(3, 2, (r, c) => P(10 * c + 3 * r, 5 * r)), Centres(d.All<Circle>()));
        }

        [Fact]
        public void Gap_SpacesBySizePlusGap_RefusesObjectsWithoutExtents()
        {
            var d = Loose();
            // A circle of radius 2 is 4 wide, so with gap 1 the step is 5 on both axes, and a drag
            // to 10,10 gives 3×3.
            Grid(d, Dot(d, 0, 0, 2), "0,0", "Gap", "1", "10,10");
            Assert.Equal(Cells(3, 3, (r, c) => P(5 * c, 5 * r)), Centres(d.All<Circle>()));

            d = Loose();
            var t = Grid(d, d.Add(new Hatch()), "0,0", "Gap");
            Assert.Contains("Cannot measure the objects.", t);
            // The refused Gap leaves the hatch as the only entity: nothing is copied.
            Assert.Single(d.All<Entity>());
        }

        [Fact]
        public void SizeFitAndSpacing_SetTheGrid()
        {
            var d = Loose();
            // "0,5" is refused with the limits message and the prompt is asked again; "3,4" then
            // sets 3 rows by 4 columns on the 10,5 steps.
            var t = Grid(d, Dot(d), "0,0", "10,5", "Size", "0,5", "Size", "3,4");
            Assert.Contains("Invalid size (1..10000 per axis, total ≤ 1000000).", t);
            Assert.Equal(Cells(3, 4, (r, c) => P(10 * c, 5 * r)), Centres(d.All<Circle>()));

            d = Loose();
            // Fit spreads 4 items from the base to 30,15, giving a step of (10, 5).
            Grid(d, Dot(d), "0,0", "10,0", "Fit", "30,15", "4");
            Assert.Equal(Cells(1, 4, (r, c) => P(10 * c, 5 * c)), Centres(d.All<Circle>()));

            // Rows asked of a single-row layout are laid square to it.
            d = Loose();
            // The single-row step (10, 0) turned a right angle gives the row step (0, 10).
            Grid(d, Dot(d), "0,0", "10,0", "Size", "2,3");
            Assert.Equal(Cells(2, 3, (r, c) => P(10 * c, 10 * r)), Centres(d.All<Circle>()));

            d = Loose();
            // Spacing takes the column and then the row distance; a drag to 14,6 is 2 steps each
            // way, so 3×3.
            Grid(d, Dot(d), "0,0", "10,5", "Spacing", "7", "3", "14,6");
            Assert.Equal(Cells(3, 3, (r, c) => P(7 * c, 3 * r)), Centres(d.All<Circle>()));
        }

        [Fact]
        public void Settings_TogglesAssoc_SwitchesLanguageAndBack()
        {
            var d = new Drawing();
            // A new Drawing starts with Assoc Yes, so one toggle turns it off; an empty answer
            // leaves the settings, and the run then copies 4 separate circles.
            var t = Grid(d, Dot(d), "Settings", "Assoc", "Language", "Vietnamese", "Language", "English", "", "0,0", "10,0", "30,0");
            Assert.Contains("GARVORIA settings: assoc=Yes, language=EN", t);
            Assert.Contains("Cài đặt GARVORIA: liên kết=Không, ngôn ngữ=VI", t);
            Assert.Contains("GARVORIA settings: assoc=No, language=EN", t);
            // The drag prompt shows [separate] while Assoc is off and [assoc] while it is on, as
            // the clip test shows.
            Assert.Contains("Drag to set the count [separate] or", t);
            Assert.Equal(4, d.All<Circle>().Length);
            Assert.Empty(d.All<BlockReference>());
        }

        [Fact]
        public void Number_LabelsTextMTextAndAttribute_InRowAndColumnOrder()
        {
            // Runs once in row order with step 1 and once in column order with step 2.
            foreach (var column in new[] { false, true })
            {
                var d = new Drawing();
                var def = new BlockTableRecord { Name = "TAG" };
                ((BlockTable)d.Db.BlockTableId.GetObject(OpenMode.ForWrite)).Add(def);
                def.AppendEntity(new Circle(Point3d.Origin, Vector3d.ZAxis, 1));
                var br = new BlockReference(new Point3d(0, -8, 0), def.ObjectId);
                var ids = d.Add(new DBText { TextString = "C01" }, new MText { Contents = "C01", Location = new Point3d(0, -3, 0) }, br);
                // The attribute is appended after the reference has been added to the drawing.
                br.AttributeCollection.AppendAttribute(new AttributeReference { TextString = "C01", Position = new Point3d(0, -8, 0) });
                // The seed X9 matches no text, so a warning is printed and the prompt repeats; C01
                // then matches the DBText, the MText and the attribute.
                var t = Grid(d, ids, "0,0", "10,20", "Number", "X9", "Row", "1", "Number", "C01", column ? "Column" : "Row", column ? "2" : "1", "Size", "2,3");
                Assert.Contains("Warning: no Text/MText/Attribute in the source equals \"X9\".", t);
                Assert.Contains("3 text(s) will be numbered", t);
                Assert.Contains("GARVORIA: 6 items (2×3) –", t);
                // Row order numbers 1 + 3r + c; column order numbers 1 + 2(2c + r), so for
                // instance cell (1, 2) becomes C11.
                Func<int, int, string> label = (r, c) => "C" + (column ? 1 + 2 * (2 * c + r) : 1 + 3 * r + c).ToString("00");
                Assert.Equal(Cells(2, 3, (r, c) => P(10 * c, 20 * r) + label(r, c)), Set(d.All<DBText>().Select(x => P(x.Position) + x.TextString)));
                Assert.Equal(Cells(2, 3, (r, c) => P(10 * c, 20 * r - 3) + label(r, c)), Set(d.All<MText>().Select(x => P(x.Location) + x.Contents)));
                Assert.Equal(Cells(2, 3, (r, c) => P(10 * c, 20 * r - 8) + label(r, c)), Set(d.All<BlockReference>().Select(b =>
                    P(b.Position) + b.AttributeCollection.Cast<ObjectId>().Select(a => ((AttributeReference)a.GetObject(OpenMode.ForRead)).TextString).Single())));
            }
        }

        [Fact]
        public void Clip_SkipsCellsOutsideCircleAndBulgedPolyline_EnterRemovesIt()
        {
            // Circle clip on an associative array: the cells outside are deleted from it.
            var d = new Drawing();
            var ids = Dot(d);
            d.Add(new Circle(new Point3d(10, 10, 0), Vector3d.ZAxis, 12));
            // The circle of radius 12 about (10,10) is picked at 22,10; of the 3×3 grid at step
            // 10, the cells (20,0), (0,20) and (20,20) are removed.
            var t = Grid(d, ids, "0,0", "10,10", "Clip", "22,10", "20,20");
            Assert.Contains("Drag to set the count [assoc] [clipped] or", t);
            Assert.Contains("GARVORIA: 6 items (3×3), 3 clipped, associative", t);
            Assert.Equal(Set(new[] { "0,0", "10,0", "0,10", "10,10", "20,10", "10,20" }), Centres(ArrayItems(d).OfType<Circle>()));

            // Polyline whose top edge bulges up to y = 12.5: only (10,10) of row 1 lies under the arc.
            d = Loose();
            ids = Dot(d);
            var pl = new Polyline { Closed = true };
            pl.AddVertexAt(0, new Point2d(-5, -5), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(25, -5), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(25, 5), 0.5, 0, 0);
            pl.AddVertexAt(3, new Point2d(-5, 5), 0, 0, 0);
            d.Add(pl);
            t = Grid(d, ids, "0,0", "10,10", "Clip", "25,0", "20,20");
            Assert.Contains("GARVORIA: 4 items (3×3), 5 clipped –", t);
            Assert.Equal(Set(new[] { "0,0", "10,0", "20,0", "10,10" }), Centres(d.All<Circle>()));

            // The same source and drawing again; an empty answer to the second Clip removes the
            // boundary, so all 9 cells are kept.
            t = Grid(d, ids, "0,0", "10,10", "Clip", "25,0", "Clip", "", "20,20");
            Assert.Contains("GARVORIA: 9 items (3×3) –", t);
        }

        [Fact]
        public void Polar_SixItemsOver360_RotatedAndNot()
        {
            foreach (var rotate in new[] { true, false })
            {
                var d = Loose();
                // The line stands 10 from the base point; 6 items over 360 degrees gives steps of
                // 60 degrees.
                var t = Grid(d, d.Add(new Line(new Point3d(10, -1, 0), new Point3d(10, 1, 0))), "Polar", "0,0", "6", "360", rotate ? "Yes" : "No");
                Assert.Contains("GARVORIA polar: 6 items", t);
                Func<double, double, double, string> at = (a, x, y) =>
                    P(x * Math.Cos(a) - y * Math.Sin(a), x * Math.Sin(a) + y * Math.Cos(a));
                // Rotated copies turn both ends about the origin; unrotated ones stay vertical and
                // only move their midpoint (10, 0) onto the circle.
                var want = Enumerable.Range(0, 6).Select(k => k * Math.PI / 3).Select(a => rotate
                    ? at(a, 10, -1) + "-" + at(a, 10, 1)
                    : P(10 * Math.Cos(a), 10 * Math.Sin(a) - 1) + "-" + P(10 * Math.Cos(a), 10 * Math.Sin(a) + 1));
                Assert.Equal(Set(want), Ends(d.All<Line>()));
            }
        }

        [Fact]
        public void Path_DivideOpenAndClosed_Measure_AlignOrNot_RefusesASource()
        {
            var d = Loose();
            var ids = d.Add(new Line(new Point3d(-1, 0, 0), new Point3d(1, 0, 0)));
            var open = new Polyline();
            open.AddVertexAt(0, new Point2d(0, 10), 0, 0, 0);
            open.AddVertexAt(1, new Point2d(0, 30), 0, 0, 0);
            open.AddVertexAt(2, new Point2d(30, 30), 0, 0, 0);
            var square = new Polyline { Closed = true };
            foreach (var p in new[] { new Point2d(40, 0), new Point2d(60, 0), new Point2d(60, 20), new Point2d(40, 20) })
                square.AddVertexAt(square.NumberOfVertices, p, 0, 0, 0);
            d.Add(open, square);

            // The pick at 0,0 lands on the source line itself.
            Assert.Contains("The path must not be one of the arrayed objects.", Grid(d, ids, "Path", "0,0"));
            // Open path of length 50 divided in 3: 0, 25, 50; aligned copies turn as the tangent turns from the first one.
            Assert.Contains("GARVORIA path: 3 items", Grid(d, ids, "Path", "0,20", "", "Divide", "3", "Yes"));
            // The path is 20 up and then 30 right, 50 long, so Divide 3 places items at 0, 25 and
            // 50: (0,10), (5,30) and (30,30). The tangent turns from up to right, so the later
            // copies turn by -90 degrees and stand vertical. Skip(1) leaves out the source line.
            Assert.Equal(Set(new[] { "-1,10-1,10", "5,31-5,29", "30,31-30,29" }), Ends(d.All<Line>().Skip(1)));
            Grid(d, ids, "Path", "0,20", "", "Measure", "15", "No");
            // Measure 15 places items at 0, 15, 30 and 45: (0,10), (0,25), (10,30) and (25,30),
            // all horizontal. Skip(4) drops the source and the three earlier copies.
            Assert.Equal(Set(new[] { "-1,10-1,10", "-1,25-1,25", "9,30-11,30", "24,30-26,30" }), Ends(d.All<Line>().Skip(4)));
            // Closed path of length 80 divided in 4: the last copy stops a step before the start.
            Grid(d, ids, "Path", "50,0", "", "Divide", "4", "No");
            // The square is 80 long, so 4 items are spaced 20 apart; they start at its first
            // vertex (40,0), not at the pick, and land on the four corners.
            Assert.Equal(Set(new[] { "39,0-41,0", "59,0-61,0", "59,20-61,20", "39,20-41,20" }), Ends(d.All<Line>().Skip(8)));
        }

        [Fact]
        public void Qarl_RepeatsTheLastLayoutAtANewBasePoint_OrSaysThereIsNone()
        {
            var d = Loose();
            // QARL before any GARVORIA run only reports that there is nothing to repeat.
            Assert.Contains("No previous GARVORIA run. Use GARVORIA first.", Session(d, Dot(d), false, true, "0,0"));

            // Spacing 10,5 and a drag to 20,5 give 2 column steps and 1 row step: 2 rows by 3
            // columns.
            Grid(d, d.All<Circle>().Select(c => c.ObjectId).ToArray(), "0,0", "10,5", "20,5");
            var t = Session(d, Dot(d, 100, 0, 2), false, true, "100,0");
            Assert.Contains("Repeat: 2 x 3 = 6 (10, 0) (0, 5)", t);
            // The radius filter keeps only the repeat's copies of the new dot, leaving out the
            // first run's circles of radius 1.
            Assert.Equal(Cells(2, 3, (r, c) => P(100 + 10 * c, 5 * r)), Centres(d.All<Circle>().Where(c => c.Radius == 2)));
        }

        [Fact]
        public void Qarf_ColoursCopiesFromTheImage_BottomRowFirst_RefusesAnUnreadableFile()
        {
            string png = Path.Combine(Path.GetTempPath(), "garvoria-mosaic.png"), bad = Path.Combine(Path.GetTempPath(), "garvoria-bad.png");
            var quad = new[] { System.Drawing.Color.Red, System.Drawing.Color.Lime, System.Drawing.Color.Blue, System.Drawing.Color.Yellow };
            using (var bmp = new System.Drawing.Bitmap(8, 8))
            {
                // Top left red, top right green, bottom left blue, bottom right yellow.
                for (int x = 0; x < 8; x++) for (int y = 0; y < 8; y++) bmp.SetPixel(x, y, quad[(y < 4 ? 0 : 2) + (x < 4 ? 0 : 1)]);
                bmp.Save(png, ImageFormat.Png);
            }
            File.WriteAllText(bad, "not an image");

            var d = new Drawing();
            // Answers: image file, base point, spacing 10,10, then a drag to 10,10, which makes a
            // 2×2 grid.
            var t = Session(d, Dot(d), true, false, png, "0,0", "10,10", "10,10");
            Assert.Contains("QARF: garvoria-mosaic.png (8×8)", t);
            Assert.Contains("GARVORIA: 4 items (2×2) –", t);
            Func<System.Drawing.Color, string> rgb = c => c.R + "/" + c.G + "/" + c.B;
            // Row 0 at y = 0 takes the image's bottom half (blue, yellow) and row 1 its top half
            // (red, green).
            Assert.Equal(Set(new[] { "0,0 " + rgb(quad[2]), "10,0 " + rgb(quad[3]), "0,10 " + rgb(quad[0]), "10,10 " + rgb(quad[1]) }),
                Set(d.All<Circle>().Select(c => P(c.Center) + " " + c.Color.Red + "/" + c.Color.Green + "/" + c.Color.Blue)));

            d = new Drawing();
            t = Session(d, Dot(d), true, false, bad, "0,0");
            Assert.Contains("Cannot read image: " + bad, t);
            // An unreadable file ends the run before any base point is asked.
            Assert.DoesNotContain("Base point", t);
            File.Delete(png);
            File.Delete(bad);
        }

        [Fact]
        public void Preview_PrintsTheSizeLabel_DenseGridGoesFast()
        {
            var d = Loose();
            // The first preview comes before the spacing is picked and shows the step as "10 × 5";
            // the later ones preview the count.
            var t = Grid(d, Dot(d), "0,0", "~10,5", "10,5", "~20,10", "~2000,1000");
            Assert.Contains("(preview: 3 entities, 1 polylines, 0 filled polygons; text \"10 × 5\")", t);
            Assert.Contains("(preview: 8 entities, 1 polylines, 0 filled polygons; text \"3 × 3 = 9\")", t);
            // 2000/10 and 1000/5 are 200 steps each, so 201 × 201 = 40401 cells; this preview
            // draws no entities and marks itself fast.
            var dense = t.Split('\n').Single(l => l.Contains("40401"));
            Assert.StartsWith("(preview: 0 entities,", dense);
            Assert.EndsWith("text \"201 × 201 = 40401  (fast preview)\")", dense);
            // The run ends on previews without a final pick, so only the source circle exists.
            Assert.Single(d.All<Circle>());
        }
    }
}
