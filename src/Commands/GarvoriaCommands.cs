/*
 * Provides three AutoCAD commands that copy selected objects into rectangular, line, skew, polar
 * or path arrays. Each command goes through Run, which picks the source objects, highlights them
 * and hands them to a new ArraySession. The session reads the current UCS and the sources' extents
 * once. It then walks the user through a base point, spacing and count with ArrayJig previews and
 * passes the final GridPlan to ArrayBuilder. Prompt defaults and the last grid are stored through
 * the static S, so they carry over between runs. QARL replays the stored grid, and QARF colours
 * the cells from a loaded image.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using GARVORIA.Acad;
using GARVORIA.Core;
using GARVORIA.Jigs;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace GARVORIA.Commands
{
    /// <summary>
    /// Command class; it keeps no instance state, and every command delegates to the static Run.
    /// </summary>
    public class GarvoriaCommands
    {
        /// <summary>
        /// Shared settings object read and written through Get/Set with a default; every session in
        /// this process uses the same instance.
        /// </summary>
        private static readonly GarvoriaSettings S = GarvoriaSettings.Garvoria;

        /// <summary>
        /// UsePickSet lets the GetSelection call in SelectSources use objects that were already
        /// selected before the command started.
        /// </summary>
        [CommandMethod("GARVORIA", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void QuickArray()
        {
            Run(RunKind.Normal);
        }

        /// <summary>
        /// Same flow as GARVORIA, but it skips the keyword menu and rebuilds the grid saved by the
        /// last grid build at a newly picked base point.
        /// </summary>
        [CommandMethod("QARL", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void QuickArrayLast()
        {
            Run(RunKind.Last);
        }

        /// <summary>
        /// Mosaic variant: each array cell gets a colour taken from an image, and the result is
        /// never associative.
        /// </summary>
        [CommandMethod("QARF", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void QuickArrayMosaic()
        {
            Run(RunKind.Mosaic);
        }

        /// <summary>
        /// Selects which of the three command entry points started the run.
        /// </summary>
        internal enum RunKind
        {
            Normal,
            Last,
            Mosaic
        }

        /// <summary>
        /// Shared driver for all three commands; it reports errors on the command line instead of
        /// letting them escape to AutoCAD.
        /// </summary>
        private static void Run(RunKind kind)
        {
            // If Lics.CheckOnline fails, nothing is selected or prompted.
            if (!Lics.CheckOnline()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            ObjectId[] ids = null;
            try
            {
                ids = SelectSources(ed);
                // A cancelled or empty selection ends the command quietly.
                if (ids == null) return;
                // The sources stay highlighted during the whole session; the finally block removes
                // the highlight.
                AcadUtil.Highlight(ids, true);
                // Only Mosaic turns on image colouring, and only Last turns on replay. Normal gets
                // neither.
                new ArraySession(doc, ids, kind == RunKind.Mosaic).Run(kind == RunKind.Last);
            }
            catch (Exception ex)
            {
                // This handler has to stay before the System.Exception one because the AutoCAD
                // runtime exception derives from it; it also prints the ErrorStatus code.
                ed.WriteMessage("\nGARVORIA: " + L.T("lỗi AutoCAD ", "AutoCAD error ") + ex.ErrorStatus + " – " + ex.Message);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nGARVORIA: " + L.T("lỗi ", "error ") + ex.Message);
            }
            finally
            {
                // Erased ids are filtered out before unhighlighting, because a source may have
                // been erased while the session ran.
                if (ids != null) AcadUtil.Highlight(ids.Where(i => !i.IsErased).ToArray(), false);
            }
        }

        /// <summary>
        /// Returns the chosen object ids, or null when the prompt is cancelled or nothing is
        /// picked.
        /// </summary>
        private static ObjectId[] SelectSources(Editor ed)
        {
            // Objects on locked layers are rejected here, so they never reach ArraySession.
            var opt = new PromptSelectionOptions
            {
                RejectObjectsOnLockedLayers = true,
                MessageForAdding = L.T("\nChọn đối tượng cần rải: ", "\nSelect objects to array: ")
            };
            var res = ed.GetSelection(opt);
            if (res.Status != PromptStatus.OK || res.Value.Count == 0) return null;
            return res.Value.GetObjectIds();
        }

        /// <summary>State of one GARVORIA invocation.</summary>
        internal sealed class ArraySession
        {
            private readonly Document doc;
            private readonly Database db;
            private readonly Editor ed;
            private readonly ObjectId[] ids;
            private readonly bool mosaic;

            /// <summary>
            /// UCS-to-world matrix captured once. Every UCS point in this class is turned into
            /// world coordinates with TransformBy(ucs).
            /// </summary>
            private readonly Matrix3d ucs;
            /// <summary>
            /// Extents of the source objects in UCS coordinates. When IsEmpty is true, the
            /// group-centre defaults and the Gap option are disabled.
            /// </summary>
            private readonly Box2 srcBox;
            /// <summary>
            /// Current array layout. It starts from the stored "Mode" setting and changes through
            /// the Array/Line/Skew keywords.
            /// </summary>
            private ArrayMode mode;
            /// <summary>
            /// Image used by mosaic runs. It is null until EnsureImage loads one.
            /// </summary>
            private MosaicImage image;
            /// <summary>
            /// Optional clip boundary in UCS coordinates; null means no clipping.
            /// </summary>
            private Region2 clip;
            /// <summary>
            /// Text pattern to number in the copies. Null means numbering is off, which also forces
            /// a non-associative build.
            /// </summary>
            private string numberSeed;

            public ArraySession(Document doc, ObjectId[] ids, bool mosaic)
            {
                this.doc = doc;
                db = doc.Database;
                ed = doc.Editor;
                this.ids = ids;
                this.mosaic = mosaic;
                // Captured at construction, so a UCS change made during the prompts does not
                // affect this session.
                ucs = ed.CurrentUserCoordinateSystem;
                // The sources are opened read-only only to measure them. Ids that do not open as
                // an Entity are dropped by the Where filter.
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ents = ids.Select(i => tr.GetObject(i, OpenMode.ForRead) as Entity)
                        .Where(e => e != null).ToList();
                    srcBox = AcadUtil.ExtentsUcs(ents, ucs);
                    tr.Commit();
                }

                // The stored mode is clamped to 0..2 before the cast; a stored 5 becomes 2 and a
                // stored -3 becomes 0.
                mode = (ArrayMode)Math.Max(0, Math.Min(2, S.Get("Mode", 0)));
            }

            /// <summary>
            /// Read on every access. An explicit "Assoc" setting of 0 or 1 wins; the default -1
            /// falls back to the ARRAYASSOCIATIVITY system variable, and 1 is used if reading that
            /// variable throws.
            /// </summary>
            private bool Assoc
            {
                get
                {
                    var v = S.Get("Assoc", -1);
                    if (v < 0)
                        try
                        {
                            v = Convert.ToInt32(Application.GetSystemVariable("ARRAYASSOCIATIVITY"));
                        }
                        catch
                        {
                            v = 1;
                        }

                    return v != 0;
                }
            }

            /// <summary>
            /// Mode label shown in the base-point prompt. Any mode other than Rect or Line is shown
            /// as the skew grid label.
            /// </summary>
            private string ModeName => mode == ArrayMode.Rect
                ? L.T("lưới chữ nhật", "rectangular")
                : mode == ArrayMode.Line ? L.T("một hàng", "line") : L.T("lưới xiên", "skew grid");

            // ------------------------------------------------------------------
            // Main command flow

            public void Run(bool repeatLast)
            {
                // Mosaic runs need an image before anything else; with none loaded and the dialog
                // cancelled, the command ends.
                if (mosaic && !EnsureImage(false)) return;

                Point3d basePt;
                // Loops until a base point is chosen. Mode and settings keywords re-prompt, Polar
                // and Path hand off to their own flows, and any other status ends the run.
                while (true)
                {
                    var po = new PromptPointOptions(L.T(
                        "\nĐiểm gốc [" + ModeName + "] hoặc ",
                        "\nBase point [" + ModeName + "] or "));
                    // Replay mode offers no keywords, so the stored grid is the only possible
                    // result.
                    if (!repeatLast)
                        foreach (var k in new[] { "Array", "Line", "Skew", "Polar", "Path", "Settings" })
                            po.Keywords.Add(k);
                    po.AppendKeywordsToMessage = true;
                    // Enter is accepted only when the extents are known, because the group centre
                    // is the default.
                    if (!srcBox.IsEmpty)
                    {
                        po.AllowNone = true;
                        po.Message += L.T(" <tâm nhóm>", " <group center>");
                    }

                    var base1 = ed.GetPoint(po);
                    if (base1.Status == PromptStatus.None && !srcBox.IsEmpty)
                    {
                        // The group centre is in UCS coordinates, and its elevation is set to 0.
                        basePt = AcadUtil.ToP3(srcBox.Center, 0);
                        break;
                    }

                    if (base1.Status == PromptStatus.OK)
                    {
                        basePt = base1.Value;
                        break;
                    }

                    // Escape or any other non-point, non-keyword status cancels the command.
                    if (base1.Status != PromptStatus.Keyword) return;
                    switch (base1.StringResult)
                    {
                        case "Array": SetMode(ArrayMode.Rect); continue;
                        case "Line": SetMode(ArrayMode.Line); continue;
                        case "Skew": SetMode(ArrayMode.Skew); continue;
                        // Polar and Path do not come back to the grid flow; the session ends when
                        // they finish.
                        case "Polar": RunPolar(); return;
                        case "Path": RunPath(); return;
                        case "Settings": SettingsMenu(); continue;
                    }
                }

                // The base point is reduced to 2D UCS coordinates for planning, so its Z is
                // dropped.
                V2 baseUcs = AcadUtil.ToV2(basePt);
                if (repeatLast)
                {
                    RepeatLast(baseUcs);
                    return;
                }

                ArrayJig jig;
                // The jig gets its own read-only copy of the source entities for the preview. It
                // is disposed by the using block below.
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    jig = new ArrayJig(
                        ids.Select(i => tr.GetObject(i, OpenMode.ForRead) as Entity).Where(e => e != null).ToList(),
                        ucs, baseUcs, srcBox);
                    tr.Commit();
                }

                using (jig)
                {
                    // In mosaic mode the preview uses EntityColorAt while the final build uses
                    // ColorAt from the same image.
                    if (mosaic) jig.CellColor = (g, r, c) => image.EntityColorAt(g, r, c);
                    // The stages run in a fixed order: spacing, then the row vector (skew only),
                    // then count. Each one returns false on cancel, which ends the command without
                    // building.
                    if (!AskSpacing(jig, basePt)) return;
                    if (mode == ArrayMode.Skew && !AskRowVector(jig, basePt)) return;
                    if (!AskCount(jig, basePt, out GridPlan plan)) return;
                    Build(baseUcs, plan);
                }
            }

            private void SetMode(ArrayMode m)
            {
                mode = m;
                S.Set("Mode", (int)m);
            }

            /// <summary>
            /// Builds the drag prompt options. The UCS base point is converted to world coordinates
            /// because the jig's rubber-band line is drawn from BasePoint.
            /// </summary>
            private JigPromptPointOptions JigOpt(string msg, string kws, Point3d baseUcs)
            {
                var o = new JigPromptPointOptions(msg)
                {
                    UserInputControls = UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates
                                                                               | UserInputControls.GovernedByOrthoMode
                                                                               | UserInputControls.GovernedByUCSDetect
                };
                o.BasePoint = baseUcs.TransformBy(ucs);
                o.UseBasePoint = true;
                o.Cursor = CursorType.RectangularCursor;
                o.AppendKeywordsToMessage = true;
                // Keywords are given as one space-separated string; an empty string adds none.
                if (!string.IsNullOrEmpty(kws))
                    foreach (var k in kws.Split(' ')) o.Keywords.Add(k);
                return o;
            }

            /// <summary>
            /// First drag stage: sets the spacing step or, through Gap, derives it from the object
            /// size. Returns false only on cancel.
            /// </summary>
            private bool AskSpacing(ArrayJig jig, Point3d baseUcs)
            {
                while (true)
                {
                    // Mode, stage and drag state are reset on every pass, because a keyword can
                    // change the mode between passes.
                    jig.Mode = mode;
                    jig.Stage = JigStage.Spacing;
                    jig.ResetDrag();
                    // The offered keywords leave out the current mode. Gap is offered only in Rect
                    // and Line modes.
                    var kws = mode == ArrayMode.Rect ? "Line Skew Gap"
                        : mode == ArrayMode.Line ? "Array Skew Gap" : "Array Line";
                    var msg = mode == ArrayMode.Rect
                        ? L.T("\nĐiểm thứ hai (bước X, Y) hoặc ", "\nSecond point (X, Y spacing) or ")
                        : L.T("\nĐiểm thứ hai (bước và hướng cột) hoặc ", "\nSecond point (column spacing & direction) or ");
                    jig.Options = JigOpt(msg, kws, baseUcs);

                    var res = ed.Drag(jig);
                    if (res.Status == PromptStatus.OK)
                    {
                        // A pick that gives a zero-length jig.U (within 1e-12) is ignored, and the
                        // user is asked again.
                        if (!jig.U.IsZero(1e-12)) return true;
                        continue; // zero-length input
                    }

                    // Any status other than OK or Keyword, such as Escape or Enter with no point,
                    // cancels.
                    if (res.Status != PromptStatus.Keyword) return false;
                    switch (res.StringResult)
                    {
                        case "Array": SetMode(ArrayMode.Rect); continue;
                        case "Line": SetMode(ArrayMode.Line); continue;
                        case "Skew": SetMode(ArrayMode.Skew); continue;
                        // Gap sets the spacing from the measured source size plus the typed gap. A
                        // negative gap makes the copies overlap, and zero makes them touch.
                        case "Gap":
                            if (srcBox.IsEmpty)
                            {
                                ed.WriteMessage(L.T("\nKhông đo được kích thước đối tượng.",
                                    "\nCannot measure the objects."));
                                continue;
                            }

                            var dgo = new PromptDistanceOptions(
                                L.T("\nKhe hở giữa các đối tượng", "\nGap between objects"))
                            {
                                DefaultValue = S.Get("Gap", 0.0),
                                UseDefaultValue = true,
                                AllowNegative = true,
                                AllowZero = true
                            };
                            var dg = ed.GetDistance(dgo);
                            if (dg.Status != PromptStatus.OK) return false;
                            S.Set("Gap", dg.Value);
                            // The column step always lies along the UCS X axis. Only Rect mode
                            // also gets a Y step from the height, so Line and Skew start with V at
                            // zero.
                            jig.U = new V2(ArrayPlanner.GapSpacing(srcBox.Width, dg.Value, 1), 0);
                            jig.V = mode == ArrayMode.Rect
                                ? new V2(0, ArrayPlanner.GapSpacing(srcBox.Height, dg.Value, 1))
                                : V2.Zero;
                            // If both steps come out zero, the Gap option is offered again rather
                            // than accepting a grid with no spacing.
                            if (jig.U.IsZero(1e-12) && jig.V.IsZero(1e-12)) continue;
                            break;
                    }

                    // If the column step is zero but the row step is not, the row step moves into
                    // U. This keeps the rule that U is non-zero for the later stages.
                    if (jig.U.IsZero(1e-12)) { jig.U = jig.V; jig.V = V2.Zero; }

                    return true;
                }
            }

            /// <summary>
            /// Skew-only stage: a second drag sets the row step V from the same base point. V is
            /// cleared first so the preview starts with no rows.
            /// </summary>
            private bool AskRowVector(ArrayJig jig, Point3d baseUcs)
            {
                jig.Stage = JigStage.RowVector;
                jig.ResetDrag();
                jig.V = V2.Zero;
                jig.Options = JigOpt(
                    L.T("\nĐiểm xác định bước và hướng hàng: ", "\nPoint for row spacing & direction: "), "", baseUcs);
                return ed.Drag(jig).Status == PromptStatus.OK;
            }

            /// <summary>
            /// Last drag stage: drag out the count, or set it exactly with Size or Fit. Other
            /// keywords change options and ask again. On success, plan holds a grid with more than
            /// one item.
            /// </summary>
            private bool AskCount(ArrayJig jig, Point3d baseUcs, out GridPlan plan)
            {
                plan = new GridPlan(1, 1, jig.U, jig.V);
                // With V at zero, Size asks for a single number of items instead of rows,columns.
                var single = jig.V.IsZero(1e-12);
                while (true)
                {
                    jig.Stage = JigStage.Count;
                    jig.ResetDrag();
                    // The preview plan is reset to one item on each pass, so a keyword detour does
                    // not keep the old drag.
                    jig.Plan = new GridPlan(1, 1, jig.U, jig.V);
                    // Image is offered only in mosaic mode.
                    var kws = "Size Fit Spacing Assoc Number Clip" + (mosaic ? " Image" : "");
                    // The prompt shows the active options. Mosaic hides the assoc tag because
                    // mosaic builds are never associative.
                    var assocOn = mosaic ? "" : Assoc ? L.T(" [liên kết]", " [assoc]") : L.T(" [rời]", " [separate]");
                    var numOn = numberSeed != null ? L.T(" [đánh số " + numberSeed + "]", " [numbering " + numberSeed + "]") : "";
                    var clipOn = clip != null ? L.T(" [cắt theo vùng]", " [clipped]") : "";
                    jig.Options = JigOpt(L.T(
                        "\nKéo để chọn số lượng" + assocOn + numOn + clipOn + " hoặc ",
                        "\nDrag to set the count" + assocOn + numOn + clipOn + " or "), kws, baseUcs);
                    var res = ed.Drag(jig);
                    // Enter after some dragging accepts the previewed count, just like a click.
                    if (res.Status == PromptStatus.OK || (res.Status == PromptStatus.None && jig.HasDrag))
                    {
                        plan = jig.Plan;
                        // A plan of only the source item adds nothing, so the count is asked for
                        // again.
                        if (plan.Count <= 1)
                        {
                            ed.WriteMessage(L.T("\nChưa có phần tử nào được thêm.", "\nNo items added."));
                            continue;
                        }
                        return true;
                    }

                    if (res.Status != PromptStatus.Keyword) return false;
                    switch (res.StringResult)
                    {
                        // Typed sizes are stored under "Number" or "Size" depending on the grid
                        // shape, so each shape keeps its own default.
                        case "Size":
                            var stp = new PromptStringOptions(single
                                ? L.T("\nSố phần tử: ", "\nNumber of items: ")
                                : L.T("\nSố Hàng,Cột (vd 3,5): ", "\nRows,Columns (e.g. 3,5): "))
                            {
                                AllowSpaces = false,
                                DefaultValue = S.Get(single ? "Number" : "Size",
                                    single ? "10" : "2,2"),
                                UseDefaultValue = true
                            };
                            var st = ed.GetString(stp);
                            if (st.Status != PromptStatus.OK) return false;
                            // Invalid text, for example 0 or more than 10000 on one axis, shows
                            // the limits and asks again.
                            if (!SizeParser.TryParse(st.StringResult, single,
                                    out int rows, out int cols, out string norm))
                            {
                                ed.WriteMessage(L.T(
                                    "\nKích thước không hợp lệ (1..10000 mỗi chiều, tổng ≤ 1000000).",
                                    "\nInvalid size (1..10000 per axis, total ≤ 1000000)."));
                                continue;
                            }

                            // The raw input is stored, not the normalised form returned by the
                            // parser.
                            S.Set(single ? "Number" : "Size", st.StringResult);
                            var v = jig.V;
                            // If several rows are asked for on a single-direction spacing, the
                            // rows use U.Perp. With the same length as U, this gives a square
                            // grid.
                            if (v.IsZero(1e-12) && rows > 1) v = jig.U.Perp;
                            plan = new GridPlan(rows, cols, jig.U, v);
                            return true;
                        // Fit places the last item at a picked point. For example, a distance of
                        // 100 with 5 items gives a step that ArrayPlanner.FitStep computes from d
                        // and 5, and the result is always a single row.
                        case "Fit":
                            var pst = new PromptPointOptions(
                                L.T("\nĐiểm cuối (phần tử cuối nằm ở đây): ", "\nEnd point (last item goes here): "))
                            {
                                UseBasePoint = true,
                                BasePoint = baseUcs
                            };
                            var pe = ed.GetPoint(pst);
                            if (pe.Status != PromptStatus.OK) return false;
                            var cno = new PromptIntegerOptions(
                                L.T("\nSố phần tử (gồm cả gốc): ", "\nNumber of items (including source): "))
                            {
                                DefaultValue = S.Get("FitCount", 5),
                                UseDefaultValue = true,
                                LowerLimit = 2,
                                UpperLimit = SizeParser.MaxPerAxis
                            };
                            var cn = ed.GetInteger(cno);
                            if (cn.Status != PromptStatus.OK) return false;
                            S.Set("FitCount", cn.Value);
                            // Both points are in UCS coordinates, so d is the UCS offset from the
                            // base to the end point.
                            var d = AcadUtil.ToV2(pe.Value) - AcadUtil.ToV2(baseUcs);
                            // An end point on the base point gives no direction, so the count
                            // prompt comes back.
                            if (d.IsZero(1e-12)) continue;
                            plan = new GridPlan(1, cn.Value, ArrayPlanner.FitStep(d, cn.Value), V2.Zero);
                            return true;
                        // Exact spacing values keep the current directions and change only the
                        // step lengths. Single is recomputed because V may have been set.
                        case "Spacing":
                            if (!AskSpacingValues(jig)) return false;
                            single = jig.V.IsZero(1e-12);
                            break;
                        // Stores an explicit 0 or 1, which from then on overrides the
                        // ARRAYASSOCIATIVITY fallback in Assoc.
                        case "Assoc":
                            var ko = new PromptKeywordOptions(L.T("\nMảng liên kết (sửa được bằng ARRAYEDIT)? ",
                                    "\nAssociative array? "));
                            ko.Keywords.Add("Yes");
                            ko.Keywords.Add("No");
                            ko.Keywords.Default = Assoc ? "Yes" : "No";
                            var kr = ed.GetKeywords(ko);
                            if (kr.Status != PromptStatus.OK) return false;
                            S.Set("Assoc", kr.StringResult == "Yes" ? 1 : 0);
                            break;
                        case "Number":
                            if (!AskNumbering()) return false;
                            break;
                        // Image forces a new file choice; if it fails, the previous image stays.
                        case "Image":
                            if (mosaic) EnsureImage(true);
                            break;
                        // Clip returns false only on cancel; a curve that cannot be used leaves
                        // the earlier clip as it was.
                        case "Clip":
                            if (!AskClip()) return false;
                            break;
                    }
                }
            }

            /// <summary>
            /// Asks for exact step lengths and keeps the current directions. Returns false if any
            /// distance prompt is cancelled, and in that case U and V are left unchanged.
            /// </summary>
            private bool AskSpacingValues(ArrayJig jig)
            {
                if (mode == ArrayMode.Rect && !jig.V.IsZero(1e-12))
                {
                    if (!AskDist(L.T("\nBước theo X", "\nX spacing"), Math.Abs(jig.U.X + jig.U.Y), out var ax)) return false;
                    if (!AskDist(L.T("\nBước theo Y", "\nY spacing"), Math.Abs(jig.V.Y), out var ay)) return false;
                    // Scaling the unit vectors keeps each step's direction; for example a U of
                    // (3,4) with X spacing 10 becomes (6,8).
                    jig.U = jig.U.Normalized() * ax;
                    jig.V = jig.V.Normalized() * ay;
                    return true;
                }

                // Line and Skew grids, and Rect grids with no row step, are asked for a column
                // length and, if a row step exists, a row length.
                if (!AskDist(L.T("\nBước cột", "\nColumn spacing"), jig.U.Length, out var c))
                    return false;
                jig.U = jig.U.Normalized() * c;
                if (!jig.V.IsZero(1e-12))
                {
                    if (!AskDist(L.T("\nBước hàng", "\nRow spacing"), jig.V.Length, out var rr)) return false;
                    jig.V = jig.V.Normalized() * rr;
                }

                return true;
            }

            /// <summary>
            /// Distance prompt whose default is the current value. Zero and negative values are
            /// refused. On cancel, val keeps the default and the method returns false.
            /// </summary>
            private bool AskDist(string msg, double def, out double val)
            {
                val = def;
                var o = new PromptDistanceOptions(msg) { DefaultValue = def, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
                var r = ed.GetDistance(o);
                if (r.Status != PromptStatus.OK) return false;
                val = r.Value;
                return true;
            }

            /// <summary>
            /// Sets the numbering pattern, the order and the step. Returns false on cancel; "." or
            /// an empty answer turns numbering off without further prompts.
            /// </summary>
            private bool AskNumbering()
            {
                var seed = new PromptStringOptions(L.T(
                    "\nChuỗi mẫu cần đánh số (vd 1, C01, A, P{N:000}; \".\" = tắt): ",
                    "\nText to number (e.g. 1, C01, A, P{N:000}; \".\" = off): "))
                {
                    AllowSpaces = true,
                    DefaultValue = S.Get("NumSeed", "1"),
                    UseDefaultValue = true
                };
                var sres = ed.GetString(seed);
                if (sres.Status != PromptStatus.OK) return false;
                var s = sres.StringResult.Trim();
                // The input is trimmed first, so an answer of only spaces also turns numbering
                // off.
                if (s == "." || s == "")
                {
                    numberSeed = null;
                    return true;
                }

                S.Set("NumSeed", s);
                var ko = new PromptKeywordOptions(L.T("\nThứ tự đánh số ", "\nNumbering order "));
                ko.Keywords.Add("Row");
                ko.Keywords.Add("Column");
                // NumOrder is stored as 0 for Row and 1 for Column; Build maps it the same way.
                ko.Keywords.Default = S.Get("NumOrder", 0) == 0 ? "Row" : "Column";
                ko.AppendKeywordsToMessage = true;
                var kr = ed.GetKeywords(ko);
                if (kr.Status != PromptStatus.OK) return false;
                S.Set("NumOrder", kr.StringResult == "Row" ? 0 : 1);
                // Zero is refused, so each numbered copy differs from the one before it.
                var io = new PromptIntegerOptions(L.T("\nBước tăng: ", "\nIncrement: "))
                {
                    DefaultValue = S.Get("NumStep", 1), UseDefaultValue = true, AllowZero = false
                };
                var ir = ed.GetInteger(io);
                if (ir.Status != PromptStatus.OK) return false;
                S.Set("NumStep", ir.Value);

                // Counts the source texts whose content equals the pattern. With zero matches the
                // pattern is still kept, and only a warning is shown.
                int targets = ArrayBuilder.CountLabelTargets(db, ids, s);
                if (targets == 0)
                    ed.WriteMessage(L.T("\nCảnh báo: không có Text/MText/Attribute nào trong nhóm nguồn có nội dung đúng \"" + s + "\".",
                        "\nWarning: no Text/MText/Attribute in the source equals \"" + s + "\"."));
                else
                    ed.WriteMessage(L.T("\n" + targets + " chữ sẽ được đánh số; mảng sẽ tạo dạng rời.",
                        "\n" + targets + " text(s) will be numbered; the array will be non-associative."));
                numberSeed = s;
                return true;
            }

            /// <summary>
            /// Picks the clip boundary and turns it into a Region2 in UCS coordinates. Enter clears
            /// the clip. Returns false only on cancel.
            /// </summary>
            private bool AskClip()
            {
                var po = new PromptEntityOptions(L.T(
                    "\nChọn đường bao kín để cắt mảng (Enter = bỏ cắt): ",
                    "\nSelect a closed boundary to clip the array (Enter = none): "))
                {
                    AllowNone = true
                };
                po.SetRejectMessage(L.T("\nPhải là đường cong.", "\nMust be a curve."));
                // Only curves can be picked; whether the curve is closed is left to the region
                // conversion.
                po.AddAllowedClass(typeof(Curve), false);
                var res = ed.GetEntity(po);
                if (res.Status == PromptStatus.None)
                {
                    clip = null;
                    return true;
                }
                if (res.Status != PromptStatus.OK) return false;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var c = (Curve)tr.GetObject(res.ObjectId, OpenMode.ForRead);
                    var r = new Region2();
                    bool ok;
                    // With a non-world UCS, a temporary copy is moved into UCS space and disposed
                    // afterwards. This keeps the clip in the same coordinates as the grid plan.
                    if (ucs.IsEqualTo(Matrix3d.Identity))
                        ok = AcadUtil.TryRegionFromCurve(c, r, ChordTol(c));
                    else
                        using (var local = (Curve)c.GetTransformedCopy(ucs.Inverse()))
                            ok = AcadUtil.TryRegionFromCurve(local, r, ChordTol(local));
                    tr.Commit();
                    // A failed conversion, or one that gives no rings, keeps the previous clip and
                    // still returns true, so the count prompt continues.
                    if (!ok || r.Rings.Count == 0)
                    {
                        ed.WriteMessage(L.T("\nKhông dựng được vùng từ đường đã chọn.", "\nCannot build a region from that curve."));
                        return true;
                    }
                    clip = r;
                }
                return true;
            }

            /// <summary>
            /// Chord tolerance for turning arcs into segments: 1e-4 of the extents diagonal, at
            /// least 1e-6. A diagonal of 100 gives 0.01, and a diagonal of 0.001 is raised to 1e-6.
            /// If the extents cannot be read, 1e-3 is used.
            /// </summary>
            private static double ChordTol(Curve c)
            {
                try
                {
                    var ext = c.GeometricExtents;
                    return Math.Max(1e-6, ext.MinPoint.DistanceTo(ext.MaxPoint) * 1e-4);
                }
                catch
                {
                    return 1e-3;
                }
            }

            /// <summary>
            /// Makes sure a mosaic image is loaded and returns whether one is available. With
            /// forceAsk it always shows the file dialog; without it, an image already loaded is
            /// reused.
            /// </summary>
            private bool EnsureImage(bool forceAsk)
            {
                var stored = S.Get("ImagePath", "");
                if (!forceAsk && image != null) return true;
                // The dialog is skipped when the stored path still exists, so a new session
                // reloads the last image silently.
                if (forceAsk || !System.IO.File.Exists(stored))
                {
                    var dlg = new OpenFileDialog(
                        L.T("Chọn ảnh ghép hình", "Select mosaic image"),
                        stored, "png;jpg;jpeg;bmp;gif", "GARVORIAImage",
                        OpenFileDialog.OpenFileDialogFlags.AllowAnyExtension);
                    // On cancel or a failed load, the result depends on whether an earlier image
                    // is still loaded.
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return image != null;
                    stored = dlg.Filename;
                }

                var img = MosaicImage.Load(stored);
                if (img == null)
                {
                    ed.WriteMessage(L.T("\nKhông đọc được ảnh: ", "\nCannot read image: ") + stored);
                    return image != null;
                }

                // The path is stored only after a successful load, so a bad file never becomes the
                // default.
                S.Set("ImagePath", stored);
                image = img;
                ed.WriteMessage("\nQARF: " + System.IO.Path.GetFileName(stored) +
                                " (" + img.Width + "×" + img.Height + ")");
                return true;
            }

            /// <summary>
            /// Builds the grid, stores it for QARL and reports the result. A declined large-build
            /// prompt stops before anything is created or stored.
            /// </summary>
            private void Build(V2 baseUcs, GridPlan plan)
            {
                // Mosaic colouring and numbering each force separate objects, whatever the Assoc
                // setting says.
                var opt = new BuildOptions
                {
                    Associative = Assoc && !mosaic && numberSeed == null,
                    ClipUcs = clip,
                    NumberSeed = numberSeed,
                    NumberOrder = S.Get("NumOrder", 0) == 0 ? NumberOrder.Row : NumberOrder.Column,
                    NumberStep = S.Get("NumStep", 1)
                };
                if (mosaic)
                {
                    // The image is copied to a local so the colour callback keeps the image chosen
                    // at this point.
                    var img = image;
                    opt.CellColor = (g, r, c) => img.ColorAt(g, r, c);
                }

                // Separate builds above 200000 objects need confirmation, and No is the default.
                // For example, a 500×500 plan of one object gives 250000.
                if (!opt.Associative && plan.Count * ids.Length > 200000L)
                {
                    var ok = new PromptKeywordOptions(L.T(
                        "\nSẽ tạo " + (plan.Count * ids.Length) + " đối tượng rời, tiếp tục? ",
                        "\nThis creates " + (plan.Count * ids.Length) + " separate objects. Continue? "));
                    ok.Keywords.Add("Yes");
                    ok.Keywords.Add("No");
                    ok.Keywords.Default = "No";
                    var r = ed.GetKeywords(ok);
                    if (r.Status != PromptStatus.OK || r.StringResult != "Yes") return;
                }

                var sw = Stopwatch.StartNew();
                var res = ArrayBuilder.Grid(db, ids, ucs, baseUcs, plan, srcBox, opt);
                // Saved only after ArrayBuilder.Grid returns, so a build that throws leaves the
                // previous QARL grid in place.
                SaveLast(plan);
                Report(res, plan, sw.ElapsedMilliseconds);
            }

            /// <summary>
            /// Writes one summary line with the count, the size, the clipped count, whether the
            /// array is associative and the elapsed time, then selects the result.
            /// </summary>
            private void Report(BuildResult res, GridPlan plan, long ms)
            {
                // Single-row plans are shown as a plain count; others as rows×columns.
                var size = plan.Rows > 1 ? plan.Rows + "×" + plan.Cols : plan.Cols.ToString();
                ed.WriteMessage(L.T(
                    "\nGARVORIA: " + res.Items + " phần tử (" + size + ")",
                    "\nGARVORIA: " + res.Items + " items (" + size + ")") +
                    (res.Skipped > 0 ? L.T(", bỏ " + res.Skipped + " ngoài vùng", ", " + res.Skipped + " clipped") : "") +
                    (res.ArrayId.IsNull ? "" : L.T(", mảng liên kết", ", associative")) +
                    " – " + ms + " ms. cadtools.example");
                Select(res);
            }

            /// <summary>
            /// Leaves the new array, or the new objects, selected after the command. If there are
            /// more than 50000 separate objects, nothing is selected. Selection errors are ignored
            /// because the build has already finished.
            /// </summary>
            private void Select(BuildResult res)
            {
                try
                {
                    if (!res.ArrayId.IsNull) ed.SetImpliedSelection(new[] { res.ArrayId });
                    else if (res.Created.Count > 0 && res.Created.Count <= 50000) ed.SetImpliedSelection(res.Created.ToArray());
                }
                catch
                {
                }
            }

            /// <summary>
            /// Stores the plan field by field so RepeatLast can build it again; each step vector is
            /// stored as separate X and Y values.
            /// </summary>
            private void SaveLast(GridPlan plan)
            {
                S.Set("LastRows", plan.Rows);
                S.Set("LastCols", plan.Cols);
                S.Set("LastUX", plan.ColStep.X);
                S.Set("LastUY", plan.ColStep.Y);
                S.Set("LastVX", plan.RowStep.X);
                S.Set("LastVY", plan.RowStep.Y);
            }

            /// <summary>
            /// Rebuilds the stored grid at a new base point with the current options.
            /// </summary>
            private void RepeatLast(V2 baseUcs)
            {
                var rows = S.Get("LastRows", 0);
                var cols = S.Get("LastCols", 0);
                // No stored grid, or a stored 1×1 grid, means there is nothing to repeat. The
                // product is computed as long so large sizes cannot overflow.
                if (rows < 1 || cols < 1 || (long)rows * cols <= 1)
                {
                    ed.WriteMessage(L.T("\nChưa có lần chạy GARVORIA trước. Hãy dùng GARVORIA.", "\nNo previous GARVORIA run. Use GARVORIA first."));
                    return;
                }

                var plan = new GridPlan(rows, cols,
                    new V2(S.Get("LastUX", 0.0), S.Get("LastUY", 0.0)),
                    new V2(S.Get("LastVX", 0.0), S.Get("LastVY", 0.0)));
                ed.WriteMessage(L.T("\nLặp lại: ", "\nRepeat: ") + plan + " " + plan.ColStep + " " + plan.RowStep);
                Build(baseUcs, plan);
            }

            /// <summary>
            /// Polar flow. The count includes the source, the fill angle cannot be zero, and each
            /// answer becomes the next default.
            /// </summary>
            private void RunPolar()
            {
                var pc = ed.GetPoint(L.T("\nTâm mảng tròn: ", "\nCenter of polar array: "));
                if (pc.Status != PromptStatus.OK) return;
                var io = new PromptIntegerOptions(L.T("\nSố phần tử (gồm cả gốc): ", "\nNumber of items (including source): "))
                {
                    DefaultValue = S.Get("PolarCount", 6), UseDefaultValue = true, LowerLimit = 2, UpperLimit = 100000
                };
                var n = ed.GetInteger(io);
                if (n.Status != PromptStatus.OK) return;
                S.Set("PolarCount", n.Value);
                var ao = new PromptDoubleOptions(L.T("\nGóc rải (độ, âm = cùng chiều kim đồng hồ): ", "\nAngle to fill (deg, negative = clockwise): "))
                {
                    DefaultValue = S.Get("PolarFill", 360.0), UseDefaultValue = true, AllowZero = false
                };
                var a = ed.GetDouble(ao);
                if (a.Status != PromptStatus.OK) return;
                S.Set("PolarFill", a.Value);
                var ko = new PromptKeywordOptions(L.T("\nXoay đối tượng theo vòng? ", "\nRotate items as copied? "));
                ko.Keywords.Add("Yes");
                ko.Keywords.Add("No");
                ko.Keywords.Default = S.Get("PolarRotate", true) ? "Yes" : "No";
                var kr = ed.GetKeywords(ko);
                if (kr.Status != PromptStatus.OK) return;
                S.Set("PolarRotate", kr.StringResult == "Yes");
                // pc.Value is in UCS. centerWcs is the same center in world coordinates.
                var centerWcs = pc.Value.TransformBy(ucs);
                // The reference point is the group centre, or, when the extents are unknown, the
                // polar centre itself. It is then converted to world coordinates like the centre.
                var baseUcs = (srcBox.IsEmpty ? AcadUtil.ToV2(pc.Value) : srcBox.Center);
                var sw = Stopwatch.StartNew();
                var res = ArrayBuilder.Polar(db, ids, ucs, centerWcs,
                    AcadUtil.ToP3(baseUcs, 0).TransformBy(ucs),
                    n.Value, a.Value, kr.StringResult == "Yes");
                ed.WriteMessage(L.T("\nGARVORIA tròn: ", "\nGARVORIA polar: ") + res.Items +
                                L.T(" phần tử – ", " items – ") + sw.ElapsedMilliseconds + " ms.");
                Select(res);
            }

            /// <summary>
            /// Path flow. It picks a curve that is not one of the sources, a base point on the
            /// objects, and then Divide by count or Measure by distance.
            /// </summary>
            private void RunPath()
            {
                var po = new PromptEntityOptions(L.T("\nChọn đường dẫn: ", "\nSelect path curve: "));
                po.SetRejectMessage(L.T("\nPhải là đường cong.", "\nMust be a curve."));
                po.AddAllowedClass(typeof(Curve), false);
                var pe = ed.GetEntity(po);
                if (pe.Status != PromptStatus.OK) return;
                // Using a source as the path is refused, because the path would be arrayed along
                // itself.
                if (ids.Contains(pe.ObjectId))
                {
                    ed.WriteMessage(L.T("\nĐường dẫn không được nằm trong nhóm rải.",
                        "\nThe path must not be one of the arrayed objects."));
                    return;
                }

                var bo = new PromptPointOptions(L.T(
                    "\nĐiểm gốc trên đối tượng (đặt lên đường) <tâm nhóm>: ",
                    "\nBase point on the objects <group center>: "))
                {
                    AllowNone = true
                };
                var bp = ed.GetPoint(bo);
                // Enter uses the group centre, or the UCS origin when the extents are unknown.
                if (bp.Status != PromptStatus.OK && bp.Status != PromptStatus.None) return;
                var basePt = bp.Status == PromptStatus.OK
                    ? bp.Value
                    : (srcBox.IsEmpty ? Point3d.Origin : AcadUtil.ToP3(srcBox.Center, 0));

                var ko = new PromptKeywordOptions(L.T("\nCách rải ", "\nMethod "));
                ko.Keywords.Add("Divide");
                ko.Keywords.Add("Measure");
                ko.Keywords.Default = S.Get("PathMethod", "Divide") == "Measure" ? "Measure" : "Divide";
                ko.AppendKeywordsToMessage = true;
                var kr = ed.GetKeywords(ko);
                if (kr.Status != PromptStatus.OK) return;
                S.Set("PathMethod", kr.StringResult);
                // Only one of these is set: Divide leaves spacing at 0, and Measure leaves count
                // at 0.
                var count = 0;
                var spacing = 0.0;
                if (kr.StringResult == "Divide")
                {
                    var io = new PromptIntegerOptions(L.T("\nSố phần tử trên đường: ", "\nNumber of items on the path: "))
                    {
                        DefaultValue = S.Get("PathCount", 10), UseDefaultValue = true, LowerLimit = 1, UpperLimit = 100000
                    };
                    var ir = ed.GetInteger(io);
                    if (ir.Status != PromptStatus.OK) return;
                    S.Set("PathCount", ir.Value);
                    count = ir.Value;
                }
                else
                {
                    if (!AskDist(L.T("\nKhoảng cách giữa các phần tử", "\nDistance between items"),
                            S.Get("PathSpacing", 10.0), out spacing)) return;
                    S.Set("PathSpacing", spacing);
                }

                var ao = new PromptKeywordOptions(L.T("\nXoay theo hướng đường? ", "\nAlign items to the path? "));
                ao.Keywords.Add("Yes");
                ao.Keywords.Add("No");
                ao.Keywords.Default = S.Get("PathAlign", true) ? "Yes" : "No";
                var ar = ed.GetKeywords(ao);
                if (ar.Status != PromptStatus.OK) return;
                S.Set("PathAlign", ar.StringResult == "Yes");
                var sw = Stopwatch.StartNew();
                BuildResult res;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var path = (Curve)tr.GetObject(pe.ObjectId, OpenMode.ForRead);
                    res = ArrayBuilder.Path(db, ids, ucs, basePt.TransformBy(ucs), path,
                        count, spacing, ar.StringResult == "Yes");
                    tr.Commit();
                }

                ed.WriteMessage(L.T("\nGARVORIA theo đường: ", "\nGARVORIA path: ") + res.Items +
                                L.T(" phần tử – ", " items – ") + sw.ElapsedMilliseconds + " ms.");
                Select(res);
            }

            /// <summary>
            /// Menu loop that keeps showing the current values until eXit, Enter or cancel.
            /// </summary>
            private void SettingsMenu()
            {
                while (true)
                {
                    var ko = new PromptKeywordOptions(L.T(
                        "\nCài đặt GARVORIA: liên kết=" + (Assoc ? "Có" : "Không") +
                        ", ngôn ngữ=" + S.Get("Lang", "AUTO") + " ",
                        "\nGARVORIA settings: assoc=" + (Assoc ? "Yes" : "No") +
                        ", language=" + S.Get("Lang", "AUTO") + " "));
                    ko.Keywords.Add("Assoc");
                    ko.Keywords.Add("Language");
                    ko.Keywords.Add("eXit");
                    ko.Keywords.Default = "eXit";
                    ko.AppendKeywordsToMessage = true;
                    var kr = ed.GetKeywords(ko);
                    if (kr.Status != PromptStatus.OK || kr.StringResult == "eXit") return;
                    // Flips the effective value. If the system variable was being used, the flip
                    // writes an explicit override.
                    if (kr.StringResult == "Assoc") S.Set("Assoc", Assoc ? 0 : 1);
                    else
                    {
                        var lk = new PromptKeywordOptions("\nLanguage / Ngôn ngữ ");
                        lk.Keywords.Add("Auto");
                        lk.Keywords.Add("Vietnamese");
                        lk.Keywords.Add("English");
                        lk.AppendKeywordsToMessage = true;
                        var lr = ed.GetKeywords(lk);
                        // Cancelling the language prompt leaves the language unchanged and goes
                        // back to the menu.
                        if (lr.Status == PromptStatus.OK)
                            L.SetMode(lr.StringResult == "Vietnamese" ? "VI"
                                : lr.StringResult == "English" ? "EN" : "AUTO");
                    }
                }
            }
        }
    }
}
