using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.Services;
using ElreRo.Desktop.Services.Update;

namespace ElreRo.Desktop.Views
{
    /// <summary>
    /// Application shell: the signed-in account in the sidebar header (initial
    /// avatar + first name), a navigation list, the version and update status,
    /// a privacy link and Sign out, and the host for the selected page.
    /// </summary>
    public partial class ShellView : UserControl
    {
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            ["intelsearch"] = "IntelSearch",
            ["services"]    = "ECU Services",
            ["cloning"]     = "ECU Cloning",
            ["tuning"]      = "Tuning Files",
            ["pinimmo"]     = "PIN / IMMO Extraction",
            ["airbag"]      = "Airbag Services",
            ["tcu"]         = "TCU / IMMO",
            ["freecheck"]   = "Free ECU Check",
            ["universal"]   = "Universal IMMO Decoder",
            ["vagcoding"]   = "VAG Coding Intelligence",
            ["database"]    = "ECU Database",
            ["files"]       = "My Files",
            ["support"]     = "Contact Support",
            ["settings"]    = "Settings",
        };

        public ShellView()
        {
            InitializeComponent();

            var name = Session.FirstName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Only the first letter is upper-cased; the rest keeps its casing, so "anna" shows
                // as "Anna" and the avatar as "A". Blank or whitespace names leave both fields as
                // the XAML left them.
                name = char.ToUpperInvariant(name[0]) + name[1..];
                AccountNameText.Text = name;
                AvatarText.Text = name.Substring(0, 1);
            }

            Navigate("dashboard");
            ShowVersionAndUpdate(AppUpdates.Current);
        }

        /// <summary>
        /// Shows the app version and binds the update status line to the app-wide
        /// updater, so its progress is visible on every page.
        /// </summary>
        public void ShowVersionAndUpdate(AppUpdater? updater)
        {
            var v = typeof(ShellView).Assembly.GetName().Version;
            VersionText.Text = UpdateTexts.VersionLine(v?.ToString(3));

            if (updater is null) return;
            // StatusChanged may fire off the UI thread, so the refresh is marshalled through the
            // Dispatcher before touching UpdateText.
            EventHandler onStatus = (_, _) => Dispatcher.BeginInvoke(RefreshUpdate);
            updater.StatusChanged += onStatus;
            // The updater outlives this shell, so the handler is dropped once the shell leaves the
            // window after sign-out.
            Unloaded += (_, _) => updater.StatusChanged -= onStatus;
            RefreshUpdate();

            void RefreshUpdate()
            {
                var status = updater.StatusText;
                UpdateText.Text = status;
                // An empty status collapses the line, so no blank gap is left under the version.
                UpdateText.Visibility = status.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void Privacy_Click(object sender, RoutedEventArgs e)
            => AppLinks.OpenSiteLink(AppLinks.PrivacyPolicyUrl);

        /// <summary>Raised after sign-out so the host can swap back to the login surface.</summary>
        public event EventHandler? SignedOut;

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // The shell only raises SignedOut once logout has finished.
            await AuthService.LogoutAsync();
            SignedOut?.Invoke(this, EventArgs.Empty);
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires while InitializeComponent is still parsing the default-checked
            // Dashboard item, before PageHost exists; the constructor's explicit Navigate covers
            // that first page.
            if (PageHost is null) return;
            if (sender is RadioButton { Tag: string key })
                Navigate(key);
        }

        /// <summary>Shows the page for <paramref name="key"/> in the page host.</summary>
        private void Navigate(string key)
        {
            // Keys absent from Titles, such as "dashboard", fall back to the raw key as the title.
            var title = Titles.TryGetValue(key, out var t) ? t : key;
            UserControl page;
            if (!PageRegistry.IsKnown(key))
            {
                // A key with no page behind it gets the generic notice.
                page = new PlaceholderView(title);
            }
            else
            {
                // A page that fails to build must not take the shell down: the
                // error is logged and the page area shows a notice instead.
                try         { page = PageRegistry.Create(key); }
                catch (Exception ex)
                {
                    Trace.TraceError("Page '{0}' failed to load: {1}", key, ex);
                    page = new PageUnavailableView(title);
                }
            }

            // A page may ask the shell to switch to another navigation item.
            if (page is INavigationSource requester)
                requester.NavigationRequested += OnPageNavigationRequested;

            PageHost.Content = page;
        }

        private void OnPageNavigationRequested(string key)
        {
            // Selecting the item runs Navigate through its Checked handler.
            var item = FindNavItem(this, key);
            // An unknown key, or one whose item is already checked, changes nothing.
            if (item is not null)
                item.IsChecked = true;
        }

        private static RadioButton? FindNavItem(DependencyObject parent, string key)
        {
            // The logical tree is walked depth-first, and the first RadioButton whose Tag matches
            // wins.
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is RadioButton { Tag: string tag } item && tag == key)
                    return item;
                if (child is DependencyObject dependency
                    && FindNavItem(dependency, key) is { } found)
                    return found;
            }
            return null;
        }
    }
}
