/*
 * Holds the size and count limits for reading an XLSX workbook, plus text helpers for cell values.
 * DecodeEscapes turns OOXML `_xHHHH_` escapes into characters. AppendLedgerEscaped and
 * LedgerEscape map control characters and the Unicode Control Pictures block to printable forms,
 * and LedgerUnescape reverses that mapping. A summary record reports sheet, row and cell counts,
 * anomalies and a source digest string.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxReadLimits
{
    /// <summary>
    /// A shared instance holding every default below; callers can override single limits with a
    /// `with` expression.
    /// </summary>
    public static XlsxReadLimits Default { get; } = new();
    public long MaxArchiveBytes { get; init; } = 1024L * 1024L * 1024L;
    public int MaxParts { get; init; } = 10_000;
    public long MaxPartBytes { get; init; } = 1024L * 1024L * 1024L;
    public long MaxTotalPartBytes { get; init; } = 4L * 1024L * 1024L * 1024L;
    public int MaxCompressionRatio { get; init; } = 200;
    public long CompressionRatioFloorBytes { get; init; } = 10L * 1024L * 1024L;
    public int MaxSheets { get; init; } = 1000;
    /// <summary>
    /// 2 * 1024 * 1024 * 8 = 16,777,216 rows.
    /// </summary>
    public int MaxRowsPerSheet { get; init; } = 2 * 1024 * 1024 * 8;
    public int MaxColumns { get; init; } = 16_384;
    public int MaxCellCharacters { get; init; } = 1024 * 1024;
    public int MaxSharedStrings { get; init; } = 50_000_000;
    public long MaxSharedStringCharacters { get; init; } = 256L * 1024L * 1024L;
    public int MaxStyles { get; init; } = 100_000;
    public int MaxNumberFormats { get; init; } = 10_000;
    public long MaxCells { get; init; } = 50_000_000;
    public int MaxMetadataItems { get; init; } = 1_000_000;
}

internal static class XlsxText
{
    public const char FormulaSeparator = '␟';
    public const char DisplaySeparator = '␞';
    public const char EscapedTab = '␉';
    public const char EscapedLineFeed = '␊';
    public const char EscapedCarriageReturn = '␍';
    public const char EscapePrefix = '␛';
    private const char ControlPicturesFirst = '\u2400';
    private const char ControlPicturesLast = '\u243F';

    public static string DecodeEscapes(string value)
    {
        // If there is no `_x` anywhere, the same string instance is returned without allocating a
        // builder.
        var start = value.IndexOf("_x", StringComparison.Ordinal);
        if (start < 0) return value;
        var builder = new StringBuilder(value.Length);
        // Index up to which input text has already been copied into the builder.
        var emitted = 0;
        while (start >= 0)
        {
            if (!TryReadEscape(value, start, out var first))
            {
                start = value.IndexOf("_x", start + 1, StringComparison.Ordinal);
                continue;
            }

            // An escape such as `_x0041_` is 7 characters long.
            var consumed = 7;
            var recognized = true;
            if (char.IsHighSurrogate(first))
            {
                // A high surrogate is decoded only if a low-surrogate escape follows at once, as
                // in `_xD83D__xDE00_`, which consumes 14 characters.
                recognized = TryReadEscape(value, start + 7, out var second) && char.IsLowSurrogate(second);
                if (recognized)
                {
                    builder.Append(value, emitted, start - emitted).Append(first).Append(second);
                    consumed = 14;
                }
            }
            else if (char.IsLowSurrogate(first))
            {
                // A lone low surrogate is left as the literal escape text rather than emitted as
                // an unpaired unit.
                recognized = false;
            }
            else
            {
                builder.Append(value, emitted, start - emitted).Append(first);
            }

            if (!recognized)
                builder.Append(value, emitted, start - emitted + 7);
            emitted = start + consumed;
            // The search resumes after the consumed text, so decoded output is never scanned
            // again.
            start = value.IndexOf("_x", emitted, StringComparison.Ordinal);
        }

        return builder.Append(value, emitted, value.Length - emitted).ToString();
    }

    private static bool TryReadEscape(string value, int start, out char unit)
    {
        unit = '\0';
        // The bounds and the `_`, `x` and trailing `_` delimiters are checked before the four hex
        // digits are parsed.
        if (start + 7 > value.Length || value[start] != '_' || value[start + 1] != 'x' || value[start + 6] != '_') return false;
        if (!ushort.TryParse(value.AsSpan(start + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var number)) return false;
        unit = (char)number;
        return true;
    }

    public static void AppendLedgerEscaped(StringBuilder builder, string value)
    {
        foreach (var ch in value)
        {
            // Characters from U+2400 to U+243F, which include the separator and escape markers
            // above, get the prefix so literal occurrences stay distinct from markers.
            if (ch is >= ControlPicturesFirst and <= ControlPicturesLast)
                builder.Append(EscapePrefix).Append(ch);
            else if (ch is < (char)0x20)
            {
                switch (ch)
                {
                    case '\t': builder.Append(EscapedTab); break;
                    case '\n': builder.Append(EscapedLineFeed); break;
                    case '\r': builder.Append(EscapedCarriageReturn); break;
                    // Other control characters become the prefix, `x` and two hex digits, e.g.
                    // 0x01 becomes `␛x01`.
                    default: builder.Append(EscapePrefix).Append('x').Append(((int)ch).ToString("X2", CultureInfo.InvariantCulture)); break;
                }
            }
            else builder.Append(ch);
        }
    }

    public static string LedgerUnescape(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // The check `i + 3 < Length` ensures both hex digits exist before the four-character
            // sequence is turned back into one character.
            if (ch == EscapePrefix && i + 3 < value.Length && value[i + 1] == 'x'
                && byte.TryParse(value.AsSpan(i + 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var b))
            {
                builder.Append((char)b);
                i += 3;
            }
            else if (ch == EscapePrefix && i + 1 < value.Length) builder.Append(value[++i]);
            else
            {
                builder.Append(ch == EscapedTab ? '\t' : ch == EscapedLineFeed ? '\n' : ch == EscapedCarriageReturn ? '\r' : ch);
            }
        }
        return builder.ToString();
    }

    public static string LedgerEscape(string value)
    {
        var builder = new StringBuilder(value.Length);
        AppendLedgerEscaped(builder, value);
        return builder.ToString();
    }
}

/// <summary>
/// Totals from a text export, with the anomalies seen and a string digest of the source.
/// </summary>
internal sealed record XlsxTextExportSummary(
    int Sheets, long Rows, long Cells, IReadOnlyList<XlsxAnomaly> Anomalies, string SourceSha256);
