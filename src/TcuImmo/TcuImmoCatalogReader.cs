/*
 * Turns two JSON texts, a form-options body and a units catalog, into one TcuImmoCatalog. It
 * returns null when either text is missing, too long or not a JSON object, or lacks its "units"
 * object or "profiles" array. Read builds the unit dictionary through ReadUnits, ReadUnit and
 * ReadField, then the profile list through ReadProfile. An element that fails its checks is
 * skipped rather than failing the whole read. Lists are capped by the Max constants, repeats keep
 * their first occurrence, and most text passes through Short to drop control characters and bound
 * its length.
 */
using System.Text.Json;

namespace ElreRo.Desktop.TcuImmo;

public static class TcuImmoCatalogReader
{
    /// <summary>
    /// Longest accepted JSON text in UTF-16 chars, checked before parsing; 1048576 is 1024 × 1024.
    /// </summary>
    public const int MaxBodyLength = 1048576;
    public const int MaxProfiles = 64;
    public const int MaxUnits = 128;
    public const int MaxFields = 48;
    public const int MaxOptions = 32;
    public const int MaxTextLength = 400;
    /// <summary>
    /// Malformed JSON gives null rather than an exception, because JsonException is caught; both
    /// texts must pass before anything is built.
    /// </summary>
    public static TcuImmoCatalog? Read(string? formOptionsJson, string? unitsCatalogJson)
    {
        if (formOptionsJson is null || unitsCatalogJson is null || formOptionsJson.Length > MaxBodyLength || unitsCatalogJson.Length > MaxBodyLength)
            return null;

        try
        {
            // MaxOptions (32) also serves as the nesting depth limit, so deeper documents throw
            // JsonException and end in null.
            using var form = JsonDocument.Parse(formOptionsJson, new JsonDocumentOptions { MaxDepth = MaxOptions });
            using var units = JsonDocument.Parse(unitsCatalogJson, new JsonDocumentOptions { MaxDepth = MaxOptions });
            if (form.RootElement.ValueKind != JsonValueKind.Object || units.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            // Units are read before profiles; a units body without a "units" object rejects the
            // whole catalog.
            var unitCatalog = ReadUnits(units.RootElement);
            if (unitCatalog is null) return null;
            if (!form.RootElement.TryGetProperty("profiles", out var profilesElement) || profilesElement.ValueKind != JsonValueKind.Array) return null;
            var profiles = new List<TcuImmoProfile>();
            foreach (var element in profilesElement.EnumerateArray())
            {
                // The cap counts kept profiles, so skipped or repeated entries do not use up the
                // 64 slots.
                if (profiles.Count >= MaxProfiles) break;
                var profile = ReadProfile(element);
                // Disabled profiles are dropped, and a repeated profile_key keeps the first
                // profile seen; e.g. keys a, b, a give a and b.
                if (profile is not null && profile.Availability != TcuImmoAvailability.Disabled && !profiles.Any(p => string.Equals(p.Key, profile.Key, StringComparison.Ordinal)))
                    profiles.Add(profile);
            }
            var formService = Text(form.RootElement, "service");
            // A service name that is absent, empty or fails KeyPattern falls back to the fixed
            // default instead of rejecting the catalog.
            var service = formService is not null && formService.Length > 0 && KeyPattern.IsMatch(formService) ? formService : "tcu_immo_services";
            var unitsService = Text(units.RootElement, "service");
            var unitsServiceName = unitsService is not null && unitsService.Length > 0 && KeyPattern.IsMatch(unitsService) ? unitsService : "universal_immo_decoder";
            return new TcuImmoCatalog(service, unitsServiceName, profiles, unitCatalog);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Dictionary<string, TcuImmoUnit>? ReadUnits(JsonElement root)
    {
        if (!root.TryGetProperty("units", out var unitsElement) || unitsElement.ValueKind != JsonValueKind.Object)
            return null;
        var result = new Dictionary<string, TcuImmoUnit>(StringComparer.Ordinal);
        foreach (var property in unitsElement.EnumerateObject())
        {
            // Stops after 128 accepted units; names failing KeyPattern or already present are
            // skipped without counting.
            if (result.Count >= MaxUnits) break;
            if (KeyPattern.IsMatch(property.Name) && !result.ContainsKey(property.Name))
            {
                var unit = ReadUnit(property.Name, property.Value);
                if (unit is not null) result[property.Name] = unit;
            }
        }
        return result;
    }

    /// <summary>
    /// Needs an object with a profile_key matching KeyPattern; the title falls back to the key when
    /// "profile" is absent or blank after Short.
    /// </summary>
    private static TcuImmoProfile? ReadProfile(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        var key = Text(element, "profile_key");
        if (key is null || !KeyPattern.IsMatch(key)) return null;
        var title = Short(Text(element, "profile")) ?? key;
        // A non-empty availability_status wins over status; e.g. availability_status "" with
        // status "disabled" gives Disabled.
        var availability = AvailabilityOf(First(Text(element, "availability_status"), Text(element, "status")));
        var refs = new List<TcuImmoUnitRef>();
        if (element.TryGetProperty("units", out var units) && units.ValueKind == JsonValueKind.Array)
            foreach (var value in units.EnumerateArray())
            {
                if (refs.Count >= MaxUnits) break;
                if (value.ValueKind != JsonValueKind.Object) continue;
                var unitKey = Text(value, "key");
                // Unit references without a valid key are skipped; title and status default to
                // empty strings.
                if (unitKey is null || !KeyPattern.IsMatch(unitKey)) continue;
                refs.Add(new TcuImmoUnitRef(unitKey, Short(Text(value, "title")) ?? string.Empty, Text(value, "status") ?? string.Empty));
            }
        return new TcuImmoProfile(key, title, availability, refs);
    }

    private static TcuImmoUnit? ReadUnit(string key, JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        var title = Short(Text(element, "title")) ?? string.Empty;
        var fields = new List<TcuImmoField>();
        if (element.TryGetProperty("fields", out var fieldsElement) && fieldsElement.ValueKind == JsonValueKind.Array)
            foreach (var value in fieldsElement.EnumerateArray())
            {
                if (fields.Count >= MaxFields) break;
                var field = ReadField(value);
                // A repeated field key keeps the first field, and the 48 cap counts kept fields
                // only.
                if (field is not null && !fields.Any(f => string.Equals(f.Key, field.Key, StringComparison.Ordinal))) fields.Add(field);
            }
        var policies = new Dictionary<string, TcuImmoTokenPolicy>(StringComparer.Ordinal);
        if (element.TryGetProperty("token_policy", out var tokenPolicy) && tokenPolicy.ValueKind == JsonValueKind.Object)
            foreach (var property in tokenPolicy.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.Object && !policies.ContainsKey(property.Name))
                {
                    var hasConsumes = property.Value.TryGetProperty("consumes_token", out var consumes);
                    // consumes_token becomes true or false only for JSON booleans; a string such
                    // as "yes", any other kind, or a missing property gives null.
                    var consumesToken = !hasConsumes ? (bool?)null : consumes.ValueKind == JsonValueKind.True || consumes.ValueKind == JsonValueKind.False ? consumes.ValueKind == JsonValueKind.True : null;
                    var hasTokens = property.Value.TryGetProperty("tokens", out var tokens);
                    // hasTokens is stored separately, so a present "tokens" value that converts to
                    // null can be told apart from an absent one.
                    var tokenCost = !hasTokens ? (double?)null : TcuJs.ToNumber(TcuJs.ToValue(tokens));
                    policies[property.Name] = new TcuImmoTokenPolicy(consumesToken, tokenCost, hasTokens);
                }

        JsonElement identity = default;
        var hasIdentity = element.TryGetProperty("identity_config", out identity) && identity.ValueKind == JsonValueKind.Object;
        var target = Short(Text(element, "target")) ?? string.Empty;
        var formTarget = hasIdentity ? Short(Text(identity, "family")) : null;
        // A non-empty identity_config.family overrides target; e.g. target "A" with family "B"
        // gives "B", and with no family gives "A".
        var responseTarget = formTarget is { Length: > 0 } ? formTarget : target;
        // When identity_config or immo_type is absent, TcuJs.Undefined is stored instead of a
        // converted value.
        object? immoType = hasIdentity && identity.TryGetProperty("immo_type", out var type) ? TcuJs.ToValue(type) : TcuJs.Undefined;
        // service_type is kept only when it matches KeyPattern, else empty; the availability text
        // is passed on as raw text, not mapped.
        return new TcuImmoUnit(key, title, Text(element, "profile_key") ?? string.Empty, Short(Text(element, "memory")) ?? string.Empty, target, (Text(element, "service_type") is { } serviceType && KeyPattern.IsMatch(serviceType) ? serviceType : string.Empty), Strings(element, "supported_units"), Strings(element, "outputs"), Notes(element), responseTarget, immoType, First(Text(element, "availability_status"), Text(element, "status")), fields, policies);
    }

    private static TcuImmoField? ReadField(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        var key = Text(element, "key");
        // Field keys use the stricter FieldKeyPattern, so a key with a dot such as "vin.code"
        // drops the whole field.
        if (key is null || !FieldKeyPattern.IsMatch(key)) return null;
        // Type matching ignores case, so "HEX" maps to Hex, and a missing or unknown type becomes
        // Text.
        var type = (Text(element, "type") ?? "text").ToLowerInvariant() switch
        {
            "select" => TcuImmoFieldType.Select,
            "file" => TcuImmoFieldType.File,
            "hex" => TcuImmoFieldType.Hex,
            "email" => TcuImmoFieldType.Email,
            "readonly" => TcuImmoFieldType.Readonly,
            _ => TcuImmoFieldType.Text
        };
        var required = element.TryGetProperty("required", out var requiredValue) && TcuJs.Truthy(TcuJs.ToValue(requiredValue));
        // requiredFor stays null when required_for is absent or not an array, and is an empty list
        // for an array holding no strings.
        List<string>? requiredFor = null;
        var rawRequiredForCount = 0;
        if (element.TryGetProperty("required_for", out var requiredForValue) && requiredForValue.ValueKind == JsonValueKind.Array)
        {
            requiredFor = [];
            foreach (var value in requiredForValue.EnumerateArray())
            {
                // Every element is counted, including non-strings and repeats, so ["a", 1, "a"]
                // gives requiredFor ["a"] but a raw count of 3.
                rawRequiredForCount++;
                if (value.ValueKind == JsonValueKind.String)
                {
                    var item = value.GetString();
                    if (item is not null && !requiredFor.Contains(item)) requiredFor.Add(item);
                }
            }
        }
        List<TcuImmoOption> options = [];
        if (element.TryGetProperty("options", out var optionsValue) && optionsValue.ValueKind == JsonValueKind.Array)
            foreach (var value in optionsValue.EnumerateArray())
            {
                if (options.Count >= MaxOptions) break;
                var optionValue = value.ValueKind == JsonValueKind.Object ? Text(value, "value") : null;
                // An option needs an object whose string value is non-empty, at most 96 chars and
                // not already present; the label falls back to that value.
                if (value.ValueKind == JsonValueKind.Object && !string.IsNullOrEmpty(optionValue) && optionValue.Length <= 96 && !options.Any(o => o.Value == optionValue)) options.Add(new TcuImmoOption(optionValue, Short(Text(value, "label")) ?? optionValue));
            }
        // maxlength must be a JSON integer from 1 to 4096; 5000, 0 or 12.5 all give null.
        int? maxLength = element.TryGetProperty("maxlength", out var maxValue) && maxValue.ValueKind == JsonValueKind.Number && maxValue.TryGetInt32(out var max) && max > 0 && max <= 4096 ? max : null;
        // A pattern longer than 400 chars, or one that does not compile, is replaced by an empty
        // string.
        var pattern = Text(element, "pattern") is { } rawPattern && rawPattern.Length <= MaxTextLength && IsUsablePattern(rawPattern) ? rawPattern : string.Empty;
        return new TcuImmoField(key, type, Short(Text(element, "label")) ?? key, required, requiredFor, options, pattern, maxLength, Short(Text(element, "placeholder")) ?? string.Empty, Short(Text(element, "accept")) ?? string.Empty, Short(Text(element, "help")) ?? string.Empty, element.TryGetProperty("primary", out var primary) && TcuJs.Truthy(TcuJs.ToValue(primary)), rawRequiredForCount);
    }

    private static bool IsUsablePattern(string pattern)
    {
        try
        {
            // Wrapping in ^(?:...)$ makes an alternation such as a|b anchor as a whole; only
            // construction is tried, and a syntax error surfaces as ArgumentException.
            _ = new System.Text.RegularExpressions.Regex("^(?:" + pattern + ")$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static string Notes(JsonElement element)
    {
        // Names are tried in order and the first truthy one decides; a truthy value that is not an
        // array ends the search with an empty string without trying later names.
        foreach (var name in new[] { "notes", "constraints", "warnings" })
            if (element.TryGetProperty(name, out var value) && TcuJs.Truthy(TcuJs.ToValue(value)))
            {
                if (value.ValueKind != JsonValueKind.Array) return string.Empty;
                // Null elements become empty strings, so ["a", null, "b"] joins to "a  b"; the
                // result is cut to 2000 chars.
                var text = string.Join(" ", value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Null ? string.Empty : TcuJs.String(TcuJs.ToValue(v))));
                return text.Length <= 2000 ? text : text[..2000];
            }
        return string.Empty;
    }

    /// <summary>
    /// A missing or empty status counts as enabled, and case is ignored; e.g. "Coming_Soon" gives
    /// ComingSoon and an unknown "paused" gives Enabled.
    /// </summary>
    internal static TcuImmoAvailability AvailabilityOf(string? status) => (status is { Length: > 0 } ? status : "enabled").ToLowerInvariant() switch
    {
        "disabled" => TcuImmoAvailability.Disabled,
        "coming_soon" => TcuImmoAvailability.ComingSoon,
        _ => TcuImmoAvailability.Enabled
    };

    private static string First(string? a, string? b) => a is { Length: > 0 } ? a : b ?? string.Empty;
    private static IReadOnlyList<string> Strings(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // Keeps string items only, cleaned by Short, drops those left empty, and returns at most
        // 32.
        return value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => Short(v.GetString())).Where(v => v is { Length: > 0 }).Take(MaxOptions).Select(v => v!).ToArray();
    }

    private static string? Text(JsonElement parent, string name)
    {
        // Non-string values give null, so "1" counts but 1 does not.
        return parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static string? Short(string? value)
    {
        if (value is null) return null;
        // Removes chars below 32 and DEL, then trims; e.g. " A\tB " becomes "AB", and text left
        // empty returns null.
        var clean = new string(value.Where(c => c >= 32 && c != 127).ToArray()).Trim();
        if (clean.Length == 0) return null;
        return clean.Length <= MaxTextLength ? clean : clean[..MaxTextLength];
    }

    /// <summary>
    /// Keys are 1 to 96 chars: a letter or digit, then letters, digits, underscores, dots or
    /// hyphens.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyPattern = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,95}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex FieldKeyPattern = new("^[A-Za-z0-9_-]{1,64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
