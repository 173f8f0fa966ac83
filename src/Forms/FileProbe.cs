using System;
using System.IO;

namespace ElreRo.Desktop.Forms;

/// <summary>
/// Answer of inspecting one candidate path. Everything the view needs and nothing more.
/// </summary>
/// <param name="Exists">
/// True when the path names a regular file that could be opened at the moment of the probe.
/// </param>
/// <param name="Length">File length in bytes. Zero whenever <paramref name="Exists"/> is false.</param>
/// <param name="Error">
/// Short reason when <paramref name="Exists"/> is false. Null when it is true.
/// </param>
public readonly record struct FileProbeResult(bool Exists, long Length, string Error);

/// <summary>
/// Reads the file system. One call per path.
/// </summary>
public sealed class LocalFileProbe : IFileProbe
{
    /// <summary>
    /// Inspects <paramref name="path"/>. Never throws: a missing file, a locking program and a
    /// malformed path all come back as <see cref="FileProbeResult.Error"/>.
    /// </summary>
    public FileProbeResult Probe(string path)
    {
        // A refused path must leave Exists false, Length zero and Error set, so every failure
        // returns through one of the catches below instead of escaping.
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists)
            {
                return new FileProbeResult(false, 0, "File not found.");
            }

            // Opening and closing at once proves the file is readable now, not only present.
            // FileShare.ReadWrite lets a file that another program holds open for writing still
            // pass.
            using (info.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
            }

            return new FileProbeResult(true, info.Length, null);
        }
        catch (UnauthorizedAccessException)
        {
            return new FileProbeResult(false, 0, "The file cannot be read. Check its permissions.");
        }
        catch (IOException)
        {
            return new FileProbeResult(false, 0, "The file cannot be read. Another program may be using it.");
        }
        catch (Exception exc) when (exc is ArgumentException or NotSupportedException)
        {
            return new FileProbeResult(false, 0, "The file path is not valid.");
        }
    }
}
