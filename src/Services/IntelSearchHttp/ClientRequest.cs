using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.Services.IntelSearchHttp;

/// <summary>Supplies the credentials for the next request, or null when nobody is signed in.</summary>
public interface IClientCredentialSource
{
    ClientCredentials? Current();
}

/// <summary>What stopped an authenticated call before a reply could be read; <see cref="None"/> when nothing did.</summary>
public enum ClientCallFault
{
    None,

    /// <summary>No credentials: nothing was sent.</summary>
    SignedOut,

    /// <summary>The credential source itself failed: nothing was sent.</summary>
    CredentialsUnreadable,

    Network,

    /// <summary>The per-call deadline ran out.</summary>
    Timeout,

    /// <summary>The body went over the reply cap.</summary>
    TooLarge,
}

/// <summary>The outcome of one authenticated call: a status and its body as text and as bytes, or the fault.</summary>
public readonly record struct ClientCall(ClientCallFault Fault, HttpStatusCode Status = 0, string Body = "", byte[]? Bytes = null);

/// <summary>
/// The one way the site's client routes are called: credentials read at the call, both headers
/// sent, one deadline over the whole call, the body read up to a cap. Every fault becomes a
/// <see cref="ClientCall"/>; only the caller's own cancellation is thrown.
/// </summary>
public static class ClientRequest
{
    /// <summary>One fixed client per surface: the given handler or the default one, and no timeout of its own (each call has its deadline).</summary>
    public static HttpClient CreateClient(HttpMessageHandler? handler)
        => new(handler ?? HttpIntelSearchService.CreateHandler(), disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The one mapping of what a call's transport and status already decide, onto a surface's own outcome values:
    /// signed out or 401 is <paramref name="signInRequired"/>; no reply, or a credential source that failed (a broken
    /// session store is not a signed-out one), or a 5xx is <paramref name="unavailable"/>; an oversized body or any other
    /// status is <paramref name="failed"/>; a 200 is <paramref name="completed"/>, meaning "read the body".
    /// </summary>
    public static T OutcomeOf<T>(ClientCall call, T completed, T signInRequired, T unavailable, T failed) => call.Fault switch
    {
        ClientCallFault.SignedOut => signInRequired,
        ClientCallFault.Network or ClientCallFault.Timeout or ClientCallFault.CredentialsUnreadable => unavailable,
        ClientCallFault.TooLarge => failed,
        _ => call.Status switch
        {
            HttpStatusCode.Unauthorized => signInRequired,
            >= HttpStatusCode.InternalServerError => unavailable,
            HttpStatusCode.OK => completed,
            _ => failed,
        },
    };

    public static async Task<ClientCall> SendAsync(
        HttpClient client,
        IClientCredentialSource credentialSource,
        Func<HttpRequestMessage> request,
        TimeSpan deadline,
        int responseByteLimit,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ClientCredentials? credentials;
        try { credentials = credentialSource.Current(); }
        catch (Exception) { return new ClientCall(ClientCallFault.CredentialsUnreadable); }
        if (credentials is null) return new ClientCall(ClientCallFault.SignedOut);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(deadline);
        try
        {
            using var message = request();
            message.Headers.Authorization = new("Bearer", credentials.Token);
            message.Headers.TryAddWithoutValidation("X-Device-Id", credentials.DeviceId);
            using var response = await client
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, limit.Token)
                .ConfigureAwait(false);
            if (response.Content.Headers.ContentLength > responseByteLimit)
                return new ClientCall(ClientCallFault.TooLarge, response.StatusCode);
            var bytes = await HttpEcuPhotoSource.ReadCappedAsync(response.Content, responseByteLimit, limit.Token)
                .ConfigureAwait(false);
            return bytes is null
                ? new ClientCall(ClientCallFault.TooLarge, response.StatusCode)
                : new ClientCall(ClientCallFault.None, response.StatusCode, Encoding.UTF8.GetString(bytes), bytes);
        }
        catch (OperationCanceledException)
        {
            if (cancellationToken.IsCancellationRequested) throw;
            return new ClientCall(ClientCallFault.Timeout);
        }
        catch (Exception)
        {
            return new ClientCall(ClientCallFault.Network);
        }
    }
}

/// <summary>Reading the site's <c>{"ok":true,"data":…}</c> replies: a member that is missing or of another kind reads as nothing.</summary>
public static class SiteJson
{
    public static bool Data(JsonElement root, out JsonElement data)
    {
        data = default;
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && root.TryGetProperty("data", out data) && data.ValueKind == JsonValueKind.Object;
    }

    public static IEnumerable<JsonElement> Objects(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToArray()
            : Enumerable.Empty<JsonElement>();

    public static string Text(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : string.Empty;
}
