using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Services.IntelSearchHttp;
using ElreRo.Desktop.Services.Update;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// Read-only view model for the window's token balance row. No token spending; refresh
/// only re-reads the remote value.
/// </summary>
public sealed class TokenBalanceModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>Shown when there is no value to display.</summary>
    public const string Dash = "—";

    /// <summary>Status while a refresh is reading from the server.</summary>
    public const string Loading = "Loading your balance…";

    /// <summary>Shown when the account must sign in again.</summary>
    public const string SignIn = "Sign in again to see your balance.";

    /// <summary>Shown when the account has no balance that this window can read.</summary>
    public const string NotAvailable = "Your balance is not available for this account yet.";

    /// <summary>Network or service failure.</summary>
    public const string Failed = "Your balance could not be loaded. Check your connection and try Refresh.";

    /// <summary>Balance was expected but was missing.</summary>
    public const string Unreadable = "The balance could not be read right now. Try Refresh in a moment.";

    /// <summary>Replaces the free-search numbers while a Full account is shown.</summary>
    public const string WithTokens = "Not limited (you have tokens)";

    private readonly ITokenBalanceSource _source;
    private int _running;
    private bool _busy;
    private IntelSearchAccess _access = IntelSearchAccess.None;
    private string _status = string.Empty;

    public TokenBalanceModel(ITokenBalanceSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Access block from the most recent balance read.</summary>
    public IntelSearchAccess Access => _access;

    public bool IsBusy => _busy;

    public bool CanRefresh => !_busy;

    /// <summary>Token balance for display, or <see cref="Dash"/>.</summary>
    public string BalanceText =>
        _access.Tier != AccessTier.None && _access.Tokens.HasValue
            ? _access.Tokens.Value.ToString(CultureInfo.InvariantCulture)
            : Dash;

    /// <summary>Free-search summary for display, or <see cref="Dash"/> when nothing applies.</summary>
    public string FreeSearchesText
    {
        get
        {
            if (_access.Tier == AccessTier.Full)
                return WithTokens;
            if (!_access.HasFreeQuota)
                return Dash;
            // HasFreeQuota is taken to mean that FreeLeft and FreeLimit both have values; the
            // null-forgiving reads depend on that.
            return _access.FreeLeft!.Value.ToString(CultureInfo.InvariantCulture)
                   + " of " + _access.FreeLimit!.Value.ToString(CultureInfo.InvariantCulture) + " left (last 24 hours)";
        }
    }

    /// <summary>
    /// What happens once the free searches are used up, including when the count restarts
    /// after <see cref="IntelSearchAccess.FreeResetsIn"/> seconds. Empty when the limit still has room.
    /// </summary>
    public string FreeResetText =>
        _access.HasFreeQuota && _access.FreeLeft is 0
            ? IntelSearchTexts.FreeResetLine(_access.FreeLimit!.Value, _access.FreeResetsIn!.Value)
            : string.Empty;

    /// <summary>Short status line under the balance row, or empty when idle.</summary>
    public string StatusText => _status;

    /// <summary>
    /// Re-reads the balance. Overlapping calls run one read; failures set <see cref="StatusText"/> and do not throw.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Exchange sets the flag and tests it atomically, so a second call made while a read is
        // running returns at once instead of starting another read; that call does not wait for
        // the first one.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return;
        try
        {
            // Busy and Loading are raised before the await, so the Refresh button turns off while
            // the read is in flight.
            _busy = true;
            _status = Loading;
            RaiseAll();

            BalanceReply reply;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the fields and
                // PropertyChanged below run on the UI thread when the call came from there.
                reply = await _source.GetAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception)
            {
                reply = new BalanceReply(BalanceOutcome.Failed, null);
            }

            // The access block is replaced even on failure, so the balance shown always belongs to
            // the latest reply.
            _access = reply.Access;
            _status = reply.Outcome switch
            {
                BalanceOutcome.Ok => reply.Access.Tier == AccessTier.Full && !reply.Access.Tokens.HasValue
                    ? Unreadable
                    : string.Empty,
                BalanceOutcome.SignInRequired => SignIn,
                BalanceOutcome.NotAvailable => NotAvailable,
                _ => Failed,
            };
        }
        finally
        {
            _busy = false;
            // The flag is cleared before the final notifications, so a handler that calls Refresh
            // again from PropertyChanged can start a new read.
            Interlocked.Exchange(ref _running, 0);
            RaiseAll();
        }
    }

    /// <summary>
    /// Opens the site's token packs. Strictly a navigation: the token balance is not
    /// debited here at all.
    /// </summary>
    public bool Buy()
    {
        // With no access tier known, a fixed shop page is opened; otherwise the BuyUrl the server
        // gave for this account is used.
        var url = _access.Tier == AccessTier.None ? IntelSearchAccess.ShopUrl : _access.BuyUrl;
        return AppLinks.OpenSiteLink(url);
    }

    private void RaiseAll()
    {
        Raise(nameof(Access));
        Raise(nameof(IsBusy));
        Raise(nameof(CanRefresh));
        Raise(nameof(BalanceText));
        Raise(nameof(FreeSearchesText));
        Raise(nameof(FreeResetText));
        Raise(nameof(StatusText));
    }

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
