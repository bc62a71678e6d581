using Serilog;
using TeldeVia.Core.Models;
using TeldeVia.Core.Scanning;

namespace TeldeVia.DataCollection.File;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacFileScanner : UnixFileScanner
{
    /// <summary>
    /// Adds no overrides, so all scanning behaviour comes from UnixFileScanner. Only the startup
    /// log line sets it apart from the base.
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
}
