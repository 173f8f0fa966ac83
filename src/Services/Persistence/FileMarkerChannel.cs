/*
 * Keeps revocation markers as a JSON list of hash and timestamp entries in one file. Each public
 * method first calls Read, which classifies the file as missing, parsed or corrupt, then acts on
 * that state. Any exception that escapes becomes the method's failure value. Writes reserialize
 * the whole document and replace the file through AtomicFile.Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreRo.Desktop.Services.Persistence;

/// <summary>
/// Revocation marker channel backed by a JSON file, written atomically via
/// <see cref="AtomicFile"/>. Different footprint from the registry channel. Every I/O
/// failure of this channel maps into <see cref="TryAdd"/> <c>false</c> /
/// <see cref="MarkerReadState.Unavailable"/> so a broken file can never be mistaken for
/// "not found" or crash the flow.
/// </summary>
public sealed class FileMarkerChannel : IRevocationMarkerChannel
{
    private readonly string _path;

    public FileMarkerChannel(string path) => _path = path;

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ELRERO", "revoked.json");

    public bool TryAdd(string tokenHash, DateTimeOffset nowUtc)
    {
        try
        {
            Document doc;
            // A corrupt file is replaced by a list holding only the new entry, which drops
            // whatever the file held before.
            if (Read(out doc) == ReadState.Corrupt)
            {
                doc = new Document(); // overwrite forward on our own backslide
            }
            // A hash that is already present keeps its first timestamp, though the file is still
            // rewritten.
            if (!doc.Entries.Any(e => e.H == tokenHash))
            {
                doc.Entries.Add(new Entry { H = tokenHash, T = nowUtc.UtcTicks });
            }
            AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(doc));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public MarkerReadState Contains(string tokenHash)
    {
        try
        {
            switch (Read(out var doc))
            {
                case ReadState.Missing:
                    return MarkerReadState.NotFound;
                // Corrupt maps to Unavailable, not NotFound, so an unreadable file never reports a
                // token as unrevoked.
                case ReadState.Corrupt:
                    return MarkerReadState.Unavailable;
                default:
                    return doc.Entries.Any(e => e.H == tokenHash)
                        ? MarkerReadState.Found
                        : MarkerReadState.NotFound;
            }
        }
        catch (Exception)
        {
            return MarkerReadState.Unavailable;
        }
    }

    public void Prune(DateTimeOffset olderThanUtc)
    {
        try
        {
            var state = Read(out var doc);
            if (state == ReadState.Missing)
            {
                return;
            }
            if (state == ReadState.Corrupt)
            {
                AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(new Document()));
                return;
            }
            // Entries with T strictly below the cutoff are removed: with cutoff ticks of 1000, T
            // 999 is removed and T 1000 stays. The file is rewritten only when something was
            // removed.
            if (doc.Entries.RemoveAll(e => e.T < olderThanUtc.UtcTicks) > 0)
            {
                AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(doc));
            }
        }
        catch (Exception)
        {
            // pruning is housekeeping only
        }
    }

    /// <summary>
    /// doc is reset first so callers get a non-null list on every return. Only a missing file or
    /// folder counts as Missing; other read errors propagate to the caller's catch. JSON null or a
    /// null Entries list counts as Corrupt, the same as unparsable bytes.
    /// </summary>
    private ReadState Read(out Document doc)
    {
        doc = new Document();
        byte[] raw;
        try
        {
            raw = File.ReadAllBytes(_path);
        }
        catch (FileNotFoundException)
        {
            return ReadState.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return ReadState.Missing;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<Document>(raw);
            if (parsed?.Entries == null)
            {
                return ReadState.Corrupt;
            }

            doc = parsed;
            return ReadState.Ok;
        }
        catch (JsonException)
        {
            return ReadState.Corrupt;
        }
    }

    private enum ReadState
    {
        Missing,
        Ok,
        Corrupt
    }

    // PascalCase property names kept verbatim on the wire (no naming policy).
    internal sealed class Document
    {
        public List<Entry> Entries { get; set; } = new();
    }

    internal sealed class Entry
    {
        /// <summary>
        /// UTC ticks of the moment the marker was added.
        /// </summary>
        public long T { get; set; }

        public string H { get; set; } = "";
    }
}
