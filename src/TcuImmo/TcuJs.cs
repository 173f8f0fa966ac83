using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ElreRo.Desktop.TcuImmo;

/// <summary>
/// A JSON object read the way the page's JavaScript reads one: a missing member is
/// <see cref="TcuJs.Undefined"/>, a repeated member keeps its first place and its last value,
/// and array-index keys enumerate first, in ascending order.
/// </summary>
public sealed class TcuJsObject
{
    private readonly List<string> _order = new();
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

    public IEnumerable<string> Keys =>
        _order.Where(IsIndex).OrderBy(k => uint.Parse(k, CultureInfo.InvariantCulture)).Concat(_order.Where(k => !IsIndex(k)));

    public bool Has(string key) => _values.ContainsKey(key);

    public object? Get(string key) => _values.TryGetValue(key, out var value) ? value : TcuJs.Undefined;

    internal void Set(string key, object? value)
    {
        if (!_values.ContainsKey(key)) _order.Add(key);
        _values[key] = value;
    }

    /// <summary>A canonical array index: digits without a leading zero, below 2^32 - 1.</summary>
    private static bool IsIndex(string key)
        => key.Length > 0 && key.All(char.IsAsciiDigit) && (key == "0" || key[0] != '0')
           && uint.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n != uint.MaxValue;
}

/// <summary>
/// The JavaScript value rules the TCU readers follow, so the desktop reads a reply exactly as the
/// site's page does. Values are null, <see cref="Undefined"/>, bool, double, string,
/// <see cref="List{T}"/> of values and <see cref="TcuJsObject"/>.
/// </summary>
public static class TcuJs
{
    private sealed class UndefinedValue
    {
        public override string ToString() => "undefined";
    }

    /// <summary>A member that is not there; distinct from JSON null.</summary>
    public static readonly object Undefined = new UndefinedValue();

    public static bool IsUndefined(object? value) => ReferenceEquals(value, Undefined);

    /// <summary>The body as an object, or null when it is not JSON or not an object.</summary>
    public static TcuJsObject? ParseObject(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
            return ToValue(document.RootElement) as TcuJsObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static object? ToValue(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new TcuJsObject();
                foreach (var property in element.EnumerateObject()) obj.Set(property.Name, ToValue(property.Value));
                return obj;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(ToValue).ToList();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                return element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
                return null;
            default:
                return Undefined;
        }
    }

    /// <summary>A member of an object; <see cref="Undefined"/> for anything else.</summary>
    public static object? Get(object? value, string key) => value is TcuJsObject obj ? obj.Get(key) : Undefined;

    /// <summary>Boolean(value): false for null, undefined, false, 0, NaN and "".</summary>
    public static bool Truthy(object? value) => value switch
    {
        null => false,
        bool b => b,
        double d => d != 0 && !double.IsNaN(d),
        string s => s.Length > 0,
        _ => !IsUndefined(value),
    };

    /// <summary>Number(value).</summary>
    public static double ToNumber(object? value)
    {
        switch (value)
        {
            case null: return 0;
            case bool b: return b ? 1 : 0;
            case double d: return d;
            case string s: return StringToNumber(s);
            case List<object?>: return StringToNumber(String(value));
            default: return double.NaN;
        }
    }

