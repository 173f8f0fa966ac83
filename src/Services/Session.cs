using System.Security.Cryptography;
using System.Text.Json;

namespace ElreRo.Desktop.Services;

/// <summary>
/// The signed-in employee for the current run of the app.
/// </summary>
public static class Session
{
    public static string? AccessToken { get; private set; }
    public static string? FirstName { get; private set; }

    /// <summary>
    /// An empty token counts as signed out, the same as null.
    /// </summary>
    public static bool IsSignedIn => !string.IsNullOrEmpty(AccessToken);

    /// <summary>
    /// Holds the token in memory only. Writing it to disk is AuthService.Vault's job (a SessionVault).
    /// </summary>
    public static void Start(string accessToken, string? firstName)
    {
        AccessToken = accessToken;
        FirstName = firstName;
    }

    public static void Clear()
    {
        AccessToken = null;
        FirstName = null;
    }
}
