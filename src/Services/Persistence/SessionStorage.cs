using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElreRo.Desktop.Services.Persistence;

/// <summary>Whether the session file exists; <see cref="Unknown"/> when that cannot be told.</summary>
public enum ProbeState
{
    Present,
    Absent,
    Unknown,
}

/// <summary>The session file <see cref="SessionVault"/> reads, writes and deletes.</summary>
public interface ISessionFile
{
    ProbeState Probe();

    byte[] ReadAllBytes();

    void WriteAllBytesAtomic(byte[] data);

    void Delete();
}

/// <summary>Encrypts the session before it is written and decrypts it after it is read.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] cipher);
}

/// <summary>
/// Windows DPAPI for the current Windows user, with an entropy specific to this app.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ELRERO.Desktop.session.v2");

    public byte[] Protect(byte[] plain)
        => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] cipher)
        => ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
}

/// <summary>What a marker channel answers for one token hash.</summary>
public enum MarkerReadState
{
    NotFound,
    Found,
    Unavailable,
}

/// <summary>A place where revoked token hashes are recorded and looked up.</summary>
public interface IRevocationMarkerChannel
{
    /// <summary>Records the hash; false when it could not be recorded.</summary>
    bool TryAdd(string tokenHash, DateTimeOffset nowUtc);

    MarkerReadState Contains(string tokenHash);

    /// <summary>Removes markers stamped before <paramref name="olderThanUtc"/>.</summary>
    void Prune(DateTimeOffset olderThanUtc);
}

/// <summary>The cause of a storage failure; <see cref="None"/> on success.</summary>
public enum StorageFailure
{
    None,
    Crypto,
    AccessDenied,
    Io,
    Unexpected,
    Corrupt,
    MarkerUnavailable,
    Unverifiable,
    StillExists,
}

public enum LoadStatus
{
    Loaded,
    NoSession,
    Blocked,
    Failed,
}

public enum DeleteStatus
{
    Verified,
    AlreadyAbsent,
    Failed,
}

/// <summary>How a local logout ended (see <see cref="SessionVault.Terminate"/>).</summary>
public enum LocalTerminationOutcome
{
    CompleteLocalRevocation,
    LocalLogoutWithRecordedRevocationMarker,
    LocalLogoutWithTerminationRecordingFailure,
}

/// <summary>Writes a file so that readers see either the old or the new content, never a part.</summary>
public static class AtomicFile
{
    /// <summary>Creates the folder, writes a temporary file beside the target, then moves it over.</summary>
    public static void Write(string path, byte[] data)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Left only when the move failed.
            File.Delete(temp);
        }
    }
}
