using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.IntelSearch;
using ElreRo.Desktop.Services.TcuImmoHttp;
using ElreRo.Desktop.TcuImmo;
using Microsoft.Win32;

namespace ElreRo.Desktop.Views;

/// <summary>
/// The TCU / IMMO page over <see cref="TcuImmoPageModel"/>: every text and state comes from the
/// model; the view only opens the file and save dialogs and the pricing link.
/// </summary>
public partial class TcuImmoView : UserControl
{
    public TcuImmoView()
    {
        InitializeComponent();
        DataContext = Model;
        SaveTarget = new TcuImmoSaveDialog(this);
        Unloaded += (_, _) => Model.Close();
        Run(Model.LoadAsync);
    }

    public TcuImmoPageModel Model { get; } = new(HttpTcuImmoClient.ForApplication);

    /// <summary>Where the JSON result and the EEPROM go.</summary>
    public ITcuImmoSaveTarget SaveTarget { get; set; }

    private void Analyze_Click(object sender, RoutedEventArgs e) => Run(Model.AnalyzeAsync);

    private void Retry_Click(object sender, RoutedEventArgs e) => Run(Model.RetryAsync);

    private void DecisionAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string action }) Run(() => Model.RunActionAsync(action));
    }

    /// <summary>Get tokens and Renew subscription lead to the token packs on the company site.</summary>
    private void AccessAction_Click(object sender, RoutedEventArgs e) => TcuImmoLinks.OpenPricing(new Uri(IntelSearchAccess.ShopUrl));

    private void SaveJson_Click(object sender, RoutedEventArgs e) => Model.SaveJson(SaveTarget);

    private void SaveEeprom_Click(object sender, RoutedEventArgs e) => Run(() => Model.SaveEepromAsync(SaveTarget));

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TcuImmoFieldInput input }) return;
        var dialog = new OpenFileDialog { Title = "Select " + input.Label, CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog() == true) input.SetFile(dialog.FileName, new FileInfo(dialog.FileName).Length);
    }

    /// <summary>async void handlers trace what escapes, so the dispatcher never sees it.</summary>
    private static async void Run(Func<Task> step)
    {
        try { await step(); }
        catch (Exception ex) { Trace.TraceError("TCU / IMMO step failed unexpectedly: {0}", ex.GetType().Name); }
    }
}
