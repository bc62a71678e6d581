using System.Text;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Static path and file helpers for per-scan folders; every path is derived from ApplicationPaths,
/// so no state is kept here.
/// </summary>
public static class ScanPathHelper
{
    /// <summary>
    /// Public so callers can match warnings recorded for a partial VMware handoff by their prefix;
    /// changing the text breaks that matching.
    /// </summary>
    public const string VmwarePartialHandoffWarningPrefix =
        "VMware directory handoff recovered partially by copying";

    /// <summary>
    /// Thin wrapper over VmwareDirectoryRecovery.FinalizeAsync; the move delegate is passed through
    /// unchanged so callers can supply their own move strategy.
    /// </summary>
    public static Task<string> FinalizeVmwareDirectoryAsync(
        string source,
        string destination,
        ScanResult result,
        ILogger logger,
        Func<string, string, Task<string>> move,
        CancellationToken cancellationToken = default)
    {
        return VmwareDirectoryRecovery.FinalizeAsync(
            source,
            destination,
            result,
            logger,
            move,
            cancellationToken);
    }

    /// <summary>
    /// Delegates to VmwarePayloadGuard, which decides from the directory itself whether the VMware
    /// checks apply.
    /// </summary>
    public static void ValidateVmwarePayload(string directory)
    {
        VmwarePayloadGuard.ValidateIfVmware(directory);
    }
    /// <summary>
    /// Base scan path for reading/writing data
    /// Uses configured path from ApplicationPaths (platform-aware)
    /// </summary>
    public static string BasePath => ApplicationPaths.BaseDataPath;

    /// <summary>
    /// Base path for scan-in-progress folders
    /// </summary>
    public static string CollectBasePath => ApplicationPaths.CollectBasePath;

    /// <summary>
    /// Base path for collected scan data
    /// </summary>
    public static string CollectedBasePath => ApplicationPaths.CollectedPath;

    /// <summary>
    /// Base path for reviewed scan concepts
    /// </summary>
    public static string ReviewedBasePath => ApplicationPaths.ReviewedPath;

    /// <summary>
    /// Base path for uploaded/sent data
    /// </summary>
    public static string UploadedBasePath => ApplicationPaths.UploadedPath;

    /// <summary>
    /// Gets the collection path for a specific scan type
    /// </summary>
    public static string GetCollectPath(string scanType)
    {
        return Path.Combine(CollectBasePath, scanType);
    }

    /// <summary>
    /// Gets the collected path for a specific scan type
    /// </summary>
    public static string GetCollectedPath(string scanType)
    {
        return Path.Combine(CollectedBasePath, scanType);
    }

    /// <summary>
    /// Creates scan paths for a new scan operation
    /// </summary>
    public static ScanPaths CreateScanPaths(string baseStoragePath, string timestamp, string scanType, string licenseName, string siteName, string projectName)
    {
        var scanName = GenerateScanFolderName(timestamp, scanType, licenseName, siteName, projectName);

        return new ScanPaths
        {
            DataCollectionPath = Path.Combine(CollectBasePath, scanType, scanName),
            DataInsightsPath = Path.Combine(CollectedBasePath, scanType, scanName),
            ScanType = scanType,
            Timestamp = timestamp,
            ScanName = scanName
        };
    }

    /// <summary>
    /// Example: "20240101_120000", "Vmware", "Acme", "", "Lab" gives
    /// "20240101_120000_Vmware_Acme_Lab". Blank optional parts are left out, so there is no doubled
    /// underscore. The timestamp and scan type are joined unsanitised and must already be valid in
    /// a file name.
    /// </summary>
    private static string GenerateScanFolderName(string timestamp, string scanType, string licenseName, string siteName, string projectName)
    {
        var parts = new List<string> { timestamp, scanType };

        if (!string.IsNullOrWhiteSpace(licenseName))
            parts.Add(SanitizeForPath(licenseName));

        if (!string.IsNullOrWhiteSpace(siteName))
            parts.Add(SanitizeForPath(siteName));

        if (!string.IsNullOrWhiteSpace(projectName))
            parts.Add(SanitizeForPath(projectName));

        return string.Join("_", parts);
    }

