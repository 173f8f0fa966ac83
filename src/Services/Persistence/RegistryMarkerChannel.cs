/*
 * Stores each revocation marker as a string value in a current-user registry key, named by the
 * token hash and holding the UTC ticks when it was added. Adding creates the key when needed, and
 * lookup only tests whether a value of that name exists. Pruning deletes values whose stored ticks
 * fall before a cutoff. Every method turns exceptions into its failure value.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace ElreRo.Desktop.Services.Persistence;

/// <summary>
/// Revocation marker channel backed by a per-user (<c>HKCU</c>) registry key
/// under <c>HKCU\Software\ELRERO\RevocationMarkers</c>, value name = token hash,
/// value data = pruning timestamp (UTC ticks as a string). Different footprint from the
/// file channel. Every registry I/O failure maps into <see cref="TryAdd"/> <c>false</c> /
/// <see cref="MarkerReadState.Unavailable"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryMarkerChannel : IRevocationMarkerChannel
{
    public const string DefaultSubKey = @"Software\ELRERO\RevocationMarkers";

    private readonly string _subKeyPath;

    public RegistryMarkerChannel(string subKeyPath = DefaultSubKey)
    {
        _subKeyPath = subKeyPath;
    }

    public bool TryAdd(string tokenHash, DateTimeOffset nowUtc)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_subKeyPath, writable: true);
            if (key == null)
            {
                return false;
            }
            // Re-adding an existing hash overwrites its timestamp with the newer ticks.
            key.SetValue(tokenHash, nowUtc.UtcTicks.ToString(CultureInfo.InvariantCulture),
                RegistryValueKind.String);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public MarkerReadState Contains(string tokenHash)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_subKeyPath, writable: false);
            // A key that does not exist yet means no marker was ever recorded, so this is NotFound
            // rather than Unavailable.
            if (key == null)
            {
                return MarkerReadState.NotFound;
            }
            // Any data under the hash name counts, whatever its kind or content.
            return key.GetValue(tokenHash) != null
                ? MarkerReadState.Found
                : MarkerReadState.NotFound;
        }
        catch (Exception)
        {
            return MarkerReadState.Unavailable;
        }
    }

    public void Prune(DateTimeOffset olderThanUtc)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_subKeyPath, writable: true);
            if (key == null)
            {
                return;
            }
            foreach (var name in key.GetValueNames())
            {
                var data = key.GetValue(name) as string;
                // Values that are not strings or do not parse as integers are left in place; with
                // cutoff ticks of 1000, data "999" is deleted and "1000" stays.
                if (data != null
                    && long.TryParse(data, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
                    && ticks < olderThanUtc.UtcTicks)
                {
                    key.DeleteValue(name, throwOnMissingValue: false);
                }
            }
        }
        catch (Exception)
        {
            // pruning is housekeeping only
        }
    }
}