    /// <summary>String(value).</summary>
    public static string String(object? value) => value switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        double d => Number(d),
        string s => s,
        List<object?> list => string.Join(",", list.Select(v => v is null || IsUndefined(v) ? string.Empty : String(v))),
        TcuJsObject => "[object Object]",
        _ => "undefined",
    };

    /// <summary>Number.prototype.toString(): shortest round-trip digits, exponent below 1e-6 and from 1e21.</summary>
    public static string Number(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "Infinity" : "-Infinity";
        if (value == 0) return "0";
        var sign = value < 0 ? "-" : string.Empty;
        // "E16" is not shortest; "R" is, in either plain or exponent form: read its digits and exponent.
        var text = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        var exponent = 0;
        var e = text.IndexOf('E');
        if (e >= 0)
        {
            exponent = int.Parse(text[(e + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            text = text[..e];
        }
        var point = text.IndexOf('.');
        var digits = point < 0 ? text : text[..point] + text[(point + 1)..];
        var n = (point < 0 ? text.Length : point) + exponent;
        var lead = digits.Length - digits.TrimStart('0').Length;
        digits = digits.Trim('0');
        n -= lead;
        var k = digits.Length;
        string body;
        if (k <= n && n <= 21) body = digits + new string('0', n - k);
        else if (0 < n && n <= 21) body = digits[..n] + "." + digits[n..];
        else if (-6 < n && n <= 0) body = "0." + new string('0', -n) + digits;
        else body = digits[..1] + (k > 1 ? "." + digits[1..] : string.Empty) + "e" + (n - 1 >= 0 ? "+" : "-") + Math.Abs(n - 1);
        return sign + body;
    }

    /// <summary>The characters String.prototype.trim removes.</summary>
    public static bool IsSpace(char c) => c == '\uFEFF' || (char.IsWhiteSpace(c) && c != '\u0085');

    public static string TrimJs(string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && IsSpace(value[start])) start++;
        while (end > start && IsSpace(value[end - 1])) end--;
        return value[start..end];
    }

    /// <summary>JSON.stringify(value) or JSON.stringify(value, null, 2); null for a top-level undefined.</summary>
    public static string? Stringify(object? value, bool indent)
    {
        if (IsUndefined(value)) return null;
        var text = new StringBuilder();
        Write(text, value, indent, 0);
        return text.ToString();
    }

    private static void Write(StringBuilder text, object? value, bool indent, int depth)
    {
        switch (value)
        {
            case null:
                text.Append("null");
                break;
            case bool b:
                text.Append(b ? "true" : "false");
                break;
            case double d:
                text.Append(double.IsFinite(d) ? Number(d) : "null");
                break;
            case string s:
                Quote(text, s);
                break;
            case List<object?> list:
                Block(text, '[', ']', list.Select(v => (Key: (string?)null, Value: IsUndefined(v) ? null : v)).ToList(), indent, depth);
                break;
            case TcuJsObject obj:
                Block(text, '{', '}', obj.Keys.Select(k => (Key: (string?)k, Value: obj.Get(k))).Where(p => !IsUndefined(p.Value)).ToList(), indent, depth);
                break;
            default:
                text.Append("null");
                break;
        }
    }

    private static void Block(StringBuilder text, char open, char close, List<(string? Key, object? Value)> items, bool indent, int depth)
    {
        text.Append(open);
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0) text.Append(',');
            if (indent) text.Append('\n').Append(' ', 2 * (depth + 1));
            if (items[i].Key is { } key)
            {
                Quote(text, key);
                text.Append(indent ? ": " : ":");
            }
            Write(text, items[i].Value, indent, depth + 1);
        }
        if (indent && items.Count > 0) text.Append('\n').Append(' ', 2 * depth);
        text.Append(close);
    }

    private static void Quote(StringBuilder text, string value)
    {
        text.Append('"');
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            switch (c)
            {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\b': text.Append("\\b"); break;
                case '\f': text.Append("\\f"); break;
                case '\n': text.Append("\\n"); break;
                case '\r': text.Append("\\r"); break;
                case '\t': text.Append("\\t"); break;
                default:
                    // Control characters and lone surrogates are escaped; a valid pair is kept as it is.
                    var lone = char.IsSurrogate(c) && !(char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                        && !(char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(value[i - 1]));
                    if (c < ' ' || lone) text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else text.Append(c);
                    break;
            }
        }
        text.Append('"');
    }

    /// <summary>Number(string): trimmed; empty is 0; decimal, 0x/0o/0b integers and Infinity; else NaN.</summary>
    private static double StringToNumber(string text)
    {
        var s = TrimJs(text);
        if (s.Length == 0) return 0;
        if (s.Length > 2 && s[0] == '0' && (s[1] | 0x20) is 'x' or 'o' or 'b')
        {
            var radix = (s[1] | 0x20) switch { 'x' => 16, 'o' => 8, _ => 2 };
            double result = 0;
            foreach (var c in s[2..])
            {
                var digit = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetter(c) ? (c | 0x20) - 'a' + 10 : 99;
                if (digit >= radix) return double.NaN;
                result = result * radix + digit;
            }
            return result;
        }
        var unsigned = s[0] is '+' or '-' ? s[1..] : s;
        if (unsigned == "Infinity") return s[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
        // Only plain decimal literals: digits, one point, an optional exponent.
        if (unsigned.Length == 0 || !(char.IsAsciiDigit(unsigned[0]) || (unsigned[0] == '.' && unsigned.Length > 1 && char.IsAsciiDigit(unsigned[1]))))
            return double.NaN;
        return double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out var number) ? number : double.NaN;
    }
}
