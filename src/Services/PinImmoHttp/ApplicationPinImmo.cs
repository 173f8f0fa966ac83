using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.PinImmo;
using ElreRo.Desktop.Services.IntelSearchHttp;
using ElreRo.Desktop.Services.IntelSearchWiring;

namespace ElreRo.Desktop.Services.PinImmoHttp;

/// <summary>The PIN/IMMO catalogue and service the whole application shares, over the site root and the session.</summary>
public static class ApplicationPinImmo
{
    private static readonly Lazy<HttpPinImmoCatalogSource> SharedCatalog =
        new(() => new HttpPinImmoCatalogSource(ApplicationIntelSearch.SiteRoot, SessionCredentialSource.ForApplication()));

    private static readonly Lazy<HttpPinImmoService> SharedService =
        new(() => new HttpPinImmoService(ApplicationIntelSearch.SiteRoot, SessionCredentialSource.ForApplication()));

    public static IPinImmoCatalogSource Catalog => SharedCatalog.Value;

    public static IPinImmoService Service => SharedService.Value;
}

/// <summary>The catalogue over the site's pin_immo/catalog route.</summary>
public sealed class HttpPinImmoCatalogSource : IPinImmoCatalogSource, IDisposable
{
    public const string RoutePathAndQuery = "index.php?route=api/client/pin_immo/catalog";

    public const int ResponseByteLimit = 1024 * 1024;

    private readonly HttpClient _client;
    private readonly IntelSearchHttpSettings _settings;
    private readonly IClientCredentialSource _credentials;

    public HttpPinImmoCatalogSource(Uri siteRoot, IClientCredentialSource credentials, HttpMessageHandler? handler = null)
    {
        _settings = IntelSearchHttpSettings.ForSite(siteRoot);
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _client = ClientRequest.CreateClient(handler);
    }

