using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using MIVELIA.TraceBoundary;
using MIVELIA.TraceBoundary.Acad;
using GARVORIA.Acad;
using GARVORIA.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GARVORIA.Commands
{
    // Quick randomized fill (RAR = Random Array): several block variants (or loose geometry grouped
    // into one sample), placed at random positions / rotations / scales with an optional Density thin.
    // Boundaries trace directly from current geometry. Each fill is ONE undoable operation.
    public class RarCommand
    {
        /// <summary>
        /// Upper bound on the number of candidate points handed to PoissonDisk.Sample in one fill.
        /// </summary>
        private const int MaxPoints = 50000;
        // Temporary variant blocks live under this name prefix; the trace skips these inserts so
        // placed copies never act as boundaries for later fills.
        internal const string BlockPrefix = "MIVELIA_RAR_";

        /// <summary>
        /// Shared settings store for every session; values written with S.Set are read back by the
        /// next prompt and by later runs of the command.
        /// </summary>
        private static readonly GarvoriaSettings S = GarvoriaSettings.Rar;

        /// <summary>
        /// Variant: one block definition to insert, plus its unscaled radius (half the extents
        /// diagonal), which drives auto spacing and edge clearance.
        /// </summary>
        internal sealed class Variant { public ObjectId BlockId; public double Radius; }

        // Session state is created in RandomArray, so every run starts fresh; it lives BETWEEN the
        // picks inside one session. Undo removes the last fill.
        internal sealed class RarSession
        {
            private readonly Document doc; private readonly Database db; private readonly Editor ed;
            private readonly Matrix3d ucs;
            private BoundaryTracer tracer;
            private readonly List<Variant> variants = new List<Variant>();
            /// <summary>
            /// One list of inserted object IDs per completed fill, used as a stack so UndoLast
            /// removes the most recent fill first.
            /// </summary>
            private readonly List<List<ObjectId>> batches = new List<List<ObjectId>>();
            /// <summary>
            /// The picked sample objects; TraceAt excludes them so the sample itself never becomes
            /// a boundary.
            /// </summary>
            private readonly HashSet<ObjectId> sampleIds = new HashSet<ObjectId>();
            internal int runSeed = 12345; // replaced from the Seed setting when Run starts

            /// <summary>
            /// Captures the document, database, editor and the current UCS matrix once, so every
            /// point picked during this session is converted to WCS with the same UCS.
            /// </summary>
            public RarSession(Document doc) { this.doc = doc; db = doc.Database; ed = doc.Editor; ucs = ed.CurrentUserCoordinateSystem; }

            private double Spacing => S.Get("Spacing", 0.0);
            private double ScaleMin => S.Get("Scale", 0.8);
            private double AngleMax => S.Get("Angle", 360.0);
            /// <summary>
            /// Clamped to 0.01..1, so a stored 0 becomes 0.01 and a stored 1.5 becomes 1.
            /// </summary>
            private double Density => Math.Max(0.01, Math.Min(1, S.Get("Density", 0.8)));
            private bool Inside => S.Get("Inside", true);

            /// <summary>
            /// True only when every ID is a BlockReference or a subclass of it; an empty array also
            /// gives true.
            /// </summary>
            private bool AllBlocks(ObjectId[] ids)
            {
                var cls = RXObject.GetClass(typeof(BlockReference));
                return ids.All(i => i.ObjectClass.IsDerivedFrom(cls));
            }

            public void Run()
            {
                // Objects on locked layers are dropped from the selection rather than used as
                // samples.
                var pso = new PromptSelectionOptions { RejectObjectsOnLockedLayers = true,
                    MessageForAdding = L.T("\nChọn đối tượng mẫu (nhiều Block = nhiều loại, nét rời = một mẫu): ", "\nSelect sample objects (several blocks = variants, loose geometry = one sample): ") };
                var psr = ed.GetSelection(pso);
                if (psr.Status != PromptStatus.OK) return;
                foreach (var id in psr.Value.GetObjectIds()) sampleIds.Add(id);
                // Variant blocks are built before the seed is read; if no sample can be measured,
                // the session ends here.
                if (!MakeVariants(psr.Value.GetObjectIds())) return;
                // A stored Seed of 0 means a fresh seed from the tick count for each run; any
                // other value makes the fills repeatable.
                runSeed = S.Get("Seed", 0); if (runSeed == 0) runSeed = Environment.TickCount;
                ShowSettings();
                while (true)
                {
                    var ppo = new PromptPointOptions(L.T("\nĐiểm bên trong vùng cần rải hoặc ", "\nPick a point inside the area or "));
                    // The "Radius" keyword edits the Spacing setting, not a radius value.
                    foreach (var kw in new[] { "Object", "Radius", "Scale", "Angle", "Density", "Inside", "Seed", "Undo" })
                        ppo.Keywords.Add(kw);
                    // With AllowNone, pressing Enter returns status None, which reaches the final
                    // else branch and ends the loop.
                    ppo.AppendKeywordsToMessage = true; ppo.AllowNone = true;
                    var ppr = ed.GetPoint(ppo);
                    if (ppr.Status == PromptStatus.OK)
                    {
                        // The picked point is in UCS; the tracer works in WCS.
                        var region = TraceAt(ppr.Value.TransformBy(ucs));
                        if (region != null) Fill(region);
                    }
                    else if (ppr.Status == PromptStatus.Keyword)
                    {
                        switch (ppr.StringResult)
                        {
                            case "Object": PickObjects(); break;
                            case "Radius": AskDouble("Spacing", L.T("\nKhoảng cách tối thiểu giữa các tâm (0 = tự động theo kích thước)", "\nMinimum distance between centers (0 = auto from size)"), 0, true); break;
                            case "Scale": AskDouble("Scale", L.T("\nTỉ lệ ngẫu nhiên nhỏ nhất (1 = không đổi)", "\nMinimum random scale (1 = none)"), 0.8, false); break;
                            case "Angle": AskDouble("Angle", L.T("\nGóc xoay ngẫu nhiên tối đa (độ)", "\nMaximum random rotation (deg)"), 360, true); break;
                            case "Density": AskDouble("Density", L.T("\nMật độ 0.01..1 (1 = dày nhất)", "\nDensity 0.01..1 (1 = densest)"), 0.8, false); break;
                            case "Inside":
                                S.Set("Inside", !Inside);
                                ShowSettings();
                                break;
                            case "Seed":
                                var pio = new PromptIntegerOptions(L.T("\nSeed (0 = ngẫu nhiên mỗi lần chạy): ", "\nSeed (0 = random each run): ")) { DefaultValue = S.Get("Seed", 0), UseDefaultValue = true, AllowNegative = false };
                                var pir = ed.GetInteger(pio);
                                // The new seed takes effect immediately for later fills; Fill
                                // still offsets it by the number of fills already made.
                                if (pir.Status == PromptStatus.OK) { S.Set("Seed", pir.Value); runSeed = pir.Value == 0 ? Environment.TickCount : pir.Value; }
                                break;
                            case "Undo": UndoLast(); break;
                        }
                    }
                    else break;
                }
            }

            /// <summary>
            /// Prints the current settings on one line; spacing 0 is shown as auto.
            /// </summary>
            private void ShowSettings() => ed.WriteMessage(
                L.T("\nRAR: khoảng cách=", "\nRAR: spacing=") + (Spacing > 0 ? Spacing.ToString("0.###") : L.T("tự động", "auto")) +
                L.T("  tỉ lệ=", "  scale=") + ScaleMin.ToString("0.##") + "..1" + L.T("  góc=0..", "  angle=0..") + AngleMax.ToString("0.#") + "°" +
                L.T("  mật độ=", "  density=") + Density.ToString("0.##") + L.T("  nằm trọn trong vùng=", "  keep inside=") + (Inside ? L.T("Có", "Yes") : L.T("Không", "No")) + L.T("  loại=", "  variants=") + variants.Count);

            private void AskDouble(string key, string msg, double def, bool allowZero)
            {
                // The stored value is the default; zero is rejected for Scale and Density and
                // negatives are rejected for every key.
                var o = new PromptDoubleOptions(msg) { DefaultValue = S.Get(key, def), UseDefaultValue = true, AllowZero = allowZero, AllowNegative = false };
                var r = ed.GetDouble(o);
                if (r.Status != PromptStatus.OK) return;
                S.Set(key, r.Value);
                ShowSettings();
            }

            // Each selected Block is a variant; anything else forms one loose sample. Variant blocks
            // are cloned into MIVELIA_RAR_<date>_<n> with their base point at the geometric center.
            internal bool MakeVariants(ObjectId[] ids)
            {
                var groups = new List<ObjectId[]>();
                // Two to fifty selected blocks each become a separate variant; a single block,
                // more than fifty, or any mixed selection becomes one group.
                if (AllBlocks(ids) && ids.Length > 1 && ids.Length <= 50)
                    foreach (var id in ids) groups.Add(new[] { id });
                else groups.Add(ids);
                // The timestamp, to the second, keeps names from different sessions apart; the
                // loop below appends 'x' until the name is unused.
                var stamp = DateTime.Now.ToString("yyMMddHHmmss");
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    int n = 0;
                    foreach (var g in groups)
                    {
                        // IDs that do not open as entities are dropped.
                        var items = g.Select(i => tr.GetObject(i, OpenMode.ForRead) as Entity).Where(e => e != null).ToList();
                        var b = AcadUtil.ExtentsUcs(items, Matrix3d.Identity);
                        // Groups with no measurable extents are skipped without using a number, so
                        // the variant count can be lower than the group count.
                        if (b.IsEmpty) continue;
                        var c = b.Center;
                        string name = BlockPrefix + stamp + "_" + (++n);
                        while (bt.Has(name)) name += "x";
                        var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
                        var btrId = bt.Add(btr);
                        tr.AddNewlyCreatedDBObject(btr, true);
                        var map = new IdMapping();
                        // The selected objects are copied into the new definition; the originals
                        // stay in the drawing.
                        db.DeepCloneObjects(new ObjectIdCollection(g), btrId, map, false);
                        // Only X and Y are shifted, moving the extents center to the block origin
                        // so each insert point becomes the center of the copy.
                        var move = Matrix3d.Displacement(new Vector3d(-c.X, -c.Y, 0));
                        foreach (var id in g)
                            if (map.Contains(id) && map[id].IsCloned)
                                (tr.GetObject(map[id].Value, OpenMode.ForWrite) as Entity)?.TransformBy(move);
                        // For example, 6 by 8 extents give a diagonal of 10 and a radius of 5.
                        double rad = Math.Sqrt(b.Width * b.Width + b.Height * b.Height) / 2;
                        // The 1e-6 floor keeps the auto spacing positive for a sample with zero
                        // extents.
                        variants.Add(new Variant { BlockId = btrId, Radius = Math.Max(rad, 1e-6) });
                    }
                    tr.Commit();
                }
                // Reached when every group had empty extents; Run then stops.
                if (variants.Count == 0) { ed.WriteMessage(L.T("\nKhông đo được kích thước đối tượng mẫu.", "\nCannot measure the sample objects.")); return false; }
                return true;
            }

            // Trace the region around a WCS point. The sample objects and temporary variant blocks
            // are skipped as sources so placed copies never bound a later fill.
            internal Region2 TraceAt(Point3d wcs)
            {
                // The tracer is built at the first traced point of a session and reused for later
                // picks.
                if (tracer == null)
                {
                    var swLoad = Stopwatch.StartNew();
                    var opts = new CollectOptions { Exclude = e =>
                    {
                        if (sampleIds.Contains(e.ObjectId)) return true; // the sample must never bound its own clones
                        var br = e as BlockReference; if (br == null) return false;
                        // DynamicBlockTableRecord resolves dynamic block inserts to their named
                        // definition, so the prefix test also covers those; any exception counts
                        // as not excluded.
                        try { var btr = br.DynamicBlockTableRecord.GetObject(OpenMode.ForRead) as BlockTableRecord;
                            return btr != null && btr.Name.StartsWith(BlockPrefix, StringComparison.OrdinalIgnoreCase); }
                        catch { return false; }
                    } };
                    // Normal island mode makes the result report inner loops, which are added
                    // below as extra rings.
                    tracer = new BoundaryTracer(db, null, new TraceSettings { Islands = IslandMode.Normal }, opts, false);
                    ed.WriteMessage(L.T("\nĐã đọc ", "\nRead ") + tracer.EdgeCount + L.T(" cạnh trong ", " edges in ") + swLoad.ElapsedMilliseconds + " ms.");
                }
                var res = tracer.TraceAt(wcs);
                if (!res.Found) { ed.WriteMessage(L.T("\nKhông tìm thấy vùng kín quanh điểm.", "\nNo closed area found around the point.")); return null; }
                var reg = new Region2();
                // Tolerance scales with region size; an outer area of 1,000,000 gives sqrt 1000 ×
                // 1e-4 = 0.1.
                double tol = Math.Max(1e-6, Math.Sqrt(res.Outer.Area) * 1e-4);
                AddLoop(reg, res.Outer, tol);
                foreach (var isl in res.Islands) AddLoop(reg, isl, tol);
                return reg;
            }

            /// <summary>
            /// Bulge values travel with the points, so arc segments keep their curvature in the
            /// ring.
            /// </summary>
            private static void AddLoop(Region2 reg, Loop l, double tol)
                => reg.AddRing(l.Points.Select(p => new V2(p.X, p.Y)).ToList(), l.Bulges, tol);

            private void PickObjects()
            {
                // Directly select closed curves.
                var filter = new SelectionFilter(new[] { new TypedValue(0, "LWPOLYLINE,POLYLINE,CIRCLE,ELLIPSE,SPLINE") });
                // The DXF type filter only limits entity types; whether a curve is closed is
                // decided by TryRegionFromCurve.
                var psr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = L.T("\nChọn các đường bao kín: ", "\nSelect closed boundaries: ") }, filter);
                if (psr.Status != PromptStatus.OK) return;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var regions = new List<Region2>();
                    foreach (var id in psr.Value.GetObjectIds())
                    {
                        var cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (cv == null) continue;
                        var reg = new Region2();
                        double tol = 1e-3;
                        // If GeometricExtents throws, the default tolerance of 1e-3 is kept.
                        try { var e = cv.GeometricExtents; tol = Math.Max(1e-6, e.MinPoint.DistanceTo(e.MaxPoint) * 1e-4); } catch { }
                        if (AcadUtil.TryRegionFromCurve(cv, reg, tol) && reg.Rings.Count > 0) regions.Add(reg);
                    }
                    tr.Commit();
                    // Each curve is filled separately, so each becomes its own batch and Undo
                    // removes one curve's fill at a time.
                    foreach (var reg in regions) Fill(reg);
                }
            }

            // Fills `reg` with variant inserts (Poisson spacing); with Inside on, the largest variant's
            // scaled radius is kept clear of the edges. Returns the number placed. One transaction = one undo step.
            internal int Fill(Region2 reg)
            {
                var sw = Stopwatch.StartNew();
                // Variants is non-empty here because Run stops when MakeVariants returns false.
                double vmax = variants.Max(v => v.Radius);
                // A scale of 0.8 gives 0.8..1, a scale of 1.5 gives 1..1.5, and a stored 0 becomes
                // 0.1..1.
                double sraw = ScaleMin <= 0 ? 0.1 : ScaleMin, smin = Math.Min(sraw, 1), smax = Math.Max(sraw, 1);
                // Radius is half the extents diagonal, so two touching copies need 2 × radius. The
                // 2.2 factor leaves a 10% gap. For example, vmax 5 and smax 1 give an auto
                // spacing of 11.
                double spacing = Spacing > 0 ? Spacing : 2.2 * vmax * smax;
                // Clearance uses the largest variant at full scale, so every copy stays inside
                // whichever variant is chosen.
                double clearance = Inside ? vmax * smax : 0;
                var bb = reg.Bounds;
                // Rough count estimate: area 10,000 at spacing 11 gives 10000 / (121 × 0.7) ≈ 118
                // points.
                double est = Math.Abs(reg.Area) / (spacing * spacing * 0.7);
                // Above 200,000 estimated points nothing is sampled and no batch is recorded.
                if (est > 200000) { ed.WriteMessage(L.T("\nVùng quá lớn so với khoảng cách (ước ~" + (long)est + " điểm). Tăng Radius hoặc giảm Density.", "\nArea too large for the spacing (~" + (long)est + " points). Increase Radius or lower Density.")); return 0; }
                // Each fill in a session gets a different seed; with runSeed 100 the second fill
                // uses 100 + 7919 = 8019.
                int seed = runSeed + batches.Count * 7919;
                // Candidates are drawn inside the bounding box and kept only where the region
                // test, with clearance, accepts them.
                var pts = PoissonDisk.Sample(bb, spacing, p => reg.ContainsWithClearance(p, clearance), seed, MaxPoints);
                // Thinning removes points according to Density, using the same seed, so the
                // thinned layout is repeatable too.
                pts = PoissonDisk.Thin(pts, Density, seed);
                if (pts.Count == 0) { ed.WriteMessage(L.T("\nKhông đặt được phần tử nào (vùng nhỏ hơn đối tượng?). Thử tắt Inside hoặc giảm Radius.", "\nNo item fits (area smaller than the object?). Try Inside=No or a smaller Radius.")); return 0; }
                // All variants get equal weight; the XOR gives the picker a different seed from
                // the sampling.
                var pick = new WeightedPicker(Enumerable.Repeat(1.0, variants.Count).ToList(), seed ^ 0x2545F491);
                var placed = new List<ObjectId>(pts.Count);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // Degrees to radians; the default 360 gives rotations across the full circle.
                    double ar = AngleMax * Math.PI / 180.0;
                    foreach (var p in pts)
                    {
                        var v = variants[pick.Next()];
                        // Scale is uniform in smin..smax and rotation is uniform in 0..AngleMax.
                        // Both come from the picker's stream, in the order variant, scale, angle.
                        double sc = smin + (smax - smin) * pick.NextDouble();
                        double an = ar * pick.NextDouble();
                        var br = new BlockReference(new Point3d(p.X, p.Y, 0), v.BlockId)
                        {
                            ScaleFactors = new Scale3d(sc),
                            Rotation = an
                        };
                        // The new insert takes the drawing's current defaults, such as layer and
                        // color, before it is appended.
                        br.SetDatabaseDefaults(db);
                        placed.Add(space.AppendEntity(br));
                        tr.AddNewlyCreatedDBObject(br, true);
                    }
                    tr.Commit();
                }
                // The batch is recorded only after the commit, so a failed transaction leaves no
                // undo entry.
                batches.Add(placed);
                ed.WriteMessage(L.T("\nRAR: đã rải ", "\nRAR: placed ") + placed.Count + L.T(" phần tử trong ", " items in ") + sw.ElapsedMilliseconds + " ms" + L.T(" (diện tích ", " (area ") + Math.Abs(reg.Area).ToString("0.##") + ").");
                return placed.Count;
            }

            private void UndoLast()
            {
                // Only fills from this session can be undone; earlier sessions' inserts are not
                // tracked.
                if (batches.Count == 0) { ed.WriteMessage(L.T("\nKhông còn gì để hoàn tác.", "\nNothing to undo.")); return; }
                var last = batches[batches.Count - 1];
                batches.RemoveAt(batches.Count - 1);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var id in last)
                    {
                        // Opening with openErased allows IDs that are already erased; those are
                        // skipped instead of erased again.
                        var o = tr.GetObject(id, OpenMode.ForWrite, true);
                        if (!o.IsErased) o.Erase();
                    }
                    tr.Commit();
                }
                ed.WriteMessage(L.T("\nĐã xoá ", "\nRemoved ") + last.Count + L.T(" phần tử của lần rải trước.", " items of the last fill."));
            }
        }

        // Each launch starts a new session with a newly picked sample.
        [CommandMethod("RAR", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void RandomArray()
        {
            // If the license check fails, the command returns without any prompt.
            if (!Lics.CheckOnline()) return;
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            // Any exception from the session is reported as a message, which ends the command;
            // variant blocks created before the error stay in the drawing.
            try { new RarSession(doc).Run(); }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\nRAR: " + L.T("lỗi ", "error ") + ex.Message); }
        }
    }

    // Image loaded as ARGB pixels (downscaled to at most 1024 px on its long side), sampled per grid cell.
    internal sealed class MosaicImage
    {
        /// <summary>
        /// Pixel size after downscaling; argb holds Width × Height values stored row by row.
        /// </summary>
        public int Width, Height;
        private int[] argb;

        public static MosaicImage Load(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var src = System.Drawing.Image.FromStream(fs))
                {
                    // For example, 4000 by 3000 gives k = 0.256 and 1024 by 768; images of 1024 px
                    // or smaller keep their size because k is at most 1.
                    double k = Math.Min(1.0, 1024.0 / Math.Max(src.Width, src.Height));
                    // The minimum of 1 keeps an extreme aspect ratio from rounding a side to zero.
                    int w = Math.Max(1, (int)(src.Width * k)), h = Math.Max(1, (int)(src.Height * k));
                    using (var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (var gfx = System.Drawing.Graphics.FromImage(bmp))
                            gfx.DrawImage(src, 0, 0, w, h);
                        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                            System.Drawing.Imaging.ImageLockMode.ReadOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        var px = new int[w * h];
                        // Rows are copied one by one because Stride can be wider than w pixels;
                        // only w values per row are taken.
                        for (int y = 0; y < h; y++)
                            System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w);
                        bmp.UnlockBits(data);
                        return new MosaicImage { Width = w, Height = h, argb = px };
                    }
                }
            }
            catch { return null; }
        }

        // Cell (r,c) of the plan's grid -> pixel of the area it covers on the image.
        private int Pixel(GridPlan g, int r, int c)
        {
            // When a grid step runs in the negative direction, the row or column index is reversed
            // before sampling.
            int ri = g.RowStep.Y < 0 ? g.Rows - 1 - r : r;
            int ci = g.ColStep.X < 0 ? g.Cols - 1 - c : c;
            // MosaicSampler.Pixel maps the cell to pixel coordinates x, y on an image of this
            // size.
            MosaicSampler.Pixel(Width, Height, g.Rows, g.Cols, ri, ci, out int x, out int y);
            return argb[y * Width + x];
        }

        public Color ColorAt(GridPlan g, int r, int c)
        {
            int p = Pixel(g, r, c);
            // The shifts and byte casts take the red, green and blue bytes of the ARGB value;
            // alpha is ignored.
            return Color.FromRgb((byte)(p >> 16), (byte)(p >> 8), (byte)p);
        }

        public EntityColor? EntityColorAt(GridPlan g, int r, int c)
        {
            int p = Pixel(g, r, c);
            // Same channel extraction as ColorAt; this path always returns a value, never null.
            return new EntityColor((byte)(p >> 16), (byte)(p >> 8), (byte)p);
        }
    }
}
