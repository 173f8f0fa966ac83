using ElreRo.Desktop.UniversalDecoder;

namespace ElreRo.Desktop.Services.UniversalDecoderHttp;

/// <summary>
/// The answer a request for the decoder catalogue reduces to.
///
/// <para>A reply counts as <see cref="DecoderCatalogOutcome.Completed"/> only when it carries a
/// catalogue; a completed outcome without one is turned into
/// <see cref="DecoderCatalogOutcome.Failed"/>, and any other outcome carries no catalogue.</para>
/// </summary>
public sealed class DecoderCatalogReply
{
    public DecoderCatalogReply(DecoderCatalogOutcome outcome, DecoderCatalog? catalog = null)
    {
        // Completed with a null catalogue becomes Failed. Every other outcome is kept as given.
        Outcome = outcome == DecoderCatalogOutcome.Completed && catalog is null
            ? DecoderCatalogOutcome.Failed
            : outcome;
        // Any catalogue passed along with a non-Completed outcome is dropped.
        Catalog = Outcome == DecoderCatalogOutcome.Completed ? catalog : null;
    }

    public DecoderCatalogOutcome Outcome { get; }

    /// <summary>The catalogue; <see langword="null"/> unless
    /// <see cref="Outcome"/> is <see cref="DecoderCatalogOutcome.Completed"/>.</summary>
    public DecoderCatalog? Catalog { get; }
}
