using System.Text;
using System.Text.RegularExpressions;

using TeldeVia.DataCollection.Workbooks;

namespace TeldeVia.DataCollection.Compute.RVTools;

/// <summary>
/// Decides whether an xlsx number format renders as a DATE — the one fact
/// <see cref="RVToolsCellText"/> needs from a <c>numFmts</c> code to reproduce the
/// legacy text for a serial the format engine has to interpret.
/// </summary>
/// <remarks>
/// <para>RVTools writes date cells with styles <c>mm/dd/yyyy hh:mm:ss AM/PM</c> (<c>vDisk</c>), <c>yyyy-MM-dd</c> (<c>vInfo</c>'s install date) and <c>yyyy-M</c> (<c>vMetaData</c>'s collection month), all of which are custom codes numbered above 164.</para>
/// <para>A custom code is normalised first (escaped separators unescaped, a <c>;@</c> text section dropped, quoted literal runs removed), then stripped of DBNum, locale and colour prefixes and checked for date tokens and date-only characters.</para>
/// </remarks>
internal static partial class RVToolsNumberFormats {
    /// <summary>
    /// The built-in format code for a number format id, as the shared workbook reader
    /// knows it, or null when the id has none.
    /// </summary>
    public static string? BuiltInCode(int numberFormatId) {
        return XlsxNumberFormats.BuiltInCode(numberFormatId);
    }

    public static bool IsDateFormat(int numberFormatId, string? formatCode) {
        // Ids 14-22 and 45-47 are the built-in date and time formats, so they are dates whatever
        // code text accompanies them.
        if (numberFormatId is 45 or 46 or 47 or (>= 14 and <= 22)) {
            return true;
        }

        if (string.IsNullOrEmpty(formatCode)) {
            return false;
        }

        string code = Normalize(formatCode);
        // Tested before the prefixes are stripped, because ColorPrefix would also remove a
        // bracketed [h] and leave nothing to classify.
        if (ElapsedTime().IsMatch(code)) {
            // A bare elapsed-time code ([h], [mm], [ss]) counts as a date format.
            return true;
        }

        // Order matters: DBNum, then locale, then colour, each anchored at the start, so one
        // prefix of each kind in that order is removed.
        code = DbNumPrefix().Replace(code, string.Empty);
        code = LocalePrefix().Replace(code, string.Empty);
        code = ColorPrefix().Replace(code, string.Empty);
        // Both must hold: at least one date letter, and nothing but date characters, so a code
        // such as "0.00" or "#,##0" is not a date.
        return DateLetter().IsMatch(code) && DateOnlyCharacters().IsMatch(code);
    }

    /// <summary>
    /// Unescapes a backslash-escaped separator (<c>-</c>, <c>,</c>, <c>.</c>, space,
    /// <c>/</c>), drops a <c>;@</c> text section marker and removes double-quoted literal
    /// runs; an unterminated quote ends the scan. Everything else passes through.
    /// </summary>
    private static string Normalize(string formatCode) {
        StringBuilder builder = new StringBuilder(formatCode.Length);
        for (int index = 0; index < formatCode.Length; index++) {
            char current = formatCode[index];
            // Only these separators are unescaped; any other backslash pair is copied as is and
            // checked later by the residue pattern.
            if (current == '\\' && index + 1 < formatCode.Length && "-,. /".Contains(formatCode[index + 1], StringComparison.Ordinal)) {
                builder.Append(formatCode[index + 1]);
                index++;
                continue;
            }

            // Skips both the semicolon and the at sign, so "yyyy-mm-dd;@" reduces to "yyyy-mm-dd".
            if (current == ';' && index + 1 < formatCode.Length && formatCode[index + 1] == '@') {
                index++;
                continue;
            }

            if (current == '"') {
                // A quoted literal run is dropped; an unterminated quote ends the scan.
                int close = formatCode.IndexOf('"', index + 1);
                if (close < 0) {
                    break;
                }

                // Jumping to the closing quote drops the whole literal, quotes included, so text
                // like "Date" cannot contribute date letters.
                index = close;
                continue;
            }

            builder.Append(current);
        }

        return builder.ToString();
    }

    [GeneratedRegex(@"^\[([hH]+|[mM]+|[sS]+)\]$")]
    private static partial Regex ElapsedTime();

    [GeneratedRegex(@"^\[DBNum(1|2|3)\]")]
    private static partial Regex DbNumPrefix();

    /// <summary>A leading bracketed colour name such as <c>[Red]</c>.</summary>
    [GeneratedRegex(@"^\[[a-zA-Z]+\]")]
    private static partial Regex ColorPrefix();

    /// <summary>
    /// Removes a locale tag such as "[$-409]" lazily, up to its first closing bracket.
    /// </summary>
    [GeneratedRegex(@"^\[\$\-.*?\]")]
    private static partial Regex LocalePrefix();

    [GeneratedRegex("[yYmMdDhHsS]")]
    private static partial Regex DateLetter();

    /// <summary>
    /// The residue check: the normalised code may hold only date and time tokens, the
    /// Chinese date characters 年/月/日, separators, brackets, quote and backslash
    /// characters, optional zero padding and an AM/PM suffix.
    /// </summary>
    [GeneratedRegex(@"^[\[\]yYmMdDhHsS\-T/年月日,. :""\\]+0*[ampAMP/]*$")]
    private static partial Regex DateOnlyCharacters();
}
