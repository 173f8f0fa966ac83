namespace ElreRo.Desktop.Views;

/// <summary>
/// The result of saving a TCU immobilizer file.
/// </summary>
public enum TcuImmoSaveOutcome
{
    /// <summary>
    /// Saved is zero, so a default outcome reads as success.
    /// </summary>
    Saved = 0,
    Cancelled = 1,
    Failed = 2
}
