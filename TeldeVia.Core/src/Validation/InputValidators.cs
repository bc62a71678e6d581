using System.Globalization;
using System.Net;
using TeldeVia.Core.Helpers;

namespace TeldeVia.Core.Validation;

/// <summary>The checks the scan pages run on what the user types.</summary>
public static class InputValidators
{
    /// <summary>
    /// A host name, or a full dotted IPv4 address: numbers alone in fewer than four groups
    /// ("10.0.1") are an incomplete address, not a host name.
    /// </summary>
    public static bool IsValidHost(string? host)
    {
        var normalized = InputNormalization.NormalizeHost(host);
        if (normalized is null)
        {
            return false;
        }

        if (normalized.All(c => char.IsAsciiDigit(c) || c == '.'))
        {
            return normalized.Split('.').Length == 4 && IPAddress.TryParse(normalized, out _);
        }

        return InputValidator.IsValidHost(normalized);
    }

    /// <summary>No whitespace, within the length caps of InputRules.</summary>
    public static bool IsValidUsername(string? username) =>
        !string.IsNullOrEmpty(username)
        && username.Length is >= InputRules.UsernameMin and <= InputRules.UsernameMax
        && !username.Any(char.IsWhiteSpace);

    /// <summary>At least one non-whitespace character, within the length caps of InputRules.</summary>
    public static bool IsValidPassword(string? password) =>
        !string.IsNullOrWhiteSpace(password)
        && password.Length is >= InputRules.PasswordMin and <= InputRules.PasswordMax;

    /// <summary>A whole number, inclusive of both bounds.</summary>
    public static bool IsValidIntInRange(string? s, int min, int max) =>
        int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
        && value >= min && value <= max;
}
