/*
 * Turns raw worksheet cell values into display strings, always formatting with the invariant
 * culture. Display dispatches on the cell kind and sends numbers to FormatNumber. FormatNumber
 * first tries a date, time or elapsed rendering when the style marks one, then translates the
 * style's format code into a .NET custom numeric format, and otherwise falls back to General.
 * Unparseable or non-finite numbers come back unchanged.
 */
namespace TeldeVia.DataCollection.Workbooks;

static class XlsxCellFormatter
{
    /// <summary>
    /// The 1900 system numbers a 29 February 1900 that the calendar lacks (serial 60), so serials 1
    /// to 59 count from Base1900Early and serials from 61 count from Base1900.
    /// </summary>
    static readonly DateTime Base1900 = new(1899, 12, 30);
    static readonly DateTime Base1900Early = new(1899, 12, 31);
    static readonly DateTime Base1904 = new(1904, 1, 1);
    const long MillisecondsPerDay = 86_400_000;

    public static string Display(
        in XlsxCell cell,
        XlsxCellStyle style,
        bool date1904)
    {
        ArgumentNullException.ThrowIfNull(style);

        if (!cell.HasValue)
        {
            return "";
        }

        // Boolean cells store 1 or 0, and any other stored text is shown as it is.
        return cell.Kind switch
        {
            XlsxCellKind.SharedString or
            XlsxCellKind.InlineString or
            XlsxCellKind.FormulaString =>
                XlsxText.DecodeEscapes(cell.RawValue),
            XlsxCellKind.Boolean => cell.RawValue switch
            {
                "1" => "TRUE",
                "0" => "FALSE",
                _ => cell.RawValue,
            },
            XlsxCellKind.Number =>
                FormatNumber(cell.RawValue, style, date1904),
            _ => cell.RawValue,
        };
    }

    public static string FormatNumber(
        string raw,
        XlsxCellStyle style,
        bool date1904)
    {
        ArgumentNullException.ThrowIfNull(style);

        if (string.IsNullOrWhiteSpace(raw) ||
            !double.TryParse(
                raw,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double value) ||
            !double.IsFinite(value))
        {
            return raw;
        }

        if (style.FormatKind != XlsxNumberFormatKind.None)
        {
            string? chronology = FormatSerial(
                value,
                style.FormatKind,
                date1904);
            if (chronology is not null)
            {
                return chronology;
            }
        }

        return ApplyNumericFormat(value, style.FormatCode) ?? General(value);
    }

    public static string? FormatSerial(
        double value,
        XlsxNumberFormatKind kind,
        bool date1904)
    {
        // Returns null, so the caller tries numeric formatting instead, when there is no
        // chronological kind, when a negative value is not a duration, or when the magnitude
        // exceeds 3,000,000 days.
        if (kind == XlsxNumberFormatKind.None ||
            value < 0 && kind != XlsxNumberFormatKind.Elapsed ||
            Math.Abs(value) > 3_000_000)
        {
            return null;
        }

        // Rounds half up to the nearest millisecond, so a value just under a whole day carries
        // into the next day: 0.9999999999 becomes 86,400,000 ms, which is day 1 at 00:00:00.
        long milliseconds = (long)Math.Floor(value * MillisecondsPerDay + .5);
        // Elapsed time shows total hours without wrapping at a day: 1.5 days is 129,600,000 ms and
        // prints as 36:00:00, and a negative duration gets a leading minus.
        if (kind == XlsxNumberFormatKind.Elapsed)
        {
            long absolute = Math.Abs(milliseconds);
            return
                (milliseconds < 0 ? "-" : "") +
                (absolute / 3_600_000).ToString(
                    System.Globalization.CultureInfo.InvariantCulture) +
                ":" + Clock(absolute % 3_600_000, includeHours: false);
        }

        // The value is non-negative here, so the remainder is the time of day in milliseconds.
        long day = Math.DivRem(
            milliseconds,
            MillisecondsPerDay,
            out long time);
        string clock = Clock(time, includeHours: true);
        // A pure time with no day part prints as the clock alone. A Time value that carries whole
        // days, or a Date with a time part, prints as date, T, clock; for example, 45000.25 with
        // the Date kind ends in T06:00:00.
        if (kind == XlsxNumberFormatKind.Time && day == 0)
        {
            return clock;
        }

        string? datePart = DatePart(day, date1904);
        if (datePart is null)
        {
            return null;
        }

        return kind == XlsxNumberFormatKind.Date && time == 0
            ? datePart
            : datePart + "T" + clock;
    }

