using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ElreRo.Desktop.Services;

/// <summary>
/// A stable identifier for this computer sent with every login. It lets the server cap the
/// number of machines each account can use at once.
///
/// It is derived from the machine's Windows id, hashed, and is never shown on screen.
/// </summary>
public static class DeviceIdentity
{
    private static readonly Lazy<string> Id = new(Compute);

    public static string Current => Id.Value;

    private static string Compute()
    {
        // Falls back to the machine name when the registry value is missing or is not a string,
        // and off Windows, where there is no registry.
        var machine = (OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : null)
            ?? Environment.MachineName;
        // The prefix makes the hash specific to this app, so the same machine yields a different
        // value anywhere else that hashes the raw id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("dz-dallemex-desktop|" + machine));
        // 64 hex characters cut to the first 32, which is the first 16 bytes of the hash.
        return Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }
}
