namespace TeldeVia.Core.Services.Keygen;

using TeldeVia.Core.Models.Keygen;

/// <summary>
/// Orchestrates license import, validation, and activation.
/// </summary>
public interface ILicenseManager
{
    /// <summary>
    /// Validates the stored license and returns the parsed license payload.
    /// </summary>
    Task<LicenseFileData> ValidateLicenseAsync();

    /// <summary>
    /// Activates the license using a supported license key.
    /// </summary>
    /// <param name="licenseKey">License key to activate.</param>
    Task<LicenseFileData> ActivateKeyAsync(string licenseKey);

    /// <summary>
    /// Imports a license file.
    /// </summary>
    /// <param name="sourcePath">Source license file path.</param>
    /// <param name="destinationPath">Destination path for the active license file.</param>
    Task<LicenseFileData> ImportFileAsync(string sourcePath, string destinationPath);
}
