using System.Globalization;
using System.Text.Json;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// What Unisphere reports at the unversioned endpoint, and the version the scan targets.
/// </summary>
internal sealed record PowerMaxLiveApiVersion(string UnisphereVersion, string ReportedApiVersion, IReadOnlyList<string> SupportedApiVersions, string SelectedApiVersion)
{
    /// <summary>Nothing was readable; the scan reports the failure rather than guessing.</summary>
    internal static readonly PowerMaxLiveApiVersion NotReadable = new(null, null, [], null);

    /// <summary>
    /// Unisphere's release as <c>major.minor</c>.
    ///
    /// <c>V11.1.0.3</c> → <c>11.1</c>; <c>V10.3.0.1</c> → <c>10.3</c>.
    /// </summary>
    public string UnisphereRelease
    {
        get
        {
            if (string.IsNullOrWhiteSpace(UnisphereVersion))
                return null;

            string trimmed = char.IsLetter(UnisphereVersion[0]) ? UnisphereVersion[1..] : UnisphereVersion;
            string[] parts = trimmed.Split('.');
            // A version with no dot is returned as it stands, for example "V11" gives "11", and
            // ApiVersionOfRelease then gives null for it.
            return parts.Length < 2 ? trimmed : $"{parts[0]}.{parts[1]}";
        }
    }

    /// <summary>
    /// The REST API version a Unisphere release implies.
    ///
    /// <c>11.3</c> → <c>113</c>. Null for anything that is not a <c>major.minor</c> pair with a
    /// positive major and a single-digit minor.
    /// </summary>
    internal static string ApiVersionOfRelease(string release)
    {
        // A null release splits to nothing and gives null; the single-digit minor keeps the joined
        // digits unambiguous, so "10.3" gives "103".
        string[] parts = release?.Split('.') ?? [];
        return parts.Length >= 2
            && int.TryParse(parts[0], out int major) && major > 0
            && int.TryParse(parts[1], out int minor) && minor is >= 0 and <= 9
                ? $"{major}{minor}" : null;
    }

    /// <summary>
    /// The versions worth trying, best first: the known versions the server offers, then the known
    /// versions up to the one its Unisphere release implies, then every other known version.
    /// </summary>
    internal IReadOnlyList<string> CandidateApiVersions()
    {
        string[] known = PowerMaxLiveFieldGuesses.KnownApiVersions;
        // The offered list comes from the supported list when there is one, otherwise from the
        // single reported version, matching Parse.
        var offered = SupportedApiVersions.Count > 0
            ? SupportedApiVersions
            : ReportedApiVersion is null ? [] : [ReportedApiVersion];
        var reported = known.Where(version => offered.Contains(version, StringComparer.Ordinal));
        // Implied versions are those no higher than the release's API number, for example release
        // 10.1 admits every known version up to 101.
        var implied = int.TryParse(ApiVersionOfRelease(UnisphereRelease), out int release)
            ? known.Where(version => int.Parse(version, CultureInfo.InvariantCulture) <= release)
            : [];
        // Distinct keeps the first appearance of each version, so offered versions lead, then
        // implied ones, then the rest in known order.
        return [.. reported.Concat(implied).Concat(known).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// The version body, or null when neither version number is in it.
    /// </summary>
    internal static PowerMaxLiveApiVersion Parse(string body)
    {
        JsonElement? root = UnisphereJson.Parse(body);
        string unisphere = UnisphereJson.String(root, "version");
        string reported = UnisphereJson.String(root, "api_version");

        // The version body lists nothing usable when neither number is there.
        if (unisphere is null && reported is null)
            return null;

        IReadOnlyList<string> supported = UnisphereJson.Strings(root, "supported_api_versions");
        // A missing supported list falls back to the reported version, so a server that names only
        // api_version still gets a selection.
        var offered = supported.Count > 0 ? supported : reported is null ? [] : [reported];

        // The first known version the server offers.
        string selected = PowerMaxLiveFieldGuesses.KnownApiVersions.FirstOrDefault(
            known => offered.Contains(known, StringComparer.Ordinal));
        // Selected is null when the server offers no known version; the supported list is kept raw
        // for the stop message.
        return new PowerMaxLiveApiVersion(unisphere, reported, supported, selected);
    }
}
