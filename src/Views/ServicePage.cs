/*
 * A static catalog describes each module screen as a ServicePageDefinition that holds the
 * breadcrumb, titles, identify fields, file slots, action text, result rows and download text. The
 * static constructor builds all five definitions once and then collects them into All. For finds a
 * page by its key and throws for any key that no page has. FieldSpec describes one input of the
 * identify step, and its role defaults to None.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ElreRo.Desktop.Views;

/// <summary>Description of one input row of the identify step.</summary>
public sealed record FieldSpec(string Label, string Placeholder, FieldRole Role = FieldRole.None);

/// <summary>
/// The five module screens, described as data.
/// </summary>
public static class ServicePageCatalog
{
    /// <summary>Reused across pages.</summary>
    private const string Brand = "Brand";

    /// <summary>The brand field's placeholder.</summary>
    private const string SelectBrand = "Select brand";

    /// <summary>Shared by the pages that upload a single unit file.</summary>
    private const string UploadNote = "Required files depend on the selected unit and are checked by the server when you analyze.";

    /// <summary>
    /// These properties have no setter, so they are assigned only in the static constructor and
    /// stay the same for the life of the process.
    /// </summary>
    public static ServicePageDefinition Cloning { get; }

    public static ServicePageDefinition Tuning { get; }

    public static ServicePageDefinition PinImmo { get; }

    public static ServicePageDefinition Airbag { get; }

    public static ServicePageDefinition FreeCheck { get; }

    /// <summary>Every page.</summary>
    public static IReadOnlyList<ServicePageDefinition> All { get; }

    /// <summary>Looks up a page by its key.</summary>
    public static ServicePageDefinition For(string key)
    {
        // A linear scan in All's order with ordinal, case-sensitive comparison: "pinimmo" matches,
        // but "PinImmo" does not. A null key matches no page and reaches the throw.
        foreach (var page in All)
        {
            if (string.Equals(page.Key, key, StringComparison.Ordinal))
            {
                return page;
            }
        }

        // The page list has no fallback entry, so callers must pass a key that exists or handle
        // the ArgumentException.
        throw new ArgumentException("Unknown service page: " + key, nameof(key));
    }

    /// <summary>
    /// Runs once, before the first use of any member. All is assigned last because it copies the
    /// five property values; built any earlier, it would hold nulls.
    /// </summary>
    static ServicePageCatalog()
    {
        // Cloning, Tuning and Free Check use the same three identify fields in three columns and
        // one "ECU FILE" slot; they differ in texts and result rows.
        Cloning = new ServicePageDefinition
        {
            Key = "cloning",
            Breadcrumb = "ECU Services  ›  ECU Cloning",
            Title = "ECU Cloning",
            Subtitle = "Backup and precise cloning with compatibility verification",
            Step1Title = "1 · IDENTIFY THE ECU",
            Fields = new[]
            {
                new FieldSpec(Brand, SelectBrand, FieldRole.Brand),
                new FieldSpec("ECU family", "Select family", FieldRole.Family),
                new FieldSpec("ECU type", "Select type", FieldRole.Type)
            },
            FieldColumns = 3,
            Step2Title = "2 · UPLOAD THE FILE",
            Slots = new[]
            {
                new FileSlotSpec("ECU FILE", "Drop file or browse", true)
            },
            StepNote = UploadNote,
            ActionText = "Check compatibility",
            ResultTitle = "CLONING RESULT",
            ResultRows = new[]
            {
                new ResultRowSpec("Unit"),
                new ResultRowSpec("Compatibility"),
                new ResultRowSpec("Notes")
            },
            DownloadText = "Download result"
        };

        // The same layout as Cloning, with "Status" in place of "Compatibility" in the results and
        // "Analyze file" as the action.
        Tuning = new ServicePageDefinition
        {
            Key = "tuning",
            Breadcrumb = "ECU Services  ›  Tuning Files",
            Title = "Tuning Files",
            Subtitle = "Performance optimization and safe engine enhancement",
            Step1Title = "1 · IDENTIFY THE ECU",
            Fields = new[]
            {
                new FieldSpec(Brand, SelectBrand, FieldRole.Brand),
                new FieldSpec("ECU family", "Select family", FieldRole.Family),
                new FieldSpec("ECU type", "Select type", FieldRole.Type)
            },
            FieldColumns = 3,
            Step2Title = "2 · UPLOAD THE FILE",
            Slots = new[]
            {
                new FileSlotSpec("ECU FILE", "Drop file or browse", true)
            },
            StepNote = UploadNote,
            ActionText = "Analyze file",
            ResultTitle = "TUNING RESULT",
            ResultRows = new[]
            {
                new ResultRowSpec("Unit"),
                new ResultRowSpec("Status"),
                new ResultRowSpec("Notes")
            },
            DownloadText = "Download result"
        };

        // The key is the same as PinImmoView.PageKey, so For(PinImmoView.PageKey) returns this
        // page. This is the only page with an Operation field, a second file slot and
        // ShowLastAnalysis set. With four fields and FieldColumns = 2, the fields fall into two
        // rows of two.
        PinImmo = new ServicePageDefinition
        {
            Key = "pinimmo",
            Breadcrumb = "ECU Services  ›  PIN / IMMO",
            Title = "PIN / IMMO Extraction",
            Subtitle = "Decode ECU and extract immobilizer data",
            Step1Title = "1 · IDENTIFY THE ECU",
            Fields = new[]
            {
                new FieldSpec(Brand, SelectBrand, FieldRole.Brand),
                new FieldSpec("ECU / IMMO family", "Select family", FieldRole.Family),
                new FieldSpec("ECU / Module type", "Select type", FieldRole.Type),
                new FieldSpec("Operation", "Select operation", FieldRole.Operation)
            },
            FieldColumns = 2,
            Step2Title = "2 · REQUIRED FILES",
            Slots = new[]
            {
                new FileSlotSpec("EEPROM", "Drop file or browse", true),
                new FileSlotSpec("FLASH", "Required for some profiles", false)
            },
            StepNote = "Access checks and file validation run automatically when you analyze.",
            ActionText = "Analyze IMMO Data",
            ResultTitle = "PIN / IMMO RESULT",
            ResultRows = new[]
            {
                new ResultRowSpec("VIN"),
                new ResultRowSpec("PIN"),
                new ResultRowSpec("CS"),
                new ResultRowSpec("MAC")
            },
            DownloadText = "Download IMMO DATA JSON",
            ShowLastAnalysis = true
        };

        // This page identifies a module, not an ECU, in its step title, field labels, slot label
        // and first result row.
        Airbag = new ServicePageDefinition
        {
            Key = "airbag",
            Breadcrumb = "ECU Services  ›  Airbag Services",
            Title = "Airbag Services",
            Subtitle = "Reset airbag modules and repair faults",
            Step1Title = "1 · IDENTIFY THE MODULE",
            Fields = new[]
            {
                new FieldSpec(Brand, SelectBrand, FieldRole.Brand),
                new FieldSpec("Module family", "Select family", FieldRole.Family),
                new FieldSpec("Module type", "Select type", FieldRole.Type)
            },
            FieldColumns = 3,
            Step2Title = "2 · UPLOAD THE FILE",
            Slots = new[]
            {
                new FileSlotSpec("MODULE FILE", "Drop file or browse", true)
            },
            StepNote = UploadNote,
            ActionText = "Analyze module",
            ResultTitle = "AIRBAG RESULT",
            ResultRows = new[]
            {
                new ResultRowSpec("Module"),
                new ResultRowSpec("Status"),
                new ResultRowSpec("Notes")
            },
            DownloadText = "Download result"
        };

        // DownloadText is null only here, and the page shows just two result rows, Unit and
        // Status.
        FreeCheck = new ServicePageDefinition
        {
            Key = "freecheck",
            Breadcrumb = "ECU Services  ›  Free ECU Check",
            Title = "Free ECU Check",
            Subtitle = "Initial free diagnosis to verify unit status",
            Step1Title = "1 · IDENTIFY THE ECU",
            Fields = new[]
            {
                new FieldSpec(Brand, SelectBrand, FieldRole.Brand),
                new FieldSpec("ECU family", "Select family", FieldRole.Family),
                new FieldSpec("ECU type", "Select type", FieldRole.Type)
            },
            FieldColumns = 3,
            Step2Title = "2 · UPLOAD THE FILE",
            Slots = new[]
            {
                new FileSlotSpec("ECU FILE", "Drop file or browse", true)
            },
            StepNote = "The free check only verifies the status of the unit.",
            ActionText = "Run free check",
            ResultTitle = "CHECK RESULT",
            ResultRows = new[]
            {
                new ResultRowSpec("Unit"),
                new ResultRowSpec("Status")
            },
            DownloadText = null
        };

        // The order here is both the order For searches in and the order callers get when they
        // list the pages.
        All = new[] { Cloning, Tuning, PinImmo, Airbag, FreeCheck };
    }
}
