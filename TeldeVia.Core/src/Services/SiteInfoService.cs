/*
 * Persists the site and project pick lists to one JSON file under the private application path,
 * and writes the per-scan siteInfo.json and scanInfo.json files into scan directories. Every
 * public method holds the same AsyncLock, so one load or save runs at a time per instance, even
 * when the saves target different directories. Loading turns a missing, empty, non-object or
 * unparsable file into SiteConfiguration.Empty, and for the last three it also tries to rewrite
 * the file in the empty state. All writes go through a temp-file-then-replace helper.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Utils;

namespace TeldeVia.Core.Services;

/// <summary>
/// Service for managing configuration data and scan results.
/// </summary>
public class SiteInfoService : ISiteInfoService, IDisposable
{
    /// <summary>
    /// The same name is used for the configuration file and for the legacy file written into each
    /// scan directory.
    /// </summary>
    private const string ConfigurationFileName = "siteInfo.json";
    private readonly ILogger<SiteInfoService> _logger;
    private readonly string _configurationPath;
    /// <summary>
    /// One lock for the whole instance guards both the configuration file and the scan-directory
    /// writes.
    /// </summary>
    private readonly AsyncLock _lock = new();
    private static readonly JsonSerializerOptions JsonOptions = JsonDefaults.Options;

    public SiteInfoService(ILogger<SiteInfoService> logger)
        : this(logger, Path.Join(Helpers.ApplicationPaths.PrivatePath, ConfigurationFileName))
    {
    }

    /// <summary>
    /// Accepts any non-blank path; its directory is created lazily by EnsureDirectoryExists rather
    /// than here.
    /// </summary>
    internal SiteInfoService(ILogger<SiteInfoService> logger, string configurationPath)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configurationPath = !string.IsNullOrWhiteSpace(configurationPath)
            ? configurationPath
            : throw new ArgumentException("Configuration path cannot be null or empty.", nameof(configurationPath));
    }

    /// <summary>
    /// Loads configuration data from the configuration file.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Loaded configuration data.</returns>
    public async Task<SiteConfiguration> LoadConfigurationAsync(CancellationToken ct = default)
    {
        // The lock is taken before the try block, so a cancellation while waiting for it reaches
        // the caller instead of being turned into an empty result; the reset writes below also run
        // while it is held.
        await using var lockScope = await _lock.LockAsync(ct).ConfigureAwait(false);
        SiteConfiguration result;
        try
        {
            EnsureDirectoryExists();

            // The directory is created, but a missing file is not, so the first save creates it.
            if (!File.Exists(_configurationPath))
            {
                _logger.LogDebug("Configuration file not found: {Path}", _configurationPath);
                return SiteConfiguration.Empty;
            }

            var json = await File.ReadAllTextAsync(_configurationPath, ct).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(json))
            {
                _logger.LogWarning(
                    "Configuration file is empty: {Path}. Resetting to an empty configuration.",
                    _configurationPath);
                await TryResetConfigurationFileAsync(ct).ConfigureAwait(false);
                result = SiteConfiguration.Empty;
            }
            else
            {
                // The document is disposed when this block ends, which is fine because
                // ParseConfiguration copies everything it needs into new lists and strings.
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                // Valid JSON such as [] or "x" parses without error but cannot hold the expected
                // properties, so it is treated like a corrupt file.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    _logger.LogWarning(
                        "Configuration file root is {RootKind} instead of an object: {Path}. Resetting to an empty configuration.",
                        root.ValueKind,
                        _configurationPath);
                    await TryResetConfigurationFileAsync(ct).ConfigureAwait(false);
                    result = SiteConfiguration.Empty;
                }
                else
                {
                    result = ParseConfiguration(root);
                }
            }
        }
        catch (JsonException jsonEx)
        {
            // Covers syntax errors such as a truncated file; unlike the I/O case below, the file
            // is overwritten with the empty configuration.
            _logger.LogWarning(jsonEx,
                "Failed to parse configuration file: {Path}. Resetting to an empty configuration. {Message}",
                _configurationPath,
                jsonEx.Message);
            _logger.LogDebug(jsonEx, "Detailed parse failure for configuration file: {Path}", _configurationPath);
            await TryResetConfigurationFileAsync(ct).ConfigureAwait(false);
            result = SiteConfiguration.Empty;
        }
        catch (Exception ex)
        {
            // Any other failure, including I/O errors or cancellation during the read, yields an
            // empty configuration without touching the file.
            _logger.LogError(ex, "Failed to load configuration from: {Path}", _configurationPath);
            result = SiteConfiguration.Empty;
        }

        return result;
    }

    /// <summary>
    /// Saves configuration data to the configuration file.
    /// </summary>
    /// <param name="config">Configuration data to save.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task SaveConfigurationAsync(SiteConfiguration config, CancellationToken ct = default)
    {
        // Unlike loading, failures here are logged and rethrown to the caller.
        await using var lockScope = await _lock.LockAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureDirectoryExists();
            await WriteConfigurationFileAsync(config, ct).ConfigureAwait(false);
            _logger.LogInformation("Successfully saved configuration to: {Path}", LogPath.Shorten(_configurationPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save configuration to: {Path}", _configurationPath);
            throw;
        }
    }

    /// <summary>
    /// Saves scan result information to both siteInfo.json (for backward compatibility) and scanInfo.json (new format).
    /// </summary>
    /// <param name="scanResult">Scan result to be saved.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task SaveScanResultAsync(ScanResult scanResult, CancellationToken ct = default)
    {
        var directory = scanResult.DirectoryPath;
        // A failed scan with no directory is only logged: nothing is written and the lock is never
        // taken.
        if (!scanResult.IsSuccessful && string.IsNullOrWhiteSpace(directory))
        {
            _logger.LogInformation(
                "Saved pre-auth scan attempt for {Module}:{Target} with message: {Message}",
                scanResult.ScanType ?? "Unknown",
                scanResult.Device ?? scanResult.Site ?? "Unknown",
                scanResult.ScanMessage ?? "Failed");
            return;
        }

        // A failed scan that does have a directory falls through and is written like a successful
        // one.
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("ScanResult.DirectoryPath cannot be null or empty for successful scans", nameof(scanResult));

        _logger.LogInformation("Saving scan result to directory: {Directory}", LogPath.Shorten(directory));

        await using var lockScope = await _lock.LockAsync(ct).ConfigureAwait(false);
        try
        {
            // This creates the scan directory, not the configuration file's directory.
            EnsureDirectoryExists(directory);
            var siteInfoPath = Path.Combine(directory, ConfigurationFileName);
            var scanInfoPath = Path.Combine(directory, "scanInfo.json");

            // The legacy file holds only these three fields; a null site or project becomes an
            // empty string and a missing version becomes "Unknown".
            var legacySiteInfo = new
            {
                site = scanResult.Site ?? string.Empty,
                project = scanResult.Project ?? string.Empty,
                desktopAppVer = scanResult.DesktopAppVersion ?? "Unknown"
            };
            var siteInfoJson = JsonSerializer.Serialize(legacySiteInfo, JsonOptions);
            // scanInfo.json is the whole ScanResult serialized with the shared options.
            var scanInfoJson = JsonSerializer.Serialize(scanResult, JsonOptions);

            // Each file is replaced atomically on its own, but not the pair: if the second write
            // fails, the new siteInfo.json stays in place and the exception is rethrown.
            await WriteFileAtomicallyAsync(siteInfoPath, siteInfoJson, ct).ConfigureAwait(false);
            await WriteFileAtomicallyAsync(scanInfoPath, scanInfoJson, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Successfully saved scan result files: {SiteInfoPath}, {ScanInfoPath}",
                LogPath.Shorten(siteInfoPath),
                LogPath.Shorten(scanInfoPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save scan result to directory: {Directory}", directory);
            throw;
        }
    }

    /// <summary>
    /// Saves scan data to both siteInfo.json (legacy) and scanInfo.json (new format) with the specified request parameters.
    /// </summary>
    /// <param name="request">Scan data request containing all required information.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task SaveScanDataAsync(ScanDataRequest request, CancellationToken ct = default)
    {
        _logger.LogInformation("Saving scan data to directory: {Directory}", request.DirectoryPath);

        await using var lockScope = await _lock.LockAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureDirectoryExists(request.DirectoryPath);
            var siteInfoPath = Path.Combine(request.DirectoryPath, ConfigurationFileName);
            var scanInfoPath = Path.Combine(request.DirectoryPath, "scanInfo.json");

            var legacySiteInfo = new
            {
                site = request.SafeSiteName,
                project = request.SafeProjectName,
                desktopAppVer = request.DesktopVersion
            };
            var siteInfoJson = JsonSerializer.Serialize(legacySiteInfo, JsonOptions);

            // basename is the last path segment, so "C:\scans\Run42" gives "Run42", while a path
            // ending in a separator gives an empty string.
            var scanInfo = new
            {
                licenseKey = request.LicenseKey,
                directoryPath = request.DirectoryPath,
                basename = Path.GetFileName(request.DirectoryPath),
                site = request.SafeSiteName,
                project = request.SafeProjectName,
                desktopAppVer = request.DesktopVersion,
                scanType = request.ScanType,
                scanVersion = request.ScanVersion,
                scanSuccess = request.IsSuccessful,
                device = request.Device,
                scanDetails = request.ScanDetails
            };
            var scanInfoJson = JsonSerializer.Serialize(scanInfo, JsonOptions);

            await WriteFileAtomicallyAsync(siteInfoPath, siteInfoJson, ct).ConfigureAwait(false);
            await WriteFileAtomicallyAsync(scanInfoPath, scanInfoJson, ct).ConfigureAwait(false);

            _logger.LogInformation("Successfully saved scan data to directory: {Directory}", request.DirectoryPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save scan data to directory: {Directory}", request.DirectoryPath);
            throw;
        }
    }

    private void EnsureDirectoryExists(string? directoryPath = null)
    {
        // With no argument the configuration file's directory is used; a bare file name yields an
        // empty directory name, and nothing is created.
        var dir = directoryPath ?? Path.GetDirectoryName(_configurationPath);
        if (string.IsNullOrEmpty(dir)) return;

        if (!Directory.Exists(dir))
        {
            // CreateDirectory also creates any missing parent directories.
            Directory.CreateDirectory(dir);
            _logger.LogDebug("Created directory: {Directory}", dir);
        }
    }

    public void Dispose()
    {
        _lock?.Dispose();
    }

    /// <summary>
    /// Builds the configuration from lists and last selections; a property of the wrong type is
    /// treated as absent rather than failing the load.
    /// </summary>
    private SiteConfiguration ParseConfiguration(JsonElement root)
    {
        var siteNames = ReadStringList(root, "siteNames");
        var projectNames = ReadStringList(root, "projectNames");

        var lastSite = ReadOptionalString(root, "lastSite");
        var lastProject = ReadOptionalString(root, "lastProject");

        // Backward compatibility: migrate or derive from legacy index properties
        if (string.IsNullOrWhiteSpace(lastSite) &&
            TryReadLegacyIndex(root, "siteLastIndex", out var siteIndex) &&
            siteIndex >= 0 && siteIndex < siteNames.Count)
        {
            // Example: no lastSite, siteLastIndex "1" and siteNames ["A","B"] gives lastSite "B";
            // an index of 5 leaves it null. The index is applied to the filtered list, so skipped
            // blank or non-string entries shift the positions.
            lastSite = siteNames[siteIndex];
        }

        if (string.IsNullOrWhiteSpace(lastProject) &&
            TryReadLegacyIndex(root, "projectLastIndex", out var projIndex) &&
            projIndex >= 0 && projIndex < projectNames.Count)
        {
            lastProject = projectNames[projIndex];
        }

        return new SiteConfiguration(siteNames, projectNames, lastSite, lastProject);
    }

    private static List<string> ReadStringList(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var prop)) return new List<string>();
        // An array keeps only non-blank strings, so ["a", 3, " ", "b"] becomes ["a","b"] and
        // duplicates are kept; a lone string becomes a one-item list; any other kind gives an
        // empty list.
        return prop.ValueKind switch
        {
            JsonValueKind.Array => prop.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList(),
            JsonValueKind.String => ReadSingleString(prop),
            _ => new List<string>()
        };
    }

    private static List<string> ReadSingleString(JsonElement property)
    {
        var s = property.GetString();
        return !string.IsNullOrWhiteSpace(s) ? new List<string> { s } : new List<string>();
    }

    /// <summary>
    /// Blank strings map to null, so the empty strings written by WriteConfigurationFileAsync read
    /// back as null selections.
    /// </summary>
    private static string? ReadOptionalString(JsonElement root, string propertyName)
    {
        return root.TryGetProperty(propertyName, out var prop) &&
               prop.ValueKind == JsonValueKind.String &&
               prop.GetString() is { } value &&
               !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private static bool TryReadLegacyIndex(JsonElement root, string propertyName, out int value)
    {
        value = 0;
        if (!root.TryGetProperty(propertyName, out var prop))
            return false;

        // Both "2" and 2 are accepted; a number that is not a 32-bit integer, such as 1.5 or
        // 30000000000, returns false and the index is ignored.
        return prop.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(prop.GetString(), out value),
            JsonValueKind.Number => prop.TryGetInt32(out value),
            _ => false
        };
    }

    /// <summary>
    /// Failures are swallowed so the load can still return an empty configuration; only
    /// out-of-memory and stack-overflow errors escape.
    /// </summary>
    private async Task TryResetConfigurationFileAsync(CancellationToken ct)
    {
        try
        {
            EnsureDirectoryExists();
            await WriteConfigurationFileAsync(SiteConfiguration.Empty, ct).ConfigureAwait(false);
            _logger.LogDebug("Reset malformed configuration file to empty state: {Path}", _configurationPath);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This filter matches only a cancellation requested through this token; other
            // cancellation exceptions fall to the handler below.
            _logger.LogDebug("Reset of configuration file was canceled: {Path}", _configurationPath);
        }
        catch (Exception resetEx) when (resetEx is not OutOfMemoryException and not StackOverflowException)
        {
            _logger.LogDebug(resetEx, "Failed to reset malformed configuration file: {Path}", _configurationPath);
        }
    }

    private Task WriteConfigurationFileAsync(SiteConfiguration config, CancellationToken ct)
    {
        // New contract: no derived index properties written. Only list + last* selections.
        var legacy = new SiteInfo
        {
            siteNames = config.SiteNames.ToList(),
            projectNames = config.ProjectNames.ToList(),
            lastSite = config.LastSite ?? string.Empty,
            lastProject = config.LastProject ?? string.Empty
        };
        // Null last selections are written as empty strings, which ReadOptionalString turns back
        // into null on the next load.
        var json = JsonSerializer.Serialize(legacy, JsonOptions);
        return WriteFileAtomicallyAsync(_configurationPath, json, ct);
    }

    private static async Task WriteFileAtomicallyAsync(string filePath, string content, CancellationToken ct)
    {
        // The temp file sits beside the target so that the later Replace or Move stays in the same
        // directory.
        var tempFile = filePath + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tempFile, content, ct).ConfigureAwait(false);

            // File.Replace needs an existing destination, so the first write moves the temp file
            // into place instead; the null backup name means no backup copy is kept.
            if (File.Exists(filePath))
                File.Replace(tempFile, filePath, null);
            else
                File.Move(tempFile, filePath);
        }
        finally
        {
            // After a successful swap the temp file no longer exists; it remains only when the
            // write or swap failed, and delete errors are ignored so the original exception
            // reaches the caller.
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }
}
