using System;
using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.Services.Update;

namespace ElreRo.Desktop.Views
{
    /// <summary>
    /// Dashboard (application home). The service cards decide the shell's next
    /// view through <see cref="NavigationRequested"/>, the same event every
    /// other shell source raises.
    /// </summary>
    public partial class DashboardView : UserControl, INavigationSource
    {
        public DashboardView()
        {
            InitializeComponent();
            CardGrid.SizeChanged += (_, e) =>
                CardGrid.Columns = ServiceCardLayout.ColumnsFor(e.NewSize.Width);
        }

        public event Action<string>? NavigationRequested;

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            // A card without a tag is skipped: it leads nowhere.
            if (sender is FrameworkElement { Tag: string tag } && tag.Length > 0)
                NavigationRequested?.Invoke(tag);
        }

        // The bar submits to the Intel Search workspace: the term is put in the shared
        // hand-off slot and the intelsearch page is requested.
        private void Search_Click(object sender, RoutedEventArgs e) => OpenSearch();

        private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
                return;
            // Marks Enter as handled so it is not processed further by the text box or its
            // parents.
            e.Handled = true;
            OpenSearch();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
            => SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        private void OpenSearch()
        {
            // The term goes through the shared hand-off slot the Intel Search workspace
            // reads. Pressing the bar on an empty box still opens the workspace.
            SearchHandoff.Set(SearchBox.Text);
            NavigationRequested?.Invoke("intelsearch");
        }
    }
}
