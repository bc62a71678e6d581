/*
 * macOS version of UnixFileScanner. It forwards all settings to the base constructor and answers
 * each platform question with an expression on the path string, making no system calls.
 */
using Serilog;
using TeldeVia.Core.Models;
using TeldeVia.Core.Scanning;

namespace TeldeVia.DataCollection.File;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacFileScanner : UnixFileScanner
{
    /// <summary>
    /// Scanning behaviour comes from UnixFileScanner; the overrides below give no owner, skip
    /// /dev and mark dot-names hidden.
    /// </summary>
    public MacFileScanner(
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
        _logger.Information("MacFileScanner initialized");
    }

    protected override string? GetFileOwner(string fullPath) => null;

    /// <summary>
    /// The comparison is ordinal and so case-sensitive, unlike the Linux scanner. "/dev/", "/dev"
    /// and "/dev/disk0" are excluded, while "/devices" and "/DEV" are not.
    /// </summary>
    protected override bool ShouldExcludeFileSystem(string path) =>
        path.TrimEnd('/') == "/dev" || path.StartsWith("/dev/", StringComparison.Ordinal);

    /// <summary>
    /// Unlike the Linux version, a directory gets only Directory, without Normal. A file gets
    /// Normal, and either one also gets Hidden for a name like ".profile".
    /// </summary>
    protected override System.IO.FileAttributes GetExtendedAttributes(string fullPath, bool isDirectory) =>
        (isDirectory ? System.IO.FileAttributes.Directory : System.IO.FileAttributes.Normal)
        | (System.IO.Path.GetFileName(fullPath).StartsWith('.') ? System.IO.FileAttributes.Hidden : 0);
}