    public async Task<PinImmoCatalogReply> GetAsync(CancellationToken cancellationToken)
    {
        var uri = _settings.Route(RoutePathAndQuery);
        var call = await ClientRequest.SendAsync(_client, _credentials, () => new HttpRequestMessage(HttpMethod.Get, uri),
            _settings.Deadline, ResponseByteLimit, cancellationToken).ConfigureAwait(false);
        var outcome = PinImmoReplies.OutcomeOf(call);
        if (outcome != PinImmoOutcome.Completed) return new PinImmoCatalogReply(outcome);
        var catalog = Read(call.Body);
        return catalog is null ? new PinImmoCatalogReply(PinImmoOutcome.Failed) : new PinImmoCatalogReply(PinImmoOutcome.Completed, catalog);
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// <c>{"ok":true,"data":{"brands":[{key,label,enabled}],"profiles":[{key,name,brands,units:[{key,title,memory,brands,
    /// operations:[{value,label,runs}],files:[{key,label,required,extensions,max_bytes,help,required_for}],outputs,
    /// policies:{op:{login_required,consumes_token,daily_limit}}}]}]}}</c>; anything else is no catalogue.
    /// </summary>
    internal static PinImmoCatalog? Read(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
            if (!SiteJson.Data(document.RootElement, out var data)) return null;
            var brands = SiteJson.Objects(data, "brands")
                .Select(b => new PinImmoBrand(SiteJson.Text(b, "key"), SiteJson.Text(b, "label"), Flag(b, "enabled")))
                .ToArray();
            var profiles = SiteJson.Objects(data, "profiles")
                .Select(p => new PinImmoProfile(SiteJson.Text(p, "key"), SiteJson.Text(p, "name"), Strings(p, "brands"),
                    SiteJson.Objects(p, "units").Select(Unit).ToArray()))
                .ToArray();
            return new PinImmoCatalog(brands, profiles);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static PinImmoUnit Unit(JsonElement u)
    {
        var policies = new Dictionary<string, PinImmoPolicy>(StringComparer.Ordinal);
        if (u.TryGetProperty("policies", out var list) && list.ValueKind == JsonValueKind.Object)
        {
            foreach (var policy in list.EnumerateObject())
                policies[policy.Name] = new PinImmoPolicy(Flag(policy.Value, "login_required"), Flag(policy.Value, "consumes_token"),
                    policy.Value.TryGetProperty("daily_limit", out var limit) ? limit.GetInt32() : 0);
        }
        return new PinImmoUnit(SiteJson.Text(u, "key"), SiteJson.Text(u, "title"), Strings(u, "brands"),
            SiteJson.Objects(u, "operations")
                .Select(o => new PinImmoOperation(SiteJson.Text(o, "value"), SiteJson.Text(o, "label"), Flag(o, "runs"))).ToArray(),
            SiteJson.Objects(u, "files")
                .Select(f => new PinImmoFileRule(SiteJson.Text(f, "key"), SiteJson.Text(f, "label"), Flag(f, "required"),
                    Strings(f, "extensions"), f.TryGetProperty("max_bytes", out var max) && max.ValueKind == JsonValueKind.Number ? max.GetInt64() : null,
                    SiteJson.Text(f, "help"), f.TryGetProperty("required_for", out var scoped) && scoped.ValueKind == JsonValueKind.Array ? Strings(f, "required_for") : null))
                .ToArray(),
            Strings(u, "outputs"), policies, SiteJson.Text(u, "memory"));
    }

    private static bool Flag(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string[] Strings(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray()
            : Array.Empty<string>();
}

/// <summary>The analysis over the site's pin_immo/analyze route: the keys and the files as one multipart upload.</summary>
public sealed class HttpPinImmoService : IPinImmoService, IDisposable
{
    public const string RoutePathAndQuery = "index.php?route=api/client/pin_immo/analyze";

    public const int ResponseByteLimit = 256 * 1024;

    /// <summary>Uploads take longer than a search.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(90);

    private readonly HttpClient _client;
    private readonly IntelSearchHttpSettings _settings;
    private readonly IClientCredentialSource _credentials;

    public HttpPinImmoService(Uri siteRoot, IClientCredentialSource credentials, HttpMessageHandler? handler = null)
    {
        _settings = IntelSearchHttpSettings.ForSite(siteRoot, Deadline);
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _client = ClientRequest.CreateClient(handler);
    }

    public async Task<PinImmoAnalyzeReply> AnalyzeAsync(PinImmoRequest request, CancellationToken cancellationToken)
    {
        // The files are read once, before anything is sent, so a file that cannot be read is said as such.
        var files = new List<(string Key, string Name, byte[] Bytes)>();
        try
        {
            foreach (var file in request.Files)
                files.Add((file.Key, Path.GetFileName(file.Path), await File.ReadAllBytesAsync(file.Path, cancellationToken).ConfigureAwait(false)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PinImmoAnalyzeReply(PinImmoOutcome.Rejected, PinImmoAccess.None, null, "A file could not be read. Choose it again.");
        }

        var uri = _settings.Route(RoutePathAndQuery);
        var call = await ClientRequest.SendAsync(_client, _credentials, () =>
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(request.Brand), "brand" },
                { new StringContent(request.Profile), "profile" },
                { new StringContent(request.Unit), "unit" },
                { new StringContent(request.Operation), "operation" },
            };
            foreach (var (key, name, bytes) in files) form.Add(new ByteArrayContent(bytes), key, name);
            return new HttpRequestMessage(HttpMethod.Post, uri) { Content = form };
        }, _settings.Deadline, ResponseByteLimit, cancellationToken).ConfigureAwait(false);
        return Read(call);
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// <c>{"ok":true,"data":{"unit":[{label,value}],"immo":[{label,value}],"note"},"access":{state,summary,chips}}</c>, or
    /// <c>{"ok":false,"error":{code,message},"access":{...}}</c> with 402/429 for access and 400/422 for the request.
    /// </summary>
    internal static PinImmoAnalyzeReply Read(ClientCall call)
    {
        var outcome = PinImmoReplies.OutcomeOf(call);
        if (outcome is PinImmoOutcome.SignInRequired or PinImmoOutcome.Unavailable) return new PinImmoAnalyzeReply(outcome, PinImmoAccess.None);
        try
        {
            using var document = JsonDocument.Parse(call.Body, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            var access = root.TryGetProperty("access", out var block) && block.ValueKind == JsonValueKind.Object
                ? new PinImmoAccess(SiteJson.Text(block, "state"), SiteJson.Text(block, "summary"),
                    block.TryGetProperty("chips", out var chips) && chips.ValueKind == JsonValueKind.Array
                        ? chips.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.String).Select(c => PinImmoText.Clean(c.GetString())).ToArray()
                        : Array.Empty<string>())
                : PinImmoAccess.None;
            if (call.Status is HttpStatusCode.PaymentRequired or HttpStatusCode.TooManyRequests or HttpStatusCode.Forbidden
                or HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity)
                return new PinImmoAnalyzeReply(PinImmoOutcome.Rejected, access, null, ErrorMessage(root));
            if (outcome != PinImmoOutcome.Completed || !SiteJson.Data(root, out var data))
                return new PinImmoAnalyzeReply(PinImmoOutcome.Failed, access);
            var result = new PinImmoResult(Rows(data, "unit"), Rows(data, "immo"), SiteJson.Text(data, "note"));
            return new PinImmoAnalyzeReply(PinImmoOutcome.Completed, access, result);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return new PinImmoAnalyzeReply(PinImmoOutcome.Failed, PinImmoAccess.None);
        }
    }

    private static PinImmoRow[] Rows(JsonElement data, string name)
        => SiteJson.Objects(data, name).Select(r => new PinImmoRow(SiteJson.Text(r, "label"), SiteJson.Text(r, "value"))).ToArray();

    private static string ErrorMessage(JsonElement root)
        => root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object ? SiteJson.Text(error, "message") : string.Empty;
}

/// <summary>The outcome of a PIN/IMMO call as far as its transport and status tell it.</summary>
internal static class PinImmoReplies
{
    /// <summary>The shared mapping of <see cref="ClientRequest.OutcomeOf{T}"/>; Completed means "read the body".</summary>
    public static PinImmoOutcome OutcomeOf(ClientCall call) => ClientRequest.OutcomeOf(call,
        PinImmoOutcome.Completed, PinImmoOutcome.SignInRequired, PinImmoOutcome.Unavailable, PinImmoOutcome.Failed);
}
