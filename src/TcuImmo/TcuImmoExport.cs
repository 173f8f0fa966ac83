using System.Globalization;
using System.Security.Cryptography;

namespace ElreRo.Desktop.TcuImmo;

/// <summary>The result of a finished operation as a JSON file.</summary>
public static class TcuImmoExport
{
    /// <summary>A suggested file name and its JSON text.</summary>
    public sealed record TcuImmoResultFile(string FileName, string Json);

    /// <summary>
    /// The worker's result with what it was for: unit, operation, reference and the moment, indented
    /// as JSON.stringify(value, null, 2) writes it.
    /// </summary>
    public static TcuImmoResultFile ResultFile(TcuImmoWorkerResult result, string unitKey, string operation, string operationRef, DateTimeOffset finishedAt)
    {
        ArgumentNullException.ThrowIfNull(result);
        var export = new TcuJsObject();
        export.Set("service", TcuImmoTexts.ServiceSummary);
        export.Set("unit_key", unitKey);
        export.Set("operation", operation);
        export.Set("operation_ref", operationRef);
        var utc = finishedAt.ToUniversalTime();
        export.Set("finished_at", utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        export.Set("result", result.Raw);
        var name = "tcu-immo-" + unitKey + "-" + operation + "-" + utc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json";
        return new TcuImmoResultFile(name, TcuJs.Stringify(export, true)!);
    }
}

/// <summary>A downloaded modified EEPROM whose size and SHA-256 match what the result announced.</summary>
public sealed class TcuImmoEepromFile
{
    private readonly byte[] _bytes;

    private TcuImmoEepromFile(byte[] bytes) => _bytes = bytes;

    public long Length => _bytes.Length;

    public byte[] ToArray() => _bytes.ToArray();

    /// <summary>
    /// The file when it is not empty and matches the announced size and hash (each checked when
    /// given); else null with the reason in <paramref name="error"/>.
    /// </summary>
    public static TcuImmoEepromFile? TryCreate(byte[]? bytes, double? size, string? sha256, out string error)
    {
        error = string.Empty;
        if (bytes is null || bytes.Length == 0) { error = TcuImmoTexts.EepromEmpty; return null; }
        if (size is { } expected && expected != bytes.Length) { error = TcuImmoTexts.EepromSizeFailed; return null; }
        if (!string.IsNullOrEmpty(sha256)
            && !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase))
        {
            error = TcuImmoTexts.EepromShaFailed;
            return null;
        }
        return new TcuImmoEepromFile(bytes.ToArray());
    }
}
