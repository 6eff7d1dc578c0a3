using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace GARVORIA.Acad
{
    /// <summary>Opzioni di generazione.</summary>
    internal sealed class BuildOptions
    {
        /// <summary>
        /// New options request an associative array unless changed.
        /// </summary>
        public bool Associative = true;
        public Core.Region2 ClipUcs;       // clip region in coordinate UCS
        public long NumberStep = 1;
        public string NumberSeed;
        public Core.NumberOrder NumberOrder;
        /// <summary>Colore di riempimento di una cella (riga, colonna).</summary>
        public Func<Core.GridPlan, int, int, Autodesk.AutoCAD.Colors.Color> CellColor;
    }

    internal sealed class BuildResult
    {
        /// <summary>
        /// Stays ObjectId.Null until an array is recorded.
        /// </summary>
        public ObjectId ArrayId = ObjectId.Null;
        public readonly List<ObjectId> Created = new List<ObjectId>();
        public int Items;
        public int Skipped;
    }
}
