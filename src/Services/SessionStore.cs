using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElreRo.Desktop.Services;

/// <summary>
/// Keeps the employee signed in between launches.
///
/// The key is encrypted with Windows DPAPI and tied to this Windows account: it cannot be read by
/// another user on the same machine or by another machine. The email and password are never
/// stored, only the key and the first name.
/// </summary>
public static class SessionStore
{
    /// <summary>Mixed into the encryption so the key only opens inside this app.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MILELIX-DALLEMEX.Desktop.session.v1");

    private static string FilePath
    {
        get
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MILELIX-DALLEMEX");
            // Created on every access, so Save never fails because the folder is missing.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "session.dat");
        }
    }

    public static void Save(string token, string? firstName)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new StoredSession(token, firstName));
        var protectedBytes = ProtectedData.Protect(
            payload,
            Entropy,
            DataProtectionScope.CurrentUser);
        // Replaces the whole file, so at most one saved session exists.
        File.WriteAllBytes(FilePath, protectedBytes);
    }

    /// <summary>Returns the saved key, or null when there is none or it cannot be read.</summary>
    public static (string Token, string? FirstName)? Load()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) { return null; }

            var protectedBytes = File.ReadAllBytes(path);
            // CurrentUser scope plus the same entropy are needed to unprotect. Another Windows
            // user gets a CryptographicException, and so null.
            var payload = ProtectedData.Unprotect(
                protectedBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<StoredSession>(payload);
            // A missing or empty token counts as no session, so RestoreAsync returns NoSession.
            return stored is { Token.Length: > 0 } ? (stored.Token, stored.FirstName) : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException)
        {
            // Unreadable (different user, corrupted file). Treat as signed out.
            return null;
        }
    }

    public static void Delete()
    {
        // File.Delete does not throw when the file is absent, so deleting twice is harmless.
        try { File.Delete(FilePath); }
        catch (IOException) { }
    }

    internal sealed record StoredSession(string Token, string? FirstName);
}
