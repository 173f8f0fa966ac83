using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// One ECU that matched a search, shaped for display. The GUI reads these typed values
/// so every screen reads the same.
/// </summary>
public sealed class IntelSearchMatch
{
    /// <summary>
    /// Every argument but the title is optional, and null collections become empty arrays, so the
    /// GUI can bind without null checks.
    /// </summary>
    public IntelSearchMatch(
        string title,
        IEnumerable<ResultField>? fields = null,
        IEnumerable<string>? tags = null,
        IEnumerable<ResultList>? lists = null,
        MatchConfidence confidence = MatchConfidence.None,
        MatchLayout layout = MatchLayout.Detail,
        string? headline = null,
        string? subline = null,
        string? openQuery = null,
        string? note = null)
    {
        Title = title ?? string.Empty;
        // Null items are dropped here so that no consumer has to test each element; the arrays are
        // copies, so later changes to the caller's sequence do not reach this match.
        Fields = (fields ?? Enumerable.Empty<ResultField>()).Where(f => f != null).ToArray();
        Tags = (tags ?? Enumerable.Empty<string>()).Where(t => t != null).ToArray();
        Lists = (lists ?? Enumerable.Empty<ResultList>()).Where(l => l != null).ToArray();
        // An undefined numeric cast falls back to None, so the badge text is empty rather than
        // unpredictable.
        Confidence = Enum.IsDefined(typeof(MatchConfidence), confidence) ? confidence : MatchConfidence.None;
        // An undefined layout falls back to the default layout, which is the one that allows a
        // header entry.
        Layout = Enum.IsDefined(typeof(MatchLayout), layout) ? layout : MatchLayout.Detail;
        Headline = headline ?? string.Empty;
        Subline = subline ?? string.Empty;
        OpenQuery = openQuery ?? string.Empty;
        Note = note ?? string.Empty;
    }

    /// <summary>Title of the match.</summary>
    public string Title { get; }

    public IReadOnlyList<ResultField> Fields { get; }
    public IReadOnlyList<string> Tags { get; }
    public IReadOnlyList<ResultList> Lists { get; }

    /// <summary>How strongly this result relates to what was searched.</summary>
    public MatchConfidence Confidence { get; }

    /// <summary>Short badge text for the confidence, e.g. "HIGH CONFIDENCE".</summary>
    public string ConfidenceText => IntelSearchResultLabels.ConfidenceBadge(Confidence);

    /// <summary>What shape this match takes on screen.</summary>
    public MatchLayout Layout { get; }

    /// <summary>Headline of the result.</summary>
    public string Headline { get; }

    /// <summary>Second line under the headline.</summary>
    public string Subline { get; }

    /// <summary>
    /// The query to search when this result is opened.
    /// Empty means the row is shown but cannot be opened.
    /// </summary>
    public string OpenQuery { get; }

    /// <summary>Optional note under the card; empty is shown as nothing.</summary>
    public string Note { get; }

    /// <summary>
    /// The single software version shown at the head of the card. It exists only for the
    /// default layout, and only when the software list holds exactly one item.
    /// </summary>
    public ResultEntry? HeaderEntry
    {
        get
        {
            // Only the default layout heads the card with a single version; Node and other layouts
            // never do.
            if (Layout != MatchLayout.Detail)
            {
                return null;
            }

            var list = SoftwareList;
            // Exactly one item is required; with zero or several versions the list stays a normal
            // section and nothing is lifted into the header.
            return list?.Items is { Count: 1 } ? list.Entries[0] : null;
        }
    }

    /// <summary>True when a software version heads the card.</summary>
    public bool HasHeaderEntry => HeaderEntry != null;

    /// <summary>
    /// The sections to lay out. The header version is already shown above, so its list is not
    /// repeated; every other section is kept as it is.
    /// </summary>
    public IReadOnlyList<ResultList> DisplayLists =>
        HeaderEntry != null ? Lists.Where(l => !ReferenceEquals(l, SoftwareList)).ToArray() : Lists;

    /// <summary>
    /// Only the first Software list counts; any later Software list is always left in DisplayLists.
    /// </summary>
    private ResultList? SoftwareList => Lists.FirstOrDefault(l => l.Kind == ResultListKind.Software);

    /// <summary>Only the list shown as rows on a Node card; every list for any other layout.</summary>
    public IReadOnlyList<ResultList> RowLists =>
        Layout == MatchLayout.Node
            ? Lists.Where(l => string.Equals(l.Heading, IntelSearchResultLabels.PartNumbers, StringComparison.Ordinal)).ToArray()
            : Lists;

    /// <summary>Only the fields shown as the Node header; every field for any other layout.</summary>
    public IReadOnlyList<ResultField> RowFields =>
        Layout == MatchLayout.Node
            ? Fields.Where(f => string.Equals(f.Label, IntelSearchResultLabels.Manufacturer, StringComparison.Ordinal)
                             || string.Equals(f.Label, IntelSearchResultLabels.PartNumber, StringComparison.Ordinal)).ToArray()
            : Fields;
}
