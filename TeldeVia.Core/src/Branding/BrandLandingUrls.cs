/*
 * Maps a brand name to one of four fixed landing URLs after normalizing the name, and exposes the
 * URL for the brand that CurrentBrand returns.
 */
namespace TeldeVia.Core.Branding;

public static class BrandLandingUrls
{
    public const string TaldeRix = "https://talderix.obrolix.example/";
    public const string WoolAzure = "https://mslanding.obrolix.example/";
    public const string Wool = "https://info.obrolix.example/";
    public const string Garnolor = "https://garnolor.obrolix.example/";

    public static string CurrentLandingUrl => GetLandingUrl(CurrentBrand);

    /// <summary>
    /// "Pure" normalizes to "pure", so CurrentLandingUrl resolves to TaldeRix.
    /// </summary>
    internal static string CurrentBrand => "Pure";

    /// <summary>
    /// Matching uses the normalized name, so " Wool-Azure " becomes "woolazure" and maps to
    /// WoolAzure; a null or unlisted name throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string GetLandingUrl(string brand) => NormalizeBrand(brand) switch
    {
        "pure" or "talderix" => TaldeRix,
        "microsoft" or "woolazure" or "azure" => WoolAzure,
        "garnolor" => Garnolor,
        "wool" or "obrolix" => Wool,
        _ => throw new ArgumentOutOfRangeException(nameof(brand), brand, "Unknown TeldeVia brand.")
    };

    private static string NormalizeBrand(string? brand) => (brand ?? string.Empty)
        .Trim()
        .Replace(" ", string.Empty, StringComparison.Ordinal)
        .Replace("-", string.Empty, StringComparison.Ordinal)
        .ToLowerInvariant();
}
