using System.Text;

namespace TeldeVia.DataCollection.Workbooks;

/// <summary>The built-in number formats (ids 0-49) and how a format renders: number, date, time or duration.</summary>
internal static class XlsxNumberFormats
{
    private static readonly Dictionary<int, string> BuiltIn = new()
    {
        [0] = "General", [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00",
        [9] = "0%", [10] = "0.00%", [11] = "0.00E+00", [12] = "# ?/?", [13] = "# ??/??",
        [14] = "mm-dd-yy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy",
        [18] = "h:mm AM/PM", [19] = "h:mm:ss AM/PM", [20] = "h:mm", [21] = "h:mm:ss", [22] = "m/d/yy h:mm",
        [37] = "#,##0 ;(#,##0)", [38] = "#,##0 ;[Red](#,##0)", [39] = "#,##0.00;(#,##0.00)", [40] = "#,##0.00;[Red](#,##0.00)",
        [45] = "mm:ss", [46] = "[h]:mm:ss", [47] = "mmss.0", [48] = "##0.0E+0", [49] = "@",
    };

    /// <summary>The code of a built-in format id, or null for an id with no fixed code.</summary>
    public static string? BuiltInCode(int id) => BuiltIn.GetValueOrDefault(id);

    /// <summary>
    /// The kind of a format. Built-in ids are known; a custom code is read from its first section
    /// with quoted text, escaped characters, colours and locales left out: [h]/[m]/[s] make a
    /// duration, y or d a date, h or s a time, and m alone a month.
    /// </summary>
    public static XlsxNumberFormatKind Classify(int id, string? code, bool custom)
    {
        if (!custom)
        {
            return id switch
            {
                >= 14 and <= 17 => XlsxNumberFormatKind.Date,
                >= 18 and <= 21 or 45 or 47 => XlsxNumberFormatKind.Time,
                22 => XlsxNumberFormatKind.DateTime,
                46 => XlsxNumberFormatKind.Elapsed,
                _ => XlsxNumberFormatKind.Number,
            };
        }
        if (string.IsNullOrEmpty(code))
        {
            return XlsxNumberFormatKind.Number;
        }
        var tokens = new StringBuilder();
        for (var i = 0; i < code.Length; i++)
        {
            var ch = code[i];
            if (ch == ';')
            {
                break;
            }
            if (ch is '\\' or '_' or '*')
            {
                i++;
            }
            else if (ch == '"')
            {
                i = code.IndexOf('"', i + 1) is var close and >= 0 ? close : code.Length;
            }
            else if (ch == '[')
            {
                var close = code.IndexOf(']', i + 1);
                var inner = close < 0 ? string.Empty : code[(i + 1)..close].ToLowerInvariant();
                if (inner.Length > 0 && inner.All(c => c == inner[0]) && inner[0] is 'h' or 'm' or 's')
                {
                    return XlsxNumberFormatKind.Elapsed;
                }
                i = close < 0 ? code.Length : close;
            }
            else
            {
                tokens.Append(char.ToLowerInvariant(ch));
            }
        }
        var text = tokens.ToString().Replace("am/pm", string.Empty).Replace("a/p", string.Empty);
        var date = text.IndexOfAny(['y', 'd']) >= 0;
        var time = text.IndexOfAny(['h', 's']) >= 0;
        if (date)
        {
            return time ? XlsxNumberFormatKind.DateTime : XlsxNumberFormatKind.Date;
        }
        if (time)
        {
            return XlsxNumberFormatKind.Time;
        }
        return text.Contains('m') ? XlsxNumberFormatKind.Date : XlsxNumberFormatKind.Number;
    }
}
