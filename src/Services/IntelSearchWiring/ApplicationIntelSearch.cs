using System;

using System.Net.Http;


using ElreRo.Desktop.IntelSearch;

using ElreRo.Desktop.Services.IntelSearchHttp;

using HttpClientMessageHandler = System.Net.Http.HttpMessageHandler;



namespace ElreRo.Desktop.Services.IntelSearchWiring

{
    /// <summary>
    /// Ties the long search service to what is known at startup.  Creating the shared services opens no connection:
    /// nothing is sent until a search is actually wanted.  A caller supplies whatever session source it has.
    /// </summary>

    public static class ApplicationIntelSearch
    {
        /// <summary>
        /// The site URI Windows points the search service at: the one site-root setting, <see cref="SiteAddress"/>.  The route paths live in ONE place per surface --
        /// the counter route in IntelSearchHttpSettings, the photo route in EcuPhotoHttpSettings -- never restated here.
        /// </summary>
        public static readonly Uri SiteRoot = SiteAddress.Root;

        /// <summary>Wiring behind <see cref="Service"/> -- one per process, shared by every tab and click (see <see cref="Service"/>).</summary>
        public static IntelSearchHttpSettings Settings { get; } = IntelSearchHttpSettings.ForSite(SiteRoot);

        /// <summary>
        /// The search service Windows shares. Shared (not per-tab) so the connection pool is shared across the app
        /// instead of one pool per open tab or per click.  Creating it costs nothing: no connection is opened until a
        /// search is actually wanted.
        /// </summary>
        private static readonly Lazy<HttpIntelSearchService> Shared = new(() => CreateForApplication());

        /// <summary>The photo source Windows shares, lazily created like <see cref="Service"/>.</summary>
        private static readonly Lazy<HttpEcuPhotoSource> SharedPhotos = new(() => CreatePhotosForApplication());

        /// <summary>
        /// The token balance, shared like <see cref="Service"/> so its refresh has a single owner
        /// (see <see cref="HttpTokenBalanceSource"/>).
        /// </summary>
        private static readonly Lazy<HttpTokenBalanceSource> SharedBalance = new(() => new HttpTokenBalanceSource(SiteRoot, SessionCredentialSource.ForApplication()));

        /// <summary>The service every live search should use -- one shared, lazily-created instance, safe to call from UI.</summary>
        public static IIntelSearchService Service => Shared.Value;

        /// <summary>The photo source every photo request should use -- one shared, lazily-created instance.</summary>
        public static IEcuPhotoSource Photos => SharedPhotos.Value;

        /// <summary>The token balance source, shared so every client reads one balance and its refresh keeps a single owner.</summary>
        public static ITokenBalanceSource Balance => SharedBalance.Value;

        /// <summary>
        /// Builds a search service wired to the saved session and to <see cref="SiteRoot"/>. A <paramref name="handler"/> is
        /// passed in by a caller that wants the transport faked (the test seam); otherwise certificate and protocol checks
        /// come from <see cref="HttpIntelSearchService.CreateHandler"/> and nothing else.
        /// </summary>
        public static HttpIntelSearchService CreateForApplication(HttpClientMessageHandler? handler = null) =>
            Create(SessionCredentialSource.ForApplication(), handler);

        /// <summary>
        /// As <see cref="CreateForApplication"/>, but over a caller's own credential source -- the seam for wiring the search
        /// to a different session.
        /// </summary>
        public static HttpIntelSearchService Create(IClientCredentialSource credentials, HttpClientMessageHandler? handler = null) =>
            new(Settings, credentials, handler);

        /// <summary>
        /// Builds a photo source over the same session wiring -- and, when given, the same faked handler, so a
        /// client that faked the transport for the counters can fake it here too.
        /// </summary>
        public static HttpEcuPhotoSource CreatePhotosForApplication(HttpClientMessageHandler? handler = null) =>
            new(EcuPhotoHttpSettings.ForSite(SiteRoot), SessionCredentialSource.ForApplication(), handler);
    }
}
