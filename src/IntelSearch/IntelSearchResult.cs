using System.Collections.Generic;
using System.Linq;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// A completed search, shaped for display.
/// <para>
/// <see cref="IsSample"/> is true when the numbers came from sample data instead of a
/// real search. The GUI must show demo data unmistakably, so this flag is carried to
/// the UI rather than hidden inside the matches.
/// </para>
/// </summary>
public sealed class IntelSearchResult
{
    public IntelSearchResult(IEnumerable<IntelSearchMatch> matches, bool isSample = false, string? title = null, IntelSearchAccess? access = null)
    {
        // Null matches are dropped and the remaining order is kept, so Matches[0] is always the
        // first match given that is not null.
        Matches = (matches ?? Enumerable.Empty<IntelSearchMatch>()).Where(m => m != null).ToArray();
        IsSample = isSample;
        Title = title ?? string.Empty;
        // A missing access block becomes None rather than null, so the UI can read Access without
        // checking for null.
        Access = access ?? IntelSearchAccess.None;
    }

    /// <summary>All matches, in the order they were given.</summary>
    public IReadOnlyList<IntelSearchMatch> Matches { get; }

    /// <summary>
    /// Always pass this through to the screen that shows the demo badge; matches carry no sample
    /// flag of their own.
    /// </summary>
    public bool IsSample { get; }

    /// <summary>Result heading.</summary>
    public string Title { get; }

    /// <summary>This user's search access; <see cref="IntelSearchAccess.None"/> when none was given.</summary>
    public IntelSearchAccess Access { get; }
}
