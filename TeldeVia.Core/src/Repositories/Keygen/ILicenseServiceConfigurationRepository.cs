using TeldeVia.Core.Models.Keygen;
namespace TeldeVia.Core.Repositories.Keygen;

/// <summary>
/// Returns the configuration synchronously, so callers do not await it.
/// </summary>
public interface ILicenseServiceConfigurationRepository
{
    /// <summary>
    /// Gets the license service configuration.
    /// </summary>
    /// <returns>The license service configuration.</returns>
    LicenseServiceConfiguration GetLicenseServiceConfiguration();
}
