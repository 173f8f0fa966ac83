using System.Text;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>The rules for what may be searched, and for text that reaches the screen.</summary>
public static class IntelSearchInput
{
    /// <summary>Fewest characters a reference needs once separators are dropped.</summary>
    public const int MinLength = 4;

    /// <summary>Most characters the box may hold.</summary>
    public const int MaxLength = 64;

    /// <summary>What is wrong with <paramref name="text"/>, judged as Submit will send it.</summary>
    public static InputProblem Check(string? text)
    {
        if ((text ?? "").Trim().Length > MaxLength) return InputProblem.TooLong;
        return Normalize(text).Length < MinLength ? InputProblem.TooShort : InputProblem.None;
    }

    /// <summary>
    /// The form sent to the service: upper case, without spaces, '/' and '_', which references are
    /// written with in many ways ("0281 010 254", "0281/010/254").
    /// </summary>
    public static string Normalize(string? text)
    {
        var kept = new StringBuilder();
        foreach (var c in text ?? "")
        {
            if (!char.IsWhiteSpace(c) && c != '/' && c != '_') kept.Append(char.ToUpperInvariant(c));
        }
        return kept.ToString();
    }

    /// <summary>
    /// Reply text made safe to show: control and formatting characters become spaces, runs of
    /// spaces one, the ends are trimmed, and anything longer than <paramref name="maxLength"/> is
    /// cut with an ellipsis. Null is empty.
    /// </summary>
    public static string CleanForDisplay(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || maxLength <= 0) return "";
        var clean = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            var blank = char.IsWhiteSpace(c) || char.IsControl(c)
                || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format;
            if (!blank) clean.Append(c);
            else if (clean.Length > 0 && clean[^1] != ' ') clean.Append(' ');
        }
        var text = clean.ToString().TrimEnd();
        return text.Length <= maxLength ? text : text[..(maxLength - 1)].TrimEnd() + "…";
    }
}
