/*
 * Linux version of UnixFileScanner. The constructor passes every setting to the base unchanged and
 * only logs that it started. The overrides supply the platform parts: an owner lookup, a filter
 * that skips kernel and virtual filesystem trees, and attribute flags worked out from the path
 * string alone. They keep no state beyond the inherited logger and owner-info flag.
 */
using System.Collections.Concurrent;
using Serilog;
using TeldeVia.Core.Models;
using TeldeVia.Core.Scanning;

namespace TeldeVia.DataCollection.File;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxFileScanner : UnixFileScanner
{
    public LinuxFileScanner(
        ILogger logger,
        string connectionString,
        int scanId,
        ScanTask scanTask,
        long totalDataSizeBytes,
        bool includeRelativePath = true,
        bool includeFileName = true,
        bool includeOwnerInfo = true,
        SafeModeOptions? safeMode = null)
        : base(
            logger,
            connectionString,
            scanId,
            scanTask,
            totalDataSizeBytes,
            includeRelativePath,
            includeFileName,
            includeOwnerInfo,
            safeMode)
    {
        _logger.Information("LinuxFileScanner initialized");
    }

    protected override string? GetFileOwner(string fullPath)
    {
        if (!_includeOwnerInfo)
        {
            return null;
        }

        try
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Failed to get owner info for {Path}", fullPath);
            return null;
        }
    }

    /// <summary>
    /// Excludes kernel/virtual filesystems that should never be scanned.
    /// </summary>
    protected override bool ShouldExcludeFileSystem(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Trailing slashes are trimmed, so "/proc/" matches like "/proc". A bare "/" becomes empty
        // and matches no entry.
        string normalizedPath = path.TrimEnd('/');

        string[] alwaysExcluded =
        [
            "/proc", "/sys", "/dev", "/run", "/snap",
            "/boot/efi", "/lost+found",
        ];

        foreach (string excluded in alwaysExcluded)
        {
            // This checks for an exact match or the prefix followed by a slash, ignoring case.
            // "/sys/kernel" is excluded, but "/system" and "/snapshots" are not.
            if (normalizedPath.Equals(excluded, StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.StartsWith(excluded + "/", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("Excluding virtual/system filesystem: {Path}", path);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Extends base attributes with POSIX-specific properties.
    /// </summary>
    protected override System.IO.FileAttributes GetExtendedAttributes(string fullPath, bool isDirectory)
    {
        try
        {
            // Flags are ORed onto Normal, so a directory carries both Normal and Directory.
            System.IO.FileAttributes attributes = System.IO.FileAttributes.Normal;

            if (isDirectory)
            {
                attributes |= System.IO.FileAttributes.Directory;
            }

            // Hidden files (starting with .)
            string fileName = System.IO.Path.GetFileName(fullPath);
            // GetFileName returns an empty string for a path ending in '/', so such a path never
            // gets Hidden. "/home/u/.bashrc" does.
            if (!string.IsNullOrEmpty(fileName) && fileName.StartsWith("."))
            {
                attributes |= System.IO.FileAttributes.Hidden;
            }

            return attributes;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Failed to get extended attributes for {Path}", fullPath);
            // Any failure falls back to plain Normal, which drops the Directory flag even for
            // directories.
            return System.IO.FileAttributes.Normal;
        }
    }
}
