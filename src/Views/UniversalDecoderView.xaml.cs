using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.Services.UniversalDecoderHttp;
using ElreRo.Desktop.UniversalDecoder;

namespace ElreRo.Desktop.Views;

/// <summary>
/// The Universal IMMO Decoder page: the brands of the shared decoder catalogue, a brand's units,
/// then the chosen unit's details.
/// </summary>
public partial class UniversalDecoderView : UserControl
{
    private DecoderCatalog? _catalog;

    public UniversalDecoderView()
    {
        InitializeComponent();
        StatusText.Text = "Loading the decoder catalogue…";
        Loaded += (_, _) => Load();
    }

    /// <summary>
    /// This is async void, so an exception that escaped would go to the dispatcher. Every failure
    /// is caught here, and only the exception type name is traced.
    /// </summary>
    private async void Load()
    {
        try
        {
            Show(await ApplicationUniversalDecoder.Catalog.GetCatalogAsync(default));
        }
        catch (Exception failure)
        {
            Trace.TraceError("Decoder catalog failed unexpectedly: {0}", failure.GetType().Name);
            Show(new DecoderCatalogReply(DecoderCatalogOutcome.Failed));
        }
    }

    /// <summary>The words for a catalogue that could not be had.</summary>
    public static string OutcomeText(DecoderCatalogOutcome outcome) => outcome switch
    {
        DecoderCatalogOutcome.Completed => string.Empty,
        DecoderCatalogOutcome.SignInRequired => "Sign in again to see the decoder catalogue.",
        DecoderCatalogOutcome.Unavailable => "The decoder catalogue cannot be reached right now. Try again later.",
        _ => "The decoder catalogue could not be read. Try again later.",
    };

    private void Show(DecoderCatalogReply reply)
    {
        _catalog = reply.Catalog;
        StatusText.Text = OutcomeText(reply.Outcome);
        BrandList.ItemsSource = _catalog?.Brands;
    }

    private void Brand_Changed(object sender, SelectionChangedEventArgs e)
    {
        UnitList.ItemsSource = _catalog?.UnitsFor((BrandList.SelectedItem as DecoderBrand)?.Key);
        UnitPanel.Visibility = Visibility.Collapsed;
    }

    private void Unit_Changed(object sender, SelectionChangedEventArgs e)
    {
        var unit = _catalog?.Unit((UnitList.SelectedItem as DecoderChoice)?.Key);
        UnitPanel.DataContext = unit;
        UnitPanel.Visibility = unit is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
