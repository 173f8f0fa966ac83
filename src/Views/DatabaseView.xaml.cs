using System.Windows.Controls;

namespace ElreRo.Desktop.Views
{
    /// <summary>
    /// Database workspace — an empty page.
    /// </summary>
    public partial class DatabaseView : UserControl
    {
        /// <summary>
        /// Nothing but the XAML is loaded.
        /// </summary>
        public DatabaseView() => InitializeComponent();
    }
}
