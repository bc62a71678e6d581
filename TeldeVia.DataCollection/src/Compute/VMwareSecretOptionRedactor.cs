using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// Removes recognized secret values from the collector-owned VMware SOAP response before it
/// is stored or debug-logged. vSphere uses generic key and value names for advanced settings and
/// vApp secrets, while the SDK key names remain part of the redaction contract. Replacement
/// markers carry the decoded character length but never any part of the secret.
/// </summary>
internal static partial class VMwareSecretOptionRedactor
{
    internal const string MarkerPrefix = "[redacted by TeldeVia: ";
    private const string MarkerSuffix = " chars]";
    private const string CdataStart = "<![CDATA[";
    private const string CdataEnd = "]]>";

    // A complete CDATA span or a single non-tag character. This keeps the whole element value in
    // one lazy match and prevents an embedded quote/tag inside CDATA from completing prematurely.
    private const string TextPattern = @"(?>(?:<!\[CDATA\[(?:(?!\]\]>)[\s\S])*(?:\]\]>|\z)|[^<])*)";

    /// <summary>
    /// Redacts secret-bearing VMware option and vApp values. Nonsecret data is preserved
    /// byte-for-byte; already masked values are not counted again.
    /// </summary>
    internal static string Redact(string soapResponse, out int redactedCount)
    {
        redactedCount = 0;
        if (string.IsNullOrEmpty(soapResponse))
        {
            return soapResponse;
        }

        var count = 0;
        var redacted = soapResponse;
        // Ordinal Contains is a cheap gate so responses with no option elements skip the regex
        // scan entirely.
        if (redacted.Contains("extraConfig", StringComparison.Ordinal) ||
            redacted.Contains("OptionValue", StringComparison.Ordinal))
        {
            // Only the value is replaced; prefix holds the wrapper, key and opening value tag, so
            // a truncated response without a closing tag keeps everything up to the value and
            // gains no invented close tag.
            redacted = OptionValueRegex().Replace(redacted, match =>
            {
                // The key is compared in decoded form, so an entity-escaped or CDATA-wrapped key
                // such as "guestinfo&#46;x" is matched like its plain spelling.
                var key = DecodeText(match.Groups["key"].Value).Trim();
                if (!ShouldRedactOptionKey(key) || IsAlreadyMasked(match.Groups["value"].Value))
                {
                    return match.Value;
                }

                count++;
                return match.Groups["prefix"].Value +
                    BuildMarker(match.Groups["value"].Value) +
                    (match.Groups["closed"].Success ? "</" + match.Groups["tag"].Value + ">" : string.Empty);
            });
        }

        if (redacted.Contains("property", StringComparison.Ordinal))
        {
            // The whole property, up to its closing tag or the end of input, is matched first so
            // the password check and the value replacement stay inside one property and never
            // reach a neighbour's value.
            redacted = VAppPropertyRegex().Replace(redacted, property =>
            {
                // Redact a value only inside a password-typed vApp property. Non-standard
                // deployments may identify the property by the plugin key instead of the type.
                if (!PasswordTypeRegex().IsMatch(property.Value) && !HasSecretPropertyName(property.Value))
                {
                    return property.Value;
                }

                // Both value and defaultValue are replaced, since either can hold the secret of a
                // password-typed property.
                return VAppValueRegex().Replace(property.Value, valueMatch =>
                {
                    if (IsAlreadyMasked(valueMatch.Groups["value"].Value))
                    {
                        return valueMatch.Value;
                    }

                    count++;
                    return valueMatch.Groups["prefix"].Value +
                        BuildMarker(valueMatch.Groups["value"].Value) +
                        (valueMatch.Groups["closed"].Success ? "</" + valueMatch.Groups["name"].Value + ">" : string.Empty);
                });
            });
        }

        redactedCount = count;
        // Returning the original instance when nothing was replaced lets callers compare by
        // reference; each match evaluator returns match.Value unchanged, so count is the only
        // record of a change.
        return count == 0 ? soapResponse : redacted;
    }

