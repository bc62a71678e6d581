using System.Text.RegularExpressions;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Reads which OneFS privileges a refused (403) request lacked, from the error body.
/// </summary>
internal static partial class PowerScaleAccessPreflight
{
    internal static async Task<string[]> ReadDeniedPrivilegesAsync(HttpResponseMessage response, CancellationToken readToken, CancellationToken scanToken)
    {
        scanToken.ThrowIfCancellationRequested();
        string body = await response.Content.ReadAsStringAsync(readToken).ConfigureAwait(false);
        return ExtractPrivileges(body);
    }

    /// <summary>The distinct ISI_PRIV_* names the body mentions, in order of first mention.</summary>
    internal static string[] ExtractPrivileges(string? body) =>
        string.IsNullOrEmpty(body)
            ? []
            : PrivilegeName().Matches(body).Select(m => m.Value).Distinct(StringComparer.Ordinal).ToArray();

    [GeneratedRegex("ISI_PRIV_[A-Z0-9_]+")]
    private static partial Regex PrivilegeName();
}
