using ElreRo.Desktop.Guard;

namespace ElreRo.Desktop.Views;

/// <summary>
/// Reads the facts about the current remote session, if any.
/// </summary>
public interface IRemoteSessionProbe
{
    /// <summary>
    /// Returns facts even when no remote session exists; the kind is then None.
    /// </summary>
    RemoteSessionFacts Read();
}
