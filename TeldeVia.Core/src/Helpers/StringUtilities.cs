/*
 * Extension and static helpers that reshape, shorten, pad, mask and join strings for display. Each
 * method stands alone and keeps no shared state; most return an empty string rather than null for
 * null input, and the case converters treat spaces, hyphens and underscores as word breaks.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TeldeVia.Core.Helpers;

public static class StringUtilities
{
    public static string ToTitleCase(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;

        // Lowering first with the same culture lets TextInfo.ToTitleCase capitalise words it would
        // otherwise keep as all-caps acronyms, so "HELLO WORLD" becomes "Hello World".
        var culture = CultureInfo.CurrentCulture;
        return culture.TextInfo.ToTitleCase(text.ToLower(culture));
    }

    public static string ToCamelCase(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;

        // Reuses the Pascal form and lowers only its first letter: "hello-world_foo" gives
        // "HelloWorldFoo", then "helloWorldFoo".
        var pascal = ToPascalCase(text);
        return pascal.Length > 0 ? char.ToLowerInvariant(pascal[0]) + pascal.Substring(1) : pascal;
    }

    public static string ToPascalCase(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;

        var words = text.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        var builder = new StringBuilder();

        foreach (var word in words)
        {
            if (word.Length > 0)
            {
                builder.Append(char.ToUpperInvariant(word[0]));
                if (word.Length > 1)
                {
                    // Letters after the first are lowered, so a capital inside a word does not
                    // survive: "myURL" becomes "Myurl".
                    builder.Append(word.Substring(1).ToLowerInvariant());
                }
            }
        }

        return builder.ToString();
    }

    public static string ToKebabCase(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;

        // Runs of whitespace or underscores collapse to one hyphen and edge hyphens are trimmed,
        // so " My_File " becomes "my-file".
        return Regex.Replace(text, @"[\s_]+", "-").Trim('-').ToLowerInvariant();
    }

    public static string ToSnakeCase(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;

        return Regex.Replace(text, @"[\s-]+", "_").Trim('_').ToLowerInvariant();
    }

    public static string Truncate(string text, int maxLength, string suffix = "...")
    {
        if (string.IsNullOrEmpty(text) || maxLength <= 0)
            return string.Empty;

        if (text.Length <= maxLength)
            return text;

        // The suffix counts toward maxLength: 20 characters with maxLength 10 keep 7 plus "...";
        // with maxLength 2 none of the text fits and ".." is returned.
        var availableLength = Math.Max(0, maxLength - suffix.Length);
        if (availableLength <= 0)
            return suffix.Substring(0, Math.Min(maxLength, suffix.Length));

        return text.Substring(0, availableLength) + suffix;
    }

    public static string TruncateMiddle(string text, int maxLength, string separator = "...")
    {
        if (string.IsNullOrEmpty(text) || maxLength <= 0)
            return string.Empty;

        if (text.Length <= maxLength)
            return text;

        var available = maxLength - separator.Length;
        if (available <= 0)
            return separator.Substring(0, Math.Min(maxLength, separator.Length));

        // When the kept count is odd the tail gets the extra character: 20 characters with
        // maxLength 10 keep 3 at the start and 4 at the end around "...".
        var half = available / 2;
        var extra = available - half;

        return text.Substring(0, half) + separator + text.Substring(text.Length - extra);
    }

    public static string EnsureLength(string text, int length, char paddingChar = ' ')
    {
        if (length <= 0)
            return string.Empty;

        // Null is treated as empty, so for a positive length the result has exactly that many
        // characters, padded on the right or cut.
        text ??= string.Empty;
        
        var currentLength = text.Length;
        if (currentLength == length)
            return text;

        if (currentLength < length)
            return text.PadRight(length, paddingChar);

        return text.Substring(0, length);
    }

    public static string EmptyIfNull(string value) => value ?? string.Empty;

    public static string? NullIfEmpty(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Non-blank values come back trimmed, not unchanged.
        return value.Trim();
    }

    public static string[] SafeSplit(string text, char separator, StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        return text.Split(separator, options);
    }

    public static string[] SafeSplit(string text, char[] separators, StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        return text.Split(separators, options);
    }

    public static string MaskMiddle(string text, int visibleStart = 4, int visibleEnd = 4, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        if (text.Length <= visibleStart + visibleEnd)
            return new string(maskChar, text.Length);

        var start = text.Substring(0, visibleStart);
        var end = text.Substring(text.Length - visibleEnd);
        // At least four mask characters are used, so output can be longer than input: 9 characters
        // with 4 visible at each end give 4+4+4 = 12.
        var masked = new string(maskChar, Math.Max(4, text.Length - visibleStart - visibleEnd));

        return start + masked + end;
    }

    public static string MaskEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return MaskMiddle(email, 1, 1);

        var parts = email.Split('@');
        if (parts.Length != 2)
            return MaskMiddle(email, 1, 1);

        // The local part keeps only its first character, so five letters become one letter and
        // four asterisks; in a dotted domain only the text before the first dot is masked and the
        // rest stays readable.
        var localPart = MaskMiddle(parts[0], 1, 0);
        var domainParts = parts[1].Split('.');

        if (domainParts.Length > 1)
        {
            var domainName = MaskMiddle(domainParts[0], 1, 0);
            var domainExt = string.Join(".", domainParts.Skip(1));
            return $"{localPart}@{domainName}.{domainExt}";
        }

        return localPart + "@" + MaskMiddle(parts[1], 1, 1);
    }

    public static string Pluralize(string word, int count)
    {
        if (string.IsNullOrEmpty(word))
            return word;

        // Appends "s" for every count other than 1, including 0.
        return count == 1 ? word : word + "s";
    }

    public static string FormatList(IEnumerable<string> items, string separator = ", ", string lastSeparator = " and ")
    {
        if (items == null)
            return string.Empty;

        // Blank items are dropped before counting, so "a", "", "b", "c" gives "a, b and c".
        var list = items.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

        return list.Count switch
        {
            0 => string.Empty,
            1 => list[0],
            2 => list[0] + lastSeparator + list[1],
            _ => string.Join(separator, list.Take(list.Count - 1)) + lastSeparator + list[^1]
        };
    }

    public static string AddIndentation(string text, int spaces)
    {
        if (string.IsNullOrEmpty(text) || spaces <= 0)
            return text ?? string.Empty;

        var indent = new string(' ', spaces);
        var lines = text.Split('\n');

        // Lines are split on '\n' only, and whitespace-only lines get no indent so no trailing
        // spaces are added.
        return string.Join('\n', lines.Select(line => string.IsNullOrWhiteSpace(line) ? line : indent + line));
    }
}
