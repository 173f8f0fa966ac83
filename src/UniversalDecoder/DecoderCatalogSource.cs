using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Services.UniversalDecoderHttp;

namespace ElreRo.Desktop.UniversalDecoder;

/// <summary>How a request for the decoder catalogue ended.</summary>
public enum DecoderCatalogOutcome
{
    Completed,

    /// <summary>The site answered, but not with a catalogue this client can read.</summary>
    Failed,

    /// <summary>Nobody is signed in, or the site refused the session.</summary>
    SignInRequired,

    /// <summary>The site could not be reached or had a problem of its own.</summary>
    Unavailable,
}

/// <summary>Where the decoder catalogue comes from.</summary>
public interface IDecoderCatalogSource
{
    Task<DecoderCatalogReply> GetCatalogAsync(CancellationToken cancellationToken);
}
