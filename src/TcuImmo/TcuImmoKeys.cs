/*
 * Holds the four keys that name one operation, created only through TryCreate, which returns null
 * unless service, profile, unit and operation all match the same key pattern the catalog reader
 * uses.
 */
using System.Text.RegularExpressions;

namespace ElreRo.Desktop.TcuImmo;

public sealed class TcuImmoKeys
{
    private static readonly Regex KeyPattern = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,95}$", RegexOptions.CultureInvariant);

    private TcuImmoKeys(string service, string profileKey, string unitKey, string operation)
    {
        Service = service;
        ProfileKey = profileKey;
        UnitKey = unitKey;
        Operation = operation;
    }

    public string Service { get; }

    public string ProfileKey { get; }

    public string UnitKey { get; }

    public string Operation { get; }

    /// <summary>
    /// The key pattern excludes '|', so joining with it is unambiguous; e.g. s, p, u, op gives
    /// "s|p|u|op".
    /// </summary>
    public string Context => Service + "|" + ProfileKey + "|" + UnitKey + "|" + Operation;

    public static TcuImmoKeys? TryCreate(string service, string profileKey, string unitKey, string operation)
    {
        return IsKey(service) && IsKey(profileKey) && IsKey(unitKey) && IsKey(operation)
            ? new TcuImmoKeys(service, profileKey, unitKey, operation)
            : null;
    }

    internal static bool IsKey(string? value)
    {
        return value is not null && KeyPattern.IsMatch(value);
    }

    public override string ToString() => "TcuImmoKeys(" + Context + ")";
}
