/*
 * Normalizes a VIN and derives platform signals and MK60EC1 byte values from it. Resolve cleans
 * the input through Clean and UpperKeep, rejects a wrong length or any I, O or Q, then slices
 * fixed positions into display pairs. It also maps single characters to two-digit hex strings. A
 * failure comes back as a VagVinResult with Ok false and empty lists rather than as an exception.
 */
using System.Globalization;
using System.Text;

namespace ElreRo.Desktop.VagCoding;

public sealed record VagCell(string Label, string Value, VagCellKind Kind, VagCellState State);

public sealed record VagVinResult(bool Ok, string Error, string Vin, string PlatformCode,
    IReadOnlyList<KeyValuePair<string, string>> VinParts, IReadOnlyList<KeyValuePair<string, string>> Mk60Bytes);

public static class VagVin
{
    public const string ErrorLength = "VIN must contain 17 characters.";
    public const string ErrorLetters = "VIN contains invalid characters I/O/Q.";

    /// <summary>
    /// ASCII a–z become uppercase by subtracting 32, and only characters passing keep are appended.
    /// A non-ASCII character survives only through an UpperExtra expansion, so 'ß' turns into "SS"
    /// before filtering.
    /// </summary>
    internal static string UpperKeep(string? text, Func<char, bool> keep)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(text.Length);
        foreach (var rawChar in text)
        {
            if (rawChar < 128)
            {
                var upper = rawChar is >= 'a' and <= 'z' ? (char)(rawChar - 32) : rawChar;
                if (keep(upper))
                {
                    sb.Append(upper);
                }

                continue;
            }

            if (UpperExtra.TryGetValue(rawChar, out var expanded))
            {
                foreach (var c in expanded)
                {
                    if (keep(c))
                    {
                        sb.Append(c);
                    }
                }
            }
        }

        return sb.ToString();
    }

    private static readonly Dictionary<char, string> UpperExtra = new()
    {
        ['ß'] = "SS",
        ['ı'] = "I",
        ['ŉ'] = "N",
        ['ſ'] = "S",
        ['ǰ'] = "J",
        ['ẖ'] = "H",
        ['ẗ'] = "T",
        ['ẘ'] = "W",
        ['ẙ'] = "Y",
        ['ẚ'] = "A",
        ['ﬀ'] = "FF",
        ['ﬁ'] = "FI",
        ['ﬂ'] = "FL",
        ['ﬃ'] = "FFI",
        ['ﬄ'] = "FFL",
        ['ﬅ'] = "ST",
        ['ﬆ'] = "ST",
    };

    /// <summary>
    /// Accepts only digits and A–Z, because lowercase letters sort after 'Z'.
    /// </summary>
    private static bool IsVinChar(char c) => char.IsAsciiLetterOrDigit(c) && c is <= 'Z';

    public static string Clean(string? vin) => UpperKeep(vin, IsVinChar);

    /// <summary>
    /// Masking keeps the low eight bits, so 256 would print "00", and the output is always two
    /// uppercase hex digits.
    /// </summary>
    public static string HexByte(int value) => (value & 0xFF).ToString("X2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Digits 0–5 give 250–255 (FA–FF), and digits 6–9 wrap to 0–3 (00–03).
    /// </summary>
    public static string Byte07FromDigit(int digit) => digit <= 5 ? HexByte(250 + digit) : HexByte(digit - 6);

    public static VagVinResult Resolve(string? vin)
    {
        string cleaned = Clean(vin);
        // Length is counted after cleaning, so spaces and dashes in the input don't count.
        if (cleaned.Length != 17)
        {
            return Failed(ErrorLength);
        }

        if (cleaned.IndexOfAny(['I', 'O', 'Q']) >= 0)
        {
            return Failed(ErrorLetters);
        }

        var parts = new[]
        {
            Pair("WMI", cleaned[..3]),
            Pair("Platform", cleaned.Substring(6, 2)),
            Pair("Year", cleaned[9].ToString()),
            Pair("Plant", cleaned[10].ToString()),
        };

        // With WVWZZZ1KZ9W123456, the digits 2–6 at indices 12–16 give 24, FD, 0F, E9 and 1F.
        // Bytes 01 and 03 are looked up from the two platform characters.
        var mk60 = new[]
        {
            Pair("01", VagCodingData.Vin7ToByte01.TryGetValue(cleaned[6], out var b01) ? b01 : "??"),
            Pair("03", VagCodingData.Vin8ToByte03.TryGetValue(cleaned[7], out var b03) ? b03 : "??"),
            Pair("05", Digit(cleaned[12], d => HexByte(34 + d))),
            Pair("07", Digit(cleaned[13], Byte07FromDigit)),
            Pair("09", Digit(cleaned[14], d => HexByte(11 + d))),
            Pair("11", Digit(cleaned[15], d => HexByte(228 + d))),
            Pair("13", Digit(cleaned[16], d => HexByte(25 + d))),
        };

        // Ok stays true even when some bytes are "??", which comes from a missing table entry or a
        // non-digit.
        return new VagVinResult(true, string.Empty, cleaned, cleaned.Substring(6, 2), parts, mk60);
    }

    private static string Digit(char c, Func<int, string> map) => c is >= '0' and <= '9' ? map(c - '0') : "??";

    private static KeyValuePair<string, string> Pair(string key, string value) => new(key, value);

    private static VagVinResult Failed(string error) => new(false, error, string.Empty, string.Empty,
        Array.Empty<KeyValuePair<string, string>>(), Array.Empty<KeyValuePair<string, string>>());
}
