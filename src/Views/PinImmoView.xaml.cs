/*
 * The code-behind of the PIN / IMMO page hands every user action to a PinImmoFormModel, which is
 * also set as the data context for the markup's bindings. The constructor fills the fixed texts,
 * picks a save dialog as the download target and starts loading. Load, analysis and download run
 * in async void handlers that catch every exception and trace only its type name, so a failure
 * does not escape the handler. The browse, remove and drop handlers read the slot from the
 * sender's Tag and do nothing when its index is not below the model's slot count.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ElreRo.Desktop.PinImmo;
using ElreRo.Desktop.Services;
using Microsoft.Win32;

namespace ElreRo.Desktop.Views;

/// <summary>
/// PIN / IMMO page: the identify form, the required files, the access state and the result of one analysis.
/// </summary>
public partial class PinImmoView : UserControl
{
    public const string PageKey = "pinimmo";

    /// <summary>The promise users see above the file boxes.</summary>
    public const string StepNote = "Type and size are checked here first. The server checks the files again.";

    /// <summary>
    /// Builds the default model from the application-wide PinImmoHttp catalog and service and a
    /// LocalFileProbe, with null as the fourth argument.
    /// </summary>
    public PinImmoView() : this(new PinImmoFormModel(
        Services.PinImmoHttp.ApplicationPinImmo.Catalog,
        new Forms.LocalFileProbe(),
        Services.PinImmoHttp.ApplicationPinImmo.Service,
        null))
    {
    }

    public PinImmoView(PinImmoFormModel model)
    {
        // Checked before InitializeComponent, so a null model fails before any element is created.
        ArgumentNullException.ThrowIfNull(model);

        // The named elements such as NoFilesText are created here, so every text assignment below
        // must come after this call.
        InitializeComponent();
        Model = model;
        DataContext = model;

        NoFilesText.Text = "Choose the module to see the files it needs.";
        StepNoteText.Text = StepNote;
        AccessTitleText.Text = "SERVICE ACCESS";
        ProgressSideText.Text = "Secure processing";
        HintText.Text = "Choose a supported ECU, select the operation and required files, then click Analyze IMMO Data. Access checks and file validation run automatically. Results appear here when processing is available and complete.";
        // Invariant casing gives the same title whatever the user's culture is.
        UnitTitle.Text = "Unit information".ToUpperInvariant();
        ImmoTitle.Text = "IMMO data".ToUpperInvariant();
        LastAnalysisTitle.Text = "LAST ANALYSIS";
        DownloadButton.Content = "⬇ Download IMMO DATA JSON";
        // Download_Click reads SaveTarget on each click, so replacing it after construction
        // changes where later downloads go.
        SaveTarget = new PinImmoSaveDialog(this);

        // Runs last, once the data context and texts are in place; the constructor cannot await,
        // so loading continues in the background.
        Load();
    }

    public PinImmoFormModel Model { get; }

    /// <summary>Where downloads go.</summary>
    public IPinImmoSaveTarget SaveTarget { get; set; }

    /// <summary>
    /// async void lets both the constructor and Retry_Click start a load without awaiting it;
    /// because no caller awaits, this catch is the only place a failure is observed.
    /// </summary>
    private async void Load()
    {
        try
        {
            await Model.LoadAsync();
        }
        catch (Exception failure)
        {
            // Only the exception's type name is written; its message and stack trace are not.
            Trace.TraceError("PIN / IMMO catalog failed unexpectedly: {0}", failure.GetType().Name);
        }
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => Load();

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Model.AnalyzeAsync();
        }
        catch (Exception failure)
        {
            Trace.TraceError("PIN / IMMO analysis failed unexpectedly: {0}", failure.GetType().Name);
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Model.Run.DownloadAsync(SaveTarget);
        }
        catch (Exception failure)
        {
            Trace.TraceError("PIN / IMMO download failed unexpectedly: {0}", failure.GetType().Name);
        }
    }

    /// <summary>Leaving the page closes the model.</summary>
    private void View_Unloaded(object sender, RoutedEventArgs e)
    {
        Model.Close();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The sender must be an element whose Tag is a PinImmoSlot, and the index is compared with
        // the current slot count before Model.Slots is indexed.
        if (sender is not FrameworkElement element
            || element.Tag is not PinImmoSlot slot
            || slot.Index >= Model.Slots.Count)
        {
            return;
        }

        // The slot's rule supplies both the dialog title and the filter.
        var rule = Model.Slots[slot.Index].Rule;
        var dialog = new OpenFileDialog
        {
            Title = "Select " + rule.Label.ToLowerInvariant(),
            CheckFileExists = true,
            Multiselect = false,
            Filter = Filter(rule)
        };

        // ShowDialog returns a nullable bool, so Cancel (false) and null both leave the slot
        // unchanged.
        if (dialog.ShowDialog() == true)
        {
            Model.SetFile(slot.Index, dialog.FileName);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element
            || element.Tag is not PinImmoSlot slot
            || slot.Index >= Model.Slots.Count)
        {
            return;
        }

        Model.ClearFile(slot.Index);
    }

    private void Slot_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when the dragged data carries files; anything else shows the
        // no-drop effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // Marking the event handled keeps other handlers from replacing the effect chosen here.
        e.Handled = true;
    }

    private void Slot_Drop(object sender, DragEventArgs e)
    {
        // Marked handled first, so drops that are ignored below are not handled again elsewhere.
        e.Handled = true;

        if (sender is not FrameworkElement element
            || element.Tag is not PinImmoSlot slot
            || slot.Index >= Model.Slots.Count)
        {
            return;
        }

        // Data that is not a string array, or an empty array, is ignored without a message.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        // One path is passed to SetFile; two or more reach the model through RejectFile with a
        // message, and no file is set.
        if (paths.Length == 1)
        {
            Model.SetFile(slot.Index, paths[0]);
        }
        else
        {
            Model.RejectFile(slot.Index, "Drop one file at a time.");
        }
    }

    /// <summary>The file picker filter for one slot.</summary>
    public static string Filter(PinImmoFileRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // A rule with no extensions gets only the catch-all filter.
        if (rule.Extensions.Count == 0)
        {
            return "All files (*.*)|*.*";
        }

        // For extensions ".bin" and ".eep" this gives "*.bin;*.eep".
        var patterns = string.Join(";", rule.Extensions.Select(extension => "*" + extension));
        // A pipe separates description and pattern in a dialog filter, so a pipe left in the label
        // would break the pairs.
        var label = rule.Label.Replace("|", " ", StringComparison.Ordinal);
        // For label "EEPROM" with the patterns above, the result is "EEPROM
        // (*.bin;*.eep)|*.bin;*.eep|All files (*.*)|*.*": two choices, with the first one selected
        // by default.
        return label + " (" + patterns + ")|" + patterns + "|All files (*.*)|*.*";
    }
}
