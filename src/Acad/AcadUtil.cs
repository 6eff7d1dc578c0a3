/*
 * Bridges the project's 2D types (V2, Box2, Region2) and AutoCAD geometry and database objects,
 * always dropping or zeroing Z. ExtentsUcs gathers bounds through TryExtents and maps them into
 * UCS with the inverse matrix. ViewInfo reads view system variables into a UCS window and a
 * world-per-pixel size. Highlight toggles entity highlighting through an open-close transaction.
 * TryRegionFromCurve feeds polyline vertices with bulges, or sampled curve points, into a Region2.
 * Most failures are swallowed and reported as false or fallback values.
 */
using System;
using System.Collections.Generic;

namespace GARVORIA.Acad
{
    internal static class AcadUtil
    {
        #region Geometria V2 <-> tipi Autodesk.AutoCAD.Geometry

        public static Core.V2 ToV2(this Autodesk.AutoCAD.Geometry.Point3d p) { return new Core.V2(p.X, p.Y); }
        public static Core.V2 ToV2(this Autodesk.AutoCAD.Geometry.Vector3d v) { return new Core.V2(v.X, v.Y); }
        public static Autodesk.AutoCAD.Geometry.Point3d ToP3(this Core.V2 p, double z = 0) { return new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, z); }
        public static Autodesk.AutoCAD.Geometry.Vector3d ToV3(this Core.V2 v) { return new Autodesk.AutoCAD.Geometry.Vector3d(v.X, v.Y, 0); }

        /// <summary>
        /// The vector gets Z = 0 before transforming; as a Vector3d, it takes the matrix's rotation
        /// and scale but not its translation.
        /// </summary>
        public static Autodesk.AutoCAD.Geometry.Vector3d UcsToWcs(Core.V2 v, Autodesk.AutoCAD.Geometry.Matrix3d ucs)
        {
            return v.ToV3().TransformBy(ucs);
        }

        /// <summary>Estensione bounding-box espressa nella UCS corrente (trasformando gli angoli del WCS).</summary>
        public static Core.Box2 ExtentsUcs(IEnumerable<Autodesk.AutoCAD.DatabaseServices.Entity> ents, Autodesk.AutoCAD.Geometry.Matrix3d ucs)
        {
            // The inverse maps WCS points into UCS coordinates.
            var inv = ucs.Inverse();
            var b = Core.Box2.Empty;
            // With an identity UCS, only the XY of the min and max corners is used and Z is
            // ignored.
            bool identity = ucs.IsEqualTo(Autodesk.AutoCAD.Geometry.Matrix3d.Identity);
            foreach (var e in ents)
            {
                Autodesk.AutoCAD.DatabaseServices.Extents3d ex;
                // Entities without bounds are skipped, so if none have bounds the result stays
                // Box2.Empty.
                if (!TryExtents(e, out ex)) continue;
                if (identity)
                {
                    b = b.Add(new Core.V2(ex.MinPoint.X, ex.MinPoint.Y));
                    b = b.Add(new Core.V2(ex.MaxPoint.X, ex.MaxPoint.Y));
                }
                else
                {
                    // otto angoli del box, trasformati in coordinate UCS
                    for (int i = 0; i < 8; i++)
                    {
                        // The bits of i pick min or max per axis; for example, i = 5 (binary 101)
                        // gives (MaxX, MinY, MaxZ). The box encloses all eight projected corners,
                        // so it can exceed the entity's true UCS extents.
                        double x = (i & 1) != 0 ? ex.MaxPoint.X : ex.MinPoint.X;
                        double y = (i & 2) != 0 ? ex.MaxPoint.Y : ex.MinPoint.Y;
                        double z = (i & 4) != 0 ? ex.MaxPoint.Z : ex.MinPoint.Z;
                        var pu = new Autodesk.AutoCAD.Geometry.Point3d(x, y, z).TransformBy(inv);
                        b = b.Add(pu.ToV2());
                    }
                }
            }
            return b;
        }

