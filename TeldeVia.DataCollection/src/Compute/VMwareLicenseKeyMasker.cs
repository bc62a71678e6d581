using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// Masks license keys in captured vCenter SOAP payloads.
/// <para>
/// License-list operations return license keys inside <c>&lt;licenseKey&gt;</c> elements, so a captured
/// SOAP body must be scrubbed here before it is logged or traced.
/// </para>
/// <para>
/// Matching is case-insensitive and accepts an optional namespace prefix on the element name.
/// </para>
/// <para>
/// Masking keeps the structure intact: each key character is replaced with <c>*</c>, except <c>-</c>
/// separators, and only the trailing <see cref="VisibleSuffixLength"/> characters are left visible. Keys of
/// <see cref="VisibleSuffixLength"/> characters or fewer are fully masked. Empty elements
/// (e.g. <c>&lt;licenseKey /&gt;</c>) are left untouched.
/// </para>
/// </summary>
internal static partial class VMwareLicenseKeyMasker
{
    // Trailing characters left visible on each masked element so traces/logs keep minimal context.
    private const int VisibleSuffixLength = 5;

    private const string CDataOpen = "<![CDATA[";
    private const string CDataClose = "]]>";
    private const string CommentOpen = "<!--";
    private const string CommentClose = "-->";

    // The tiny lexer below is not a general XML parser. It recognises CDATA sections and comments inside
    // the element content and treats everything else as key text.

    /// <summary>
    /// Returns <paramref name="soapResponse"/> with the text content of every <c>licenseKey</c> element
    /// masked. The match is case-insensitive and also catches namespace-prefixed spellings. When no
    /// <c>licenseKey</c> element is present the input is returned unchanged. Empty input is returned
    /// unchanged; null input yields an empty string.
    /// </summary>
    public static string Mask(string soapResponse)
    {
        // Cheap substring pre-check so bodies with no licence element never run the regex; it is
        // ordinal and case-insensitive to agree with the regex's IgnoreCase.
        if (string.IsNullOrEmpty(soapResponse)
            || soapResponse.IndexOf(LicenseKeyTagToken, StringComparison.OrdinalIgnoreCase) < 0)
        {
            // Null becomes an empty string so callers can log the result directly.
            return soapResponse ?? string.Empty;
        }

        // Open and close tags are copied verbatim; only the captured content changes. The close
        // group is optional, so a body truncated inside an element is still masked up to the next
        // '<' or the end.
        return LicenseKeyElementRegex().Replace(soapResponse, match =>
            match.Groups["open"].Value + MaskContent(match.Groups["content"].Value) + match.Groups["close"].Value);
    }

    private const string LicenseKeyTagToken = "licenseKey";

