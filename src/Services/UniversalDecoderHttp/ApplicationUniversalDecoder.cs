using System;
using System.Net.Http;
using System.Threading;
using ElreRo.Desktop.Services.IntelSearchWiring;
using ElreRo.Desktop.UniversalDecoder;

namespace ElreRo.Desktop.Services.UniversalDecoderHttp;

/// <summary>
/// The one decoder-catalogue source every desktop decoder caller shares.
///
/// A fresh <see cref="HttpDecoderCatalogSource"/> per caller would mean a fresh, cold cache per
/// caller. One lazily created source is shared instead, so its cache serves the whole
/// application.
/// </summary>
public static class ApplicationUniversalDecoder
{
    /// <summary>
    /// ExecutionAndPublication means concurrent first callers all receive the same single instance.
    /// </summary>
    private static readonly Lazy<HttpDecoderCatalogSource> SharedCatalog = new(
        () => CreateCatalogForApplication(),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>The shared catalogue source the whole application decodes through.</summary>
    public static IDecoderCatalogSource Catalog => SharedCatalog.Value;

    /// <summary>
    /// Builds a catalogue source bound to this application's site root and its own credential
    /// source.
    /// </summary>
    public static HttpDecoderCatalogSource CreateCatalogForApplication(HttpMessageHandler? handler = null)
    {
        return new HttpDecoderCatalogSource(
            ApplicationIntelSearch.SiteRoot,
            SessionCredentialSource.ForApplication(),
            handler);
    }
}
