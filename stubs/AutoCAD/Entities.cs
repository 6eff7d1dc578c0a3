// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices and .Filters): Entity and the
// entities that are not curves (block references and attributes, texts, annotation kinds that the
// plug-in only recognises) and the XCLIP spatial filter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Base of every drawable database object.</summary>
    public abstract class Entity : DBObject
    {
        private string layer = "0";

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public bool Visible { get; set; } = true;
        public string Layer { get => layer; set => layer = value; }

        /// <summary>The record of the entity's layer in its database (null outside a database).</summary>
        public ObjectId LayerId
        {
            get => Db?.LayerTableId.Obj is LayerTable lt && lt.Has(layer) ? lt[layer] : ObjectId.Null;
            set => layer = ((LayerTableRecord)value.Open(false)).Name;
        }

        /// <summary>A new drawing's current settings: layer "0", colour by layer.</summary>
        public void SetDatabaseDefaults() { layer = "0"; Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        public void SetDatabaseDefaults(Database sourceDatabase) => SetDatabaseDefaults();

        /// <summary>There is no screen to highlight on.</summary>
        public void Highlight() { }
        public void Unhighlight() { }

        /// <summary>Geometric entities move their geometry; one that keeps none (hatch, dimension ...) has nothing to move.</summary>
        public virtual void TransformBy(Matrix3d transform) { }

        public virtual Entity GetTransformedCopy(Matrix3d transform)
        {
            var c = (Entity)Clone();
            c.TransformBy(transform);
            return c;
        }

        public Extents3d GeometricExtents => Bounds ?? throw new AcEx(ErrorStatus.InvalidExtents);

        /// <summary>How far a picked point is from the entity: here, from its extents box (infinite without one).</summary>
        internal virtual double PickDistance(Point3d wcsPoint)
        {
            if (!(Bounds is Extents3d b)) return double.PositiveInfinity;
            double dx = Math.Max(0, Math.Max(b.MinPoint.X - wcsPoint.X, wcsPoint.X - b.MaxPoint.X));
            double dy = Math.Max(0, Math.Max(b.MinPoint.Y - wcsPoint.Y, wcsPoint.Y - b.MaxPoint.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>The DXF name a selection filter matches (group 0).</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>The angle and the length that a unit direction at angle a gets under a transform.</summary>
        internal static double TurnAngle(double a, Matrix3d m, out double scale)
        {
            var d = new Vector3d(Math.Cos(a), Math.Sin(a), 0).TransformBy(m);
            scale = d.Length;
            return Math.Atan2(d.Y, d.X);
        }
    }

    /// <summary>An insert of a block definition.</summary>
    public class BlockReference : Entity
    {
        internal AssocArray Array;   // set when this insert is an associative array

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public ObjectId BlockTableRecord { get; set; }
        /// <summary>The stand-in has no dynamic blocks: the definition itself.</summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public AttributeCollection AttributeCollection { get; private set; }

        /// <summary>Block space to world: move the definition's origin to 0, scale, rotate about Z, move to Position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = (BlockTableRecord.Obj as DatabaseServices.BlockTableRecord)?.Origin ?? Point3d.Origin;
                var s = ScaleFactors;
                var scale = new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * scale * Matrix3d.Displacement(-origin.GetAsVector());
            }
        }

        /// <summary>Position, rotation and scales follow the transformed axes (a mirror flips the Y scale); the attributes move too.</summary>
        public override void TransformBy(Matrix3d transform)
        {
            var y = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(transform);
            double z = Vector3d.ZAxis.TransformBy(transform).Length;
            double rot = TurnAngle(Rotation, transform, out double sx);
            bool mirror = new Vector3d(Math.Cos(rot), Math.Sin(rot), 0).CrossProduct(y).Z < 0;
            Position = Position.TransformBy(transform);
            Rotation = rot;
            ScaleFactors = new Scale3d(ScaleFactors.X * sx, ScaleFactors.Y * y.Length * (mirror ? -1 : 1), ScaleFactors.Z * z);
            foreach (ObjectId id in AttributeCollection) ((Entity)id.Obj).TransformBy(transform);
        }

        /// <summary>The definition's entity extents carried by BlockTransform, plus the attributes.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                var ext = new Extents3d();
                bool any = false;
                if (BlockTableRecord.Obj is DatabaseServices.BlockTableRecord def)
                {
                    var xf = BlockTransform;
                    foreach (ObjectId id in def)
                        if (!(id.Obj is AttributeDefinition) && Carried((Entity)id.Obj, xf) is Extents3d b) { ext.AddExtents(b); any = true; }
                }
                foreach (ObjectId id in AttributeCollection)
                    if (!id.IsErased && ((Entity)id.Obj).Bounds is Extents3d b) { ext.AddExtents(b); any = true; }
                return any ? ext : (Extents3d?)null;
            }
        }

        // The child's geometry itself is carried where it can be, so a rotated arc stays tight;
        // one that cannot take the transform (an arc under non-uniform scale) carries its box.
        private static Extents3d? Carried(Entity e, Matrix3d xf)
        {
            try { return e.GetTransformedCopy(xf).Bounds; }
            catch (AcEx) { if (!(e.Bounds is Extents3d b)) return null; b.TransformBy(xf); return b; }
        }

        public override object Clone()
        {
            var c = (BlockReference)base.Clone();
            c.AttributeCollection = new AttributeCollection(c);
            c.Array = null;
            return c;
        }

        internal override string DxfName => "INSERT";
    }

    /// <summary>The attributes of a block reference, which owns them.</summary>
    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference owner;
        private readonly List<ObjectId> ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }

        /// <summary>The block reference must already be in a database.</summary>
        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            if (owner.Database == null) throw new AcEx(ErrorStatus.NoDatabase);
            var id = owner.Database.Register(attributeToAdd, owner.ObjectId);
            ids.Add(id);
            return id;
        }

        public int Count => ids.Count;
        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    /// <summary>Single-line text; left-aligned on its baseline at Position.</summary>
    public class DBText : Entity
    {
        /// <summary>Estimated mean character width, as a fraction of the height (there are no fonts).</summary>
        internal const double CharWidth = 0.6;

        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        /// <summary>2.5 is TEXTSIZE in a new metric drawing.</summary>
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }

        /// <summary>Estimated: length × CharWidth × height wide, one height tall, turned by Rotation.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                if (string.IsNullOrEmpty(TextString)) return null;
                var along = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0) * (CharWidth * Height * TextString.Length);
                var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0) * Height;
                var e = new Extents3d(Position, Position);
                e.AddPoint(Position + along); e.AddPoint(Position + up); e.AddPoint(Position + along + up);
                return e;
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Rotation = TurnAngle(Rotation, transform, out double k);
            Position = Position.TransformBy(transform);
            Height *= k;
        }

        internal override string DxfName => "TEXT";
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        internal override string DxfName => "ATTDEF";
    }

    /// <summary>An attribute of a block reference; a multiline one keeps its text in MTextAttribute.</summary>
    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool IsMTextAttribute { get; set; }
        public MText MTextAttribute { get; set; }

        internal override string DxfName => "ATTRIB";
    }

    /// <summary>Multiline text; Location is its top-left corner.</summary>
    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;

        /// <summary>
        /// Contents without formatting: \P becomes a line break, \~ a space, \\ \{ \} their character,
        /// a stack \Sa^b; reads a/b, braces and the other codes (\L, \O, \K and \X...; with a value) go.
        /// </summary>
        public string Text
        {
            get
            {
                var s = Contents ?? "";
                var sb = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    char ch = s[i];
                    if (ch == '{' || ch == '}') continue;
                    if (ch != '\\' || i + 1 == s.Length) { sb.Append(ch); continue; }
                    char k = s[++i];
                    int end = s.IndexOf(';', i);
                    if (end < 0) end = s.Length;
                    if (k == 'P') sb.Append("\r\n");
                    else if (k == '~') sb.Append(' ');
                    else if (k == '\\' || k == '{' || k == '}') sb.Append(k);
                    else if ("LlOoKk".IndexOf(k) >= 0) { }
                    else if (k == 'S') { sb.Append(s.Substring(i + 1, end - i - 1).Replace('^', '/').Replace('#', '/')); i = end; }
                    else i = end;
                }
                return sb.ToString();
            }
        }

        /// <summary>Estimated: the longest line × CharWidth × height wide; lines 5/3 of the height apart, hanging down from Location.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                var lines = Text.Split('\n');
                int longest = lines.Max(l => l.TrimEnd('\r').Length);
                if (longest == 0) return null;
                double h = TextHeight * (1 + (lines.Length - 1) * 5.0 / 3.0);
                return new Extents3d(Location - new Vector3d(0, h, 0), Location + new Vector3d(DBText.CharWidth * TextHeight * longest, 0, 0));
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            TurnAngle(0, transform, out double k);
            Location = Location.TransformBy(transform);
            TextHeight *= k;
        }

        internal override string DxfName => "MTEXT";
    }

    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override Extents3d? Bounds => new Extents3d(Position, Position);
        public override void TransformBy(Matrix3d transform) { Position = Position.TransformBy(transform); }
        internal override string DxfName => "POINT";
    }

    // Kinds the plug-in only recognises (to leave them out of boundaries); they keep no geometry here.
    public class Hatch : Entity { }

    public class Dimension : Entity { }

    public class Leader : Entity { }

    public class MLeader : Entity { internal override string DxfName => "MULTILEADER"; }

    /// <summary>A table is a block reference to its own anonymous block.</summary>
    public class Table : BlockReference
    {
        public Table() : base(Point3d.Origin, ObjectId.Null) { }
        internal override string DxfName => "ACAD_TABLE";
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    /// <summary>An XCLIP boundary: two points (a rectangle's diagonal) or a polygon, in clip space, at an elevation.</summary>
    public sealed class SpatialFilterDefinition
    {
        private readonly Point2dCollection points = new Point2dCollection();

        public SpatialFilterDefinition(Point2dCollection points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled)
        {
            this.points.AddRange(points);
            Normal = normal; Elevation = elevation; Enabled = enabled;
        }

        public Vector3d Normal { get; }
        public double Elevation { get; }
        public bool Enabled { get; }

        public Point2dCollection GetPoints()
        {
            var copy = new Point2dCollection();
            copy.AddRange(points);
            return copy;
        }
    }

    /// <summary>
    /// The SPATIAL entry of a block reference's ACAD_FILTER extension dictionary. XCLIP records the
    /// inverse of the block transform at clip time (settable here; identity means the boundary is in
    /// block space). Clip space is the plan of a Z normal, so it maps to world unchanged.
    /// </summary>
    public sealed class SpatialFilter : DBObject
    {
        public SpatialFilterDefinition Definition { get; set; }
        public bool Inverted { get; set; }
        public Matrix3d OriginalInverseBlockTransform { get; set; } = Matrix3d.Identity;

        public Matrix3d ClipSpaceToWorldCoordinateSystemTransform
        {
            get
            {
                var n = Definition?.Normal ?? Vector3d.ZAxis;
                if (n.Length == 0 || n.GetNormal().IsEqualTo(Vector3d.ZAxis)) return Matrix3d.Identity;
                // Any other normal: AutoCAD's arbitrary-axis rule picks the plane's X axis.
                var z = n.GetNormal();
                var x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(z).GetNormal();
                var y = z.CrossProduct(x);
                return new Matrix3d(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });
            }
        }
    }
}
