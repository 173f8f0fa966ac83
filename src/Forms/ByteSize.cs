using System;
using System.Globalization;

namespace ElreRo.Desktop.Forms;

/// <summary>
/// Plain English byte counts for the update size lines. Bytes below 1 KB, letter units
/// from KB up. Culture-invariant so the text never reads differently on another PC.
/// </summary>
public static class ByteSize
{
    private static readonly string[] Units = { "KB", "MB", "GB" };

    /// <summary>E.g. <c>15800 -&gt; "15.4 KB"</c>, <c>1024 -&gt; "1 KB"</c>, <c>850 -&gt; "850 B"</c>.</summary>
    public static string Format(long bytes)
    {
        if (bytes < 0)
            bytes = 0;
        if (bytes < 1024)
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";

        var value = (double)bytes;
        var unit = -1;
        // The loop stops at GB, so very large sizes are shown as more than 1024 GB rather than in
        // a larger unit.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // The rounded value is checked so that a result such as 1023.96 KB, which would print as
        // "1024 KB", moves up to "1 MB". The GB unit is never exceeded.
        if (Math.Round(value, value >= 100 ? 0 : 1, MidpointRounding.AwayFromZero) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Values of 100 or more are shown with no decimals and smaller values with at most one, so
        // 15800 bytes gives "15.4 KB" and 1024 bytes gives "1 KB".
        var text = value >= 100
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture);
        return text + " " + Units[unit];
    }
}
