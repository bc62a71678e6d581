using System.Text.RegularExpressions;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>Normalizes PowerScale API response filenames for disk safety.</summary>
internal static class SafeFilename
{
    private static readonly Regex Unsafe = new("[^0-9A-Za-z._-]", RegexOptions.Compiled);

    /// <summary>Convert an API path to a safe JSON filename.</summary>
    internal static string FromPath(string apiPath)
    {
        // Every character outside letters, digits, dot, underscore and hyphen becomes an
        // underscore, so "/platform/1/quota" becomes "platform_1_quota".
        var name = Unsafe.Replace(apiPath.Trim('/'), "_");
        while (name.Contains("__", StringComparison.Ordinal))
            name = name.Replace("__", "_");
        // The cap is applied before ".json" is added, so a file name is at most 145 characters.
        if (name.Length > 140) name = name[..140];
        return name + ".json";
    }
}
