namespace ElreRo.Desktop.Services.Update;

/// <summary>
/// The updater in use, shared by every window that shows the update status.
///
/// <para>
/// Windows read this property when they are about to show the status line, so they see the
/// updater that exists now rather than one captured earlier.
/// </para>
/// </summary>
public static class AppUpdates
{
    /// <summary>
    /// The running check, or <see langword="null"/> when none was created.
    /// </summary>
    public static AppUpdater? Current { get; set; }
}
