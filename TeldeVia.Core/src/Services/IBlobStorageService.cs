using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
namespace TeldeVia.Core.Services;

/// <summary>Service interface for blob storage operations and SAS token generation.</summary>
public interface IBlobStorageService
{
    /// <summary>
    /// Gets a SAS token for blob storage access.
    /// </summary>
    /// <param name="filename">The filename to get SAS token for.</param>
    /// <param name="licenseKey">The license key for authorization.</param>
    /// <returns>The SAS token string.</returns>
    Task<string> GetSaSTokenAsync(string filename, string licenseKey);
}
