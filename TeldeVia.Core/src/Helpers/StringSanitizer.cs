using System.Text.RegularExpressions;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Provides string sanitization utilities.
/// </summary>
public static class StringSanitizer
{
    // Alphanumeric only.
    private static readonly Regex _stripNonAlnum = new(@"[^a-zA-Z0-9]", RegexOptions.Compiled);

    // Alphanumeric and space only.
    private static readonly Regex _stripNonAlnumWithSpace = new(@"[^a-zA-Z0-9 ]", RegexOptions.Compiled);

    /// <summary>
    /// Shared helper that handles trimming, null checks, and the compiled Regex replacement.
    /// </summary>
    /// <param name="input">The raw input string.</param>
    /// <param name="allowSpaces">If true, preserves spaces while removing special characters. If false, removes both spaces and special characters.</param>
    /// <returns>The cleaned string, or null if the input was null, empty, or whitespace.</returns>
    private static string? Clean(string? input, bool allowSpaces)
    {
        // Null, empty and whitespace-only input returns null so that each caller's default
        // applies. Input that is non-blank but has no allowed characters comes back as "".
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var trimmed = input.Trim();
        var regex = allowSpaces ? _stripNonAlnumWithSpace : _stripNonAlnum;

        // For identifiers and names, allowlist stripping removes special characters
        // such as < > & " ' before the value is used or displayed.
        return regex.Replace(trimmed, "");
    }

    /// <summary>
    /// Sanitizes a general input string by allowing only alphanumeric characters.
    /// </summary>
    public static string SanitizeInput(string? input, string defaultValue, int maxLength = 10)
    {
        // Default values are length-limited but never cleaned.
        var result = Clean(input, allowSpaces: false) ?? defaultValue;
        return result.Length > maxLength ? result.Substring(0, maxLength) : result;
    }

    /// <summary>
    /// Sanitizes a directory name string by allowing only alphanumeric characters.
    /// </summary>
    public static string SanitizeForDirectory(string? input, string defaultValue)
    {
        var result = Clean(input, allowSpaces: false) ?? defaultValue;
        // Results longer than 30 characters are cut to 20, while 21 to 30 characters pass
        // unchanged. A 31-character result gives 20, a 30-character one stays 30.
        return result.Length > 30 ? result.Substring(0, 20) : result;
    }

    /// <summary>
    /// Sanitizes a customer name by allowing only alphanumeric characters and truncating to a max length.
    /// </summary>
    public static string SanitizeCustomerName(string? customerName, int maxLength = 20)
    {
        var result = Clean(customerName, allowSpaces: false) ?? "Customer";
        return result.Length <= maxLength ? result : result.Substring(0, maxLength);
    }

    /// <summary>
    /// Sanitizes a title string by allowing alphanumeric characters and spaces,
    /// truncating to a max length.
    /// </summary>
    public static string SanitizeWithSpaces(string? input, string defaultValue, int maxLength = 50)
    {
        var result = Clean(input, allowSpaces: true) ?? defaultValue;
        return result.Length > maxLength ? result.Substring(0, maxLength) : result;
    }
}
