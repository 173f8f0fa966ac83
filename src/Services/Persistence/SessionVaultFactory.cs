using System.Runtime.Versioning;

namespace ElreRo.Desktop.Services.Persistence;

/// <summary>
/// Production wiring: file marker channel plus the CurrentUser HKCU registry
/// channel over the real session file and DPAPI. Kept out of
/// <see cref="SessionVault"/> (pure/DI-testable).
/// </summary>
public static class SessionVaultFactory
{
    [SupportedOSPlatform("windows")]
    public static SessionVault CreateDefault()
    {
        // The file channel is listed first, so Terminate records to it before the registry and
        // EvaluateMarkers checks it first.
        return new SessionVault(
            new LocalSessionFile(LocalSessionFile.DefaultPath()),
            new DpapiProtector(),
            new IRevocationMarkerChannel[]
            {
                new FileMarkerChannel(FileMarkerChannel.DefaultPath()),
                new RegistryMarkerChannel(),
            });
    }
}