    /// <summary>
    /// Masks a captured <c>licenseKey</c> value, preserving comment and CDATA delimiters while masking
    /// the key characters inside them.
    /// Unterminated comments/CDATA at the end of the captured body are still recognised and masked until
    /// the end of the captured content.
    /// </summary>
    internal static string MaskContent(string content)
    {
        // Plain text with no markup goes through MaskKey, which also keeps surrounding whitespace.
        if (content.IndexOf('<') < 0)
        {
            return MaskKey(content);
        }

        var chars = content.ToCharArray();
        var keyPositions = new List<int>();
        int index = 0;
        while (index < content.Length)
        {
            // Characters inside CDATA count as key characters, so the visible suffix can fall
            // within a CDATA section while its delimiters stay intact.
            if (content.AsSpan(index).StartsWith(CDataOpen, StringComparison.Ordinal))
            {
                int valueStart = index + CDataOpen.Length;
                int end = content.IndexOf(CDataClose, valueStart, StringComparison.Ordinal);
                if (end < 0)
                {
                    end = content.Length;
                }

                AddKeyPositions(content, valueStart, end, keyPositions);
                // Only skip the close marker when one was found; an unterminated section runs to
                // the end.
                index = end < content.Length ? end + CDataClose.Length : end;
                continue;
            }

            if (content.AsSpan(index).StartsWith(CommentOpen, StringComparison.Ordinal))
            {
                int valueStart = index + CommentOpen.Length;
                int end = content.IndexOf(CommentClose, valueStart, StringComparison.Ordinal);
                if (end < 0)
                {
                    end = content.Length;
                }

                // Comment text is masked in full and does not count toward the visible suffix.
                for (int commentIndex = valueStart; commentIndex < end; commentIndex++)
                {
                    if (!char.IsWhiteSpace(chars[commentIndex]))
                    {
                        chars[commentIndex] = '*';
                    }
                }

                index = end < content.Length ? end + CommentClose.Length : end;
                continue;
            }

            // Text outside CDATA and comments counts toward the key; whitespace is excluded so
            // indentation neither shifts the suffix nor gets masked.
            if (!char.IsWhiteSpace(content[index]))
            {
                keyPositions.Add(index);
            }

            index++;
        }

        int keyCount = keyPositions.Count;
        // Example: 29 key characters leave 24 masked and the last 5 visible; 5 or fewer are all
        // masked.
        int masked = keyCount <= VisibleSuffixLength ? keyCount : keyCount - VisibleSuffixLength;
        for (int k = 0; k < masked; k++)
        {
            var position = keyPositions[k];
            // Dashes stay visible but still count toward the masked total, so the visible suffix
            // can be shorter than 5 characters when dashes fall in the masked range.
            if (chars[position] != '-')
            {
                chars[position] = '*';
            }
        }

        return new string(chars);
    }

    private static void AddKeyPositions(string content, int start, int end, List<int> positions)
    {
        for (int index = start; index < end; index++)
        {
            if (!char.IsWhiteSpace(content[index]))
            {
                positions.Add(index);
            }
        }
    }

    /// <summary>
    /// Masks an already-isolated license key value: all but the trailing <see cref="VisibleSuffixLength"/>
    /// characters are replaced with <c>*</c>. Preserves any surrounding whitespace so pretty-printed XML
    /// keeps its indentation; returns the value unchanged when it is empty or whitespace-only.
    /// </summary>
    internal static string MaskKey(string key)
    {
        // Skip only the leading/trailing whitespace so the result keeps it.
        int start = 0;
        int end = key.Length;
        while (start < end && char.IsWhiteSpace(key[start]))
        {
            start++;
        }

        while (end > start && char.IsWhiteSpace(key[end - 1]))
        {
            end--;
        }

        // Length excludes the surrounding whitespace, so a padded key hides the same characters as
        // an unpadded one.
        int keyLength = end - start;
        if (keyLength == 0)
        {
            return key;
        }

        var chars = key.ToCharArray();

        // Short keys are fully masked; longer keys keep their last VisibleSuffixLength characters.
        int maskedEnd = keyLength <= VisibleSuffixLength
            ? end
            : end - VisibleSuffixLength;
        // Example: "  ABCDE-FGHIJ  " becomes "  *****-FGHIJ  ".
        for (int index = start; index < maskedEnd; index++)
        {
            // Keep '-' separators so the value retains its readable shape.
            if (chars[index] != '-')
            {
                chars[index] = '*';
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// The content group stops at the first '&lt;' that does not start CDATA or a comment, so
    /// nested elements end the match. The \k&lt;tag&gt; backreference requires the closing tag to
    /// repeat the same prefix as the opening one.
    /// </summary>
    [GeneratedRegex(@"(?<open><(?<tag>(?:[\w.-]+:)?licenseKey)(?:\s[^>]*)?>)(?<content>(?:<!\[CDATA\[(?:(?!\]\]>).)*(?:\]\]>)?|<!--(?:(?!-->).)*(?:-->)?|[^<])*)(?<close></\k<tag>\s*>)?", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex LicenseKeyElementRegex();
}
