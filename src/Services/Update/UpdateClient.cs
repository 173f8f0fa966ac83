using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.Services.Update;

/// <summary>The update mechanism <see cref="AppUpdater"/> drives.</summary>
public interface IUpdateClient
{
    /// <summary>Whether this is an installed build that can update itself.</summary>
    bool IsInstalled { get; }

    /// <summary>Downloads a newer release; returns its version, or null when already current.</summary>
    Task<string?> CheckAndDownloadAsync(CancellationToken cancellationToken);
}

/// <summary>Where <see cref="AppUpdater"/>'s check got to.</summary>
public enum UpdateStatus
{
    NotStarted,
    NotInstalled,
    Checking,
    UpToDate,
    ReadyOnRestart,
    Failed,
}
