// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.GraphicsInterface): the drawing calls of a jig
// preview. There is no screen, so a WorldDraw only tallies what it was asked to draw; the Editor
// prints that tally as one line after each preview.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Anything that can be drawn; Bounds is its world extents, null when it has none.</summary>
    public abstract class Drawable : RXObject
    {
        public virtual Extents3d? Bounds => null;
    }

    public enum FillType { FillAlways = 1, FillNever = 2 }

    public sealed class SubEntityTraits
    {
        internal SubEntityTraits() { }
        public EntityColor TrueColor { get; set; }
        public FillType FillType { get; set; } = FillType.FillNever;
    }

    /// <summary>The context handed to a drawable's WorldDraw.</summary>
    public sealed class WorldDraw
    {
        internal WorldDraw() { Geometry = new WorldGeometry(SubEntityTraits); }
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
        public WorldGeometry Geometry { get; }
    }

    /// <summary>Geometry calls of a preview, counted: entities, polylines, filled polygons and texts.</summary>
    public sealed class WorldGeometry
    {
        private readonly SubEntityTraits traits;
        private readonly Stack<Matrix3d> models = new Stack<Matrix3d>();
        internal int Entities, Polylines, Filled;
        internal readonly List<string> Texts = new List<string>();

        internal WorldGeometry(SubEntityTraits traits) { this.traits = traits; }

        public bool Draw(Drawable value) { Entities++; return true; }
        public bool PushModelTransform(Matrix3d matrix) { models.Push(matrix); return true; }
        public bool PopModelTransform() { models.Pop(); return true; }
        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker) { Polylines++; return true; }

        /// <summary>A polygon is filled under FillAlways; otherwise it is drawn (and counted) as an outline.</summary>
        public bool Polygon(Point3dCollection points)
        {
            if (traits.FillType == FillType.FillAlways) Filled++; else Polylines++;
            return true;
        }

        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            Texts.Add(message);
            return true;
        }

        /// <summary>The one line the Editor prints after a preview.</summary>
        internal string Summary() => "\n(preview: " + Entities + " entities, " + Polylines + " polylines, " + Filled + " filled polygons"
            + (Texts.Count > 0 ? "; text \"" + string.Join("\" \"", Texts) + "\"" : "") + ")";
    }
}