    /// <summary>
    /// Each run of invalid file-name characters becomes a single "_" because empty pieces are
    /// dropped. For example "A/B:C" gives "A_B_C". A name made only of invalid characters comes out
    /// empty, yet it is still added to the parts list.
    /// </summary>
    private static string SanitizeForPath(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        // Remove apostrophes
        input = input.Replace("'", string.Empty, StringComparison.Ordinal);

        // The invalid set comes from the platform, so the same name can sanitise differently on
        // Windows and on Unix.
        var invalidChars = Path.GetInvalidFileNameChars();
        return string.Join("_", input.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Ensures directory exists, creating it if necessary
    /// </summary>
    public static void EnsureDirectoryExists(string path)
    {
        // CreateDirectory already succeeds when the folder exists; the Exists check only skips
        // that call.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Ensures a scan collection directory exists
    /// </summary>
    public static void EnsureCollectionDirectoryExists(string dataCollectionPath)
    {
        EnsureDirectoryExists(dataCollectionPath);
    }

    /// <summary>
    /// Writes a file to specified directory
    /// </summary>
    public static async Task WriteFileAsync(string directory, string fileName, string content)
    {
        EnsureDirectoryExists(directory);
        var filePath = Path.Combine(directory, fileName);
        // UTF-8 without a byte order mark, so JSON readers do not see a leading BOM. Any existing
        // file is overwritten.
        await File.WriteAllTextAsync(filePath, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// Writes a file to the specified directory (sync overload)
    /// </summary>
    public static void WriteFile(string directory, string fileName, string content)
    {
        EnsureDirectoryExists(directory);
        var filePath = Path.Combine(directory, fileName);
        File.WriteAllText(filePath, content, new UTF8Encoding(false));
    }


    /// <summary>
    /// Alias for WriteFile used by legacy code
    /// </summary>
    public static void WriteScanResultFile(string directory, string fileName, string content)
    {
        WriteFile(directory, fileName, content);
    }

    /// <summary>
    /// Writes JSON data to all scan type folders in the root directory
    /// Structure: rootDirectory/ScanType/*/fileName
    /// </summary>
    public static async Task WriteJsonToScanFoldersAsync(
        string rootDirectory,
        string fileName,
        string jsonData,
        CancellationToken cancellationToken = default)
    {
        // A missing root means there are no scans yet, so this is a no-op rather than an error.
        if (!Directory.Exists(rootDirectory))
        {
            return;
        }

        // Iterate through scan type folders
        foreach (var scanTypeDir in Directory.GetDirectories(rootDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Iterate through scan instance folders within each scan type
            foreach (var scanInstanceDir in Directory.GetDirectories(scanTypeDir))
            {
                // Cancellation is checked between writes, so files written before cancellation
                // stay in place.
                cancellationToken.ThrowIfCancellationRequested();

                await WriteFileAsync(scanInstanceDir, fileName, jsonData);
            }
        }
    }

    /// <summary>
    /// Moves scan data from data_collect to data_collected if successful
    /// Returns the final path (either collected or collect if move failed)
    /// </summary>
    public static async Task<string> MoveToCollectedAsync(string dataCollectionPath, string dataInsightsPath, bool isSuccessful, bool moveOnSuccess)
    {
        return await Task.Run(() =>
        {
            // If source scan data path doesn't exist, return early
            if (!Directory.Exists(dataCollectionPath))
            {
                return dataCollectionPath; // Nothing to move, just return original path
            }

            if (!isSuccessful)
            {
                return dataCollectionPath; // Don't move unsuccessful scans
            }

            // Move if successful AND configured to move
            if (isSuccessful && moveOnSuccess)
            {
                string result;
                try
                {
                    // Ensure destination parent directory exists
                    var dataInsightsParent = Path.GetDirectoryName(dataInsightsPath);
                    // Directory.Move needs the destination's parent to exist, but the destination
                    // itself must not exist, or the move throws and the data stays at the collect
                    // path.
                    if (!string.IsNullOrEmpty(dataInsightsParent))
                    {
                        EnsureDirectoryExists(dataInsightsParent);
                    }

                    Directory.Move(dataCollectionPath, dataInsightsPath);
                    result = dataInsightsPath;
                }
                catch
                {
                    // If move fails, keep at collect path
                    result = dataCollectionPath;
                }
                return result;
            }

            return dataCollectionPath;
        });
    }

    [Obsolete("Use MoveToCollectedAsync instead")]
    public static async Task<string> FinalizeScanDirectoryAsync(string dataCollectionPath, string dataInsightsPath, bool isSuccessful, bool moveOnSuccess)
    {
        return await MoveToCollectedAsync(dataCollectionPath, dataInsightsPath, isSuccessful, moveOnSuccess);
    }

    /// <summary>
    /// Deletes a directory if it exists
    /// </summary>
    public static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Asynchronously deletes a directory recursively if it exists
    /// </summary>
    public static async Task DeleteDirectoryRecursiveAsync(string path, int maxRetries = 5, int delayMs = 500, CancellationToken cancellationToken = default)
    {
        await Task.Run(() =>
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Returns only the two folder paths from CreateScanPaths.
    /// </summary>
    public static ScanPathInfo PrepareScanPaths(string baseStoragePath, string timestamp, string scanType, string licenseName, string site, string project)
    {
        var paths = CreateScanPaths(baseStoragePath, timestamp, scanType, licenseName, site, project);
        return new ScanPathInfo(paths.DataCollectionPath, paths.DataInsightsPath);
    }
}

/// <summary>
/// Represents scan paths for both in-progress and completed scans
/// </summary>
public class ScanPaths
{
    public string DataCollectionPath { get; set; } = string.Empty;
    public string DataInsightsPath { get; set; } = string.Empty;
    public string ScanType { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
    public string ScanName { get; set; } = string.Empty;
}

public record ScanPathInfo(string DataCollectionPath, string DataInsightsPath);
