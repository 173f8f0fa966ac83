/*
 * Hosts the "My Files" page; it only loads its markup.
 */
using System.Windows.Controls;

namespace ElreRo.Desktop.Views;

/// <summary>The "My Files" page.</summary>
public partial class MyFilesView : UserControl
{
    public MyFilesView()
    {
        InitializeComponent();
    }
}
