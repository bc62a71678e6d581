using System.Text.RegularExpressions;

namespace TeldeVia.Core.Security
{
    /// <summary>
    /// Best-effort redaction of sensitive values from diagnostic strings.
    ///
    /// Scope
    ///  - Scrubs known credential shapes from text destined for human-facing
    ///    output.
    ///
    /// Limitations
    ///  - Best-effort. Operates on a handful of well-known credential shapes.
    ///  - No-op on inputs that do not contain credential material.
    /// </summary>
    public static class SensitiveDataRedactor
    {
        /// <summary>
        /// Every matched secret is replaced by this same marker, so a redacted value gives no hint
        /// of its length or content.
        /// </summary>
        private const string Redaction = "***";

        // Alternation: \\"(?:[^"\\]|\\[^"])*\\"    -> escaped-quote delimited
        //            | '[^'\\\r\n]*'              -> single-quoted
        //            | "[^"\\\r\n,;]*"            -> double-quoted, stops at
        //                                            , or ; so we don't eat
        //                                            the header delimiter
        private const string QuotedValue = @"\\""(?:[^""\\]|\\[^""])*\\""|'[^'\\\r\n]*'|""[^""\\\r\n,;]*""";

        private const string NotTemplatePlaceholder = @"(?!\{[@$]?\w+[,:}])";

        /// <summary>
        /// Singleline lets the value span line breaks. The lazy match stops at the first closing
        /// tag, so two password elements are redacted separately rather than as one run.
        /// </summary>
        private static readonly Regex RxXmlPassword = new(
            @"(?is)(<\s*password\s*>)(.*?)(<\s*/\s*password\s*>)",
            RegexOptions.Compiled);

        private static readonly Regex RxXmlSessionId = new(
            @"(?is)(<\s*sessionId\s*>)(.*?)(<\s*/\s*sessionId\s*>)",
            RegexOptions.Compiled);

        /// <summary>
        /// The opening and closing alternations are independent, so mismatched tag names such as
        /// &lt;token&gt;...&lt;/authToken&gt; still match.
        /// </summary>
        private static readonly Regex RxXmlToken = new(
            @"(?is)(<\s*(?:token|ssoToken|authToken)\s*>)(.*?)(<\s*/\s*(?:token|ssoToken|authToken)\s*>)",
            RegexOptions.Compiled);

