using TeldeVia.Core.Models.Keygen;
using System.Threading.Tasks;

namespace TeldeVia.Core.Repositories.Keygen;

public interface ILicenseFileDataRepository
{
    /// <summary>
    /// Two async readers: this one uses the default location, and ReadLicenseFileDataAsync takes an
    /// explicit path.
    /// </summary>
    Task<LicenseFileData> GetLicenseFileDataAsync();

    /// <summary>
    /// Reads a license file at a specific file path.
    /// </summary>
    Task<LicenseFileData> ReadLicenseFileDataAsync(string licenseFileDataFilePath);

    /// <summary>
    /// Synchronous read of the license data.
    /// </summary>
    LicenseFileData GetLicenseFileData();

    System.Threading.Tasks.Task SaveLicenseFileDataAsync(LicenseFileData licenseFileData);
}
