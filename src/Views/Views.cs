/*
 * Two small pages: one shows only a title, and the other blocks use of the app during a remote or
 * virtual session. The blocking page shows a message chosen for the session kind and a countdown
 * from a shared CloseCountdown, refreshes the count on each Changed event, and offers a button
 * that closes the app at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using ElreRo.Desktop.PinImmo;
using ElreRo.Desktop.Guard;
using ElreRo.Desktop.Services;
using Microsoft.Win32;

namespace ElreRo.Desktop.Views;

/// <summary>Placeholder page that shows only its title.</summary>
public partial class PlaceholderView : UserControl
{
    public PlaceholderView(string title)
    {
        InitializeComponent();
        TitleText.Text = title;
    }
}

/// <summary>
/// Shown when the app runs in a remote or virtual session; counts down until the app closes.
/// </summary>
public partial class RemoteBlockedView : UserControl
{
    private readonly CloseCountdown _countdown;

    public RemoteBlockedView(RemoteSessionKind kind, CloseCountdown countdown)
    {
        // Checked before the page is built, so a null countdown fails before any element is
        // created.
        ArgumentNullException.ThrowIfNull(countdown);

        InitializeComponent();
        _countdown = countdown;

        TitleText.Text = "Remote session detected";
        MessageText.Text = RemoteBlockTexts.Message(kind);
        SignedInText.Text = "You stay signed in: open the app again directly on the PC.";
        CloseNowButton.Content = "Close now";

        // Shows the count once here, so the text is already filled before the first Changed event
        // arrives.
        ShowCount();
        countdown.Changed += (_, _) => ShowCount();
    }

    private void ShowCount() => CountdownText.Text = RemoteBlockTexts.Countdown(_countdown.SecondsLeft);

    private void CloseNow_Click(object sender, RoutedEventArgs e) => _countdown.CloseNow();
}
