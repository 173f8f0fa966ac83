using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Services.IntelSearchHttp;
using ElreRo.Desktop.Services.IntelSearchWiring;
using ElreRo.Desktop.TcuImmo;

namespace ElreRo.Desktop.Services.TcuImmoHttp;

/// <summary>
/// The TCU / IMMO routes of the site (<c>api/client/tcu_immo/…</c>), each reply read by
/// <see cref="TcuImmoCatalogReader"/> or <see cref="TcuImmoReplyReader"/>. Transport faults,
/// time-outs and a file that changed since it was chosen become outcomes, never exceptions.
/// </summary>
public sealed class HttpTcuImmoClient : IDisposable
{
    public const string RoutePrefix = "index.php?route=api/client/tcu_immo/";

    /// <summary>The largest reply read; an EEPROM download included.</summary>
    public const int ResponseByteLimit = 16 * 1024 * 1024;

    /// <summary>Uploads take longer than a search.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(90);

    private static readonly Lazy<HttpTcuImmoClient> Shared =
        new(() => new HttpTcuImmoClient(ApplicationIntelSearch.SiteRoot, SessionCredentialSource.ForApplication()));

    private readonly HttpClient _client;
    private readonly IntelSearchHttpSettings _settings;
    private readonly IClientCredentialSource _credentials;

    public HttpTcuImmoClient(Uri siteRoot, IClientCredentialSource credentials, HttpMessageHandler? handler = null)
    {
        _settings = IntelSearchHttpSettings.ForSite(siteRoot, Deadline);
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _client = ClientRequest.CreateClient(handler);
    }

    /// <summary>The client the application shares, over the site root and the session.</summary>
    public static HttpTcuImmoClient ForApplication => Shared.Value;

    /// <summary>Both catalogue parts; the catalogue is null unless both were read.</summary>
    public async Task<(TcuImmoReply Reply, TcuImmoCatalog? Catalog)> GetCatalogAsync(CancellationToken cancellationToken)
    {
        var form = await SendAsync("form_options", null, cancellationToken).ConfigureAwait(false);
        if (Fault(form) is { } formFault) return (new TcuImmoReply(formFault), null);
        var units = await SendAsync("units_catalog", null, cancellationToken).ConfigureAwait(false);
        if (Fault(units) is { } unitsFault) return (new TcuImmoReply(unitsFault), null);
        var catalog = TcuImmoCatalogReader.Read(form.Body, units.Body);
        if (catalog is not null) return (new TcuImmoReply(TcuImmoOutcome.Ok), catalog);
        // An unreadable catalogue may still be a route gate or a coded refusal.
        var refusal = TcuImmoReplyReader.ReadDownloadError((int)form.Status, form.Body);
        return (refusal.Outcome == TcuImmoOutcome.Ok ? new TcuImmoReply(TcuImmoOutcome.BadReply, null, refusal.Code) : refusal, null);
    }

    public async Task<TcuImmoAccessReply> CheckAccessAsync(TcuImmoKeys keys, CancellationToken cancellationToken)
    {
        var call = await SendAsync("access", () => Form(keys), cancellationToken).ConfigureAwait(false);
        return Fault(call) is { } fault ? new TcuImmoAccessReply(fault) : TcuImmoReplyReader.ReadAccess((int)call.Status, call.Body);
    }

    /// <summary>Uploads the request's fields and files for validation; a file that changed is not sent.</summary>
    public async Task<TcuImmoPreflightReply> PreflightAsync(TcuImmoStartRequest request, CancellationToken cancellationToken)
    {
        var form = Form(request.Keys);
        form.Add(new StringContent(request.TcuService), "tcu_service");
        form.Add(new StringContent(request.Target), "target");
        form.Add(new StringContent(request.Memory), "memory");
        form.Add(new StringContent(request.ServiceType), "service_type");
        if (request.RetryTicket is { } retry) form.Add(new StringContent(retry.Value), "retry_ticket");
        foreach (var part in request.Parts)
        {
            if (part.File is null)
            {
                form.Add(new StringContent(part.Value!), part.Name);
                continue;
            }
            var bytes = await ReadUnchangedAsync(part.File, cancellationToken).ConfigureAwait(false);
            if (bytes is null) return new TcuImmoPreflightReply(TcuImmoOutcome.FileChanged, null, null, null, null, null, null);
            form.Add(new ByteArrayContent(bytes), part.Name, part.File.Name);
        }
        var call = await SendAsync("preflight", () => form, cancellationToken).ConfigureAwait(false);
        return Fault(call) is { } fault
            ? new TcuImmoPreflightReply(fault, null, null, null, null, null, null)
            : TcuImmoReplyReader.ReadPreflight((int)call.Status, call.Body);
    }

