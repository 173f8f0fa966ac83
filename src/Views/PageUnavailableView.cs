using System.Windows.Controls;

namespace ElreRo.Desktop.Views;

/// <summary>The placeholder for a sidebar key with no real view behind it. It shows only the title of the service and offers no action.</summary>
public partial class PageUnavailableView : UserControl
{
    /// <summary>Creates the view for <paramref name="title"/>, the human name of the service the user clicked.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="title"/> is null.</exception>
    public PageUnavailableView(string title)
    {
        // Checked before InitializeComponent so a null title fails before the XAML loads.
        ArgumentNullException.ThrowIfNull(title);
        InitializeComponent();
        // Only the title is set; the page has no other content.
        TitleText.Text = title;
    }
}
