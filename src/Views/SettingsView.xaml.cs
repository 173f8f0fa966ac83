/*
 * Shows the account name, app version and token balance on the settings page. The parameterless
 * constructor uses the balance source from IntelSearchWiring.ApplicationIntelSearch; the other
 * takes any ITokenBalanceSource. It wraps the source in a TokenBalanceModel bound to the tokens
 * card and refreshes it when the view loads and when the refresh button is clicked.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using ElreRo.Desktop.IntelSearch;
using ElreRo.Desktop.Services;
using ElreRo.Desktop.Services.IntelSearchHttp;

namespace ElreRo.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() : this(ElreRo.Desktop.Services.IntelSearchWiring.ApplicationIntelSearch.Balance)
    {
    }

    public SettingsView(ITokenBalanceSource balance)
    {
        InitializeComponent();

        var account = Session.FirstName;
        // A blank or missing name shows a dash instead of an empty field.
        AccountNameValue.Text = string.IsNullOrWhiteSpace(account) ? "—" : account.Trim();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // ToString(3) shows major.minor.build, and a missing version falls back to the dash.
        VersionValue.Text = version?.ToString(3) ?? "—";

        Balance = new TokenBalanceModel(balance);
        TokensCard.DataContext = Balance;
        Loaded += OnLoaded;
    }

    public TokenBalanceModel Balance { get; }

    /// <summary>
    /// Exceptions are swallowed here because an exception escaping an async void handler would be
    /// rethrown on the UI dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            await Balance.RefreshAsync();
        }
        catch (Exception)
        {
        }
    }

    private async void RefreshBalance_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            await Balance.RefreshAsync();
        }
        catch (Exception)
        {
        }
    }

    private void BuyTokens_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Balance.Buy();
    }
}
