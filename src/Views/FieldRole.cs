namespace ElreRo.Desktop.Views;

/// <summary>
/// The role a catalog field plays in the tree.
/// </summary>
public enum FieldRole
{
    /// <summary>
    /// None is zero, so a field whose role was never assigned reads as None.
    /// </summary>
    None = 0,
    Brand = 1,
    Family = 2,
    Type = 3,
    Operation = 4
}
