using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Desktop.Services.Persistence;

namespace ElreRo.Desktop.Services;

/// <summary>Outcome of a sign-in attempt. Success and errors never carry the token.</summary>
public sealed record LoginResult(bool Success, string? ErrorCode, string? Message);

/// <summary>
/// Talks to the store's client API. It exchanges the account credentials for a key API token
/// and never shows that token to the employee. Every request carries this computer's id.
/// </summary>
public static class AuthService
{
    /// <summary>
    /// A single client serves every call, so all requests share its 20-second timeout and its user
    /// agent. Each request is addressed from <see cref="SiteAddress.Root"/>, so a refused root sends
    /// nothing.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static SessionVault? _vault;

    /// <summary>
    /// The session vault of the process: "Remember me" saves through it, the start-up restore loads
    /// through it and sign-out terminates the token through it. Replaced only where DPAPI is missing.
    /// </summary>
    public static SessionVault Vault
    {
        get => _vault ??= SessionVaultFactory.CreateDefault();
        set => _vault = value;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MILELIX-DALLEMEX-Desktop/0.1");
        return client;
    }

    /// <summary>
    /// Never throws for network, timeout or malformed replies: each ends in a LoginResult. On
    /// success the token goes only into Session.
    /// </summary>
    public static async Task<LoginResult> LoginAsync(
        string email,
        string password,
        CancellationToken ct = default)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                email,
                password,
                device_id = DeviceIdentity.Current,
            });

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(SiteAddress.Root, "index.php?route=api/client/auth/login"))
            {
                Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
            };
            // A non-success status does not throw here; the body is parsed either way and the
            // error code is read from its "error" object.
            using var response = await Http.SendAsync(request, ct);

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = document.RootElement;

            // Only a JSON true counts as success. A string "true" or a 1 falls through to the
            // error branch.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var data = root.GetProperty("data");
                var token = data.GetProperty("access_token").GetString();
                var firstName = data.GetProperty("customer").GetProperty("first_name").GetString();
                // A null or empty token is treated as a malformed reply, and no session is
                // started.
                if (string.IsNullOrEmpty(token)) { return new LoginResult(false, "bad_response", "Unexpected server response."); }

                Session.Start(token, firstName);
                return new LoginResult(true, null, "Signed in.");
            }

            // A missing "error" or "code" makes GetProperty throw KeyNotFoundException, and a root
            // that is not an object throws InvalidOperationException; both become "bad_response"
            // below.
            var error = root.GetProperty("error");
            var code = error.GetProperty("code").GetString();
            var serverMessage = error.TryGetProperty("message", out var m) ? m.GetString() : null;
            return new LoginResult(false, code, MapError(code, serverMessage));
        }
        catch (ArgumentException)
        {
            // SiteAddress refused the site root setting, so the password was not sent.
            return new LoginResult(false, "site_root", "The site address must be https, or http on this computer.");
        }
        catch (HttpRequestException)
        {
            return new LoginResult(false, "network", "Cannot reach the server. Check your internet connection.");
        }
        catch (TaskCanceledException)
        {
            return new LoginResult(false, "timeout", "The server did not answer in time. Try again.");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return new LoginResult(false, "bad_response", "Unexpected server response.");
        }
    }

    /// <summary>
    /// Re-opens the saved session at start-up. It asks the server whether the key is still valid,
    /// because an employee who was removed from the store must not get in on an old copy.
    ///
    /// Only a 401 deletes the saved copy. If the server is unreachable, the employee keeps the
    /// app: a bad connection never logs anyone out.
    /// </summary>
    public static async Task<RestoreResult> RestoreAsync(CancellationToken ct = default)
    {
        // A revoked, blocked or unreadable session counts as none and is not restored.
        var stored = Vault.Load();
        if (stored.Status != LoadStatus.Loaded)
        {
            return RestoreResult.NoSession;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(SiteAddress.Root, "index.php?route=api/client/auth/me"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", stored.Token!);
            request.Headers.Add("X-Device-Id", DeviceIdentity.Current);
            using var response = await Http.SendAsync(request, ct);

            // Checked before the body is parsed, so a 401 with a non-JSON body still removes the
            // saved copy.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Vault.DeleteFile();
                return RestoreResult.Rejected;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = document.RootElement;
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var firstName = root.GetProperty("data").GetProperty("customer")
                    .GetProperty("first_name").GetString();
                Session.Start(stored.Token!, firstName);
                return RestoreResult.Restored;
            }

            // Any other non-ok reply, such as a 500 with a JSON body, is Rejected but keeps the
            // saved file for the next start.
            return RestoreResult.Rejected;
        }
        // A refused site root sends nothing and, like an unreachable site, keeps the saved copy.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ArgumentException)
        {
            return RestoreResult.Offline;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return RestoreResult.Rejected;
        }
    }

    /// <summary>
    /// Local state is cleared before the server call, so the employee is signed out even if that
    /// call fails or is cancelled.
    /// </summary>
    public static async Task LogoutAsync(CancellationToken ct = default)
    {
        var token = Session.AccessToken;
        Session.Clear();
        // With no token in memory there is nothing to revoke, locally or on the server.
        if (string.IsNullOrEmpty(token)) { Vault.DeleteFile(); return; }
        // Records the revocation and removes the saved copy, so the token is never restored again.
        Vault.Terminate(token);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(SiteAddress.Root, "index.php?route=api/client/auth/logout"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-Device-Id", DeviceIdentity.Current);
            using var response = await Http.SendAsync(request, ct);
            // Failure here is not shown: the local session is already closed.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ArgumentException)
        {
            // Offline logout, or a refused site root, is still valid for the current app session.
        }
    }

    /// <summary>
    /// Known codes get fixed wording. Any other code shows the server's message, or a generic line
    /// when that message is blank.
    /// </summary>
    private static string MapError(string? code, string? serverMessage) => code switch
    {
        "invalid_credentials" => "Invalid email or password.",
        "invalid_input" => "Check your email and password.",
        "too_many_attempts" => "Too many attempts. Try again in about an hour.",
        "device_limit" => "This account is already active on the maximum number of devices.",
        _ => string.IsNullOrWhiteSpace(serverMessage) ? "Sign-in failed." : serverMessage!,
    };
}
