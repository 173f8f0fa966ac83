using System.Text.RegularExpressions;

namespace ElreRo.Desktop.TcuImmo;

public enum TcuImmoAvailability
{
    Enabled,
    Disabled,
    ComingSoon,
}

public enum TcuImmoFieldType
{
    Text,
    Select,
    File,
    Hex,
    Email,
    Readonly,
}

public sealed record TcuImmoOption(string Value, string Label);

/// <summary>What one operation of a unit costs; each part may be unspecified.</summary>
public sealed record TcuImmoTokenPolicy(bool? ConsumesToken, double? Tokens, bool HasTokens);

/// <summary>A unit as a profile lists it.</summary>
public sealed record TcuImmoUnitRef(string Key, string Title, string Status);

public sealed class TcuImmoProfile
{
    public TcuImmoProfile(string key, string title, TcuImmoAvailability availability, IReadOnlyList<TcuImmoUnitRef> units)
    {
        Key = key;
        Title = title;
        Availability = availability;
        Units = units;
    }

    public string Key { get; }

    public string Title { get; }

    public TcuImmoAvailability Availability { get; }

    public IReadOnlyList<TcuImmoUnitRef> Units { get; }

    public bool IsComingSoon => Availability == TcuImmoAvailability.ComingSoon;

    /// <summary>The title as the picker shows it, marked when the profile is not available yet.</summary>
    public string DisplayTitle => IsComingSoon ? Title + TcuImmoTexts.ComingSoonSuffix : Title;
}

/// <summary>One input of a unit's form.</summary>
public sealed class TcuImmoField
{
    private static readonly Regex Email = new(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.CultureInvariant);

    public TcuImmoField(string key, TcuImmoFieldType type, string label, bool required, IReadOnlyList<string>? requiredFor,
        IReadOnlyList<TcuImmoOption> options, string pattern, int? maxLength, string placeholder, string accept, string help,
        bool primary, int rawRequiredForCount)
    {
        Key = key;
        Type = type;
        Label = label;
        Required = required;
        RequiredFor = requiredFor;
        Options = options;
        Pattern = pattern;
        MaxLength = maxLength;
        Placeholder = placeholder;
        Accept = accept;
        Help = help;
        Primary = primary;
        RawRequiredForCount = rawRequiredForCount;
    }

    public string Key { get; }

    public TcuImmoFieldType Type { get; }

    public string Label { get; }

    public bool Required { get; }

    /// <summary>The operations that need this field; null when the catalogue did not narrow it.</summary>
    public IReadOnlyList<string>? RequiredFor { get; }

    public IReadOnlyList<TcuImmoOption> Options { get; }

    /// <summary>A whole-value pattern, or empty for none.</summary>
    public string Pattern { get; }

    public int? MaxLength { get; }

    public string Placeholder { get; }

    public string Accept { get; }

    public string Help { get; }

    public bool Primary { get; }

    /// <summary>How many entries the catalogue's required_for held before filtering.</summary>
    public int RawRequiredForCount { get; }

    /// <summary>Required outright, or for <paramref name="operation"/> by name.</summary>
    public bool IsRequiredFor(string? operation)
        => Required || (operation is not null && RequiredFor?.Contains(operation, StringComparer.Ordinal) == true);

    /// <summary>
    /// The browser's own check of a value: empty when required, over the length, off the pattern,
    /// not an e-mail or not hex. Null when the value passes.
    /// </summary>
    public string? Check(string? value, string? operation)
    {
        value ??= string.Empty;
        if (value.Length == 0)
            return IsRequiredFor(operation) ? (Type == TcuImmoFieldType.File ? TcuImmoTexts.SelectFileText : TcuImmoTexts.FillOutText) : null;
        if (Type == TcuImmoFieldType.File) return null;
        if (MaxLength is { } max && value.Length > max) return TcuImmoTexts.PatternText;
        if (Type == TcuImmoFieldType.Email && !Email.IsMatch(value)) return TcuImmoTexts.PatternText;
        if (Type == TcuImmoFieldType.Hex && !value.All(c => Uri.IsHexDigit(c) || TcuJs.IsSpace(c))) return TcuImmoTexts.PatternText;
        if (Type == TcuImmoFieldType.Select && Options.Count > 0 && !Options.Any(o => o.Value == value)) return TcuImmoTexts.FillOutText;
        if (Pattern.Length > 0 && !Regex.IsMatch(value, "^(?:" + Pattern + ")$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)))
            return TcuImmoTexts.PatternText;
        return null;
    }
}

public sealed class TcuImmoUnit
{
    public TcuImmoUnit(string key, string title, string profileKey, string memory, string target, string serviceType,
        IReadOnlyList<string> supportedUnits, IReadOnlyList<string> outputs, string notes, string family, object? immoType,
        string status, IReadOnlyList<TcuImmoField> fields, IReadOnlyDictionary<string, TcuImmoTokenPolicy> tokenPolicies)
    {
        Key = key;
        Title = title;
        ProfileKey = profileKey;
        Memory = memory;
        Target = target;
        ServiceType = serviceType;
        SupportedUnits = supportedUnits;
        Outputs = outputs;
        Notes = notes;
        Family = family;
        ImmoType = immoType;
        Status = status;
        Fields = fields;
        TokenPolicies = tokenPolicies;
    }

    public string Key { get; }

    public string Title { get; }

    public string ProfileKey { get; }

    public string Memory { get; }

    public string Target { get; }

    public string ServiceType { get; }

    public IReadOnlyList<string> SupportedUnits { get; }

    public IReadOnlyList<string> Outputs { get; }

    public string Notes { get; }

    /// <summary>The family the site answers for: the identity family, else the target.</summary>
    public string Family { get; }

    /// <summary>identity_config.immo_type as a JavaScript value; undefined when absent.</summary>
    public object? ImmoType { get; }

    public string Status { get; }

    public IReadOnlyList<TcuImmoField> Fields { get; }

    public IReadOnlyDictionary<string, TcuImmoTokenPolicy> TokenPolicies { get; }

    public TcuImmoAvailability Availability => TcuImmoCatalogReader.AvailabilityOf(Status);

    /// <summary>The operations this unit offers: the known ones it has a token policy for.</summary>
    public IReadOnlyList<string> Operations => TcuImmoReplyReader.ResultOperations.Where(TokenPolicies.ContainsKey).ToArray();
}

public sealed class TcuImmoCatalog
{
    public TcuImmoCatalog(string service, string unitsService, IReadOnlyList<TcuImmoProfile> profiles, IReadOnlyDictionary<string, TcuImmoUnit> units)
    {
        Service = service;
        UnitsService = unitsService;
        Profiles = profiles;
        Units = units;
    }

    /// <summary>The service name sent with every request.</summary>
    public string Service { get; }

    public string UnitsService { get; }

    public IReadOnlyList<TcuImmoProfile> Profiles { get; }

    public IReadOnlyDictionary<string, TcuImmoUnit> Units { get; }

    /// <summary>The profile's units that the units catalogue defines, in the profile's order; disabled ones are dropped, as disabled profiles are.</summary>
    public IReadOnlyList<TcuImmoUnit> UnitsOf(TcuImmoProfile profile)
        => profile.Units.Select(r => Units.TryGetValue(r.Key, out var unit) ? unit : null).OfType<TcuImmoUnit>()
            .Where(u => u.Availability != TcuImmoAvailability.Disabled).ToArray();
}
