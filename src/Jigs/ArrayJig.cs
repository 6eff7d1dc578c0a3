/*
 * Previews copies of a selection laid out in a grid while the user drags in AutoCAD. Sampler turns
 * each cursor point into a UCS offset from the base point, and Stage decides what that offset
 * sets: the spacing vectors U and V, or a count plan. CurrentPlan turns that state into the
 * GridPlan that WorldDraw renders. WorldDraw picks a level of detail from the visible cell count
 * and the on-screen cell size. It then draws cloned prototypes or boxes at each cell offset,
 * followed by the grid's bounding rectangle and a caption near the cursor. The jig owns the clones
 * and releases them in Dispose.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using GARVORIA.Acad;
using GARVORIA.Core;

namespace GARVORIA.Jigs;
internal sealed class ArrayJig : DrawJig, IDisposable
{
    /// <summary>
    /// The prototypes are clones, so drawing them never touches the source entities; ucsInv maps
    /// picked world points back into UCS.
    /// </summary>
    private readonly Entity[] protos; private readonly Matrix3d ucs, ucsInv; private readonly Vector3d normal, xdir;
    /// <summary>
    /// srcBox is kept relative to basePt, so adding a cell offset to it gives that cell's bounds.
    /// </summary>
    private readonly V2 basePt; private readonly Box2 srcBox;    // all UCS coords
    public ArrayMode Mode;
    public JigStage Stage;
    public V2 U, V;                                              // spacing vectors (Spacing stage)
    public GridPlan Plan;                                        // final / count plan
    public JigPromptPointOptions Options;
    /// <summary>
    /// Called with the plan, row and column of each cell; a non-null result adds a filled box for
    /// that cell.
    /// </summary>
    public Func<GridPlan, int, int, EntityColor?> CellColor;     // null = source color

    /// <summary>
    /// Stays false until the first point is sampled; until then the caption is hidden and the
    /// no-movement check is skipped.
    /// </summary>
    private bool hasDrag;
    private V2 lastDrag;
    public bool HasDrag => hasDrag;
    public V2 LastDrag => lastDrag;
    public void ResetDrag() => hasDrag = false;

    public GridPlan CurrentPlan
    {
        get
        {
            // Before counts are chosen, a small preview plan shows the spacing: a single cell
            // while U is zero, 1×2 while V is zero, and 2×2 otherwise.
            switch (Stage)
            {
                case JigStage.Spacing:
                    if (U.IsZero()) return new GridPlan(1, 1, U, V);
                    return !V.IsZero() ? new GridPlan(2, 2, U, V) : new GridPlan(1, 2, U, V);
                case JigStage.RowVector:
                    return !V.IsZero() ? new GridPlan(2, 2, U, V) : new GridPlan(1, 2, U, V);
                default:
                    return Plan;
            }
        }
    }

    // Derive the spacing from a drag measured from the base point.
    // U = column step; V = row step only in Rect.
    public static void SpacingFromDrag(ArrayMode mode, V2 d, out V2 u, out V2 v)
    {
        // Non-rectangular modes use the raw drag as the only step.
        if (mode != ArrayMode.Rect) { u = d; v = V2.Zero; return; }
        // The tolerance grows with the drag length. For example, d = (5, 1e-9) gives tol = 5e-9,
        // so Y counts as zero, u = (5, 0) and v is zero.
        double tol = 1e-9 * Math.Max(1, d.Length);
        bool hasX = Math.Abs(d.X) > tol, hasY = Math.Abs(d.Y) > tol;
        // A purely vertical drag becomes the column step, not a row step.
        if (hasX) { u = new V2(d.X, 0); v = hasY ? new V2(0, d.Y) : V2.Zero; }
        else { u = new V2(0, d.Y); v = V2.Zero; }
    }

    public ArrayJig(IList<Entity> sources, Matrix3d ucs, V2 baseUcs, Box2 srcBoxAbsUcs)
    {
        protos = new Entity[sources.Count];
        for (int i = 0; i < sources.Count; i++) protos[i] = (Entity)sources[i].Clone();
        this.ucs = ucs; ucsInv = ucs.Inverse();
        normal = ucs.CoordinateSystem3d.Zaxis; xdir = ucs.CoordinateSystem3d.Xaxis;
        basePt = baseUcs;
        // An empty source box collapses to a zero-size box at the base point.
        srcBox = srcBoxAbsUcs.IsEmpty ? new Box2(0, 0, 0, 0)
            : new Box2(srcBoxAbsUcs.MinX - baseUcs.X, srcBoxAbsUcs.MinY - baseUcs.Y,
                       srcBoxAbsUcs.MaxX - baseUcs.X, srcBoxAbsUcs.MaxY - baseUcs.Y);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var r = prompts.AcquirePoint(Options);
        // Any status other than OK ends sampling as Cancel.
        if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        V2 d = r.Value.TransformBy(ucsInv).ToV2() - basePt;
        // Skips a redraw when the cursor has not measurably moved.
        if (hasDrag && d.DistanceTo(lastDrag) < 1e-12) return SamplerStatus.NoChange;
        lastDrag = d; hasDrag = true;

        switch (Stage)
        {
            case JigStage.Spacing:
                // lastDrag is already updated here even though the spacing is left unchanged.
                if (d.IsZero()) return SamplerStatus.NoChange;       // a zero drag gives no spacing
                SpacingFromDrag(Mode, d, out U, out V);
                break;
            case JigStage.RowVector:
                // The cross product of unit U with the drag is near zero when the drag runs along
                // U, so a collinear row vector is dropped and V becomes zero.
                V = (Math.Abs(U.Normalized().Cross(d)) < 1e-9 * Math.Max(1, d.Length)) ? V2.Zero : d;
                break;
            default:
                Plan = ArrayPlanner.FromDrag(d, U, V);
                break;
        }
        return SamplerStatus.OK;
    }

    /// <summary>
    /// W maps a UCS vector to a world direction; WP maps a UCS point at zero elevation to a world
    /// point.
    /// </summary>
    Vector3d W(V2 v) => AcadUtil.UcsToWcs(v, ucs);
    Point3d WP(V2 p) => p.ToP3(0).TransformBy(ucs);

    // ── LOD: draw less when the picture would be dense ──
    //  Full     : full geometry of every visible cell
    //  Box      : outline (or colored fill) of every visible cell
    //  otherwise: outlines along the outer rows and columns only
    protected override bool WorldDraw(WorldDraw draw)
    {
        var geo = draw.Geometry;
        if (geo == null) return false;
        var plan = CurrentPlan;

        // px is used as drawing units per screen pixel: cell size divided by it gives pixels, and
        // text size is scaled by it.
        Box2 view; double px; AcadUtil.ViewInfo(ucs, out view, out px);
        var vis = PreviewLod.Visible(plan, basePt, view, srcBox);
        double step = double.MaxValue;
        if (plan.Cols > 1) step = Math.Min(step, plan.ColStep.Length);
        if (plan.Rows > 1) step = Math.Min(step, plan.RowStep.Length);
        // For example, a step of 10 with px 0.5 gives 20 pixels per cell. A single-cell plan keeps
        // step at MaxValue and gets 1e9, so it never counts as dense.
        double cellPix = px > 0 && step < double.MaxValue ? step / px : 1e9;
        var lod = PreviewLod.Choose(vis.Count, protos.Length, cellPix);

        Vector3d cw = W(plan.ColStep), rw = W(plan.RowStep);
        if (!vis.IsEmpty)
        {
            if (lod == LodLevel.Full)
            {
                for (int r = vis.R0; r <= vis.R1; r++)
                    for (int c = vis.C0; c <= vis.C1; c++)
                    {
                        // Cell (0,0) is where the source entities already sit, so it is skipped.
                        if (r == 0 && c == 0) continue;
                        Vector3d off = cw * c + rw * r;
                        EntityColor? cc = CellColor?.Invoke(plan, r, c);
                        // The colored box is drawn before the geometry so the geometry appears
                        // over it.
                        if (cc != null) DrawBox(draw, off, cc);
                        geo.PushModelTransform(Matrix3d.Displacement(off));
                        foreach (var e in protos) geo.Draw(e);
                        geo.PopModelTransform();
                    }
            }
            else if (lod == LodLevel.Box)
            {
                for (int r = vis.R0; r <= vis.R1; r++)
                    for (int c = vis.C0; c <= vis.C1; c++)
                    {
                        if (r == 0 && c == 0) continue;
                        DrawBox(draw, cw * c + rw * r, CellColor?.Invoke(plan, r, c));
                    }
            }
            else // outlines of the outer rows and columns only, within a budget
            {
                // The budget caps the boxes drawn across both passes at 8000. When cells are under
                // 3 pixels, no per-cell outlines are drawn, only the bounding rectangle. Corner
                // cells can be outlined in both passes.
                int budget = 8000;
                if (cellPix >= 3.0)
                    foreach (int r in new[] { 0, plan.Rows - 1 })
                        if (r >= vis.R0 && r <= vis.R1)
                            for (int c = vis.C0; c <= vis.C1 && budget > 0; c++, budget--)
                                DrawBox(draw, cw * c + rw * r, null);
                if (cellPix >= 3.0)
                    foreach (int c in new[] { 0, plan.Cols - 1 })
                        if (c >= vis.C0 && c <= vis.C1)
                            for (int r = vis.R0; r <= vis.R1 && budget > 0; r++, budget--)
                                DrawBox(draw, cw * c + rw * r, null);
            }
        }

        DrawOuter(geo, plan, cw, rw);
        DrawLabel(geo, plan, px, lod);
        return true;
    }

    void DrawBox(WorldDraw draw, Vector3d off, EntityColor? color)
    {
        var p0 = WP(basePt) + off;
        var pts = new Point3dCollection { p0 + W(new V2(srcBox.MinX, srcBox.MinY)),
            p0 + W(new V2(srcBox.MaxX, srcBox.MinY)),
            p0 + W(new V2(srcBox.MaxX, srcBox.MaxY)),
            p0 + W(new V2(srcBox.MinX, srcBox.MaxY)),
            p0 + W(new V2(srcBox.MinX, srcBox.MinY)) };
        if (color != null)
        {
            draw.SubEntityTraits.TrueColor = color.Value;
            draw.SubEntityTraits.FillType = FillType.FillAlways;
            draw.Geometry.Polygon(pts);
            // Resets the fill so later geometry in the same draw is not filled.
            draw.SubEntityTraits.FillType = FillType.FillNever;
        }
        else draw.Geometry.Polyline(pts, normal, IntPtr.Zero);
    }

    void DrawOuter(WorldGeometry geo, GridPlan g, Vector3d cw, Vector3d rw)
    {
        // A plan with one cell or fewer gets no outer rectangle.
        if (g.Count <= 1) return;
        var outer = new List<V2>();
        // Collects the box corners of the four corner cells; their bounding box is drawn as one
        // rectangle.
        foreach (int r in new[] { 0, g.Rows - 1 }) foreach (int c in new[] { 0, g.Cols - 1 })
        {
            var o = g.Offset(r, c);
            outer.Add(o + new V2(srcBox.MinX, srcBox.MinY)); outer.Add(o + new V2(srcBox.MaxX, srcBox.MinY));
            outer.Add(o + new V2(srcBox.MaxX, srcBox.MaxY)); outer.Add(o + new V2(srcBox.MinX, srcBox.MaxY));
        }
        var b = Box2.Empty; foreach (var p in outer) b = b.Add(p);
        var p0 = WP(basePt);
        var pts = new Point3dCollection { p0 + W(new V2(b.MinX, b.MinY)),
            p0 + W(new V2(b.MaxX, b.MinY)), p0 + W(new V2(b.MaxX, b.MaxY)),
            p0 + W(new V2(b.MinX, b.MaxY)), p0 + W(new V2(b.MinX, b.MinY)) };
        geo.Polyline(pts, normal, IntPtr.Zero);
    }

    void DrawLabel(WorldGeometry geo, GridPlan g, double px, LodLevel lod)
    {
        // Shows no caption before the first drag or when the view scale is unknown.
        if (!hasDrag || px <= 0) return;
        string cap;
        if (Stage == JigStage.Count)
            cap = g.Rows > 1 ? g.Rows + " × " + g.Cols + " = " + g.Count : g.Cols.ToString();
        else if (Stage == JigStage.RowVector)
            cap = V.Length.ToString("0.###") + " ∠" + (V.Angle * 180 / Math.PI).ToString("0.##") + "°";
        else
            cap = (Mode == ArrayMode.Rect && !V.IsZero())
                ? Math.Abs(U.X).ToString("0.###") + " × " + Math.Abs(V.Y).ToString("0.###")
                : U.Length.ToString("0.###") + " ∠" + (U.Angle * 180 / Math.PI).ToString("0.##") + "°";
        if (lod != LodLevel.Full && Stage == JigStage.Count) cap += L.T("  (xem nhanh)", "  (fast preview)");
        // Places the caption 14 pixels right of and 22 pixels below the cursor, 12 pixels high, so
        // it keeps its screen size at any zoom.
        var p = WP(basePt + lastDrag) + W(new V2(14 * px, -22 * px));
        geo.Text(p, normal, xdir, 12 * px, 1.0, 0, cap);
    }

    /// <summary>
    /// An exception while disposing one clone is swallowed so the remaining clones are still
    /// disposed.
    /// </summary>
    public void Dispose() { foreach (var e in protos) { try { e.Dispose(); } catch { } } }
}
