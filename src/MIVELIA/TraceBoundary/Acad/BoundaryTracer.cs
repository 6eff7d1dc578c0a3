using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace MIVELIA.TraceBoundary.Acad
{
    /// <summary>
    /// Traces closed areas around picked points from the drawing's geometry. The edges are read
    /// once, when the tracer is made, and every TraceAt works on that snapshot; the face finding
    /// itself is the pure PlanarTracer.
    /// </summary>
    public sealed class BoundaryTracer
    {
        readonly PlanarTracer faces;

        /// <summary>Number of edge pieces read from the drawing.</summary>
        public int EdgeCount { get; }

        /// <summary>
        /// Reads the edges of ids, or when ids is null of every entity in model space (modelSpace)
        /// or in the current space.
        /// </summary>
        public BoundaryTracer(Database db, IEnumerable<ObjectId> ids, TraceSettings settings, CollectOptions collect, bool modelSpace)
        {
            List<Seg> segs;
            // A full transaction rather than an open-close one, so an Exclude callback can still
            // open objects through ObjectId.GetObject, which needs a top transaction.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (ids == null)
                {
                    ObjectId spaceId = db.CurrentSpaceId;
                    if (modelSpace)
                    {
                        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        spaceId = bt[BlockTableRecord.ModelSpace];
                    }
                    var all = new List<ObjectId>();
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead))
                    {
                        all.Add(id);
                    }
                    ids = all;
                }
                var ec = new EdgeCollector(tr, collect);
                ec.AddRange(ids);
                segs = ec.Segs;
                // Nothing was changed; committing is only cheaper than aborting.
                tr.Commit();
            }
            EdgeCount = segs.Count;
            faces = new PlanarTracer(segs, settings);
        }

        /// <summary>The boundary around a WCS point, traced in plan (Z is ignored).</summary>
        public TraceResult TraceAt(Point3d wcs)
        {
            return faces.TraceAt(new Vec2(wcs.X, wcs.Y));
        }
    }
}
