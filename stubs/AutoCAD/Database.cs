// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the drawing database, object
// ids, transactions, symbol tables and dictionaries. Objects live in memory; an ObjectId holds its
// object. Transactions need no rollback: they hand out the objects themselves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject obj) { Obj = obj; }

        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Database Database => Obj?.Database;
        public RXClass ObjectClass => Obj == null ? null : RXObject.GetClass(Obj.GetType());

        /// <summary>
        /// The mode is ignored and no transaction has to be active; in AutoCAD this call opens
        /// through the top transaction, and an object opened for read refuses changes.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Open(false);

        /// <summary>The object, as a transaction opens it: a null id or (unless openErased) an erased object throws.</summary>
        internal DBObject Open(bool openErased)
        {
            if (Obj == null) throw new AcEx(ErrorStatus.NullObjectId);
            if (Obj.IsErased && !openErased) throw new AcEx(ErrorStatus.WasErased);
            return Obj;
        }

        public bool Equals(ObjectId other) => ReferenceEquals(Obj, other.Obj);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Obj == null ? 0 : RuntimeHelpers.GetHashCode(Obj);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (Obj?.Handle ?? 0) + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] values) { ids.AddRange(values); }
        public int Count => ids.Count;
        public ObjectId this[int index] => ids[index];
        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public sealed class DBObjectCollection : IEnumerable
    {
        private readonly List<DBObject> items = new List<DBObject>();
        public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
        public int Count => items.Count;
        public DBObject this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>An axis-aligned box. A default box is empty until its first AddPoint.</summary>
    public struct Extents3d
    {
        private Point3d min, max;
        private bool set;
        public Extents3d(Point3d min, Point3d max) { this.min = min; this.max = max; set = true; }
        public Point3d MinPoint => min;
        public Point3d MaxPoint => max;

        public void AddPoint(Point3d p)
        {
            if (!set) { min = max = p; set = true; return; }
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }

        public void AddExtents(Extents3d src) { if (src.set) { AddPoint(src.min); AddPoint(src.max); } }

        /// <summary>Becomes the box around the eight transformed corners.</summary>
        public void TransformBy(Matrix3d transform)
        {
            var e = new Extents3d();
            for (int i = 0; i < 8; i++)
                e.AddPoint(new Point3d((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z).TransformBy(transform));
            this = e;
        }

        public override string ToString() => "(" + min + "),(" + max + ")";
    }

    /// <summary>Base of every database object.</summary>
    public abstract class DBObject : Drawable
    {
        internal ObjectId Id, Owner, ExtDict;
        internal Database Db;
        internal long Handle;
        private bool erased;

        public ObjectId ObjectId => Id;
        public ObjectId OwnerId => Owner;
        public Database Database => Db;
        public bool IsErased => erased;
        public ObjectId ExtensionDictionary => ExtDict;

        public void Erase() => Erase(true);
        public void Erase(bool erasing) { erased = erasing; }

        /// <summary>Opening modes are not tracked: every opened object may be written.</summary>
        public void UpgradeOpen() { }

        public void CreateExtensionDictionary()
        {
            if (!ExtDict.IsNull) return;
            if (Db == null) throw new AcEx(ErrorStatus.NoDatabase);
            ExtDict = Db.Register(new DBDictionary(), Id);
        }

        /// <summary>A copy outside any database: no id, owner, extension dictionary, not erased.</summary>
        public override object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Id = c.Owner = c.ExtDict = ObjectId.Null;
            c.Db = null; c.Handle = 0; c.erased = false;
            return c;
        }
    }

    public sealed class IdPair
    {
        internal IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public sealed class IdMapping
    {
        private readonly Dictionary<ObjectId, IdPair> pairs = new Dictionary<ObjectId, IdPair>();
        public bool Contains(ObjectId key) => pairs.ContainsKey(key);
        public IdPair this[ObjectId key] => pairs.TryGetValue(key, out var p) ? p : throw new AcEx(ErrorStatus.KeyNotFound);
        internal void Add(IdPair pair) { pairs[pair.Key] = pair; }
    }

    public sealed class Database
    {
        private long nextHandle = 1;
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>A new drawing: model space, paper space and layer "0".</summary>
        internal Database()
        {
            BlockTableId = Register(new BlockTable(), ObjectId.Null);
            LayerTableId = Register(new LayerTable(), ObjectId.Null);
            var bt = (BlockTable)BlockTableId.Obj;
            CurrentSpaceId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            ((LayerTable)LayerTableId.Obj).Add(new LayerTableRecord { Name = "0" });
        }

        internal BlockTableRecord ModelSpace => (BlockTableRecord)CurrentSpaceId.Obj;

        /// <summary>Puts an object into this database under an owner and gives it its id.</summary>
        internal ObjectId Register(DBObject o, ObjectId owner)
        {
            if (o.Db != null) throw new AcEx(ErrorStatus.InvalidInput);
            o.Db = this; o.Owner = owner; o.Handle = nextHandle++;
            return o.Id = new ObjectId(o);
        }

        /// <summary>Copies each entity into the owner block; a block reference brings copies of its attributes.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            var owner = id.Open(false) as BlockTableRecord ?? throw new AcEx(ErrorStatus.WrongObjectType);
            // deferXlation is ignored here, and every id is cast to Entity. Clone clears the
            // extension dictionary, so it is not copied, unlike AutoCAD's deep clone, which also
            // copies the objects a source owns.
            foreach (ObjectId src in identifiers) CloneInto((Entity)src.Open(false), owner, mapping);
        }

        internal static Entity CloneInto(Entity src, BlockTableRecord owner, IdMapping mapping)
        {
            var c = (Entity)src.Clone();
            owner.AppendEntity(c);
            mapping?.Add(new IdPair(src.ObjectId, c.ObjectId, true));
            if (src is BlockReference br)
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    var a = (AttributeReference)aid.Obj.Clone();
                    ((BlockReference)c).AttributeCollection.AppendAttribute(a);
                    mapping?.Add(new IdPair(aid, a.ObjectId, true));
                }
            return c;
        }
    }

    public sealed class TransactionManager
    {
        internal TransactionManager() { }
        public Transaction StartTransaction() => new Transaction();
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction();
    }

    /// <summary>Hands out the database's objects; nothing is rolled back, so Commit and Abort only end it.</summary>
    public class Transaction : IDisposable
    {
        internal Transaction() { }
        /// <summary>
        /// OpenMode is ignored, so an object fetched ForRead can still be changed; AutoCAD throws
        /// eNotOpenForWrite in that case.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Open(false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.Open(openErased);
        /// <summary>
        /// forceOpenOnLockedLayer is ignored, as layers have no lock here.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => id.Open(openErased);

        /// <summary>The object must already be in the database (AppendEntity, SymbolTable.Add, DBDictionary.SetAt).</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.Database == null) throw new AcEx(ErrorStatus.NotInDatabase);
        }

        public void Commit() { }
        /// <summary>
        /// Dispose without Commit keeps every change here, whereas AutoCAD aborts an uncommitted
        /// transaction when it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction() { }
    }

    /// <summary>A table of named records (names compare without case).</summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly Dictionary<string, ObjectId> byName = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ObjectId> order = new List<ObjectId>();

        public bool Has(string key) => byName.TryGetValue(key, out var id) && !id.IsErased;
        public ObjectId this[string key] => Has(key) ? byName[key] : throw new AcEx(ErrorStatus.KeyNotFound);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Db == null) throw new AcEx(ErrorStatus.NoDatabase);
            if (string.IsNullOrEmpty(value.Name) || Has(value.Name)) throw new AcEx(ErrorStatus.DuplicateKey);
            var id = Db.Register(value, Id);
            byName[value.Name] = id; order.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => order.Where(i => !i.IsErased).GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public sealed class BlockTable : SymbolTable { }

    public sealed class LayerTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    /// <summary>A block definition: its entities, in the order they were appended.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> Entities = new List<ObjectId>();

        public Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (Db == null) throw new AcEx(ErrorStatus.NoDatabase);
            var id = Db.Register(entity, Id);
            Entities.Add(id);
            return id;
        }

        /// <summary>The ids of the live (not erased) entities.</summary>
        public IEnumerator GetEnumerator() => Entities.Where(i => !i.IsErased).ToList().GetEnumerator();
    }

    /// <summary>A dictionary of named objects that it owns.</summary>
    public sealed class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) => entries.TryGetValue(entryName, out var id) && !id.IsErased;
        public ObjectId GetAt(string entryName) => Contains(entryName) ? entries[entryName] : throw new AcEx(ErrorStatus.KeyNotFound);

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Db == null) throw new AcEx(ErrorStatus.NoDatabase);
            return entries[searchKey] = newValue.Db == null ? Db.Register(newValue, Id) : newValue.ObjectId;
        }
    }

    /// <summary>One DXF group of a selection filter or xdata: a group code and its value.</summary>
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }
}
