using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.IntelSearch;

namespace ElreRo.Desktop.Services.IntelSearchHttp;

/// <summary>Reads the signed-in member's token balance.</summary>
public interface ITokenBalanceSource
{
    Task<BalanceReply> GetAsync(CancellationToken cancellationToken);
}

public enum BalanceOutcome
{
    Ok,
    SignInRequired,

    /// <summary>The account has no balance this client can read.</summary>
    NotAvailable,

    Failed,
}

/// <summary>A balance answer: its outcome and the access block it carried.</summary>
public sealed class BalanceReply
{
    public BalanceReply(BalanceOutcome outcome, IntelSearchAccess? access)
    {
        Outcome = outcome;
        Access = access ?? IntelSearchAccess.None;
    }

    public BalanceOutcome Outcome { get; }

    public IntelSearchAccess Access { get; }
}

/// <summary>The balance over the site's intel/balance route, read with <see cref="IntelSearchReplyReader.ReadAccessReply"/>.</summary>
public sealed class HttpTokenBalanceSource : ITokenBalanceSource, IDisposable
{
    public const string RoutePathAndQuery = "index.php?route=api/client/intel/balance";

    private readonly HttpClient _client;
    private readonly IntelSearchHttpSettings _settings;
    private readonly IClientCredentialSource _credentials;

    public HttpTokenBalanceSource(Uri siteRoot, IClientCredentialSource credentials, HttpMessageHandler? handler = null)
    {
        _settings = IntelSearchHttpSettings.ForSite(siteRoot);
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _client = ClientRequest.CreateClient(handler);
    }

    public async Task<BalanceReply> GetAsync(CancellationToken cancellationToken)
    {
        var uri = _settings.Route(RoutePathAndQuery);
        var call = await ClientRequest.SendAsync(_client, _credentials, () => new HttpRequestMessage(HttpMethod.Get, uri),
            _settings.Deadline, IntelSearchReplyReader.MaxAccessBodyLength, cancellationToken).ConfigureAwait(false);
        if (call.Fault == ClientCallFault.SignedOut || call.Status == HttpStatusCode.Unauthorized)
            return new BalanceReply(BalanceOutcome.SignInRequired, null);
        if (call.Fault != ClientCallFault.None)
            return new BalanceReply(BalanceOutcome.Failed, null);
        if (call.Status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            return new BalanceReply(BalanceOutcome.NotAvailable, null);
        if (call.Status != HttpStatusCode.OK)
            return new BalanceReply(BalanceOutcome.Failed, null);
        var access = IntelSearchReplyReader.ReadAccessReply(call.Body);
        return new BalanceReply(access.Tier == AccessTier.None ? BalanceOutcome.NotAvailable : BalanceOutcome.Ok, access);
    }

    public void Dispose() => _client.Dispose();
}