        // Header-scheme tokens (Bearer/Basic/License) stop at `;` `,` or
        // whitespace so `Authorization: Basic abc;Version=1.0` still catches
        // the header delimiter. Quoted variants absorb the whole quoted run.
        private static readonly Regex RxHeaderAuth = new(
            @"(?im)\b(Authorization\s*:\s*(?:(?:Basic|Bearer|License)\s+)?)(?!\{[@$]?\w+[,:}])(?:" + QuotedValue + @"|[^;\s,""'\\\}\]\r\n]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Uses the same value rules as the Authorization pattern: a quoted run, or an unquoted run
        /// that ends at a delimiter.
        /// </summary>
        private static readonly Regex RxCsrfHeader = new(
            @"(?im)\b(X-CSRF-Token\s*:\s*)(?!\{[@$]?\w+[,:}])(?:" + QuotedValue + @"|[^;\s,""'\\\}\]\r\n]+)",
            RegexOptions.Compiled);

        // Each VMware cookie-prefix appears verbatim in auth contexts; bare
        // prefixes without a value carry no secret, so we do not match them.
        private static readonly Regex RxVmwareCookies = new(
            @"(?i)\b(vmware_soap_session|vmware-api-session-id|VSPHERE-UI-JSESSIONID|isisessid|isicsrf)\s*=\s*(?!\{[@$]?\w+[,:}])(?:" + QuotedValue + @"|[^;,\s""'\\\}\]]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Only double-quoted values match. Group 2 is the closing quote. The \\. branch lets
        /// escaped quotes inside the value through, so "a\"b" is redacted whole. Numbers, booleans
        /// and null values are left alone.
        /// </summary>
        private static readonly Regex RxJsonSecretValue = new(
            @"(?i)(""(?:pass(?:word|wd)?|pwd|secret|client_?secret|api_?key|access_?token|refresh_?token|auth_?token|token|session_?id|sessid|csrf_?token)""\s*:\s*"")(?:[^""\\]|\\.)*("")",
            RegexOptions.Compiled);

        // [&;,\s"'\}\]] handles query/form params, inline DSNs, and quoted or
        // inside-brace terminators. `code` (OAuth) / `session` (login flows) /
        // `sig` (SAML signature) are high-traffic carriers of the same secrets.
        private static readonly Regex RxSecretParam = new(
            @"(?i)\b(pass(word)?|pwd|secret|api[_\-]?key|access[_\-]?token|refresh[_\-]?token|client[_\-]?secret|session|sig|code|token)\s*=\s*(?!\{[@$]?\w+[,:}])(?:" + QuotedValue + @"|[^&\s;,""'\}\]\r\n]+)",
            RegexOptions.Compiled);

        private static readonly Regex RxUriCreds = new(
            @"(?i)\b([a-z][a-z0-9+\-.]*://)([^:/\s@]+):([^@/\s]+)@",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns <paramref name="input"/> with every known credential-shape
        /// match replaced by a <c>***</c> placeholder. Surrounding keys and
        /// delimiters are preserved so downstream consumers can still parse
        /// the log as structured data.
        /// </summary>
        public static string Redact(string input)
        {
            // Null and empty input skip all the regex passes.
            if (string.IsNullOrEmpty(input))
            {
                // Null becomes an empty string, so callers never get null back.
                return input ?? string.Empty;
            }

            // The passes run in sequence, each on the output of the one before. A value already
            // turned into *** contains no terminator characters, so a later pattern that matches
            // it only writes *** again.
            var result = input;

            // XML produced by vCenter / bundle-driver error responses frequently
            // surfaces credentials and session ids verbatim inside tags.
            result = RxXmlPassword.Replace(result, m => m.Groups[1].Value + Redaction + m.Groups[3].Value);
            // Each XML pass keeps the original opening and closing tag text, including its spacing
            // and case, and replaces only the content between them.
            result = RxXmlSessionId.Replace(result, m => m.Groups[1].Value + Redaction + m.Groups[3].Value);
            result = RxXmlToken.Replace(result, m => m.Groups[1].Value + Redaction + m.Groups[3].Value);

            // Scheme tokens (Basic/Bearer/License) are base64 or opaque blobs.
            // Redact the value while preserving the scheme name so downstream
            // analysis can still see which auth mechanism was used.
            result = RxHeaderAuth.Replace(result, m => m.Groups[1].Value + Redaction);

            // CSRF tokens are per-session short-lived secrets — redact the
            // value but keep the header name so operators still see that a
            // CSRF value was transmitted.
            result = RxCsrfHeader.Replace(result, m => m.Groups[1].Value + Redaction);

            // vSphere SOAP / REST session cookies punch a hole right into
            // management traffic. Any of these leaking into human-facing
            // output is a session-hijack primitive.
            result = RxVmwareCookies.Replace(result, m =>
            {
                // Both this pattern and the parameter pattern require '=', and none of the key
                // names contain one, so the first '=' is the one after the key. Text up to it is
                // kept, including any spaces: "isicsrf = \"x\"" becomes "isicsrf =***". The quotes
                // around a quoted value are removed along with it.
                int eq = m.Value.IndexOf('=');
                return eq < 0 ? Redaction : m.Value.Substring(0, eq + 1) + Redaction;
            });

            // JSON key-value matches constrain the value side to a double-quoted
            // string. Redact only the inner value so surrounding JSON structure
            // survives transformation — downstream log-parsers still recognise
            // the key exists even when the value is scrubbed.
            result = RxJsonSecretValue.Replace(result, m => m.Groups[1].Value + Redaction + m.Groups[2].Value);

            // This pass runs after the JSON pass. Its key list includes short words such as code,
            // sig and session, and \b only anchors the start, so any word ending in one of these
            // (for example "zipcode=123") is also redacted.
            result = RxSecretParam.Replace(result, m =>
            {
                // Example: "a=1&token=abc&b=2" becomes "a=1&token=***&b=2". The unquoted value
                // stops at &, whitespace, ';', ',', a quote, '}' or ']'.
                int eq = m.Value.IndexOf('=');
                return eq < 0 ? Redaction : m.Value.Substring(0, eq + 1) + Redaction;
            });

            result = RxUriCreds.Replace(result, m => $"{m.Groups[1].Value}{m.Groups[2].Value}:{Redaction}@");

            // If nothing matched, the result has the same content as the input.
            return result;
        }
    }
}
