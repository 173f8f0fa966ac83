/*
 * Checks the typed email and password, signs in through AuthService, then either saves the session
 * token to the vault or deletes the vault file depending on the remember box, clears the password
 * fields and raises SignedIn. The password can be shown in a plain text box and hidden again, with
 * its value copied across at each switch, and CurrentPassword reads whichever control is visible.
 * The forgotten-password and registration links open through the shell.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElreRo.Desktop.Services;
using ElreRo.Desktop.Services.Update;

namespace ElreRo.Desktop.Views;

/// <summary>Code-behind for the dark-yellow sign-in view; raises <see cref="SignedIn"/> once a session is active.</summary>
public partial class LoginView : UserControl
{
    private const string ForgotUrl = "https://" + AppLinks.SiteHost + "/index.php?route=account/forgotten";
    private const string RegisterUrl = "https://" + AppLinks.SiteHost + "/index.php?route=account/register";

    /// <summary>Raised on a successful login.</summary>
    public event EventHandler? SignedIn;

    public LoginView()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // ToString(3) keeps major.minor.build; a null version leaves the "v" with nothing after
        // it.
        FooterText.Text = $"v{version?.ToString(3)}  ·  .NET {Environment.Version.Major}";
    }

    private string CurrentPassword =>
        PwdText.Visibility == Visibility.Visible ? PwdText.Text : PwdBox.Password;

    /// <summary>
    /// Copying the value at each toggle keeps both controls in step, so CurrentPassword sees the
    /// latest edits whichever box was typed in.
    /// </summary>
    private void ShowButton_Click(object sender, RoutedEventArgs e)
    {
        if (PwdText.Visibility == Visibility.Collapsed)
        {
            PwdText.Text = PwdBox.Password;
            PwdText.Visibility = Visibility.Visible;
            PwdBox.Visibility = Visibility.Collapsed;
            ShowButton.Content = "Hide";
        }
        else
        {
            PwdBox.Password = PwdText.Text;
            PwdBox.Visibility = Visibility.Visible;
            PwdText.Visibility = Visibility.Collapsed;
            ShowButton.Content = "Show";
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Only a trimmed, non-empty value containing '@' passes: "a@b" passes, "user.example" does
        // not.
        if (email.Length == 0 || !email.Contains('@'))
        {
            ShowMessage("Enter a valid email address.", true);
            return;
        }
        if (CurrentPassword.Length == 0)
        {
            ShowMessage("Enter your password.", true);
            return;
        }

        // Disabling the button stops a second login while the first is awaited; the finally block
        // re-enables it even if LoginAsync throws.
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in…";
        ShowMessage("Contacting the server…", false);

        try
        {
            var result = await AuthService.LoginAsync(email, CurrentPassword);
            if (result.Success)
            {
                // The token is in memory at this point. Persist it ONLY on request, so signing in on a shared workshop PC
                // does not leave a re-usable token on disk. No password is ever stored.
                if (RememberBox.IsChecked == true && Session.AccessToken is { } token)
                {
                    AuthService.Vault.Save(token, Session.FirstName ?? string.Empty);
                }
                else
                {
                    AuthService.Vault.DeleteFile();
                }

                // Both fields are cleared so the password does not stay in the controls after
                // sign-in.
                PwdBox.Password = string.Empty;
                PwdText.Text = string.Empty;
                SignedIn?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowMessage(result.Message, true);
            }
        }
        finally
        {
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign in";
        }
    }

    /// <summary>
    /// Errors use a fixed red brush; other messages use the YellowBrush resource, and FindResource
    /// throws if it is not found.
    /// </summary>
    private void ShowMessage(string text, bool isError)
    {
        MessageText.Text = text;
        MessageText.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
            : (Brush)FindResource("YellowBrush");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// UseShellExecute lets the shell open the URL with its default handler.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void Forgot_Click(object sender, RoutedEventArgs e) => Open(ForgotUrl);

    private void Register_Click(object sender, RoutedEventArgs e) => Open(RegisterUrl);

    private void Privacy_Click(object sender, RoutedEventArgs e) =>
        AppLinks.OpenSiteLink(AppLinks.PrivacyPolicyUrl);
}