    /// <summary>Answers a decision with one of the actions it allowed.</summary>
    public async Task<TcuImmoPreflightReply> ActionAsync(TcuImmoTicket ticket, string action, CancellationToken cancellationToken)
    {
        var call = await SendAsync("action", () => Form(ticket, ("action", action)), cancellationToken).ConfigureAwait(false);
        return Fault(call) is { } fault
            ? new TcuImmoPreflightReply(fault, null, null, null, null, null, null)
            : TcuImmoReplyReader.ReadPreflight((int)call.Status, call.Body);
    }

    public async Task<TcuImmoDispatchReply> DispatchAsync(TcuImmoTicket ticket, CancellationToken cancellationToken)
    {
        var call = await SendAsync("dispatch", () => Form(ticket), cancellationToken).ConfigureAwait(false);
        return Fault(call) is { } fault
            ? new TcuImmoDispatchReply(fault, null, null, false, null, null, null)
            : TcuImmoReplyReader.ReadDispatch((int)call.Status, call.Body);
    }

    public async Task<TcuImmoStatusReply> StatusAsync(TcuImmoTicket ticket, CancellationToken cancellationToken)
    {
        var call = await SendAsync("status", () => Form(ticket), cancellationToken).ConfigureAwait(false);
        return Fault(call) is { } fault
            ? new TcuImmoStatusReply(fault, null, null, false, null, false, null, null, null, null, null)
            : TcuImmoReplyReader.ReadStatus((int)call.Status, call.Body);
    }

    /// <summary>The result's artifact of <paramref name="role"/>: its bytes on 200, else the error reply.</summary>
    public async Task<TcuImmoDownloadReply> DownloadAsync(TcuImmoTicket ticket, string role, CancellationToken cancellationToken)
    {
        var call = await SendAsync("download", () => Form(ticket, ("role", role)), cancellationToken).ConfigureAwait(false);
        if (Fault(call) is { } fault) return new TcuImmoDownloadReply(fault, null, null, null);
        return call.Status == System.Net.HttpStatusCode.OK
            ? new TcuImmoDownloadReply(TcuImmoOutcome.Ok, null, null, call.Bytes)
            : TcuImmoReplyReader.ReadDownloadError((int)call.Status, call.Body);
    }

    public void Dispose() => _client.Dispose();

    private Task<ClientCall> SendAsync(string route, Func<HttpContent>? content, CancellationToken cancellationToken)
    {
        var uri = _settings.Route(RoutePrefix + route);
        return ClientRequest.SendAsync(_client, _credentials,
            () => content is null ? new HttpRequestMessage(HttpMethod.Get, uri) : new HttpRequestMessage(HttpMethod.Post, uri) { Content = content() },
            _settings.Deadline, ResponseByteLimit, cancellationToken);
    }

    private static TcuImmoOutcome? Fault(ClientCall call) => call.Fault switch
    {
        ClientCallFault.None => null,
        ClientCallFault.SignedOut => TcuImmoOutcome.SignInRequired,
        ClientCallFault.Timeout => TcuImmoOutcome.TimedOut,
        ClientCallFault.TooLarge => TcuImmoOutcome.BadReply,
        _ => TcuImmoOutcome.Network,
    };

    private static MultipartFormDataContent Form(TcuImmoKeys keys) => new()
    {
        { new StringContent(keys.Service), "service" },
        { new StringContent(keys.ProfileKey), "profile_key" },
        { new StringContent(keys.UnitKey), "unit_key" },
        { new StringContent(keys.Operation), "operation" },
    };

    private static MultipartFormDataContent Form(TcuImmoTicket ticket, params (string Name, string Value)[] more)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(ticket.PreflightId), "preflight_id" },
            { new StringContent(ticket.PreflightToken), "preflight_token" },
        };
        foreach (var (name, value) in more) form.Add(new StringContent(value), name);
        return form;
    }

    /// <summary>The file's bytes when it still has the length it had when chosen; else null.</summary>
    private static async Task<byte[]?> ReadUnchangedAsync(TcuImmoUpload upload, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(upload.Path, cancellationToken).ConfigureAwait(false);
            return bytes.Length == upload.Length ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
