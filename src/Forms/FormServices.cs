using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.Forms;

/// <summary>Inspects a file a user offers to a slot (see <see cref="LocalFileProbe"/>).</summary>
public interface IFileProbe
{
    FileProbeResult Probe(string path);
}

/// <summary>The brands, families, types and operations a service page offers.</summary>
public interface IFormOptionsSource
{
    /// <summary>True when the lists are sample content rather than a catalogue.</summary>
    bool IsSample { get; }

    IReadOnlyList<CatalogBrand> GetBrands(string serviceKey);

    IReadOnlyList<string> GetOperations(string serviceKey);
}

/// <summary>Sends a service page's request.</summary>
public interface IServiceSubmitter
{
    Task<SubmitResult> SubmitAsync(ServiceRequestDraft draft, CancellationToken cancellationToken);
}

public enum SubmitState
{
    /// <summary>The request was prepared but there is no service to send it to.</summary>
    NotConnected,
    Succeeded,
    Failed,
}

/// <summary>What a submitter answered, with an optional message for the page.</summary>
public sealed record SubmitResult(SubmitState State, string Message);

/// <summary>One chosen value of the form.</summary>
public sealed record DraftSelection(string Label, string Value);

/// <summary>One accepted file of the form, with the length measured when it was accepted.</summary>
public sealed record DraftFile(string Label, string Path, long Length);

/// <summary>Everything a service page would send.</summary>
public sealed record ServiceRequestDraft(string Key, IReadOnlyList<DraftSelection> Selections, IReadOnlyList<DraftFile> Files);

/// <summary>
/// The submitter of the service pages while no service is connected: it sends nothing and says so.
/// </summary>
public sealed class NotConnectedSubmitter : IServiceSubmitter
{
    public Task<SubmitResult> SubmitAsync(ServiceRequestDraft draft, CancellationToken cancellationToken)
        => Task.FromResult(new SubmitResult(SubmitState.NotConnected, null));
}
