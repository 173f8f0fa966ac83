using System;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.IntelSearch;

namespace ElreRo.Desktop.Services.IntelSearchHttp;

/// <summary>
/// The search over the site's intel/search route. The site answers a search in one reply, read by
/// <see cref="IntelSearchReplyReader"/>; statuses the reply carries no body for are told apart here.
/// </summary>
public sealed class HttpIntelSearchService : IIntelSearchService, IDisposable
{
    private readonly HttpClient _client;
    private readonly IntelSearchHttpSettings _settings;
    private readonly IClientCredentialSource _credentials;

    public HttpIntelSearchService(IntelSearchHttpSettings settings, IClientCredentialSource credentials, HttpMessageHandler? handler = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _client = ClientRequest.CreateClient(handler);
    }

    public bool IsDemo => false;

    /// <summary>
    /// The handler every surface uses by default: no redirects (the site never sends the client
    /// elsewhere), TLS 1.2 or newer with the system's certificate checks, no cookies.
    /// </summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 },
    };

    public async Task<IntelSearchReply> SubmitAsync(IntelSearchRequest request, CancellationToken cancellationToken)
    {
        var uri = new Uri(_settings.Endpoint.AbsoluteUri + "&q=" + Uri.EscapeDataString(request.Query));
        var call = await ClientRequest.SendAsync(_client, _credentials, () => new HttpRequestMessage(HttpMethod.Get, uri),
            _settings.Deadline, _settings.ResponseByteLimit, cancellationToken).ConfigureAwait(false);
        return call.Fault switch
        {
            ClientCallFault.None => Read(call),
            ClientCallFault.SignedOut => IntelSearchReply.Unauthorized(),
            ClientCallFault.Timeout => IntelSearchReply.Failed(FailureKind.Timeout),
            ClientCallFault.TooLarge => IntelSearchReply.Failed(FailureKind.Protocol),
            ClientCallFault.Network => IntelSearchReply.Failed(FailureKind.Network),
            _ => IntelSearchReply.Failed(FailureKind.Unknown),
        };
    }

    /// <summary>The site answers every search at once, so there is never a job to ask after.</summary>
    public Task<IntelSearchReply> GetStatusAsync(JobTicket ticket, CancellationToken cancellationToken)
        => Task.FromResult(IntelSearchReply.Failed(FailureKind.Protocol));

    public void Dispose() => _client.Dispose();

    private static IntelSearchReply Read(ClientCall call) => call.Status switch
    {
        HttpStatusCode.OK => IntelSearchReplyReader.Read(call.Body),
        HttpStatusCode.Unauthorized => IntelSearchReply.Unauthorized(),
        HttpStatusCode.Forbidden => IntelSearchReply.Forbidden(),
        // The free-limit wall: the body carries the member's numbers for the page to show.
        HttpStatusCode.PaymentRequired => IntelSearchReply.Failed(FailureKind.FreeLimitReached,
            IntelSearchReplyReader.ReadAccessReply(call.Body)),
        HttpStatusCode.TooManyRequests => IntelSearchReply.Failed(FailureKind.RateLimited),
        HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => IntelSearchReply.Failed(FailureKind.Rejected),
        >= HttpStatusCode.InternalServerError => IntelSearchReply.Failed(FailureKind.Server),
        _ => IntelSearchReply.Failed(FailureKind.Protocol),
    };
}
