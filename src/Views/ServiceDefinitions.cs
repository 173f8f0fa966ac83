using System.Collections.Generic;

namespace ElreRo.Desktop.Views;

/// <summary>One upload slot: label, hint and whether a file is required.</summary>
public sealed record FileSlotSpec(string Label, string Hint, bool Required = true);

/// <summary>One labelled row of results.</summary>
public sealed record ResultRowSpec(string Label);

/// <summary>Pure data: one definition per service page.</summary>
public sealed record ServicePageDefinition
{
    /// <summary>
    /// Key is the value the hub raises through NavigationRequested to open this page.
    /// </summary>
    public required string Key { get; init; }
    public required string Breadcrumb { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required string Step1Title { get; init; }
    public required IReadOnlyList<FieldSpec> Fields { get; init; }
    /// <summary>
    /// This is the column count for the field grid; values below 1 are shown as one column.
    /// </summary>
    public required int FieldColumns { get; init; }
    public required string Step2Title { get; init; }
    /// <summary>
    /// The slot count also sets the number of upload columns, one per slot.
    /// </summary>
    public required IReadOnlyList<FileSlotSpec> Slots { get; init; }
    public required string StepNote { get; init; }
    public required string ActionText { get; init; }
    public required string ResultTitle { get; init; }
    /// <summary>
    /// These rows are bound as given; the page does not filter or reorder them.
    /// </summary>
    public required IReadOnlyList<ResultRowSpec> ResultRows { get; init; }
    /// <summary>Download button text, or <c>null</c> when there is no download.</summary>
    public string? DownloadText { get; init; }
    /// <summary>Whether the page shows this user's last analyses.</summary>
    public bool ShowLastAnalysis { get; init; }
}
