using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Services.IntelSearchHttp;
using ElreRo.Desktop.UniversalDecoder;

namespace ElreRo.Desktop.Services.UniversalDecoderHttp;

/// <summary>
/// The decoder catalogue over the site's universal_immo_decoder/catalog route. A catalogue once
/// read is kept, so every caller of the shared source sees the same one without asking again.
/// </summary>
public sealed class HttpDecoderCatalogSource : IDecoderCatalogSource, IDisposable
{
    public const string RoutePathAndQuery = "index.php?route=api/client/universal_immo_decoder/catalog";

    /// <summary>The largest catalogue reply accepted, in bytes.</summary>
    public const int ResponseByteLimit = 1024 * 1024;

    private readonly HttpClient _client;
    private readonly IntelSearchHttpSettings _settings;
    private readonly IClientCredentialSource _credentials;
    private DecoderCatalogReply? _kept;

    public HttpDecoderCatalogSource(Uri siteRoot, IClientCredentialSource credentials, HttpMessageHandler? handler = null)
    {
        _settings = IntelSearchHttpSettings.ForSite(siteRoot);
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _client = ClientRequest.CreateClient(handler);
    }

    public async Task<DecoderCatalogReply> GetCatalogAsync(CancellationToken cancellationToken)
    {
        if (_kept is { } kept) return kept;
        var uri = _settings.Route(RoutePathAndQuery);
        var call = await ClientRequest.SendAsync(_client, _credentials, () => new HttpRequestMessage(HttpMethod.Get, uri),
            _settings.Deadline, ResponseByteLimit, cancellationToken).ConfigureAwait(false);
        var outcome = ClientRequest.OutcomeOf(call, DecoderCatalogOutcome.Completed, DecoderCatalogOutcome.SignInRequired,
            DecoderCatalogOutcome.Unavailable, DecoderCatalogOutcome.Failed);
        var reply = outcome == DecoderCatalogOutcome.Completed
            ? new DecoderCatalogReply(outcome, Read(call.Body))
            : new DecoderCatalogReply(outcome);
        if (reply.Outcome == DecoderCatalogOutcome.Completed) _kept = reply;
        return reply;
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// <c>{"ok":true,"data":{"brands":[{key,name,units:[{key,label}]}],"units":[{key,title,memory,target,service,comments}]}}</c>;
    /// anything else is no catalogue. Entries without a key are skipped.
    /// </summary>
    internal static DecoderCatalog? Read(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            if (!SiteJson.Data(root, out var data)) return null;
            var brands = SiteJson.Objects(data, "brands")
                .Where(b => SiteJson.Text(b, "key").Length > 0)
                .Select(b => new DecoderBrand(SiteJson.Text(b, "key"), SiteJson.Text(b, "name"),
                    SiteJson.Objects(b, "units").Where(u => SiteJson.Text(u, "key").Length > 0)
                        .Select(u => new DecoderChoice(SiteJson.Text(u, "key"), SiteJson.Text(u, "label"))).ToList()))
                .ToList();
            var units = SiteJson.Objects(data, "units")
                .Where(u => SiteJson.Text(u, "key").Length > 0)
                .Select(u => new DecoderUnit(SiteJson.Text(u, "key"), SiteJson.Text(u, "title"), SiteJson.Text(u, "memory"), SiteJson.Text(u, "target"),
                    SiteJson.Text(u, "service"), SiteJson.Text(u, "comments")))
                .ToList();
            return new DecoderCatalog(brands, units);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
