using System;
using System.Diagnostics;

namespace ElreRo.Desktop.Services.Update;

/// <summary>
/// The external pages the desktop app is allowed to send the employee to, and the one place
/// allowed to feed it updates. Both live on the company site and nowhere else.
/// </summary>
public static class AppLinks
{
    /// <summary>The one host this application ever trusts, for feeds and site links alike.</summary>
    public const string SiteHost = "www.dallemex.fr";

    public const string PrivacyPolicyUrl = "https://www.dallemex.fr/privacy-policy";

    /// <summary>Update feed served by the company's own website.</summary>
    public const string UpdateFeedUrl = "https://www.dallemex.fr/downloads/desktop/";

    /// <summary>
    /// Whether <paramref name="url"/> may be used as the update feed: an https folder URL on this
    /// site's exact host, on the default port, with no user information, query or fragment, and
    /// no ".." in its path.
    /// </summary>
    public static bool IsAllowedFeed(string? url)
    {
        // Blank, relative or unparsable values are refused before any part of the URI is checked.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            return false;
        }
        // The host comparison ignores case. Requiring the default port refuses the same host on
        // another port, for example :8443.
        return u.Scheme == Uri.UriSchemeHttps
            && string.Equals(u.Host, SiteHost, StringComparison.OrdinalIgnoreCase)
            && u.IsDefaultPort
            && u.UserInfo.Length == 0
            && u.Query.Length == 0
            && u.Fragment.Length == 0
            && u.AbsolutePath.EndsWith("/", StringComparison.Ordinal)
            && !u.AbsolutePath.Contains("..", StringComparison.Ordinal);
    }

    /// <summary>
    /// Opens <paramref name="url"/> in the default browser.
    ///
    /// It only opens <c>https</c> URLs on the company site, such as the privacy policy.
    /// </summary>
    public static bool OpenSiteLink(string url)
    {
        // Anything not on the company site is refused without starting a process.
        if (!IsSiteLink(url))
        {
            return false;
        }
        try
        {
            // Any exception from the launcher is swallowed and reported as false, so a missing
            // browser never reaches the caller.
            Launcher(url);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="url"/> is an https URL on the company site. A mere prefix test
    /// would accept "https://www.dallemex.fr.evil.example/…", which is exactly the kind of
    /// lookalike host this check exists to refuse.
    /// </summary>
    public static bool IsSiteLink(string? url)
    {
        // Unlike IsAllowedFeed, this accepts a query, a fragment and any path, since these are
        // pages to read, not a feed.
        return !string.IsNullOrWhiteSpace(url)
            && Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            && string.Equals(u.Host, SiteHost, StringComparison.OrdinalIgnoreCase)
            && u.IsDefaultPort
            && u.UserInfo.Length == 0;
    }

    /// <summary>Replaceable so the behaviour can be tested without launching a browser.</summary>
    public static Action<string> Launcher { get; set; } =
        url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
