using System;
using System.Net;
using ElreRo.Desktop.IntelSearch;

namespace ElreRo.Desktop.Services.IntelSearchHttp;

/// <summary>
/// Where the search lives, how long it waits and how large a reply may be, and the one rule for
/// what a valid site root is: https, or http on this machine's loopback (the site's stand-in).
/// </summary>
public sealed class IntelSearchHttpSettings
{
    /// <summary>The site-root-relative route of the search; per-call parameters follow with '&amp;'.</summary>
    public const string RoutePathAndQuery = "index.php?route=api/client/intel/search";

    public static readonly TimeSpan MinDeadline = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan MaxDeadline = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(20);

    private IntelSearchHttpSettings(Uri siteRoot, Uri endpoint, TimeSpan deadline)
    {
        SiteRoot = siteRoot;
        Endpoint = endpoint;
        Deadline = deadline;
    }

    /// <summary>The validated site root, ending in '/'.</summary>
    public Uri SiteRoot { get; }

    public Uri Endpoint { get; }

    public TimeSpan Deadline { get; }

    /// <summary>The largest search reply accepted, in bytes.</summary>
    public int ResponseByteLimit => IntelSearchReplyReader.MaxBodyLength;

    /// <summary>
    /// Validates <paramref name="siteRoot"/> and builds the settings.
    /// </summary>
    /// <exception cref="ArgumentException">A site root that is not absolute https (or loopback http), or carries user info, a query or a fragment.</exception>
    public static IntelSearchHttpSettings ForSite(Uri siteRoot, TimeSpan? deadline = null)
    {
        ArgumentNullException.ThrowIfNull(siteRoot);
        var secure = siteRoot.IsAbsoluteUri && siteRoot.Scheme == Uri.UriSchemeHttps;
        var loopback = siteRoot.IsAbsoluteUri && siteRoot.Scheme == Uri.UriSchemeHttp && siteRoot.IsLoopback;
        if (!(secure || loopback) || siteRoot.UserInfo.Length > 0 || siteRoot.Query.Length > 0 || siteRoot.Fragment.Length > 0)
            throw new ArgumentException("The site root must be an https address, or http on this machine.", nameof(siteRoot));

        var d = deadline ?? DefaultDeadline;
        if (d < MinDeadline || d > MaxDeadline)
            throw new ArgumentOutOfRangeException(nameof(deadline));

        var withSlash = siteRoot.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? siteRoot.AbsoluteUri : siteRoot.AbsoluteUri + "/";
        var root = new Uri(withSlash, UriKind.Absolute);
        return new IntelSearchHttpSettings(root, new Uri(root, RoutePathAndQuery), d);
    }

    /// <summary>A route of the same site, for the surfaces built on it.</summary>
    public Uri Route(string routePathAndQuery) => new(SiteRoot, routePathAndQuery);
}
