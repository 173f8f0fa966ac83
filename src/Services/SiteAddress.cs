using System;

namespace ElreRo.Desktop.Services;

/// <summary>
/// The company site the whole app talks to: the <c>ELRERO_SITE</c> environment variable when set (for
/// example the site's stand-in at http://127.0.0.1:5080/), else the company's own site. Read here only.
/// </summary>
public static class SiteAddress
{
    public const string Variable = "ELRERO_SITE";

    public const string Default = "https://www.dallemex.fr/";

    /// <summary>Read once, when first asked for.</summary>
    public static Uri Root { get; } = new(
        Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } configured ? configured : Default,
        UriKind.Absolute);
}
