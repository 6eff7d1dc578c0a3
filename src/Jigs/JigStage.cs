namespace GARVORIA.Jigs;

/// <summary>
/// Which drag the array jig reads: the spacing (column step, and the row step in Rect), the row
/// vector of a skewed grid, or the counts.
/// </summary>
public enum JigStage { Spacing, RowVector, Count }
