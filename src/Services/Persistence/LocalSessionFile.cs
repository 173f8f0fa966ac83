/*
 * Adapts one session file path to the session-file interface: reads and deletes go straight to
 * System.IO, and writes go through AtomicFile.
 */
using System;
using System.IO;

namespace ElreRo.Desktop.Services.Persistence;

/// <summary>
/// Real session-file adapter: thin. Delegates every write to
/// <see cref="AtomicFile.Write"/>.
/// </summary>
public sealed class LocalSessionFile : ISessionFile
{
    private readonly string _path;

    public LocalSessionFile(string path) => _path = path;

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ELRERO", "session.dat");

    /// <summary>
    /// Uses File.GetAttributes as an existence check. A missing file or folder reports Absent, and
    /// any other failure, such as denied access, reports Unknown rather than guessing.
    /// </summary>
    public ProbeState Probe()
    {
        try
        {
            File.GetAttributes(_path);
            return ProbeState.Present;
        }
        catch (FileNotFoundException)
        {
            return ProbeState.Absent;
        }
        catch (DirectoryNotFoundException)
        {
            return ProbeState.Absent;
        }
        catch (Exception)
        {
            return ProbeState.Unknown;
        }
    }

    public byte[] ReadAllBytes() => File.ReadAllBytes(_path);

    public void WriteAllBytesAtomic(byte[] data) => AtomicFile.Write(_path, data);

    public void Delete() => File.Delete(_path);
}
