/*
 * Exposes the core input validators to the WPF layer under the same names; each method passes its
 * arguments on unchanged and returns the core result.
 */
using TeldeVia.Core.Validation;

namespace TeldeVia.WPF.Helpers;

public static class ValidationHelper
{
    public static bool IsValidHost(string? host) => InputValidators.IsValidHost(host);
    public static bool IsValidUsername(string? username) => InputValidators.IsValidUsername(username);
    public static bool IsValidPassword(string? password) => InputValidators.IsValidPassword(password);
    public static bool IsValidIntInRange(string? s, int min, int max) => InputValidators.IsValidIntInRange(s, min, max);
}
