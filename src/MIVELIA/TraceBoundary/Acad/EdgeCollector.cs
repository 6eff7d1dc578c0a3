/*
 * Walks AutoCAD entities, including nested block contents and exploded regions, and turns each
 * usable curve into 2D segments that are either straight or bulged. Every segment is tagged with
 * an index into Sources, the top-level entity it came from. AddEntity filters each entity and
 * recurses through blocks and regions while carrying the combined transform. AddCurve maps lines,
 * arcs, circles and polylines straight to segments, and Sample breaks other curves into chords.
 * Emit passes each segment through a stack of Xclip regions that tracks the current block nesting,
 * then appends the result to Segs.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;

namespace MIVELIA.TraceBoundary.Acad
{
    /// <summary>
    /// ドローイング上の線分要素を再帰的に列挙し、線分モデルへ正規化する。
    ///
    /// 対応要素: Line / Arc / Circle / Polyline（bulge 含む）/ Polyline2d（線形のみ）/
    ///           Polyline3d（線形のみ）/ ブロック（入れ子を含む）/
    ///           Region（Explode で形状を抽出）/ その他の曲線（サンプリング）。
    /// 寸法・文字・ハッチ・引出線・点・Ray・Xline は除外する。
    /// 非表示・除外指定の要素と読み取れない曲線はスキップ件数を記録する。
    /// </summary>
    public sealed class EdgeCollector
    {
        /// <summary>
        /// Every GetObject call goes through this transaction, so the collector can only be used
        /// while the transaction is open.
        /// </summary>
        readonly Transaction tr;
        readonly CollectOptions opt;
        /// <summary>
        /// Caches whether each layer is hidden, keyed by layer id, so each LayerTableRecord is read
        /// at most once per collector.
        /// </summary>
        readonly Dictionary<ObjectId, bool> hidden = new Dictionary<ObjectId, bool>();
        /// <summary>
        /// Holds one clip region for each enclosing block reference that has an active Xclip,
        /// innermost last; Emit applies all of them.
        /// </summary>
        readonly List<ClipRegion> clips = new List<ClipRegion>();
        /// <summary>
        /// Reusable buffers that Emit swaps between while clipping, so no new lists are allocated
        /// for each segment.
        /// </summary>
        readonly List<Seg> clipA = new List<Seg>();
        readonly List<Seg> clipB = new List<Seg>();

        public readonly List<Seg> Segs = new List<Seg>();
        /// <summary>
        /// The src value on each segment is a position in this list; all segments from a block's
        /// nested contents share the block reference's index.
        /// </summary>
        public readonly List<ObjectId> Sources = new List<ObjectId>();
        /// <summary>
        /// Counts entities that were hidden, excluded or could not be read; annotation and
        /// non-curve entities are dropped without being counted.
        /// </summary>
        public int Skipped;

        public EdgeCollector(Transaction tr, CollectOptions opt = null)
        {
            this.tr = tr;
            this.opt = opt ?? new CollectOptions();
        }

        public void AddRange(IEnumerable<ObjectId> ids)
        {
            foreach (var id in ids)
            {
                // Ids that do not open as an Entity are passed over and get no Sources slot.
                var e = tr.GetObject(id, OpenMode.ForRead, false, true) as Entity;
                if (e == null)
                {
                    continue;
                }
                // The index is taken before the Add, so it equals the new entry's position in
                // Sources.
                int src = Sources.Count;
                Sources.Add(id);
                AddEntity(e, Matrix3d.Identity, false, src, 0);
            }
        }

        public void Add(Entity e)
        {
            int src = Sources.Count;
            Sources.Add(e.ObjectId);
            AddEntity(e, Matrix3d.Identity, false, src, 0);
        }

        /// <summary>
        /// Returns false when the option is off or the layer id is null; otherwise a layer counts
        /// as hidden when it is off or frozen.
        /// </summary>
        bool Hidden(ObjectId layerId)
        {
            if (!opt.SkipHiddenLayers || layerId.IsNull)
            {
                return false;
            }
            bool h;
            if (!hidden.TryGetValue(layerId, out h))
            {
                var ltr = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                hidden[layerId] = h = ltr.IsOff || ltr.IsFrozen;
            }
            return h;
        }

        void AddEntity(Entity e, Matrix3d xf, bool transformed, int src, int depth)
        {
            // This check comes first, so a hidden block reference also drops everything inside it,
            // and the whole block is counted as one skip.
            if (!e.Visible || Hidden(e.LayerId) || (opt.Exclude != null && opt.Exclude(e)))
            {
                Skipped++;
                return;
            }

            if (e is Hatch || e is DBText || e is MText || e is Dimension ||
                e is Leader || e is MLeader || e is DBPoint)
            {
                return;
            }

            var br = e as BlockReference;
            if (br != null)
            {
                // Table is excluded explicitly because it is a BlockReference subtype; depth
                // counts both block nesting and region explosion.
                if (!opt.IncludeBlocks || depth >= opt.MaxBlockDepth || br is Table)
                {
                    return;
                }
                // Composes the parent transform with this block's transform. For block A holding
                // block B, B's contents get xf·A·B.
                var m = xf * br.BlockTransform;
                var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                // The clip is pushed only for the time this block's contents are processed; the
                // finally block pops it, so the stack matches the nesting even if a child throws.
                var clip = opt.ApplyXclip && tr != null ? XclipOf(br, xf) : null;
                if (clip != null)
                {
                    clips.Add(clip);
                }
                try
                {
                    foreach (ObjectId id in btr)
                    {
                        var be = tr.GetObject(id, OpenMode.ForRead, false, true) as Entity;
                        // Attribute definitions inside the block definition are left out.
                        if (be != null && !(be is AttributeDefinition))
                        {
                            AddEntity(be, m, true, src, depth + 1);
                        }
                    }
                }
                finally
                {
                    if (clip != null)
                    {
                        clips.RemoveAt(clips.Count - 1);
                    }
                }
                return;
            }

            var rgn = e as Region;
            if (rgn != null)
            {
                // The pieces from Explode are new objects, so each one is disposed after it has
                // been processed.
                var col = new DBObjectCollection();
                try
                {
                    rgn.Explode(col);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    return;
                }
                foreach (DBObject dbo in col)
                {
                    var child = dbo as Entity;
                    if (child != null)
                    {
                        // The parent's transform and transformed flag are passed on unchanged,
                        // because exploding does not move the geometry.
                        AddEntity(child, xf, transformed, src, depth + 1);
                    }
                    dbo.Dispose();
                }
                return;
            }

            // Any entity that reaches this point without being a Curve is dropped without
            // counting.
            var cv = e as Curve;
            if (cv == null)
            {
                return;
            }

            // マトリクスに非一様スケールや剪断が含まれる場合は、ラスタライズする前に
            // 曲線そのものを変換する（円弧・スプラインをポリゴンで近似した後に変換すると
            // 概念線が実際に出力される形状とずれる）。
            // Rays and Xlines go on to AddCurve, which leaves them out like any other infinite line.
            if (transformed && !xf.IsUniscaledOrtho() && !(cv is Ray || cv is Xline))
            {
                Curve copy = null;
                try
                {
                    copy = cv.GetTransformedCopy(xf) as Curve;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // A curve that cannot take this transform is counted as skipped.
                    Skipped++;
                }
                if (copy != null)
                {
                    // The copy is already in outer coordinates, so it is sampled with the identity
                    // matrix; every curve type becomes chords on this path.
                    Sample(copy, Matrix3d.Identity, src);
                    copy.Dispose();
                }
                return;
            }
            // Only identity or uniformly scaled orthogonal matrices reach this call, and those
            // keep circles as circles, so arcs stay as bulges.
            AddCurve(cv, transformed ? xf : Matrix3d.Identity, src);
        }

        /// <summary>
        /// Transforms the point and then drops Z, which projects the result onto the XY plane.
        /// </summary>
        static Vec2 P(Point3d p, Matrix3d m)
        {
            var q = p.TransformBy(m);
            return new Vec2(q.X, q.Y);
        }

        void Line(Point3d a, Point3d b, Matrix3d m, int src)
        {
            Emit(new Seg(P(a, m), P(b, m), 0.0, src));
        }

        void Arc3(Point3d a, Point3d mid, Point3d b, Matrix3d m, int src)
        {
            Vec2 pa = P(a, m);
            Vec2 pm = P(mid, m);
            Vec2 pb = P(b, m);
            // The bulge is computed from the transformed points, so a mirroring matrix still gives
            // the correct arc direction.
            double bulge = Seg.BulgeFrom3(pa, pm, pb);
            Emit(new Seg(pa, pb, bulge, src));
        }

        void Emit(Seg s)
        {
            if (clips.Count == 0)
            {
                Segs.Add(s);
                return;
            }
            // 複数の Xclip は交差（ACAD_FILTER のチェーン順によらず結果が一定）。
            // 各空間フィルターを通し、出力を次の入力にする。
            clipA.Clear();
            clipA.Add(s);
            foreach (var clip in clips)
            {
                clipB.Clear();
                foreach (var x in clipA)
                {
                    // Clip appends the surviving pieces of x to clipB, possibly none or several;
                    // that output becomes the next region's input.
                    clip.Clip(x, clipB);
                }
                clipA.Clear();
                clipA.AddRange(clipB);
                if (clipA.Count == 0)
                {
                    // Stops as soon as one region removes everything, since no later region can
                    // bring pieces back.
                    return;
                }
            }
            Segs.AddRange(clipA);
        }

        /// <summary>指示された Xclip 空間フィルターを辞書から読み出してクリップ領域へ変換する（読めない・無効なら null）。</summary>
        ClipRegion XclipOf(BlockReference br, Matrix3d parent)
        {
            try
            {
                // Each missing link in the chain extension dictionary → ACAD_FILTER → SPATIAL →
                // enabled definition returns null, and the block is then processed unclipped.
                if (br.ExtensionDictionary.IsNull)
                {
                    return null;
                }
                var ext = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead, false, true) as DBDictionary;
                if (ext == null || !ext.Contains("ACAD_FILTER"))
                {
                    return null;
                }
                var filters = tr.GetObject(ext.GetAt("ACAD_FILTER"), OpenMode.ForRead, false, true) as DBDictionary;
                if (filters == null || !filters.Contains("SPATIAL"))
                {
                    return null;
                }
                var sf = tr.GetObject(filters.GetAt("SPATIAL"), OpenMode.ForRead, false, true) as SpatialFilter;
                if (sf == null)
                {
                    return null;
                }
                var def = sf.Definition;
                if (!def.Enabled)
                {
                    return null;
                }
                var pts = def.GetPoints();
                if (pts == null || pts.Count < 2)
                {
                    return null;
                }
                // Maps clip-space boundary points out to the coordinate space of the block
                // reference's parent, using the same parent matrix as the block's contents.
                var m = parent * br.BlockTransform * sf.OriginalInverseBlockTransform
                      * sf.ClipSpaceToWorldCoordinateSystemTransform;
                // 境界点は 2 点なら対角 2 点から作る長方形、それ以外は境界頂点の多角形。
                var corners = new List<Point2d>();
                if (pts.Count == 2)
                {
                    // For example, points (0,0) and (10,5) give the corners (0,0), (10,0), (10,5),
                    // (0,5).
                    corners.Add(pts[0]);
                    corners.Add(new Point2d(pts[1].X, pts[0].Y));
                    corners.Add(pts[1]);
                    corners.Add(new Point2d(pts[0].X, pts[1].Y));
                }
                else
                {
                    foreach (Point2d p in pts)
                    {
                        corners.Add(p);
                    }
                }
                var poly = new List<Vec2>();
                foreach (var p in corners)
                {
                    // Each boundary point is placed at the definition's elevation before it is
                    // transformed.
                    var w = new Point3d(p.X, p.Y, def.Elevation).TransformBy(m);
                    poly.Add(new Vec2(w.X, w.Y));
                }
                bool inverted = false;
                try
                {
                    // Inverted is read by reflection; if the property is missing or cannot be
                    // read, the clip stays non-inverted.
                    var prop = sf.GetType().GetProperty("Inverted");
                    inverted = prop != null && (bool)prop.GetValue(sf, null);
                }
                catch
                {
                    // 取得できない場合は通常のクリップ（標準）
                }
                var region = new ClipRegion(poly, inverted);
                // An invalid region yields null, so this block is processed without clipping.
                return region.IsValid ? region : null;
            }
            catch
            {
                // クリップ抽出に失敗したらクリップなしで継続（線を捨てるより囲いに混ざる方が安全側）
                return null;
            }
        }

        void AddCurve(Curve cv, Matrix3d m, int src)
        {
            try
            {
                var ln = cv as Line;
                if (ln != null)
                {
                    Line(ln.StartPoint, ln.EndPoint, m, src);
                    return;
                }

                var a = cv as Arc;
                if (a != null)
                {
                    // The arc's point at its middle parameter fixes which side the bulge falls on.
                    Arc3(a.StartPoint, a.GetPointAtParameter(0.5 * (a.StartParam + a.EndParam)), a.EndPoint, m, src);
                    return;
                }

                var c = cv as Circle;
                if (c != null)
                {
                    // The circle is split into two half arcs because a single arc whose start and
                    // end coincide cannot be described by a bulge. For parameters 0 to 2π, q is
                    // π/2, giving 0→π through π/2 and π→0 through 3π/2.
                    double t0 = c.StartParam;
                    double q = (c.EndParam - c.StartParam) / 4.0;
                    Arc3(c.GetPointAtParameter(t0), c.GetPointAtParameter(t0 + q),
                        c.GetPointAtParameter(t0 + 2 * q), m, src);
                    Arc3(c.GetPointAtParameter(t0 + 2 * q), c.GetPointAtParameter(t0 + 3 * q),
                        c.GetPointAtParameter(t0), m, src);
                    return;
                }

                var pl = cv as Polyline;
                if (pl != null)
                {
                    // バルジ付きの線を数値積分でサンプリングすると囲いが縮むため、
                    // 各分節のバルジから直接形状を定義する。
                    int segs = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                    for (int i = 0; i < segs; i++)
                    {
                        var p0 = pl.GetPoint3dAt(i);
                        var p1 = pl.GetPoint3dAt((i + 1) % pl.NumberOfVertices);
                        // Zero-length segments are skipped, because they would give no usable
                        // chord or bulge.
                        if (p0.IsEqualTo(p1))
                        {
                            continue;
                        }
                        double b = pl.GetBulgeAt(i);
                        if (b == 0.0)
                        {
                            Line(p0, p1, m, src);
                        }
                        else
                        {
                            // Parameter i+0.5 lies midway along segment i, which gives the third
                            // point for the bulge.
                            Arc3(p0, pl.GetPointAtParameter(i + 0.5), p1, m, src);
                        }
                    }
                    return;
                }

                var p2 = cv as Polyline2d;
                if (p2 != null && p2.PolyType == Poly2dType.SimplePoly)
                {
                    // パラメーターは頂点で整数（整数位置＝分節 i の始点）
                    int n2 = (int)Math.Round(p2.EndParam - p2.StartParam);
                    for (int i = 0; i < n2; i++)
                    {
                        var q0 = p2.GetPointAtParameter(p2.StartParam + i);
                        var q1 = p2.GetPointAtParameter(p2.StartParam + i + 1.0);
                        if (q0.IsEqualTo(q1))
                        {
                            continue;
                        }
                        var mid = p2.GetPointAtParameter(p2.StartParam + i + 0.5);
                        // The segment counts as straight when its parameter midpoint lies within
                        // 1e-9 times the chord length of the chord midpoint, with a floor of 1e-9.
                        // A 100-unit segment therefore allows 1e-7.
                        if (mid.DistanceTo(new Point3d((q0.X + q1.X) / 2, (q0.Y + q1.Y) / 2,
                            (q0.Z + q1.Z) / 2)) <= 1e-9 * Math.Max(1.0, q0.DistanceTo(q1)))
                        {
                            Line(q0, q1, m, src); // 線形分節は線のまま残す
                        }
                        else
                        {
                            Arc3(q0, mid, q1, m, src);
                        }
                    }
                    return;
                }

                var p3 = cv as Polyline3d;
                if (p3 != null && p3.PolyType == Poly3dType.SimplePoly)
                {
                    // Only straight segments are produced here; non-simple Polyline3d types go to
                    // Sample.
                    int n = (int)Math.Round(p3.EndParam - p3.StartParam);
                    for (int i = 0; i < n; i++)
                    {
                        Line(p3.GetPointAtParameter(p3.StartParam + i),
                            p3.GetPointAtParameter(p3.StartParam + i + 1.0), m, src);
                    }
                    return;
                }

                if (cv is Ray || cv is Xline)
                {
                    // 無限線は外側要素として採用しない
                    return;
                }

                Sample(cv, m, src);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Only AutoCAD exceptions are counted here; segments already emitted before the
                // failure are kept.
                Skipped++;
            }
        }

        void Sample(Curve cv, Matrix3d m, int src)
        {
            double len;
            try
            {
                len = cv.GetDistanceAtParameter(cv.EndParam);
            }
            catch
            {
                Skipped++;
                return;
            }
            // A zero-length curve adds nothing and is not counted as skipped.
            if (len <= 0)
            {
                return;
            }
            double tol = opt.CurveTolerance > 0 ? opt.CurveTolerance : 1e-6 * len;
            // Uses the sagitta relation c = √(8·r·s), with r taken as the radius of a circle whose
            // perimeter is len, floored at tol. For len=100 and the default tol of 1e-4, r≈15.92
            // and maxChord≈0.113, so n is 887.
            double maxChord = Math.Sqrt(8.0 * tol * Math.Max(len / (2.0 * Math.PI), tol));
            // The chord count is clamped to between 64 and 4096, whatever the length and
            // tolerance.
            int n = Math.Max(64, Math.Min(4096, (int)Math.Ceiling(len / maxChord)));
            var prev = cv.GetPointAtDist(0.0);
            for (int i = 1; i <= n; i++)
            {
                // The last point uses EndPoint exactly, so that rounding in the distance lookup
                // cannot leave a gap at the end.
                var p = i == n ? cv.EndPoint : cv.GetPointAtDist(len * i / n);
                if (!p.IsEqualTo(prev))
                {
                    // Coincident points are not joined, but prev still moves forward, so the next
                    // chord starts from the latest point.
                    Line(prev, p, m, src);
                }
                prev = p;
            }
            // Closes a closed curve whose last sampled point does not already coincide with its
            // start.
            if (cv.Closed && !prev.IsEqualTo(cv.StartPoint))
            {
                Line(prev, cv.StartPoint, m, src);
            }
        }
    }
}
