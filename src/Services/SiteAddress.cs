using System;
using ElreRo.Desktop.Services.IntelSearchHttp;

namespace ElreRo.Desktop.Services;

/// <summary>
/// The company site the whole app talks to: the <c>ELRERO_SITE</c> environment variable when set (for
/// example the site's stand-in at http://127.0.0.1:5080/), else the company's own site. Read here only.
/// </summary>
public static class SiteAddress
{
    public const string Variable = "ELRERO_SITE";

    public const string Default = "https://www.dallemex.fr/";

    /// <summary>
    /// The root, checked by the one site-root rule of <see cref="IntelSearchHttpSettings.ForSite"/> each time it
    /// is asked for, so sign-in and every other surface get the same root or the same refusal.
    /// </summary>
    /// <exception cref="ArgumentException">A root that the rule refuses, such as http off this machine.</exception>
    public static Uri Root => IntelSearchHttpSettings.ForSite(new Uri(
        Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } configured ? configured : Default,
        UriKind.RelativeOrAbsolute)).SiteRoot;
}
