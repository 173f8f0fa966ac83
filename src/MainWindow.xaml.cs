using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElreRo.Desktop.Services;
using ElreRo.Desktop.Services.Update;
using ElreRo.Desktop.Views;

namespace ElreRo.Desktop
{
    /// <summary>
    /// Single host window: swaps between LoginView and ShellView.
    ///
    /// On every start the window first restores the saved session (AuthService.RestoreAsync),
    /// so a valid session survives a restart without a new login. If the restore does
    /// not succeed, the login is shown.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Constrain the window to the visible work area BEFORE any content is
            // shown, so it never opens larger than the screen (e.g. 1366x768).
            WindowFit.Apply(this, SystemParameters.WorkArea);
            // A remote session (RDP/Citrix/…) is blocked BEFORE anything else shows.
            RemoteSessionLock.SetIsOn(this, true);
            Host.Content = new TextBlock
            {
                Text = "Checking your session…",
                Foreground = (Brush)FindResource("MutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The start-up sequence waits for Loaded so the window and its remote-session lock are
            // in place before any check or network call runs.
            Loaded += async (_, _) => await StartAsync();
        }

        private async Task StartAsync()
        {
            // A computer in a remote session registers nothing and keeps no session:
            // it never reaches the consent or the session check.
            if (RemoteSessionLock.IsBlocked(this))
                return;

            // Privacy policy acceptance runs before any authenticated work: the user
            // should see what the app does before the restore below registers the
            // computer and, possibly, signs the user in.
            if (!PrivacyConsent.IsAccepted())
            {
                // The start stops here; StartAfterConsentAsync picks up the update check and the
                // restore once the user accepts.
                ShowConsent();
                return;
            }

            var session = await AuthService.RestoreAsync();
            if (session == RestoreResult.Restored)
                ShowShell();
            else
                ShowLogin();
        }

        private void ShowConsent()
        {
            var consent = new ConsentView();
            consent.Accepted += async (_, _) => await StartAfterConsentAsync();
            // Declining closes the only window, which ends the application; no session is restored
            // and no update check runs.
            consent.Declined += (_, _) => Close();
            Host.Content = consent;
        }

        /// <summary>
        /// Continues where StartAsync had to stop once the consent is accepted: the
        /// update check, skipped at start without consent, is started in the
        /// background, then the saved session is restored.
        /// </summary>
        private async Task StartAfterConsentAsync()
        {
            // The same "Checking your session…" page StartAsync shows, until the
            // restore below decides what is shown next.
            Host.Content = new TextBlock
            {
                Text = "Checking your session…",
                Foreground = (Brush)FindResource("MutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Fire-and-forget: the update check must not hold up the session check. Current is
            // null when the updater could not be built in Program.Main, and then nothing starts.
            _ = AppUpdates.Current?.RunOnceAsync();

            // Runs only after the consent above has been stored or at least accepted for this run,
            // so the computer is never registered before the user agreed.
            var session = await AuthService.RestoreAsync();
            if (session == RestoreResult.Restored) ShowShell();
            else ShowLogin();
        }

        private void ShowShell()
        {
            var shell = new ShellView();
            // Signing out replaces the shell with a fresh login page; the old shell is dropped
            // with its content.
            shell.SignedOut += (_, _) => ShowLogin();
            Host.Content = shell;
        }

        private void ShowLogin()
        {
            var login = new LoginView();
            // Each view is created anew on every switch, so no state carries over from a previous
            // sign-in.
            login.SignedIn += (_, _) => ShowShell();
            Host.Content = login;
        }
    }
}
