/*
 * Cleans coding text down to hex characters, splits it into two-character bytes and turns the
 * result into display cells. Cells is the main path: it cleans, splits, and for module code "03"
 * checks four byte pairs with BitMirror8; for any other module it reports byte count, hex length
 * and a Long, Short or Invalid type. All members are static and share no mutable state.
 */
using System.Globalization;

namespace ElreRo.Desktop.VagCoding;

public static class VagCodingCheck
{
    public const string NoCoding = "No coding provided";

    /// <summary>
    /// Accepts only digits and uppercase A to F, so a lowercase hex letter fails this test.
    /// </summary>
    private static bool IsHex(char c) =>
        c is (>= '0' and <= '9') or (>= 'A' and <= 'F');

    public static string Clean(string? coding) => VagVin.UpperKeep(coding, IsHex);

    /// <summary>
    /// Takes hex characters in pairs from the cleaned text; an odd length leaves a single character
    /// last, so "ABC" gives "AB" and "C", and empty input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> SplitBytes(string? coding)
    {
        string cleaned = Clean(coding);
        var result = new List<string>((cleaned.Length + 1) / 2);
        for (int i = 0; i < cleaned.Length; i += 2)
        {
            result.Add(cleaned.Substring(i, Math.Min(2, cleaned.Length - i)));
        }

        return result;
    }

    /// <summary>
    /// Parses hex digits of either case until the first non-hex character, then reverses the order
    /// of the low eight bits only; for "0C" the value 12 has bits 2 and 3 set, these become bits 5
    /// and 4, and 48 is passed to HexByte. Null or empty input yields 0.
    /// </summary>
    public static string BitMirror8(string? hex)
    {
        int value = 0;
        foreach (char c in hex ?? string.Empty)
        {
            int d = c is >= '0' and <= '9' ? c - '0' : c is >= 'A' and <= 'F' ? c - 'A' + 10 :
                c is >= 'a' and <= 'f' ? c - 'a' + 10 : -1;
            if (d < 0)
            {
                break;
            }

            value = value * 16 + d;
        }

        int mirrored = 0;
        for (int bit = 0; bit < 8; bit++)
        {
            if ((value & (1 << bit)) != 0)
            {
                mirrored |= 1 << (7 - bit);
            }
        }

        return VagVin.HexByte(mirrored);
    }

    public static string Preview(string? coding)
    {
        var cleaned = Clean(coding);
        return cleaned.Length == 0 ? NoCoding : cleaned;
    }

    private static readonly (int Left, int Right)[] MirrorPairs = { (0, 8), (2, 10), (4, 12), (6, 14) };

    public static IReadOnlyList<VagCell> Cells(string? moduleCode, string? coding)
    {
        string cleaned = Clean(coding);
        // Empty cleaned coding yields no cells, even for module "03".
        if (cleaned.Length == 0)
        {
            return Array.Empty<VagCell>();
        }

        IReadOnlyList<string> bytes = SplitBytes(coding);
        if (moduleCode == "03")
        {
            var cells = new List<VagCell>(MirrorPairs.Length);
            foreach ((int left, int right) in MirrorPairs)
            {
                // Pair (0, 8) is labelled "B00 → B08".
                string label = "B" + left.ToString("00", CultureInfo.InvariantCulture) + " → B" +
                    right.ToString("00", CultureInfo.InvariantCulture);
                string? leftByte = left < bytes.Count ? bytes[left] : null;
                string? rightByte = right < bytes.Count ? bytes[right] : null;
                // When a pair index lies past the last byte, the absent side shows as "--" and the
                // cell is marked Missing instead of being compared.
                if (leftByte is null || rightByte is null)
                {
                    cells.Add(new VagCell(label, (leftByte ?? "--") + "/" + (rightByte ?? "--"),
                        VagCellKind.Mirror, VagCellState.Missing));
                    continue;
                }

                bool match = string.Equals(rightByte, BitMirror8(leftByte), StringComparison.Ordinal);
                cells.Add(new VagCell(label, leftByte + "/" + rightByte, VagCellKind.Mirror,
                    match ? VagCellState.Match : VagCellState.Mismatch));
            }

            return cells;
        }

        // Odd hex length is checked first, so 15 characters (eight bytes, the last a single
        // character) is Invalid; 16 characters is Long and 14 is Short.
        string type = cleaned.Length % 2 != 0 ? "Invalid" : bytes.Count >= 8 ? "Long" : "Short";
        return new[]
        {
            new VagCell("Bytes", bytes.Count.ToString(CultureInfo.InvariantCulture), VagCellKind.Auto, VagCellState.Plain),
            new VagCell("Hex Len", cleaned.Length.ToString(CultureInfo.InvariantCulture), VagCellKind.Auto, VagCellState.Plain),
            new VagCell("Type", type, type == "Invalid" ? VagCellKind.Warning : VagCellKind.Auto, VagCellState.Plain),
            new VagCell("Clean", "OK", VagCellKind.Auto, VagCellState.Plain),
            new VagCell("Compare", "VCDS", VagCellKind.Auto, VagCellState.Plain),
            new VagCell("Policy", "Read-only", VagCellKind.Auto, VagCellState.Plain),
        };
    }
}
