using System.Globalization;
using TeldeVia.DataCollection.Workbooks;

namespace TeldeVia.DataCollection.Compute.RVTools;

/// <summary>
/// The single place the converter decides what a cell means as displayed text: shared and inline
/// strings, numbers with legacy-date rendering, booleans, errors, ISO dates, and the formula text
/// of a cell that has no computed value.
/// </summary>
internal static class RVToolsCellText
{
    public const string LegacyDateFormat = "dd-MMM-yyyy";

    /// <summary>
    /// The last serial (inclusive) still rendered as a date; above it the cell stays a plain number.
    /// </summary>
    public const double LastExcelDateSerial = 2958465d;

    /// <summary>
    /// The rendered text of a data cell, using the cell's style to decide whether a number is a date.
    /// </summary>
    public static string Render(in XlsxCell cell, XlsxWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);

        XlsxCellStyle style = workbook.GetStyle(cell.StyleIndex);
        return Render(in cell, RVToolsNumberFormats.IsDateFormat(style.NumberFormatId, style.FormatCode),
            workbook.Date1904);
    }

    /// <summary>
    /// The same rendering with a precomputed legacy-date flag, so one cell has one rendering on
    /// every path.
    /// </summary>
    public static string Render(in XlsxCell cell, bool isLegacyDateStyle, bool date1904)
    {
        // The formula check comes before the blank check, so a formula cell without a value shows
        // its formula and not an empty string.
        if (RendersFormulaText(in cell))
        {
            return cell.Formula!.Text;
        }
        if (IsBlank(in cell))
        {
            return string.Empty;
        }
        return cell.Kind switch
        {
            XlsxCellKind.SharedString or XlsxCellKind.InlineString or XlsxCellKind.FormulaString =>
                DecodeEscapedCharacters(StripCarriageReturns(cell.RawValue)),
            XlsxCellKind.Boolean => cell.RawValue == "1" ? "TRUE" : "FALSE",
            XlsxCellKind.Error => cell.RawValue.Length == 0 ? "#NULL!" : cell.RawValue,
            XlsxCellKind.IsoDate => cell.RawValue,
            _ => RenderNumber(cell.RawValue, isLegacyDateStyle, date1904)
        };
    }

    /// <summary>
    /// A cell whose text comes from its formula: it has a formula and empty raw text, unless it
    /// carries a formula-string value.
    /// </summary>
    public static bool RendersFormulaText(in XlsxCell cell)
    {
        // A formula-string cell that holds an empty value shows that empty string, not its
        // formula.
        return cell.Formula is not null && cell.RawValue.Length == 0
            && (!cell.HasValue || cell.Kind != XlsxCellKind.FormulaString);
    }

    /// <summary>
    /// A blank cell: one without a value that is of no kind, a shared string or an ISO date. It
    /// must stay distinguishable from an empty string.
    /// </summary>
    public static bool IsBlank(in XlsxCell cell)
        => !cell.HasValue
           && cell.Kind is XlsxCellKind.None or XlsxCellKind.SharedString or XlsxCellKind.IsoDate;

    /// <summary>
    /// Decodes the <c>_xHHHH_</c> character escapes of a cell's text.
    /// </summary>
    public static string DecodeEscapedCharacters(string value) => XlsxText.DecodeEscapes(value);

    public static string StripCarriageReturns(string value)
    {
        // Only strings holding a CR are rebuilt, so the common case allocates nothing.
        return value.Contains('\r') ? value.Replace("\r", string.Empty, StringComparison.Ordinal) : value;
    }

    /// <summary>
    /// The Excel serial to <see cref="DateTime"/> conversion, including the 1900-system leap-year
    /// quirk.
    /// </summary>
    public static DateTime? FromExcelSerial(double serial, bool date1904)
    {
        if (double.IsNaN(serial) || double.IsInfinity(serial) || serial < 0)
        {
            return null;
        }

        int whole = (int)Math.Floor(serial);
        // The fraction is rounded to whole milliseconds; 0.5 of a day gives 43,200,000.
        int millis = (int)((serial - whole) * 8.64e7 + 0.5);
        DateTime origin;
        int dayOffset;
        if (date1904)
        {
            origin = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
            dayOffset = 1;
        }
        else
        {
            origin = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
            // The 1900 system counts a 29 February 1900 at serial 60, so from serial 61 on one day
            // is taken off: serial 61 gives 1 March 1900, and serial 1 gives 1 January 1900.
            dayOffset = whole < 61 ? 0 : -1;
        }

        try
        {
            return origin.AddDays(whole + dayOffset - 1).AddMilliseconds(millis);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A serial too large for DateTime yields null, and the caller then falls back to the
            // plain number.
            return null;
        }
    }

    private static string RenderNumber(string raw, bool isLegacyDateStyle, bool date1904)
    {
        double value;
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Empty or whitespace numeric text is treated as 0, which under a date style renders
            // as the date of serial 0.
            value = 0d;
        }
        else if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            // Text that is not a number is returned as stored.
            return raw;
        }

        // Negative serials and those past LastExcelDateSerial stay numbers even under a date
        // style.
        if (value >= 0 && value <= LastExcelDateSerial && isLegacyDateStyle)
        {
            DateTime? dated = FromExcelSerial(value, date1904);
            if (dated is not null)
            {
                return dated.Value.ToString(LegacyDateFormat, CultureInfo.InvariantCulture);
            }
        }
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
