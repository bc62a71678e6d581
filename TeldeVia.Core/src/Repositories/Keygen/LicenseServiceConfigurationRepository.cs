/*
 * Builds the Keygen license-service settings from KeygenOptions once and caches them for the life
 * of this object. GetLicenseServiceConfiguration checks that all seven values are non-empty and
 * throws LicenseConfigurationException naming the missing ones. Otherwise it stores and returns
 * the result. A double-checked lock lets concurrent first callers build it only once.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Linq;
using TeldeVia.Core.Exceptions;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Options;

namespace TeldeVia.Core.Repositories.Keygen;

public class LicenseServiceConfigurationRepository : ILicenseServiceConfigurationRepository
{
    private readonly ILogger<LicenseServiceConfigurationRepository> _logger;
    private readonly KeygenOptions _keygenOptions;
    private LicenseServiceConfiguration? _cachedConfiguration;
    private readonly object _lock = new();

    public LicenseServiceConfigurationRepository(
        ILogger<LicenseServiceConfigurationRepository> logger,
        IOptions<KeygenOptions> keygenOptions)
    {
        _logger = logger;
        // The options value is captured once here, and every build reads from this instance.
        _keygenOptions = keygenOptions.Value;
    }

    public LicenseServiceConfiguration GetLicenseServiceConfiguration()
    {
        // Fast path without the lock once a configuration has been cached.
        if (_cachedConfiguration != null)
        {
            return _cachedConfiguration;
        }

        lock (_lock)
        {
            // Second check inside the lock, because a thread that waited may find another thread
            // has already built it.
            if (_cachedConfiguration != null)
            {
                return _cachedConfiguration;
            }

            var configurationDictionary = new Dictionary<string, string>
            {
                { "KeygenAPIURL", _keygenOptions.APIURL },
                { "KeygenAPIURL2", _keygenOptions.APIURL2 },
                { "KeygenAPIVersion", _keygenOptions.APIVersion },
                { "KeygenAccount", _keygenOptions.Account },
                { "KeygenProduct", _keygenOptions.Product },
                { "KeygenUserAgent", _keygenOptions.UserAgent },
                { "KeygenLogger", _keygenOptions.Logger }
            };

            // Null and empty strings both count as missing. For example, an empty Product and
            // Logger give the keys KeygenProduct and KeygenLogger.
            var missingKeys = configurationDictionary
                .Where(kvp => string.IsNullOrEmpty(kvp.Value))
                .Select(kvp => kvp.Key)
                .ToList();

            if (missingKeys.Any())
            {
                _logger.LogError($"License service configuration is incomplete. Missing keys: {string.Join(", ", missingKeys)}");
                // Throwing leaves _cachedConfiguration null, so the next call validates again.
                throw new LicenseConfigurationException(missingKeys);
            }

            _cachedConfiguration = new LicenseServiceConfiguration
            {
                KeygenAPIURL = configurationDictionary["KeygenAPIURL"],
                KeygenAPIURL2 = configurationDictionary["KeygenAPIURL2"],
                KeygenAPIVersion = configurationDictionary["KeygenAPIVersion"],
                KeygenAccount = configurationDictionary["KeygenAccount"],
                KeygenProduct = configurationDictionary["KeygenProduct"],
                KeygenUserAgent = configurationDictionary["KeygenUserAgent"],
                KeygenLogger = configurationDictionary["KeygenLogger"]
            };

            _logger.LogInformation("License service configuration retrieved and cached successfully.");
            return _cachedConfiguration;
        }
    }
}
