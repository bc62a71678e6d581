/*
 * Keeps one license-data JSON file under ApplicationPaths.LogsPath in step with an in-memory copy.
 * The constructor creates the file with nulled values when it is absent, or loads it and rethrows
 * on failure, then marks a past-expiry license as Expired in memory. GetLicenseFileData returns
 * that cached copy, SaveLicenseFileDataAsync replaces the copy and writes the file, and
 * GetLicenseFileDataAsync rereads the file without touching the cache.
 */
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;

namespace TeldeVia.Core.Repositories.Keygen;

public class LicenseFileDataRepository : ILicenseFileDataRepository
{
    private readonly string _licenseFileDataFilePath;
    private readonly JsonRepository _jsonRepository;
    /// <summary>
    /// Cached model returned by GetLicenseFileData and replaced on each save.
    /// </summary>
    private TeldeVia.Core.Models.Keygen.LicenseFileData _licenseFileData;
    private readonly ILogger<LicenseFileDataRepository> _logger;

    public LicenseFileDataRepository(ILogger<LicenseFileDataRepository> logger,
        JsonRepository jsonRepository)
    {
        _logger = logger;
        _jsonRepository = jsonRepository;

        var licenseFileName = "licenseFileData.json";
        _licenseFileDataFilePath = GetFullFilePath(licenseFileName);

        // A missing file is seeded with a nulled model, so the path exists for later reads.
        if (!File.Exists(_licenseFileDataFilePath))
        {
            _licenseFileData = new TeldeVia.Core.Models.Keygen.LicenseFileData();
            _licenseFileData.ResetValuesToNull();

            _jsonRepository.SaveModel(_licenseFileDataFilePath, _licenseFileData);

            _logger.LogInformation("New licenseFileData.json file created");
        }
        else
        {
            try
            {
                _licenseFileData = _jsonRepository.GetModel<TeldeVia.Core.Models.Keygen.LicenseFileData>(_licenseFileDataFilePath);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to load licenseFileData.json");
                // Rethrowing makes an unreadable or malformed file fail construction instead of
                // leaving the cache unset.
                throw;
            }
        }

        _logger.LogInformation("LicenseFileDataRepository has been initialized");

        // Check if the license is expired
        if (_licenseFileData.License?.Expiry < DateTime.Now)
        {
            _licenseFileData.License!.Status = "Expired";
            logger.LogWarning("License is expired");
        }
    }

    public async Task<TeldeVia.Core.Models.Keygen.LicenseFileData> GetLicenseFileDataAsync()
    {
        try
        {
            // Reads the file again on each call. The result is not stored in _licenseFileData, so
            // it can differ from the cached copy.
            var licenseFileData = await _jsonRepository.GetModelAsync<TeldeVia.Core.Models.Keygen.LicenseFileData>(_licenseFileDataFilePath);
            _logger.LogInformation("LicenseFileData has been retrieved asynchronously");
            return licenseFileData;
        }
        catch (Exception e)
    {
        _logger.LogError(e, "Failed to get LicenseFileData asynchronously");
        throw;
        }
    }

    /// <summary>
    /// Reads from the caller's path with no logging or catch, so any failure reaches the caller as
    /// thrown.
    /// </summary>
    public Task<TeldeVia.Core.Models.Keygen.LicenseFileData> ReadLicenseFileDataAsync(string licenseFileDataFilePath)
    {
        return _jsonRepository.GetModelAsync<TeldeVia.Core.Models.Keygen.LicenseFileData>(licenseFileDataFilePath);
    }

    public TeldeVia.Core.Models.Keygen.LicenseFileData GetLicenseFileData()
    {
        try
        {
            // Covers a null cache, for example after null was passed to SaveLicenseFileDataAsync.
            // The cached object itself is returned, so a caller's edits change the cache.
            if (_licenseFileData == null)
            {
                _licenseFileData = new TeldeVia.Core.Models.Keygen.LicenseFileData();
                _licenseFileData.ResetValuesToNull();
            }
            return _licenseFileData;
        }
        catch (Exception e)
    {
        _logger.LogError(e, "Failed to get LicenseFileData");
        throw;
        }
    }

    public async Task SaveLicenseFileDataAsync(TeldeVia.Core.Models.Keygen.LicenseFileData licenseFileData)
    {
        try
        {
            // The cache is assigned before the write, so if the write throws, GetLicenseFileData
            // still returns the new object.
            _licenseFileData = licenseFileData;
            await _jsonRepository.SaveModelAsync(_licenseFileDataFilePath, licenseFileData);
            _logger.LogInformation("LicenseFileData has been saved asynchronously");
        }
        catch (Exception e)
    {
        _logger.LogError(e, "Failed to save LicenseFileData asynchronously");
        throw;
        }
    }

    // Helper methods
    private string GetFullFilePath(string filePath)
    {
        return Path.Combine(TeldeVia.Core.Helpers.ApplicationPaths.LogsPath, filePath);
    }
}
