using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Dz = ElreRo.Desktop.Forms;

namespace ElreRo.Desktop.Views;

/// <summary>
/// One shared "run a service" screen driven entirely by a
/// <see cref="ServicePageDefinition"/>: header → sample note → action → results →
/// recent analyses. Fields and file slots are generated at runtime from the
/// definition.
/// </summary>
public partial class ServicePageView : UserControl
{
    /// <summary>
    /// Pages built this way render with the offline model, so they work without a server.
    /// </summary>
    public ServicePageView(ServicePageDefinition definition)
        : this(definition, CreateDefaultModel(definition))
    {
    }

    /// <summary>Testable constructor — callers can supply a
    /// <see cref="Dz.ServiceFormModel"/> built around whatever services they need.</summary>
    public ServicePageView(ServicePageDefinition definition, Dz.ServiceFormModel model)
    {
        // Both checks run before InitializeComponent, so a null argument fails before any control
        // is built.
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();

        Definition = definition;
        Model = model;
        // The XAML templates bind to the model, so it must be the DataContext before ItemsSource
        // is set below.
        DataContext = model;

        BreadcrumbText.Text = definition.Breadcrumb;
        TitleText.Text = definition.Title;
        SubtitleText.Text = definition.Subtitle;
        Step1Text.Text = definition.Step1Title;
        // FieldColumns is clamped to at least 1 by UniformPanel, so zero or a negative value gives
        // one column.
        FieldList.ItemsPanel = UniformPanel(definition.FieldColumns);
        FieldList.ItemsSource = model.Fields;
        SampleNote.Visibility = model.IsSample ? Visibility.Visible : Visibility.Collapsed;
        Step2Text.Text = definition.Step2Title;
        // With no slots the count is 0 and the panel still gets one column.
        SlotList.ItemsPanel = UniformPanel(definition.Slots.Count);
        SlotList.ItemsSource = model.Slots;       // one column per slot
        StepNoteText.Text = definition.StepNote;
        ActionButton.Content = definition.ActionText;
        ResultTitleText.Text = definition.ResultTitle;
        ResultRows.ItemsSource = definition.ResultRows;
        var download = definition.DownloadText;
        // A null DownloadText hides the button instead of leaving it with its default content.
        if (download is not null) DownloadButton.Content = download;
        else DownloadButton.Visibility = Visibility.Collapsed;
        // This only ever shows the card; when ShowLastAnalysis is false the card keeps whatever
        // visibility the XAML gives it.
        if (definition.ShowLastAnalysis) LastAnalysisCard.Visibility = Visibility.Visible;
    }

    public ServicePageDefinition Definition { get; }
    public Dz.ServiceFormModel Model { get; }

    /// <summary>Offline model: preview options, a submitter that is not connected
    /// and local file probing, so every page renders without a server.</summary>
    private static Dz.ServiceFormModel CreateDefaultModel(ServicePageDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return new Dz.ServiceFormModel(
            definition,
            new Dz.PreviewOptionsSource(),
            new Dz.NotConnectedSubmitter(),
            new Dz.LocalFileProbe());
    }

    /// <summary>Fills the row with exactly <paramref name="columns"/> equal columns, so four
    /// slots are four quarters and one slot spans the whole row.</summary>
    private static ItemsPanelTemplate UniformPanel(int columns)
    {
        var grid = new FrameworkElementFactory(typeof(UniformGrid));
        // UniformGrid needs a positive column count, so this clamps it: 4 slots gives 4 columns, 0
        // slots gives 1.
        grid.SetValue(UniformGrid.ColumnsProperty, Math.Max(1, columns));
        return new ItemsPanelTemplate(grid);
    }

    // ─── File slot handling ──────────────────────────────────────────────
    // Drop and Browse set the slot via the model.

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The XAML sets each slot button's Tag to its FileSlot; a sender without one is ignored.
        if (sender is not FrameworkElement { Tag: Dz.FileSlot slot }) return;
        var dialog = new OpenFileDialog
        {
            Title = "Select " + slot.Label.ToLowerInvariant(),
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, so cancel and close both count as no selection.
        if (dialog.ShowDialog() == true) Model.SetFile(slot.Index, dialog.FileName);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Dz.FileSlot slot }) Model.ClearFile(slot.Index);
    }

    private void Slot_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; any other data is refused here.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Slot_Drop(object sender, DragEventArgs e)
    {
        // Handled unconditionally: whichever branch runs, this drop is fully ours.
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: Dz.FileSlot slot }) return;
        // A drop with no file list or an empty one is ignored without an error.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        // A slot holds one file, so a multi-file drop is rejected with a message instead of taking
        // only the first file.
        if (paths.Length == 1) Model.SetFile(slot.Index, paths[0]);
        else Model.RejectFile(slot.Index, "Drop one file at a time.");
    }

    // ─── Run ─────────────────────────────────────────────────────────────

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so anything SubmitAsync throws is logged here
        // instead of resurfacing on the dispatcher as an unhandled exception.
        try
        {
            // No cancellation token is passed, so this request cannot be cancelled from the page.
            await Model.SubmitAsync(default);
        }
        catch (Exception ex)
        {
            Trace.TraceError("Service request failed unexpectedly: {0}", ex);
        }
    }
}