    /// <summary>
    /// Whole numbers below 2^53 print as integers. Other values are rebuilt from the shortest
    /// round-trip digits, positionally when the decimal exponent lies between -5 and 21 and
    /// otherwise in scientific form with a signed exponent, so 1.5E-07 becomes 1.5e-7 while 1E-06
    /// becomes 0.000001.
    /// </summary>
    public static string General(double value)
    {
        if (value == 0)
        {
            return "0";
        }

        if (Math.Abs(value) < 9_007_199_254_740_992d && Math.Floor(value) == value)
        {
            return ((long)value).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }

        var raw = Math.Abs(value).ToString(
            "R",
            System.Globalization.CultureInfo.InvariantCulture);
        // The R string is split into digits and an exponent, and decimalExponent is where the
        // decimal point falls relative to the first significant digit. For 0.000123, four leading
        // zeros are stripped to leave 123, and decimalExponent is 1 - 4 = -3, which yields
        // 0.000123.
        int exponent = 0;
        var significand = raw;
        int exponentIndex = raw.IndexOfAny(['E', 'e']);
        if (exponentIndex >= 0)
        {
            exponent = int.Parse(
                raw.AsSpan(exponentIndex + 1),
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture);
            significand = raw[..exponentIndex];
        }

        int decimalPoint = significand.IndexOf('.', StringComparison.Ordinal);
        string digits = decimalPoint < 0
            ? significand
            : significand.Remove(decimalPoint, 1);
        int integerLength = decimalPoint < 0 ? significand.Length : decimalPoint;
        int leadingZeroes = 0;
        // Stops one short of the end, so a string of only zeros keeps one digit.
        for (int index = 0;
            index < digits.Length - 1 && digits[index] == '0';
            index++)
        {
            leadingZeroes++;
        }
        digits = digits[leadingZeroes..].TrimEnd('0');
        if (digits.Length == 0)
        {
            digits = "0";
        }

        int significantDigits = digits.Length;
        int decimalExponent = integerLength - leadingZeroes + exponent;
        var output = new System.Text.StringBuilder(32);
        if (value < 0)
        {
            output.Append('-');
        }

        // When all digits lie before the point, zeros pad the end: 1.5E+20 gives the digits 15
        // followed by 19 zeros.
        if (significantDigits <= decimalExponent && decimalExponent <= 21)
        {
            output.Append(digits)
                .Append('0', decimalExponent - significantDigits);
        }
        else if (decimalExponent > 0 && decimalExponent <= 21)
        {
            output.Append(digits, 0, decimalExponent)
                .Append('.')
                .Append(digits, decimalExponent, significantDigits - decimalExponent);
        }
        else if (decimalExponent > -6 && decimalExponent <= 0)
        {
            output.Append("0.")
                .Append('0', -decimalExponent)
                .Append(digits);
        }
        else
        {
            // Scientific form keeps one digit before the point; 1e22 has decimalExponent 23 and
            // prints as 1e+22.
            int scientificExponent = decimalExponent - 1;
            output.Append(digits[0]);
            if (significantDigits > 1)
            {
                output.Append('.').Append(digits, 1, significantDigits - 1);
            }

            output.Append('e')
                .Append(scientificExponent < 0 ? '-' : '+')
                .Append(Math.Abs(scientificExponent).ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
        }

        return output.ToString();
    }

    /// <summary>
    /// Hours are not reduced modulo 24, so callers pass a remainder within a day or an hour.
    /// Milliseconds appear only when they are non-zero.
    /// </summary>
    static string Clock(long milliseconds, bool includeHours)
    {
        long hours = milliseconds / 3_600_000;
        long minutes = milliseconds / 60_000 % 60;
        long seconds = milliseconds / 1_000 % 60;
        long fraction = milliseconds % 1_000;
        var result = new System.Text.StringBuilder(12);
        if (includeHours)
        {
            result.Append(hours.ToString(
                "00",
                System.Globalization.CultureInfo.InvariantCulture)).Append(':');
        }

        result
            .Append(minutes.ToString(
                "00",
                System.Globalization.CultureInfo.InvariantCulture))
            .Append(':')
            .Append(seconds.ToString(
                "00",
                System.Globalization.CultureInfo.InvariantCulture));
        if (fraction != 0)
        {
            result.Append('.').Append(fraction.ToString(
                "000",
                System.Globalization.CultureInfo.InvariantCulture));
        }

        return result.ToString();
    }

    /// <summary>
    /// Maps a whole serial day to a yyyy-MM-dd date, or to null past the last date DateTime can
    /// hold. In the 1900 system, serial 0 prints as 1900-01-00 and serial 60 as 1900-02-29, neither
    /// of which DateTime can represent, while serial 59 is 1900-02-28 and serial 61 is 1900-03-01.
    /// </summary>
    static string? DatePart(long day, bool date1904)
    {
        DateTime result;
        if (date1904)
        {
            long allowedDays = (DateTime.MaxValue.Date - Base1904).Days;
            if (day > allowedDays)
            {
                return null;
            }

            result = Base1904.AddDays(day);
        }
        else
        {
            if (day == 0)
            {
                return "1900-01-00";
            }
            if (day == 60)
            {
                return "1900-02-29";
            }

            long allowedDays = (DateTime.MaxValue.Date - Base1900).Days;
            if (day > allowedDays)
            {
                return null;
            }

            result = day < 60
                ? Base1900Early.AddDays(day)
                : Base1900.AddDays(day);
        }

        return result.Year <= 9999
            ? result.ToString(
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Translates a spreadsheet number format code into a .NET custom numeric format and applies
    /// it. It returns null, sending the caller to General, for anything the translation does not
    /// handle: dates, fractions, text placeholders, conditions, and unclosed quotes or brackets.
    /// </summary>
    static string? ApplyNumericFormat(double value, string formatCode)
    {
        if (string.IsNullOrEmpty(formatCode) ||
            formatCode.Equals("General", StringComparison.OrdinalIgnoreCase) ||
            formatCode is "@")
        {
            return null;
        }

        var sections = new List<System.Text.StringBuilder>
        {
            new(formatCode.Length),
        };
        var current = sections[0];
        var hasDigitPlaceholder = false;

        for (int index = 0; index < formatCode.Length; index++)
        {
            char character = formatCode[index];
            switch (character)
            {
                case '"':
                {
                    int closing = formatCode.IndexOf('"', index + 1);
                    if (closing < 0)
                    {
                        return null;
                    }
                    current.Append('"')
                        .Append(formatCode, index + 1, closing - index - 1)
                        .Append('"');
                    index = closing;
                    continue;
                }
                case '\\':
                    if (index + 1 >= formatCode.Length)
                    {
                        return null;
                    }
                    current.Append('\\').Append(formatCode[++index]);
                    continue;
                // Underscore reserves the width of the next character, which is skipped with a
                // single space in its place.
                case '_':
                    index++;
                    current.Append(' ');
                    continue;
                // Asterisk repeats the next character to fill the cell, and that fill character is
                // dropped.
                case '*':
                    index++;
                    continue;
                case '[':
                {
                    int closing = formatCode.IndexOf(']', index + 1);
                    if (closing < 0)
                    {
                        return null;
                    }

                    string token = formatCode[(index + 1)..closing];
                    // A currency token keeps only the text between $ and the first dash, quoted as
                    // a literal. Other tokens that start with a letter are dropped, while tokens
                    // such as [>100] cause a fallback.
                    if (token.StartsWith('$'))
                    {
                        int dash = token.IndexOf('-', StringComparison.Ordinal);
                        string symbol = dash < 0
                            ? token[1..]
                            : token.Substring(1, dash - 1);
                        current.Append('"')
                            .Append(symbol.Replace("\"", "", StringComparison.Ordinal))
                            .Append('"');
                    }
                    else if (token.Length == 0 || !char.IsLetter(token[0]))
                    {
                        return null;
                    }
                    index = closing;
                    continue;
                }
                case ';':
                    // At most three sections (positive, negative and zero) are kept, and a fourth
                    // section ends the scan.
                    if (sections.Count == 3)
                    {
                        index = formatCode.Length;
                        continue;
                    }
                    current = new(formatCode.Length);
                    sections.Add(current);
                    continue;
                // .NET treats ‰ as a per-mille specifier that multiplies by 1000, so it is quoted
                // to print as plain text.
                case '‰':
                    current.Append("\"‰\"");
                    continue;
                case '/' or '@':
                    return null;
                case '#' or '0':
                    hasDigitPlaceholder = true;
                    current.Append(character);
                    continue;
                case '?':
                    hasDigitPlaceholder = true;
                    current.Append('#');
                    continue;
                // A single quote delimits literal text in .NET format strings, so it is escaped.
                case '\'':
                    current.Append("\\'");
                    continue;
            }

            // Any remaining letter other than the exponent markers has no numeric translation.
            if (char.IsLetter(character) &&
                character is not ('E' or 'e'))
            {
                return null;
            }
            current.Append(character);
        }

        (string Pattern, double Value) selected =
            value < 0 && sections.Count >= 2
                ? (sections[1].ToString(), -value)
                : value == 0 && sections.Count >= 3
                    ? (sections[2].ToString(), 0)
                    : (sections[0].ToString(), value);
        // The negative section receives the absolute value, so any sign must come from the section
        // text: 0.00;(0.00) shows -1.5 as (1.50). A negative value with a single section keeps its
        // own minus sign.
        string pattern = selected.Pattern;
        double rendered = selected.Value;
        // An empty selected section, such as the negative section of 0;;, renders as an empty
        // string.
        if (pattern.Length == 0)
        {
            return "";
        }
        // The placeholder check spans all sections, not just the selected one.
        if (!hasDigitPlaceholder)
        {
            return null;
        }

        try
        {
            return rendered.ToString(
                pattern,
                System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
