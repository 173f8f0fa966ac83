using System;



namespace ElreRo.Desktop.Services.IntelSearchHttp

{

    /// <summary>
    /// Where the photo search lives, how long it waits and how large a reply may be.
    ///
    /// Kept beside, not inside, <see cref="IntelSearchHttpSettings"/>: that class owns the counter route and its
    /// response byte limit, and pointing the same endpoint at a second route by constructing it with the other
    /// path would validate the site but let the two contracts drift apart.  One class per surface keeps each
    /// route's cap and path in one place.
    /// </summary>

    public sealed class EcuPhotoHttpSettings
    {
        /// <summary>
        /// The site-root-relative route path and query the photo search is served under -- the ONE place this
        /// constant is written, beside <see cref="DefaultDeadline"/>, never restated per call.
        /// </summary>
        public const string RoutePathAndQuery = "index.php?route=api/client/ecu_photo/get";

        /// <summary>
        /// The deadline a photo reply has before the client gives up on it. A photo is several kilobytes once, not a small
        /// reply on every keystroke, so it earns a little more time than the counters.
        /// </summary>
        public static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Private so every instance comes through ForSite, with its site validated and its
        /// deadline in range.
        /// </summary>
        private EcuPhotoHttpSettings(Uri endpoint, TimeSpan deadline)
        {
            Endpoint = endpoint;
            Deadline = deadline;
        }

        /// <summary>The validated https endpoint, already carrying <see cref="RoutePathAndQuery"/>.</summary>
        public Uri Endpoint { get; }

        /// <summary>The deadline applied to the whole operation.</summary>
        public TimeSpan Deadline { get; }

        /// <summary>The largest photo body accepted, in bytes.</summary>
        public int ResponseByteLimit => 2 * 1024 * 1024;

        /// <summary>Builds the settings from the site address -- the one place the route path is written.</summary>
        public static EcuPhotoHttpSettings ForSite(Uri siteRoot, TimeSpan? deadline = null)
        {
            // Validates the site by the same rule the counters use, so the two routes cannot disagree about
            // what a valid site root is.
            _ = IntelSearchHttpSettings.ForSite(siteRoot);

            // A deadline outside IntelSearchHttpSettings' Min/Max bounds throws here, at
            // construction, rather than surfacing on a later request.
            var d = deadline ?? DefaultDeadline;
            if (d < IntelSearchHttpSettings.MinDeadline || d > IntelSearchHttpSettings.MaxDeadline)
                throw new ArgumentOutOfRangeException(nameof(deadline));

            var withSlash = siteRoot.AbsoluteUri;
            if (!withSlash.EndsWith("/", StringComparison.Ordinal)) withSlash += "/";

            // The endpoint already carries a query, so per-call parameters are appended with '&',
            // not '?'.
            return new EcuPhotoHttpSettings(
                new Uri(new Uri(withSlash, UriKind.Absolute), RoutePathAndQuery),
                d);
        }
    }
}