        public static bool TryExtents(Autodesk.AutoCAD.DatabaseServices.Entity e, out Autodesk.AutoCAD.DatabaseServices.Extents3d ext)
        {
            // The out value must be assigned before any false return.
            ext = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
            try
            {
                // Reading Bounds can throw for some entities; the catch turns that into false.
                var b = e.Bounds;
                if (!b.HasValue) return false;
                ext = b.Value;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finestra di vista in coordinate UCS (VIEWCTR/VIEWSIZE/SCREENSIZE) e
        /// dimensione del pixel nel mondo. Per viste non planari o ruotate una
        /// stima ampia; se i dati di vista non sono validi un box enorme.
        /// </summary>
        public static void ViewInfo(Autodesk.AutoCAD.Geometry.Matrix3d ucs,
            out Core.Box2 viewUcs, out double pixelSize)
        {
            // This huge box and zero pixel size remain if any read fails or the view data is
            // invalid.
            viewUcs = new Core.Box2(-1e30, -1e30, 1e30, 1e30);
            pixelSize = 0;
            try
            {
                var center = (Autodesk.AutoCAD.Geometry.Point3d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWCTR");
                double viewSize = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"));
                var screen = (Autodesk.AutoCAD.Geometry.Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                // This guard prevents division by zero and a negative or empty window.
                if (screen.Y < 1 || viewSize <= 0) return;
                // For example, VIEWSIZE 100 on a 1920x1080 screen gives w ≈ 177.78 and pixelSize ≈
                // 0.0926.
                double w = viewSize * screen.X / screen.Y;
                pixelSize = viewSize / screen.Y;
                double twist = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWTWIST"));
                var viewDir = (Autodesk.AutoCAD.Geometry.Vector3d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWDIR");
                bool axisAligned = Math.Abs(twist) < 1e-9
                    && viewDir.GetNormal().IsEqualTo(Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, new Autodesk.AutoCAD.Geometry.Tolerance(1e-6, 1e-6))
                    && ucs.CoordinateSystem3d.Xaxis.IsEqualTo(Autodesk.AutoCAD.Geometry.Vector3d.XAxis, new Autodesk.AutoCAD.Geometry.Tolerance(1e-6, 1e-6))
                    && ucs.CoordinateSystem3d.Zaxis.IsEqualTo(Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, new Autodesk.AutoCAD.Geometry.Tolerance(1e-6, 1e-6));
                double hw = w / 2, hh = viewSize / 2;
                // Both half-sizes become half the window diagonal; with the numbers above,
                // sqrt(177.78² + 100²) / 2 ≈ 102.0.
                if (!axisAligned) { hw = hh = Math.Sqrt(w * w + viewSize * viewSize) / 2; } // vista 3D inclinata: stima ampia
                viewUcs = new Core.Box2(center.X - hw, center.Y - hh, center.X + hw, center.Y + hh);
            }
            catch { }
        }

        /// <summary>Evidenzia/deevidenzia una selezione di oggetti (early binding).</summary>
        public static void Highlight(Autodesk.AutoCAD.DatabaseServices.ObjectId[] ids, bool on)
        {
            // A null or empty array does nothing.
            if (ids == null || ids.Length == 0) return;
            try
            {
                // The database is taken from the first id. Opening ForRead is enough to toggle
                // highlighting.
                using (var trOC = ids[0].Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var id in ids)
                    {
                        var obj = trOC.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                            as Autodesk.AutoCAD.DatabaseServices.Entity;
                        // Ids that are not entities are skipped.
                        if (obj == null) continue;
                        if (on) obj.Highlight(); else obj.Unhighlight();
                    }
                    trOC.Commit();
                }
            }
            catch { }
        }

        #endregion

        #region Region <- polilinea/curva chiusa

        /// <summary>
        /// Aggiunge a una Region la polilinea (con bulge) o la curva chiusa
        /// (es. Circle) indicata. Ritorna false se non e' riconoscibile.
        /// </summary>
        public static bool TryRegionFromCurve(Autodesk.AutoCAD.DatabaseServices.Curve c, Core.Region2 reg, double chordTol)
        {
            try
            {
                var pl = c as Autodesk.AutoCAD.DatabaseServices.Polyline;
                if (pl != null)
                {
                    var pts = new List<Core.V2>();
                    var buls = new List<double>();
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        pts.Add(pl.GetPoint3dAt(i).ToV2());
                        buls.Add(pl.GetBulgeAt(i));
                    }
                    // The last vertex's bulge only describes a segment when the polyline is
                    // closed. For an open polyline it is zeroed, so no arc is added after the last
                    // vertex.
                    if (!pl.Closed && buls.Count > 0) buls[buls.Count - 1] = 0;
                    reg.AddRing(pts, buls, chordTol);
                    // The ring is added regardless; the return value only reports whether it can
                    // enclose area. That needs three vertices, or two on a closed polyline, where
                    // bulged segments can form arcs.
                    return pts.Count >= 3 || (pts.Count >= 2 && pl.Closed);
                }
                // Altre curve chiuse: campionamento adattivo lungo l'oggetto
                double len = c.GetDistanceAtParameter(c.EndParam);
                if (len <= 0) return false;
                // The samples are evenly spaced by distance, with the count clamped to 32..4096.
                // For example, len 100 and chordTol 0.01 give a step of max(0.2, 0.0244) = 0.2, so
                // 500 samples.
                int samples = (int)Math.Min(4096, Math.Max(32, len / Math.Max(chordTol * 20, len / 4096)));
                var pts2 = new List<Core.V2>(samples);
                // i / samples stays below 1, so the end point is never sampled and does not
                // duplicate the start of a closed curve.
                for (int i = 0; i < samples; i++)
                    pts2.Add(c.GetPointAtDist(len * i / samples).ToV2());
                // A null bulge list means all segments between samples are straight.
                reg.AddRing(pts2, null, chordTol);
                return pts2.Count >= 3;
            }
            catch { return false; }
        }

        #endregion

        /// <summary>
        /// Ed and Doc both read the active MDI document at each access.
        /// </summary>
        public static Autodesk.AutoCAD.EditorInput.Editor Ed
        {
            get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; }
        }

        public static Autodesk.AutoCAD.ApplicationServices.Document Doc
        {
            get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
        }
    }
}
