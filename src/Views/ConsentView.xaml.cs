using System;
using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.Services.Update;

namespace ElreRo.Desktop.Views
{
    /// <summary>
    /// Privacy policy screen, shown until the user has accepted the policy on this
    /// computer. The user must accept before anything else in the app is used;
    /// declining closes the app.
    /// </summary>
    public partial class ConsentView : UserControl
    {
        public ConsentView()
        {
            InitializeComponent();
            TitleText.Text = "Privacy Policy";
            SummaryText.Text =
                "Before you use DZ-DALLEMEX Desktop, please read how we handle your data.\n\n" +
                "• Your account: you sign in with your dallemex.fr account. The app keeps your session " +
                "on this computer, encrypted for your Windows user, so you do not have to sign in every time.\n" +
                "• This computer: the app creates a random identifier for this computer and sends it with your " +
                "requests, to protect your account.\n" +
                "• Your searches: each search is sent to our servers and recorded with your account, to answer it, " +
                "to count your use and to prevent abuse.\n" +
                "• Updates: the app checks our website for new versions and installs them automatically.\n" +
                "• Your rights and how to contact us (admin@dallemex.fr) are explained in the full policy.\n\n" +
                "By clicking \"I agree\" you confirm that you have read and accept the full Privacy Policy.";
            FullPolicyButton.Content = "Read the full Privacy Policy";
            // The tooltip shows the same address the button opens, so the user sees where the link
            // leads.
            FullPolicyButton.ToolTip = "https://www.dallemex.fr/privacy-policy";
            AcceptBox.Content = "I have read and accept the Privacy Policy";
            AgreeButton.Content = "I agree";
            DeclineButton.Content = "Decline and close";
        }

        public event EventHandler? Accepted;
        public event EventHandler? Declined;

        private void AcceptBox_Changed(object sender, RoutedEventArgs e)
            => AgreeButton.IsEnabled = AcceptBox.IsChecked == true;

        private void Agree_Click(object sender, RoutedEventArgs e)
        {
            // Guards a click that arrives while the box is unchecked, so the consent is never
            // stored without the tick.
            if (AcceptBox.IsChecked != true) return;
            // Accept reports whether the answer was saved. A failed save is shown but does not
            // block: the user continues this run and is asked again next start.
            if (!PrivacyConsent.Accept())
            {
                ErrorText.Text = "Your answer could not be saved on this computer. You will be asked again next time.";
                ErrorText.Visibility = Visibility.Visible;
            }
            Accepted?.Invoke(this, EventArgs.Empty);
        }

        private void Decline_Click(object sender, RoutedEventArgs e) => Declined?.Invoke(this, EventArgs.Empty);

        private void FullPolicy_Click(object sender, RoutedEventArgs e)
            => AppLinks.OpenSiteLink("https://www.dallemex.fr/privacy-policy");
    }
}
