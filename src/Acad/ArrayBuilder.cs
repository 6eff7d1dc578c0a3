/*
 * Builds rectangular, polar and path arrays of selected drawing entities. Grid either creates one
 * associative rectangular array through GridAssoc or, when numbering, per-cell color or
 * non-associative output is asked for, hands displacement matrices to Copies. Copies deep-clones
 * the whole source set once per matrix inside a single transaction. Polar and Path only work out
 * rotations or displacements along a curve and pass them to Copies. In copy mode the originals
 * stay in place as the first item, while GridAssoc erases them because the array holds its own
 * items.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using GARVORIA.Core;
using Adms = Autodesk.AutoCAD.DatabaseServices;

namespace GARVORIA.Acad
{
    /// <summary>The ArrayBuilder: creates grid, polar and path arrays in the drawing.</summary>
    internal static class ArrayBuilder
    {
        /// <summary>Build a rows x cols grid, either as one associative array or as editable copies.</summary>
        public static BuildResult Grid(Database db, ObjectId[] sources, Matrix3d ucs, V2 baseUcs, GridPlan g, Box2 srcBoxUcs, BuildOptions opt)
        {
            var res = new BuildResult();
            // Count is the long product Rows*Cols, so a 1x1 grid or an empty selection returns an
            // empty result and leaves the drawing untouched.
            if (g.Count <= 1 || sources.Length == 0) return res;

            // Any numbering seed or cell color therefore forces copy mode, even when Associative
            // is set.
            bool assoc = opt.Associative && opt.NumberSeed == null && opt.CellColor == null;   // options aren't available in AssocArray -> degrade gracefully

            // By default every cell is kept. Under clipping, cell (0,0) is still always kept
            // because the sources themselves occupy it.
            Func<int, int, bool> keep = (r, c) => true;
            if (opt.ClipUcs != null)
            {
                V2 center = srcBoxUcs.IsEmpty ? baseUcs : srcBoxUcs.Center;   // clip at the SOURCE, not at the array origin
                // Example: a source box centred at (10,10) with ColStep (5,0) makes cell (0,2)
                // test the point (20,10) against the clip region.
                keep = (r, c) => (r == 0 && c == 0) || opt.ClipUcs.Contains(center + g.Offset(r, c));
            }

            if (assoc) return GridAssoc(db, sources, ucs, baseUcs, g, keep);

            // ---- copies mode ----
            var cells = new List<KeyValuePair<int, int>>();
            // Cells are gathered in row-major order, skipping (0,0). The position of a cell in
            // this list is the index the after callback later receives, and each rejected cell
            // increments Skipped.
            for (int r = 0; r < g.Rows; r++)
                for (int c = 0; c < g.Cols; c++)
                    if (r == 0 && c == 0) continue;
                    else if (keep(r, c)) cells.Add(new KeyValuePair<int, int>(r, c));
                    else res.Skipped++;
            // Each cell's UCS offset is turned into a WCS vector and then a pure displacement, in
            // the same order as cells.
            var xforms = cells.Select(rc => Matrix3d.Displacement(AcadUtil.UcsToWcs(g.Offset(rc.Key, rc.Value), ucs))).ToList();
            Action<Transaction, int, IEnumerable<Entity>> after = null;
            if (opt.NumberSeed != null || opt.CellColor != null)
            {
                after = (tr, i, ents) =>
                {
                    // Copies calls the callback with index -1 for the originals. That maps to cell
                    // (0,0), so the sources also get the first label and color.
                    int r = i >= 0 ? cells[i].Key : 0, c = i >= 0 ? cells[i].Value : 0;
                    if (opt.NumberSeed != null)
                    {
                        string label = Core.Numbering.Label(opt.NumberSeed, r, c, g.Rows, g.Cols, opt.NumberOrder, opt.NumberStep);
                        foreach (var ent in ents) ApplyLabel(tr, ent, opt.NumberSeed, label);
                    }
                    if (opt.CellColor != null)
                    {
                        var col = opt.CellColor(g, r, c);
                        // The entities may be open only for read, so UpgradeOpen is needed before
                        // the color is set.
                        foreach (var ent in ents) { ent.UpgradeOpen(); ent.Color = col; }
                    }
                };
            }
            Copies(db, sources, xforms, after, res);
            // Items counts the kept copies plus the original set.
            res.Items = cells.Count + 1;
            return res;
        }

        // When set, the row axis is flipped so that the associative array's axes stay right-handed about the UCS Z axis.
        internal static bool HandedFlip = true;

        /// <summary>
        /// Derives unit WCS axes and signed spacings from the step vectors, then creates the array
        /// at the base point and erases the sources. It evaluates the associative network and, when
        /// clipping rejects cells, deletes those items in a second transaction.
        /// </summary>
        private static BuildResult GridAssoc(Database db, ObjectId[] sources, Matrix3d ucs, V2 baseUcs, GridPlan g, Func<int, int, bool> keep)
        {
            var res = new BuildResult();
            Vector3d colW = AcadUtil.UcsToWcs(g.ColStep, ucs), rowW = AcadUtil.UcsToWcs(g.RowStep, ucs), zW = ucs.CoordinateSystem3d.Zaxis;
            double spacingX = colW.Length, spacingY = rowW.Length;
            // A zero-length column step falls back to the UCS X axis as the column direction.
            Vector3d xAxis = spacingX > 1e-12 ? colW / spacingX : ucs.CoordinateSystem3d.Xaxis;
            // For Rows==1 the stored row axis is unused by geometry; fall back to an XAxis-orthogonal row axis
            Vector3d yAxis;
            // Otherwise Z x X gives an in-plane axis perpendicular to X, and the spacing is at
            // least 1 so the parameters never get a zero spacing.
            if (spacingY > 1e-12 && g.Rows > 1) { yAxis = rowW / spacingY; }
            else { yAxis = zW.CrossProduct(xAxis).GetNormal(); spacingY = Math.Max(spacingX, 1.0); }
            // A zero column spacing borrows the row spacing, or 1 if that is smaller.
            if (spacingX <= 1e-12) spacingX = Math.Max(spacingY, 1.0);
            // Negating both the axis and the spacing keeps every item in place while making X x Y
            // point along UCS Z. Example: X=(1,0,0), Y=(0,-1,0), spacing 5 gives a -Z cross, so Y
            // becomes (0,1,0) with spacing -5, and the row offset stays (0,-5,0).
            if (HandedFlip && xAxis.CrossProduct(yAxis).DotProduct(zW) < 0) { yAxis = -yAxis; spacingY = -spacingY; }

            double rotation = xAxis.GetAngleTo(yAxis);
            // There is a single level with spacing 1. Columns run along X and rows along Y.
            var p = new AssocArrayRectangularParameters(spacingX, spacingY, 1.0, g.Cols, g.Rows, 1, 0.0, rotation)
            {
                XAxisDirection = xAxis,
                YAxisDirection = yAxis
            };
            // BasePoint is both the array origin and the reference point of the source items
            Point3d baseW = AcadUtil.ToP3(baseUcs, 0).TransformBy(ucs);
            p.BasePoint = new VertexRef(baseW);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var arr = AssocArray.CreateArray(new ObjectIdCollection(sources), new VertexRef(baseW), p);
                res.ArrayId = arr.EntityId;
                // Opening with openErased and forceOpenOnLockedLayer set to true lets sources on
                // locked layers be erased, and the IsErased check avoids a second erase.
                foreach (var id in sources) { var o = tr.GetObject(id, OpenMode.ForWrite, true, true); if (!o.IsErased) o.Erase(); }  // erase the sources; the array holds its own items
                tr.Commit();
            }
            // The network is evaluated before the second pass so its items can be located and
            // deleted.
            AssocManager.EvaluateTopLevelNetwork(db, null, 0);
            // clip: remove hole cells (the picked shape stays inside the array row/col counts)
            bool holes = false;
            // The scan stops at the first rejected cell; it only decides whether the deletion pass
            // is needed.
            for (int r = 0; r < g.Rows && !holes; r++) for (int c = 0; c < g.Cols && !holes; c++) holes = !keep(r, c);
            if (holes)
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    tr.GetObject(res.ArrayId, OpenMode.ForWrite);
                    var arr = AssocArray.GetAssociativeArray(res.ArrayId);
                    // ItemLocator takes column, row, level in that order. A deletion that throws
                    // is ignored and not counted in Skipped.
                    if (arr != null)
                        for (int r = 0; r < g.Rows; r++)
                            for (int c = 0; c < g.Cols; c++)
                                if (!keep(r, c))
                                    try { arr.DeleteItem(new ItemLocator(c, r, 0), true); res.Skipped++; } catch { }
                    tr.Commit();
                }
                AssocManager.EvaluateTopLevelNetwork(db, null, 0);
            }
            // Count is a long, so the kept total is capped at int.MaxValue before the cast.
            res.Items = (int)Math.Min(int.MaxValue, g.Count - res.Skipped);
            if (!res.ArrayId.IsNull) res.Created.Add(res.ArrayId);
            return res;
        }
        /// <summary>Deep-clone copies of the sources, one set per transform.</summary>
        public static void Copies(Database db, ObjectId[] sources, IList<Matrix3d> xforms, Action<Transaction, int, IEnumerable<Entity>> after, BuildResult res)
        {
            if (sources.Length == 0) return;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Every clone goes into the owner of the first source.
                var owner = tr.GetObject(sources[0], OpenMode.ForRead).OwnerId;
                var srcIds = new ObjectIdCollection(sources);
                if (after != null)
                {
                    var srcEnts = sources.Select(id => tr.GetObject(id, OpenMode.ForRead) as Adms.Entity).Where(e => e != null).ToList();
                    // The callback runs once on the originals with index -1 before any copy is
                    // made.
                    after(tr, -1, srcEnts);
                }
                for (int i = 0; i < xforms.Count; i++)
                {
                    var map = new IdMapping();
                    // A fresh IdMapping and a full deep clone per transform means N transforms
                    // produce N complete copies of the set.
                    db.DeepCloneObjects(srcIds, owner, map, false);
                    var ents = new List<Adms.Entity>(sources.Length);
                    foreach (var id in sources)
                        if (map.Contains(id) && map[id].IsCloned && tr.GetObject(map[id].Value, OpenMode.ForWrite) is Adms.Entity e)
                        { e.TransformBy(xforms[i]); ents.Add(e); res.Created.Add(e.ObjectId); }
                    // The index passed here matches the transform's position in xforms.
                    if (after != null) after(tr, i, ents);
                }
                // There is one commit for all copies, so an exception before it discards every
                // clone.
                tr.Commit();
            }
        }

        // --- numbering labels: single-line text, multiline text, or attribute values; anything else is skipped ---
        private static void ApplyLabel(Transaction tr, Entity e, string seed, string label)
        {
            // Only text whose trimmed value equals the seed is replaced. Anything else is left
            // untouched.
            if (e is DBText dt) { if (dt.TextString.Trim() == seed) { dt.UpgradeOpen(); dt.TextString = label; } return; }
            // The match uses the plain Text of the MText, but the whole Contents is replaced by
            // the label.
            if (e is MText mt) { if (mt.Text.Trim() == seed) { mt.UpgradeOpen(); mt.Contents = label; } return; }
            if (e is BlockReference br)
                foreach (ObjectId aid in br.AttributeCollection)
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar)
                    {
                        // Multiline attributes are matched on their MText text, but the label is
                        // written through TextString.
                        string cur = (ar.IsMTextAttribute ? ar.MTextAttribute.Text : ar.TextString).Trim();
                        if (cur == seed) { ar.UpgradeOpen(); ar.TextString = label; }
                    }
        }
        /// <summary>How many objects in the selection carry a writable label equal to the seed.</summary>
        public static int CountLabelTargets(Database db, ObjectId[] sources, string seed)
        {
            // Each matching text adds one, and a block reference adds one per matching attribute,
            // so one object can count several times.
            int n = 0;
            // The open-close transaction reads only and changes nothing.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in sources)
                {
                    var o = tr.GetObject(id, OpenMode.ForRead);
                    if (o is DBText dt && dt.TextString.Trim() == seed) n++;
                    if (o is MText mt && mt.Text.Trim() == seed) n++;
                    if (o is BlockReference br)
                        foreach (ObjectId aid in br.AttributeCollection)
                            if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar)
                            { string cur = (ar.IsMTextAttribute ? ar.MTextAttribute.Text : ar.TextString).Trim(); if (cur == seed) n++; }
                }
                tr.Commit();
            }
            return n;
        }

        public static BuildResult Polar(Database db, ObjectId[] sources, Matrix3d ucs, Point3d centerWcs, Point3d baseWcs, int count, double fillDeg, bool rotateItems)
        {
            var res = new BuildResult();
            if (count < 2) return res;
            // Example: 6 items over 360 degrees give 60 degree steps, placing copies at 60 to 300.
            // 4 items over 90 degrees give 30 degree steps, with the last at 90.
            double stepRad = Core.ArrayPlanner.PolarStep(count, fillDeg) * Math.PI / 180.0;
            var axis = ucs.CoordinateSystem3d.Zaxis;       // polar arrays spin about the UCS Z axis
            var xforms = new List<Matrix3d>();
            for (int k = 1; k < count; k++)
            {
                var rot = Matrix3d.Rotation(stepRad * k, axis, centerWcs);
                // Without rotateItems, a copy is only shifted by the distance the base point moves
                // under the rotation, so its orientation is unchanged.
                xforms.Add(rotateItems ? rot : Matrix3d.Displacement(baseWcs.TransformBy(rot) - baseWcs));
            }
            Copies(db, sources, xforms, null, res);
            // Items includes the original.
            res.Items = count;
            return res;
        }
        /// <summary>
        /// A positive count takes priority over spacing. Each computed distance along the curve,
        /// including 0, produces one copy moved so that the base point lands on the curve.
        /// </summary>
        public static BuildResult Path(Database db, ObjectId[] sources, Matrix3d ucs, Point3d baseWcs, Curve path, int count, double spacing, bool align)
        {
            var res = new BuildResult();
            double len = path.GetDistanceAtParameter(path.EndParam) - path.GetDistanceAtParameter(path.StartParam);
            // This also rejects a NaN length.
            if (!(len > 0)) return res;
            var dists = new List<double>();
            if (count >= 1)
            {
                int n = Math.Min(100000, count);
                // Example: a closed length of 100 with 4 items gives 0, 25, 50, 75. An open curve
                // with 5 items gives 0, 25, 50, 75, 100.
                if (path.Closed) { for (int k = 0; k < n; k++) dists.Add(len * k / n); }     // last copy stops one step before start
                else if (n == 1) dists.Add(0);
                else for (int k = 0; k < n; k++) dists.Add(len * k / (n - 1));               // Method = Total: both ends inclusive
            }
            else if (spacing > 0)
            {
                // Method = Spacing: one copy per whole step that fits, starting at the start of the path
                int whole = (int)Math.Min(100000, Math.Floor(len / spacing + 1e-9) + 1);
                // Example: length 10 with spacing 3 gives floor(3.33)+1 = 4 items at 0, 3, 6, 9.
                // The 1e-9 keeps an exact fit such as 9/3 from losing its last item.
                for (int k = 0; k < whole; k++) dists.Add(Math.Min(len, spacing * k));
            }
            if (dists.Count == 0) return res;
            var axisW = ucs.CoordinateSystem3d.Zaxis;
            double baseAng = 0;
            var xforms = new List<Matrix3d>();
            for (int k = 0; k < dists.Count; k++)
            {
                var loc = path.GetPointAtDist(dists[k]);
                var xf = Matrix3d.Displacement(loc - baseWcs);
                if (align)
                {
                    var dW = path.GetFirstDerivative(path.GetParameterAtDistance(dists[k]));
                    var dU = dW.TransformBy(ucs.Inverse());                                  // WCS -> UCS
                    // The tangent angle is measured in the UCS plane.
                    double ang = Math.Atan2(dU.Y, dU.X);
                    // The first tangent is the reference, so the first copy keeps the source
                    // orientation and later copies turn by the change in tangent.
                    if (k == 0) baseAng = ang;
                    // The rotation is applied after the displacement.
                    xf = Matrix3d.Rotation(ang - baseAng, axisW, loc) * xf;                  // rotate about the location of EACH copy
                }
                xforms.Add(xf);
            }
            Copies(db, sources, xforms, null, res);
            res.Items = xforms.Count;
            return res;
        }
    }
}
