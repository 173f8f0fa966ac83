using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElreRo.Desktop.PinImmo;

/// <summary>How a save of the result file ended.</summary>
public enum PinImmoSaveOutcome
{
    Saved,
    Cancelled,
    Failed,
}

/// <summary>Where the result file goes: the only way it leaves the PC (see the page's save dialog).</summary>
public interface IPinImmoSaveTarget
{
    /// <summary>Offers <paramref name="file"/> to the user and writes it on confirmation.</summary>
    PinImmoSaveOutcome Save(PinImmoExportFile file);
}

/// <summary>The result file: a suggested name and its bytes.</summary>
public sealed class PinImmoExportFile
{
    private readonly byte[] _content;

    public PinImmoExportFile(string fileName, byte[] content)
    {
        FileName = fileName;
        _content = content.ToArray();
    }

    public string FileName { get; }

    /// <summary>A copy of the bytes.</summary>
    public byte[] ToArray() => _content.ToArray();
}

/// <summary>One finished analysis, as the result card shows it and the download saves it.</summary>
public sealed class PinImmoRun
{
    public const string ImmoEmpty = "No IMMO data was found in these files.";

    public PinImmoRun(string query, string unitKey, string operation, PinImmoResult result, DateTimeOffset finishedAt)
    {
        Query = query;
        UnitKey = unitKey;
        Operation = operation;
        UnitRows = result.Unit.Select(Clean).ToArray();
        ImmoRows = result.Immo.Select(Clean).ToArray();
        Note = PinImmoText.Clean(result.Note);
        FinishedAt = finishedAt;
    }

    /// <summary>What was analysed: brand, profile, unit and operation.</summary>
    public string Query { get; }

    public string UnitKey { get; }

    public string Operation { get; }

    public IReadOnlyList<PinImmoRow> UnitRows { get; }

    public IReadOnlyList<PinImmoRow> ImmoRows { get; }

    public bool HasImmo => ImmoRows.Count > 0;

    /// <summary>Shown in place of the IMMO rows when there are none.</summary>
    public string ImmoEmptyText => HasImmo ? string.Empty : ImmoEmpty;

    public string Note { get; }

    public DateTimeOffset FinishedAt { get; }

    public string StatusLine => "Analysis complete · " + FinishedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The IMMO DATA JSON file of this result.</summary>
    public PinImmoExportFile Export()
    {
        var content = JsonSerializer.SerializeToUtf8Bytes(new
        {
            unit = UnitKey,
            operation = Operation,
            query = Query,
            finished_at = FinishedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            unit_information = UnitRows.Select(r => new { label = r.Label, value = r.Value }),
            immo_data = ImmoRows.Select(r => new { label = r.Label, value = r.Value }),
            note = Note,
        }, new JsonSerializerOptions { WriteIndented = true });
        var name = "immo-data-" + UnitKey + "-" + FinishedAt.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json";
        return new PinImmoExportFile(name, content);
    }

    /// <summary>Hands the result file to <paramref name="target"/>.</summary>
    public Task<PinImmoSaveOutcome> DownloadAsync(IPinImmoSaveTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        return Task.FromResult(target.Save(Export()));
    }

    private static PinImmoRow Clean(PinImmoRow row) => new(PinImmoText.Clean(row.Label), PinImmoText.Clean(row.Value));
}
