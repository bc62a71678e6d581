using System.Reflection;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Identifies the client to the service by the running version and the product brand.
/// </summary>
public sealed record WoolApiClientIdentity(string Version, string Brand)
{
    /// <summary>The product name of the client.</summary>
    public const string ProductName = "TeldeVia";

    /// <summary>Placeholder brand when nothing has recorded one.</summary>
    public const string UnknownBrand = "Unknown";

    /// <summary>
    /// Builds the identity from the running assembly version and the given brand.
    /// </summary>
    /// <param name="brand">
    /// The product brand; surrounding whitespace is trimmed.
    /// </param>
    /// <returns>The identity, with <see cref="UnknownBrand"/> substituted for a blank brand.</returns>
    public static WoolApiClientIdentity ForBrand(string? brand) => new(
        typeof(WoolApiClientIdentity).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
        string.IsNullOrWhiteSpace(brand) ? UnknownBrand : brand.Trim());
}
