using System;
using System.Windows;
using System.Windows.Controls;

namespace ElreRo.Desktop.Views
{
    // Code-behind for the hub page (Views/ServicesHubView.xaml).
    public partial class ServicesHubView : UserControl, INavigationSource
    {
        public ServicesHubView()
        {
            InitializeComponent();
            // The column count follows the grid's width on every resize, so the cards reflow as
            // the window changes size.
            CardGrid.SizeChanged += (_, e) =>
                CardGrid.Columns = ServiceCardLayout.ColumnsFor(e.NewSize.Width);
        }

        /// <summary>Asks the shell to open the service with the given key
        /// (<see cref="ServiceDefinitions"/> keys).</summary>
        public event Action<string>? NavigationRequested;

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            // Cards without a string Tag, or with an empty one, do nothing, so the shell never
            // receives an empty key.
            if (sender is FrameworkElement { Tag: string key } && key.Length > 0)
                NavigationRequested?.Invoke(key);
        }
    }
}
