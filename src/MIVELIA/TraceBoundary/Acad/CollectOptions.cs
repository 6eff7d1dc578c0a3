using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace MIVELIA.TraceBoundary.Acad
{
    /// <summary>
    /// What EdgeCollector reads from the drawing. The defaults read what the user sees: visible
    /// layers only, block contents at any usual nesting, cut by their XCLIP boundaries.
    /// </summary>
    public sealed class CollectOptions
    {
        /// <summary>Entities for which this answers true are left out and counted as skipped.</summary>
        public Func<Entity, bool> Exclude { get; set; }

        /// <summary>Leaves out entities on layers that are off or frozen.</summary>
        public bool SkipHiddenLayers { get; set; } = true;

        /// <summary>Reads the geometry inside block references.</summary>
        public bool IncludeBlocks { get; set; } = true;

        /// <summary>Block references nested deeper than this are not opened.</summary>
        public int MaxBlockDepth { get; set; } = 16;

        /// <summary>Cuts block contents to the reference's XCLIP boundary, as AutoCAD draws them.</summary>
        public bool ApplyXclip { get; set; } = true;

        /// <summary>Chord tolerance for sampled curves; 0 takes 1e-6 of each curve's length.</summary>
        public double CurveTolerance { get; set; }
    }
}
