using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.PinImmo;

/// <summary>How a call of the PIN/IMMO service ended.</summary>
public enum PinImmoOutcome
{
    Completed,

    /// <summary>Nobody is signed in, or the site refused the session.</summary>
    SignInRequired,

    /// <summary>The site refused the analysis, for the member's access (tokens, daily limit) or the request itself (files, selection), and said why.</summary>
    Rejected,

    /// <summary>The site could not be reached or had a problem of its own.</summary>
    Unavailable,

    /// <summary>The reply could not be read.</summary>
    Failed,
}

/// <summary>Where the PIN/IMMO catalogue comes from.</summary>
public interface IPinImmoCatalogSource
{
    Task<PinImmoCatalogReply> GetAsync(CancellationToken cancellationToken);
}

/// <summary>Runs one PIN/IMMO analysis.</summary>
public interface IPinImmoService
{
    Task<PinImmoAnalyzeReply> AnalyzeAsync(PinImmoRequest request, CancellationToken cancellationToken);
}

/// <summary>The catalogue, when <see cref="Outcome"/> is <see cref="PinImmoOutcome.Completed"/>.</summary>
public sealed record PinImmoCatalogReply(PinImmoOutcome Outcome, PinImmoCatalog? Catalog = null);

/// <summary>One file to send, under its rule's key.</summary>
public sealed record PinImmoUpload(string Key, string Path);

/// <summary>What one analysis sends: the chosen keys and the files.</summary>
public sealed record PinImmoRequest(string Brand, string Profile, string Unit, string Operation, IReadOnlyList<PinImmoUpload> Files);

/// <summary>One label/value line of a result.</summary>
public sealed record PinImmoRow(string Label, string Value);

/// <summary>The member's access as the site stated it for one analysis.</summary>
public sealed record PinImmoAccess(string State, string Summary, IReadOnlyList<string> Chips)
{
    public static PinImmoAccess None { get; } = new(string.Empty, string.Empty, Array.Empty<string>());
}

/// <summary>What the site computed from the files.</summary>
public sealed record PinImmoResult(IReadOnlyList<PinImmoRow> Unit, IReadOnlyList<PinImmoRow> Immo, string Note);

/// <summary>One analysis reply: its outcome, the access block, the result and the site's message.</summary>
public sealed record PinImmoAnalyzeReply(PinImmoOutcome Outcome, PinImmoAccess Access, PinImmoResult? Result = null, string Message = "");
