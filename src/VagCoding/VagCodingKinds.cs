namespace ElreRo.Desktop.VagCoding;

/// <summary>Where a cell's value comes from: resolved automatically, a mirror-byte check, or a warning.</summary>
public enum VagCellKind
{
    Auto,
    Mirror,
    Warning,
}

/// <summary>The outcome a cell shows: a plain value, or a mirror pair that matches, mismatches or is missing.</summary>
public enum VagCellState
{
    Plain,
    Match,
    Mismatch,
    Missing,
}

/// <summary>The colour of a module profile's status.</summary>
public enum VagTone
{
    Ok,
    Warn,
}
