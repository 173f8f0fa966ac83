namespace ElreRo.Desktop.Views;

/// <summary>
/// The kind of remote access detected on this machine.
/// </summary>
public enum RemoteSessionKind
{
    /// <summary>
    /// Zero means no remote access, so a default value reports none detected.
    /// </summary>
    None = 0,
    RemoteSession = 1,
    RemoteControl = 2,
    IncomingAnyDesk = 3
}
