using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.IntelSearch;

namespace ElreRo.Desktop.Views;

/// <summary>Host of the Intel Search console.</summary>
/// <remarks>
/// <para>Creating and owning the <see cref="EcuPhotoWindow"/> and wiring the text box / button events is kept here, out of the
/// <see cref="IntelSearchModel"/>, so the model can be used without a <see cref="Window"/>. The search is cancelled on
/// <see cref="FrameworkElement.Unloaded"/>.</para>
/// </remarks>
public partial class IntelSearchView : UserControl
{
    private readonly IEcuPhotoSource _photos;

    /// <summary>Composition-root construction: the default model and the real photo source.</summary>
    public IntelSearchView()
        : this(IntelSearchComposition.CreateDefault(), IntelSearchComposition.CreatePhotoSource())
    {
    }

    /// <summary>Creates the view bound to <paramref name="model"/>.</summary>
    /// <param name="model">The support flow. Must not be <see langword="null"/>.</param>
    /// <param name="photos">
    /// Where the ECU photo is read from. <see langword="null"/> falls back to a source without photos.
    /// </param>
    public IntelSearchView(IntelSearchModel model, IEcuPhotoSource? photos = null)
    {
        // Checked before InitializeComponent so a null model fails fast, before any XAML handlers
        // or bindings are created.
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        Model = model;
        _photos = photos ?? NoEcuPhotoSource.Instance;
        // The default opener; a test host may replace it afterwards through the OpenPhoto setter.
        OpenPhoto = ShowPhotoWindow;
        DataContext = model;
        DemoBadgeText.Text = "Demo · sample results";
        Unloaded += OnUnloaded;
    }

    /// <summary>Gets the view-model this view is bound to.</summary>
    public IntelSearchModel Model { get; }

    /// <summary>Opens the big photo window. A seam: the production value builds the real <see cref="EcuPhotoWindow"/>; a test host, which never
    /// creates a <see cref="Window"/>, can assign its own action.</summary>
    public Action<EcuPhotoModel> OpenPhoto { get; set; }

    /// <summary>
    /// Leaving the visual tree cancels any running search, so a result does not arrive for a view
    /// no longer shown.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => Model.Cancel();

    /// <summary>
    /// async void: an exception escaping here would reach the dispatcher, so it is caught and only
    /// its type name is traced.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        try { await Model.SearchAsync(); }
        catch (Exception ex) { Trace.TraceError("IntelSearch failed unexpectedly: {0}", ex.GetType().Name); }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Model.Cancel();

    private void Back_Click(object sender, RoutedEventArgs e) => Model.GoBack();

    /// <summary>The access-code card's single action.</summary>
    private void Buy_Click(object sender, RoutedEventArgs e) => Model.Buy();

    private async void ResultRow_Click(object sender, RoutedEventArgs e)
    {
        // The row button carries the result value as its Tag; a non-string or blank tag is ignored
        // rather than searched.
        if (sender is not FrameworkElement { Tag: string query } || string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        try { await Model.SearchForAsync(query); }
        catch (Exception ex) { Trace.TraceError("IntelSearch failed unexpectedly: {0}", ex.GetType().Name); }
    }

    /// <summary>Photo click — marked handled, so the click does not also run the row's drill-down query.</summary>
    private void Photo_Click(object sender, RoutedEventArgs e)
    {
        // Set before the checks so even an ignored click never bubbles up to the row's drill-down.
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: ResultEntry { HasPhoto: true } entry })
        {
            return;
        }

        // The photo is built from the entry's media id and value; HasPhoto is matched in the
        // pattern above.
        var photo = new EcuPhotoModel(_photos, entry.Media.PhotoId, entry.Value);
        // Discarded on purpose: the load runs while the window opens, and LoadAsync swallows its
        // own failures.
        _ = LoadAsync(photo);
        OpenPhoto(photo);
    }

    /// <summary>Original-file button — only marks the click handled, so it does not reach the row.</summary>
    private void OriginalFile_Click(object sender, RoutedEventArgs e) => e.Handled = true;

    private static async Task LoadAsync(EcuPhotoModel photo)
    {
        try { await photo.LoadAsync(); }
        catch (Exception ex) { Trace.TraceError("ECU photo failed unexpectedly: {0}", ex.GetType().Name); }
    }

    private void ShowPhotoWindow(EcuPhotoModel photo)
    {
        var owner = Window.GetWindow(this);
        var window = new EcuPhotoWindow(photo);
        // With a host window the dialog centres on and stays above it; without one it is placed at
        // screen centre.
        if (owner is not null)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Modal: returns only after the photo window closes.
        window.ShowDialog();
    }
}
