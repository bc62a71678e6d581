using System.Text.Json;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Writes siteInfo.json and scanInfo.json into the scan's DirectoryPath. Failures are logged and
/// never thrown to the caller.
/// </summary>
public class ScanResultsHelper
{
    private readonly ILogger<ScanResultsHelper> _logger;

    public ScanResultsHelper(ILogger<ScanResultsHelper> logger)
    {
        _logger = logger;
    }

    public void SerializeScanResultToJson(ScanResult scanResult)
    {
        // A missing directory is logged and skipped, so callers get no signal beyond the log.
        if (scanResult == null || string.IsNullOrEmpty(scanResult.DirectoryPath))
        {
            _logger.LogError("ScanResult or DirectoryPath is null or empty.");
            return;
        }

        try
        {
            var directory = scanResult.DirectoryPath;

            // Ensure the directory exists
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                _logger.LogInformation("Created directory {Directory}", LogPath.Shorten(directory));
            }

            // File paths
            var siteInfoFilePath = Path.Combine(directory, "siteInfo.json");
            var scanInfoFilePath = Path.Combine(directory, "scanInfo.json");

            // 1. Generate siteInfo.json payload (Site, Project, and DesktopAppVersion)
            var siteInfoPayload = new
            {
                Site = scanResult.Site ?? "",
                Project = scanResult.Project ?? "",
                DesktopAppVersion = scanResult.DesktopAppVersion ?? "Unknown"
            };
            // Null fields become empty strings, and a missing version becomes "Unknown", so
            // readers always find all three keys.
            var siteInfoJson = JsonSerializer.Serialize(
                siteInfoPayload,
                new JsonSerializerOptions { WriteIndented = true });

            // 2. Generate scanInfo.json payload (The full ScanResult object)
            var scanInfoJson = JsonSerializer.Serialize(
                scanResult,
                new JsonSerializerOptions { WriteIndented = true });

            // Atomically write both files so readers never see partial content
            // Write to .tmp first, then rename to final filename
            WriteTextToFileAtomically(siteInfoFilePath, siteInfoJson);
            // siteInfo is written before scanInfo. If the second write fails, the first file
            // stays, so the pair can be out of step.
            WriteTextToFileAtomically(scanInfoFilePath, scanInfoJson);

            _logger.LogInformation("Successfully wrote scan data to {Directory}", LogPath.Shorten(directory));
        }
        catch (Exception ex)
        {
            // Exceptions, including those rethrown by the atomic write, end here, so this method
            // never throws after its null check.
            _logger.LogError(ex, "Error writing scan JSON to {Directory}", scanResult.DirectoryPath);
        }
    }

    /// <summary>
    /// Atomically writes text to a file by first writing to a temporary file,
    /// then renaming it to the final filename. This prevents readers from seeing
    /// incomplete JSON files during the write operation.
    /// </summary>
    /// <param name="filePath">The target file path</param>
    /// <param name="content">The text content to write</param>
    private void WriteTextToFileAtomically(string filePath, string content)
    {
        // Get the temporary file path (append ".tmp" to the filename)
        var tempFilePath = filePath + ".tmp";

        // The temp file sits beside the target, so the overwriting move stays on one volume and
        // replaces the target whole. A reader sees either the old file or the new one, never a
        // half-written file.
        try
        {
            // Write to the temporary file first
            File.WriteAllText(tempFilePath, content, new System.Text.UTF8Encoding(false));

            // Replace the target file if it exists, or rename the temp file
            File.Move(tempFilePath, filePath, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write atomically to {FilePath}", filePath);

            // Try to clean up the temp file if it exists
            if (File.Exists(tempFilePath))
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }

            // The error is rethrown after cleanup so the caller's catch logs it too.
            throw;
        }
    }
}
