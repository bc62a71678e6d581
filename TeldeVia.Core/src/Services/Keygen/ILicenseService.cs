namespace TeldeVia.Core.Services.Keygen;

using TeldeVia.Core.Models.Keygen;

/// <summary>
/// Provides license validation helpers for Keygen-backed file payloads.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Validates the supplied license payload.
    /// </summary>
    /// <param name="licenseFileData">License payload to validate.</param>
    /// <returns>The validated license payload.</returns>
    Task<LicenseFileData> ValidateLicenseAsync(LicenseFileData licenseFileData);

    /// <summary>
    /// Validates an imported license candidate.
    /// </summary>
    /// <param name="licenseFileData">License payload to validate.</param>
    Task<LicenseFileData> ValidateLicenseCandidateAsync(LicenseFileData licenseFileData);

    /// <summary>
    /// Activates a license key and returns the resulting license payload.
    /// </summary>
    /// <param name="licenseKey">License key to activate.</param>
    Task<LicenseFileData> SetLicenseKeyAsync(string licenseKey);
}
