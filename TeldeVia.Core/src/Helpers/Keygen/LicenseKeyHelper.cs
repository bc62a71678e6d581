using System.Text.RegularExpressions;

namespace TeldeVia.Core.Helpers.Keygen;

/// <summary>
/// Utility helper for sanitizing, validating, and masking TeldeVia license keys.
/// </summary>
public static class LicenseKeyHelper
{
    /// <summary>
    /// Regex pattern for standard TeldeVia keygen keys (e.g. AAAAAA-BBBBBB-CCCCCC-DDDDDD-EEEEEE-FF).
    /// </summary>
    public const string Pattern = @"^[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{2}$";

    private static readonly Regex _licenseKeyRegex = new Regex(
        Pattern,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex _invalidCharRegex = new Regex(
        @"[^A-Z0-9-]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex _canonicalMaskedKeyRegex = new Regex(
        @"^[A-Z0-9]{6}-\*{3}-[A-Z0-9]{6}-[A-Z0-9]{2}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex _embeddedKeyRegex = new Regex(
        @"[0-9A-F]{6}(?:-?[0-9A-F]{6}){4}-?V[0-9]{1,3}",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Uppercases, trims spaces, and removes any characters other than A-Z, 0-9, and hyphens.
    /// </summary>
    public static string Sanitize(string key)
    {
        // Null and whitespace become empty, so later steps never see null.
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        // Uppercase and trim
        string sanitized = key.Trim().ToUpperInvariant();

        // Remove non-alphanumeric characters except hyphens
        sanitized = _invalidCharRegex.Replace(sanitized, string.Empty);

        return sanitized;
    }

    /// <summary>
    /// Validates if the provided string matches the standard TeldeVia keygen format.
    /// </summary>
    public static bool IsValid(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        return _licenseKeyRegex.IsMatch(key);
    }

    /// <summary>
    /// Sanitizes input and checks validity in one pass.
    /// </summary>
    public static bool TrySanitizeAndValidate(string key, out string sanitizedKey)
    {
        sanitizedKey = Sanitize(key);
        // Validation runs on the sanitized key, so " aaaaaa-… " can pass when the raw input would
        // not.
        return IsValid(sanitizedKey);
    }

    /// <summary>
    /// Masks a license key for standard TeldeVia logging preserving the first group and last two subgroups.
    /// Format: FIRSTGROUP-***-SECONDTOLASTGROUP-LASTTWO
    /// Example: AAAAAA-BBBBBB-CCCCCC-DDDDDD-EEEEEE-FF -> AAAAAA-***-EEEEEE-FF
    /// </summary>
    public static string MaskForLogging(string key)
    {
        string sanitized = Sanitize(key);
        if (string.IsNullOrWhiteSpace(sanitized))
            return string.Empty;

        if (IsValid(sanitized))
        {
            string[] parts = sanitized.Split('-');
            // A valid key always splits into six parts; this check only protects the indexing
            // below.
            if (parts.Length == 6)
            {
                // Only the first six and last eight characters survive, e.g.
                // "AAAAAA-***-EEEEEE-FF".
                return $"{parts[0]}-***-{parts[4]}-{parts[5]}";
            }
        }

        // Fallback for arbitrary or partially formatted keys: mask middle preserving first 4 and last 4 characters
        return Helpers.StringUtilities.MaskMiddle(sanitized, 4, 4);
    }

    /// <summary>
    /// Scans a text string and masks any embedded TeldeVia license keys, keeping only their last four characters.
    /// </summary>
    public static string MaskEmbeddedKeys(string? text)
    {
        // Null comes back as null despite the non-null return type.
        if (string.IsNullOrEmpty(text))
            return text!;

        // Embedded keys use hex groups with optional hyphens and a trailing V plus up to three
        // digits, a different shape from Pattern.
        return _embeddedKeyRegex.Replace(text, match =>
        {
            string raw = match.Value;
            // The match is at least 32 characters long, so taking the last four is always in
            // range.
            return "****" + raw.Substring(raw.Length - 4);
        });
    }

    /// <summary>
    /// Masks any known raw license key occurrences within the text string, followed by standard pattern-based masking.
    /// </summary>
    public static string MaskEmbeddedKeys(string? text, string? knownKey)
    {
        string masked = MaskEmbeddedKeys(text);
        string sanitizedKnown = Sanitize(knownKey);
        // Keys of four characters or fewer are left alone, since keeping four would expose them
        // fully.
        if (!string.IsNullOrEmpty(masked) && sanitizedKnown.Length > 4)
        {
            // Runs after pattern masking, so a known key already replaced by the pattern is no
            // longer found here.
            return masked.Replace(sanitizedKnown, "****" + sanitizedKnown.Substring(sanitizedKnown.Length - 4), StringComparison.OrdinalIgnoreCase);
        }
        return masked;
    }

    /// <summary>
    /// Checks whether the provided string is the exact canonical log/telemetry redaction format.
    /// Canonical Format: XXXXXX-***-YYYYYY-LL
    /// </summary>
    internal static bool IsCanonicalMaskedForLogging(string value)
    {
        return _canonicalMaskedKeyRegex.IsMatch(value);
    }
}