    internal static bool ShouldRedactOptionKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // Every guestinfo key counts as secret unless the allow lists or the ".encoding" suffix
        // exempt it, because guest agents can store arbitrary data under this namespace.
        if (key.StartsWith("guestinfo.", StringComparison.OrdinalIgnoreCase))
        {
            if (key.EndsWith(".encoding", StringComparison.OrdinalIgnoreCase) ||
                AllowedGuestInfoKeys.Contains(key))
            {
                return false;
            }

            foreach (var prefix in AllowedGuestInfoPrefixes)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        return LooksSecretName(key);
    }

    internal static bool LooksSecretName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Separators are stripped so "api_key", "private.key" and "Access-Key" all reach the
        // joined fragments "apikey", "privatekey" and "accesskey".
        var normalized = NameSeparatorRegex().Replace(name, string.Empty);
        foreach (var fragment in SecretKeyFragments)
        {
            if (normalized.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // This runs on the raw name rather than the normalized one, so the letter check after the
        // token still sees separators: "db.pwd" and "passCount" match, "password_hint" matches
        // through the fragment list, while "passthrough" matches neither.
        return ShortSecretWordRegex().IsMatch(name);
    }

    private static bool HasSecretPropertyName(string property)
    {
        foreach (Match nameMatch in VAppNameRegex().Matches(property))
        {
            if (LooksSecretName(DecodeText(nameMatch.Groups["name"].Value).Trim()))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsAlreadyMasked(string value)
    {
        // A value only counts as masked when a digit run sits between prefix and suffix, so a bare
        // "[redacted by TeldeVia:  chars]" with no digits is redacted again and counted.
        if (value.Length <= MarkerPrefix.Length + MarkerSuffix.Length ||
            !value.StartsWith(MarkerPrefix, StringComparison.Ordinal) ||
            !value.EndsWith(MarkerSuffix, StringComparison.Ordinal))
        {
            return false;
        }

        var lengthText = value.AsSpan(MarkerPrefix.Length, value.Length - MarkerPrefix.Length - MarkerSuffix.Length);
        foreach (var character in lengthText)
        {
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    private static string BuildMarker(string escapedValue)
    {
        // The length counts decoded characters: "a&amp;b" gives 3 and "<![CDATA[]]>" gives 0, so
        // the marker matches what the secret looked like to its owner.
        var length = DecodeText(escapedValue).Length;
        // Invariant culture keeps the digits ASCII, which IsAlreadyMasked requires in order to
        // recognise the marker on a later pass.
        return string.Create(CultureInfo.InvariantCulture, $"{MarkerPrefix}{length}{MarkerSuffix}");
    }

    /// <summary>
    /// Decodes XML entities while preserving CDATA interior text literally. A zero-length CDATA
    /// value is valid and must not fall through to the entity decoder.
    /// </summary>
    private static string DecodeText(string escaped)
    {
        // Without any CDATA the whole string is entity-decoded in one call; otherwise only the
        // text outside CDATA is decoded and the CDATA interior is copied verbatim.
        if (!escaped.Contains(CdataStart, StringComparison.Ordinal))
        {
            return WebUtility.HtmlDecode(escaped);
        }

        var builder = new StringBuilder(escaped.Length);
        var position = 0;
        while (position < escaped.Length)
        {
            var cdataStart = escaped.IndexOf(CdataStart, position, StringComparison.Ordinal);
            if (cdataStart < 0)
            {
                builder.Append(WebUtility.HtmlDecode(escaped[position..]));
                break;
            }

            builder.Append(WebUtility.HtmlDecode(escaped[position..cdataStart]));
            var contentStart = cdataStart + CdataStart.Length;
            var cdataEnd = escaped.IndexOf(CdataEnd, contentStart, StringComparison.Ordinal);
            // An unterminated CDATA section takes the rest of the input literally, matching
            // TextPattern, which also accepts CDATA running to the end.
            if (cdataEnd < 0)
            {
                builder.Append(escaped[contentStart..]);
                break;
            }

            builder.Append(escaped[contentStart..cdataEnd]);
            position = cdataEnd + CdataEnd.Length;
        }

        return builder.ToString();
    }

    // Each body consumes an entire option pair or password-typed vApp property, including CDATA
    // content. Lookaheads prevent a missing close tag from jumping into a later SOAP element.
    [GeneratedRegex(@"(?<prefix><(?:[\w.-]+:)?(?:extraConfig|OptionValue)(?:\s[^>]*)?>\s*<(?<kns>(?:[\w.-]+:)?)key(?:\s[^>]*)?(?<!/)>(?<key>" + TextPattern + @")</\k<kns>key>\s*<(?<tag>(?:[\w.-]+:)?value)(?:\s[^>]*)?(?<!/)>)(?<value>" + TextPattern + @")(?:(?<closed></\k<tag>>)|(?:<[^>]*)?\z)", RegexOptions.CultureInvariant)]
    private static partial Regex OptionValueRegex();

    /// <summary>
    /// The atomic CDATA branch keeps a "&lt;/property&gt;" inside CDATA from ending the match
    /// early.
    /// </summary>
    [GeneratedRegex(@"<(?<ns>(?:[\w.-]+:)?)property(?:\s[^>]*)?>(?:(?><!\[CDATA\[(?:(?!\]\]>)[\s\S])*(?:\]\]>|\z))|(?!</\k<ns>property>)[\s\S])*(?:</\k<ns>property>|\z)", RegexOptions.CultureInvariant)]
    private static partial Regex VAppPropertyRegex();

    /// <summary>
    /// The type may be wrapped in CDATA with leading whitespace; "password" is only a prefix, so
    /// qualified types like "password(8..)" also match.
    /// </summary>
    [GeneratedRegex(@"<(?:[\w.-]+:)?type(?:\s[^>]*)?>\s*(?:<!\[CDATA\[\s*)?password", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PasswordTypeRegex();

    [GeneratedRegex(@"<(?<tag>(?:[\w.-]+:)?(?:key|id|label))(?:\s[^>]*)?(?<!/)>(?<name>" + TextPattern + @")</\k<tag>>", RegexOptions.CultureInvariant)]
    private static partial Regex VAppNameRegex();

    [GeneratedRegex(@"(?<prefix><(?<name>(?:[\w.-]+:)?(?:value|defaultValue))(?:\s[^>]*)?(?<!/)>)(?<value>" + TextPattern + @")(?:(?<closed></\k<name>>)|(?:<[^>]*)?\z)", RegexOptions.CultureInvariant)]
    private static partial Regex VAppValueRegex();

    [GeneratedRegex(@"[\s_.:-]+", RegexOptions.CultureInvariant)]
    private static partial Regex NameSeparatorRegex();

    // A short English token is enough for "pass" but must not match pass-through, which is a
    // common advanced-setting key with a non-secret value.
    [GeneratedRegex(@"(?i:pass(?!(?i:thr))|pwd|pw)(?![a-z])", RegexOptions.CultureInvariant)]
    private static partial Regex ShortSecretWordRegex();

    private static readonly string[] AllowedGuestInfoPrefixes =
    [
        "guestinfo.vmtools.",
        "guestinfo.driver.",
        "guestinfo.svga.",
    ];

    private static readonly HashSet<string> AllowedGuestInfoKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "guestinfo.appInfo",
        "guestinfo.detailed.data",
        "guestinfo.gc.status",
        "guestinfo.toolsInstallErrCode",
        "guestinfo.vmware.components.available",
    };

    private static readonly string[] SecretKeyFragments =
    [
        "password",
        "passwd",
        "secret",
        "token",
        "apikey",
        "credential",
        "privatekey",
        "accesskey",
        "passphrase",
        "passcode",
        "privkey",
    ];
}
