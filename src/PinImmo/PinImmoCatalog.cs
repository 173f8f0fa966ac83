using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElreRo.Desktop.PinImmo;

public sealed record PinImmoOperation(string Value, string Label, bool Runs);

/// <summary>
/// One click/upload slot of a unit. <see cref="RequiredFor"/> narrows the
/// requirement to the listed operations; without it <see cref="Required"/>
/// applies to every operation.
/// </summary>
public sealed record PinImmoFileRule(string Key, string Label, bool Required,
    IReadOnlyList<string> Extensions, long? MaxBytes, string Help,
    IReadOnlyList<string>? RequiredFor = null)
{
    /// <summary>True when this rule blocks an operation that needs the slot.</summary>
    public bool IsRequiredFor(string operation)
    {
        var scoped = RequiredFor;
        // With no operation list the flag applies to every operation; with a list, Required is
        // ignored and only listed operations, compared ordinally, need the slot. An empty list
        // therefore requires it for none.
        if (scoped == null) {
            return Required;
        }

        return operation != null
               && scoped.Contains(operation, StringComparer.Ordinal);
    }
}

public sealed record PinImmoPolicy(bool LoginRequired, bool ConsumesToken, int DailyLimit);

/// <summary>
/// An immo unit of the client build.
/// </summary>
public sealed class PinImmoUnit
{
    public PinImmoUnit(string key, string title, IReadOnlyList<string> brandKeys,
        IReadOnlyList<PinImmoOperation> operations, IReadOnlyList<PinImmoFileRule> files,
        IReadOnlyList<string> outputs, IReadOnlyDictionary<string, PinImmoPolicy> policies,
        string memory = "")
    {
        Key = key;
        Memory = memory ?? string.Empty;
        Title = title;
        BrandKeys = brandKeys;
        Operations = operations;
        Files = files;
        Outputs = outputs;
        Policies = policies;
    }

    public string Key { get; }

    public string Title { get; }

    public string Memory { get; }

    public IReadOnlyList<string> BrandKeys { get; }

    public IReadOnlyList<PinImmoOperation> Operations { get; }

    public IReadOnlyList<PinImmoFileRule> Files { get; }

    public IReadOnlyList<string> Outputs { get; }

    public IReadOnlyDictionary<string, PinImmoPolicy> Policies { get; }

    /// <summary>Operations the user can actually run.</summary>
    public IReadOnlyList<PinImmoOperation> RunnableOperations =>
        Operations.Where(o => o.Runs).ToArray();

    /// <summary>
    /// A null or unknown operation yields no policy rather than a default one.
    /// </summary>
    public PinImmoPolicy? PolicyFor(string? operation) =>
        operation != null && Policies.TryGetValue(operation, out var policy) ? policy : null;

    /// <summary>
    /// An empty brand list means the unit serves every brand.
    /// </summary>
    public bool IsFor(string brandKey) =>
        BrandKeys.Count == 0 || BrandKeys.Contains(brandKey, StringComparer.Ordinal);
}

public sealed class PinImmoProfile
{
    public PinImmoProfile(string key, string name, IReadOnlyList<string> brandKeys,
        IReadOnlyList<PinImmoUnit> units)
    {
        Key = key;
        Name = name;
        BrandKeys = brandKeys;
        Units = units;
    }

    public string Key { get; }

    public string Name { get; }

    public IReadOnlyList<string> BrandKeys { get; }

    public IReadOnlyList<PinImmoUnit> Units { get; }

    /// <summary>
    /// The profile must list the brand itself; a unit open to all brands is still hidden under a
    /// profile that does not list it.
    /// </summary>
    public IReadOnlyList<PinImmoUnit> UnitsFor(string brandKey) =>
        BrandKeys.Contains(brandKey, StringComparer.Ordinal)
            ? Units.Where(u => u.IsFor(brandKey)).ToArray()
            : Array.Empty<PinImmoUnit>();
}

public sealed class PinImmoCatalog
{
    public PinImmoCatalog(IReadOnlyList<PinImmoBrand> brands, IReadOnlyList<PinImmoProfile> profiles)
    {
        Brands = brands;
        Profiles = profiles;
    }

    public IReadOnlyList<PinImmoBrand> Brands { get; }

    public IReadOnlyList<PinImmoProfile> Profiles { get; }

    /// <summary>
    /// Units shared by several profiles are counted once by key.
    /// </summary>
    public int UnitCount => Profiles.SelectMany(p => p.Units).Select(u => u.Key).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// The portal list of one brand: empty profiles are dropped. A disabled
    /// or unknown brand exposes nothing.
    /// </summary>
    public IReadOnlyList<PinImmoProfile> ProfilesFor(string brandKey)
    {
        var brand = Brands.FirstOrDefault(b => string.Equals(b.Key, brandKey, StringComparison.Ordinal));
        // Only the first brand with a matching key counts, so a disabled duplicate hides an
        // enabled one listed later.
        return brand is { Enabled: true }
            ? Profiles.Where(p => p.UnitsFor(brandKey).Count > 0).ToArray()
            : Array.Empty<PinImmoProfile>();
    }
}

/// <summary>
/// Two rules for description text: it is at most 160 characters, and the
/// name of the server that produced the file is never part of the text.
/// </summary>
public static class PinImmoText
{
    public const int MaxLength = 160;

    private static readonly Regex Hidden =
        new(@"\b(VPS|ML350|ProLiant|localhost)\b|https?://", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Bracketed =
        new(@"\s*\([^()]*\)", RegexOptions.CultureInvariant);

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    public static bool NamesServerSide(string? text) => text != null && Hidden.IsMatch(text);

    /// <summary>
    /// Brackets that name the server are removed outright, because the leftover
    /// "()" would still be visible. Anything containing the name itself
    /// empties the text — better a forced edit than a rejected upload.
    /// </summary>
    public static string Clean(string? text)
    {
        // Null, empty and whitespace-only input all come back as an empty string, never null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Only parenthesised groups that name the server are dropped; other brackets stay. Nested
        // brackets are not matched as a whole, so "(a (VPS) b)" removes just the inner "(VPS)".
        var stripped = Bracketed.Replace(text, m => NamesServerSide(m.Value) ? string.Empty : m.Value);
        stripped = Spaces.Replace(stripped, " ").Trim();

        // A server name left outside brackets empties the whole text instead of being cut out, so
        // a partial mention can never remain.
        if (NamesServerSide(stripped))
        {
            return string.Empty;
        }

        // The cut happens after whitespace is collapsed, so the 160 limit counts single spaces;
        // TrimEnd can make the result shorter than 160 when the cut lands after a space.
        return stripped.Length <= MaxLength ? stripped : stripped[..MaxLength].TrimEnd();
    }
}
