/*
 * Formats byte counts for display by dividing by 1024 until the value fits a unit.
 */
using System.Globalization;

namespace TeldeVia.Core.Utilities;

public static class SizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>Formats a byte count in binary units, e.g. 1536 gives "1.5 KB".</summary>
    public static string Format(long bytes)
    {
        double size = bytes;
        int unit = 0;
        // The loop stops at PB, so a larger count stays above 1024 PB. Abs lets negative counts
        // scale too: -2048 gives "-2 KB".
        while (System.Math.Abs(size) >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        // Below 1024 the raw integer is printed, so 500 gives "500 B" with no decimals.
        return unit == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes} B")
            : string.Create(CultureInfo.InvariantCulture, $"{size:0.##} {Units[unit]}");
    }
}
