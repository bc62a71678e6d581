using System.Text.RegularExpressions;

namespace TeldeVia.Core.Helpers;

public static partial class RegexUtilities
{
    /// <summary>Removes format and control characters (zero-width spaces, BOMs, ...) but keeps tabs and line breaks.</summary>
    public static string RemoveInvisibleCharacters(string input) =>
        string.IsNullOrEmpty(input) ? input : InvisibleCharacters().Replace(input, string.Empty);

    [GeneratedRegex(@"[\p{Cf}\p{Co}\p{Cn}]|[\p{Cc}-[\t\r\n]]")]
    private static partial Regex InvisibleCharacters();
}
