using System.Collections.Generic;

namespace MIVELIA.TraceBoundary
{
    /// <summary>How closed groups inside a traced boundary are treated.</summary>
    public enum IslandMode
    {
        /// <summary>Every separate closed group inside the boundary is returned as an island.</summary>
        Normal
    }

    public sealed class TraceSettings
    {
        public IslandMode Islands = IslandMode.Normal;
    }

    /// <summary>The boundary found around a point, with the islands inside it.</summary>
    public sealed class TraceResult
    {
        /// <summary>False when no closed loop surrounds the point; Outer is then null.</summary>
        public bool Found;
        public Loop Outer;

        /// <summary>
        /// Outer rims of the separate groups inside Outer, nested ones included, so an even-odd
        /// fill alternates in and out as each rim is crossed.
        /// </summary>
        public readonly List<Loop> Islands = new List<Loop>();
    }
}
