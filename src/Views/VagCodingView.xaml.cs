using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.VagCoding;

namespace ElreRo.Desktop.Views;

/// <summary>The VAG Coding Intelligence page: everything it shows is bound to its <see cref="VagCodingModel"/>.</summary>
public partial class VagCodingView : UserControl
{
    public VagCodingView()
    {
        InitializeComponent();
        DataContext = Model;
    }

    public VagCodingModel Model { get; } = new();

    private void Analyze_Click(object sender, RoutedEventArgs e) => Model.Analyze();

    private void Reset_Click(object sender, RoutedEventArgs e) => Model.Reset();
}
