// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the associative rectangular
// array. The array is one block reference to an anonymous block that holds every item: copies of
// the sources at their grid offsets. Items are made at once, so evaluating the network has nothing
// left to do.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class VertexRef
    {
        public VertexRef(Point3d point) { Point = point; }
        public Point3d Point { get; }
    }

    /// <summary>An item of an array: column (item), row and level index.</summary>
    public struct ItemLocator
    {
        public ItemLocator(int itemIndex, int rowIndex, int levelIndex) { ItemIndex = itemIndex; RowIndex = rowIndex; LevelIndex = levelIndex; }
        public int ItemIndex { get; }
        public int RowIndex { get; }
        public int LevelIndex { get; }
    }

    public sealed class AssocArrayRectangularParameters
    {
        /// <summary>The row axis starts axesAngle from the column axis (X) about Z.</summary>
        public AssocArrayRectangularParameters(double columnSpacing, double rowSpacing, double levelSpacing,
            int columnCount, int rowCount, int levelCount, double rowElevation, double axesAngle)
        {
            ColumnSpacing = columnSpacing; RowSpacing = rowSpacing; LevelSpacing = levelSpacing;
            ColumnCount = columnCount; RowCount = rowCount; LevelCount = levelCount;
            RowElevation = rowElevation;
            YAxisDirection = new Vector3d(Math.Cos(axesAngle), Math.Sin(axesAngle), 0);
        }

        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }
        public double LevelSpacing { get; set; }
        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
        public int LevelCount { get; set; }
        public double RowElevation { get; set; }
        public Vector3d XAxisDirection { get; set; } = Vector3d.XAxis;
        public Vector3d YAxisDirection { get; set; }
        public VertexRef BasePoint { get; set; }
    }

    public sealed class AssocArray
    {
        private readonly Dictionary<(int, int, int), List<ObjectId>> items = new Dictionary<(int, int, int), List<ObjectId>>();

        private AssocArray() { }

        /// <summary>The array's block reference.</summary>
        public ObjectId EntityId { get; private set; }

        /// <summary>
        /// Makes the array in the sources' space: item (c, r, l) = the sources moved by
        /// XAxisDirection·columnSpacing·c + YAxisDirection·rowSpacing·r (+ rowElevation·r + levelSpacing·l
        /// along the normal). The block's origin and the insert both sit at the base point. The
        /// sources stay; the caller erases them.
        /// </summary>
        public static AssocArray CreateArray(ObjectIdCollection sourceEntites, VertexRef basePoint, AssocArrayRectangularParameters parameters)
        {
            if (sourceEntites.Count == 0) throw new AcEx(ErrorStatus.InvalidInput);
            var first = sourceEntites[0].Open(false);
            var db = first.Database;
            var space = (BlockTableRecord)first.OwnerId.Open(false);
            var bt = (BlockTable)db.BlockTableId.Obj;
            int n = 1;
            while (bt.Has("*U" + n)) n++;
            var p = parameters;
            var def = new BlockTableRecord { Name = "*U" + n, Origin = basePoint.Point };
            bt.Add(def);
            var normal = p.XAxisDirection.CrossProduct(p.YAxisDirection).GetNormal();
            var arr = new AssocArray();
            for (int l = 0; l < p.LevelCount; l++)
                for (int r = 0; r < p.RowCount; r++)
                    for (int c = 0; c < p.ColumnCount; c++)
                    {
                        var xf = Matrix3d.Displacement(p.XAxisDirection * (p.ColumnSpacing * c) + p.YAxisDirection * (p.RowSpacing * r)
                            + normal * (p.RowElevation * r + p.LevelSpacing * l));
                        var ids = new List<ObjectId>();
                        foreach (ObjectId id in sourceEntites)
                        {
                            var e = Database.CloneInto((Entity)id.Open(false), def, null);
                            e.TransformBy(xf);
                            ids.Add(e.ObjectId);
                        }
                        arr.items[(c, r, l)] = ids;
                    }
            var br = new BlockReference(basePoint.Point, def.ObjectId) { Array = arr };
            arr.EntityId = space.AppendEntity(br);
            return arr;
        }

        /// <summary>The array whose block reference this is; null for anything else.</summary>
        public static AssocArray GetAssociativeArray(ObjectId entityId) => (entityId.Obj as BlockReference)?.Array;

        /// <summary>Removes an item (erasing its entities when asked); an unknown item throws InvalidIndex.</summary>
        public void DeleteItem(ItemLocator locator, bool erase)
        {
            var key = (locator.ItemIndex, locator.RowIndex, locator.LevelIndex);
            if (!items.TryGetValue(key, out var ids)) throw new AcEx(ErrorStatus.InvalidIndex);
            if (erase) foreach (var id in ids) id.Obj.Erase();
            items.Remove(key);
        }
    }

    public static class AssocManager
    {
        /// <summary>Array items are made when the array is, so there is nothing left to evaluate.</summary>
        public static bool EvaluateTopLevelNetwork(Database database, object callback, int callbackOrder) => true;
    }
}
