using Serilog;
using System.Runtime.InteropServices;
using System.Text;
using TeldeVia.Core.Models;
using TeldeVia.Core.Scanning;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Factory for creating the appropriate file scanner based on the operating system.
/// Provides a unified, cross-platform API for file scanning capabilities with automatic
/// platform detection and scanner selection.
/// </summary>
public static class FileScannerFactory
{
    /// <summary>
    /// Creates the appropriate file scanner based on the current operating system.
    /// </summary>
    /// <param name="logger">Serilog logger instance for observability</param>
    /// <param name="connectionString">DuckDB database connection string</param>
    /// <param name="scanId">Unique identifier for this scan operation</param>
    /// <param name="scanTask">Task configuration for the scan</param>
    /// <param name="totalDataSizeBytes">Expected total data size for progress reporting</param>
    /// <param name="includeRelativePath">Whether to include relative paths in results</param>
    /// <param name="includeFileName">Whether to include file/directory names in results</param>
    /// <param name="includeOwnerInfo">Whether to include ownership information in results</param>
    /// <param name="safeMode">Optional safe-mode settings passed to the scanner</param>
    /// <returns>Platform-specific file scanner instance</returns>
    /// <exception cref="PlatformNotSupportedException">Thrown when the current platform is not supported</exception>
    public static IFileScanner Create(
        ILogger logger,
        string connectionString,
        int scanId,
        ScanTask scanTask,
        long totalDataSizeBytes,
        bool includeRelativePath = true,
        bool includeFileName = true,
        bool includeOwnerInfo = true,
        SafeModeOptions? safeMode = null)
    {
        // Arguments are validated before platform detection so bad input fails the same way on
        // every host.
        if (logger == null)
        {
            throw new ArgumentNullException(nameof(logger));
        }

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("Connection string cannot be null or empty", nameof(connectionString));
        }

        if (scanTask == null)
        {
            throw new ArgumentNullException(nameof(scanTask));
        }

        var supportInfo = GetSupportInfo();
        logger.Information("FileScannerFactory: Creating scanner for platform: {Platform}", supportInfo.PlatformName);
        logger.Information("FileScannerFactory: Runtime identifier: {RuntimeIdentifier}", RuntimeInformation.RuntimeIdentifier);

        // Unsupported hosts, including macOS, fail here with the support message plus OS and
        // runtime identifiers.
        if (!supportInfo.CanCreateScanner)
        {
            var platformInfo = $"OS: {Environment.OSVersion}, Runtime: {RuntimeInformation.RuntimeIdentifier}";
            logger.Error("FileScannerFactory: Unsupported platform detected: {PlatformInfo}", platformInfo);
            throw new PlatformNotSupportedException($"{supportInfo.Message} {platformInfo}");
        }

        // The branches below must match the supported platforms in GetSupportInfo; a platform
        // marked creatable with no branch here reaches the final throw.
        if (OperatingSystem.IsWindows())
        {
            logger.Information("FileScannerFactory: Creating WindowsFileScanner");
            return new WindowsFileScanner(
                logger,
                connectionString,
                scanId,
                scanTask,
                totalDataSizeBytes,
                includeRelativePath,
                includeFileName,
                includeOwnerInfo,
                safeMode);
        }

        if (OperatingSystem.IsLinux())
        {
            logger.Information("FileScannerFactory: Creating LinuxFileScanner");
            return new LinuxFileScanner(
                logger,
                connectionString,
                scanId,
                scanTask,
                totalDataSizeBytes,
                includeRelativePath,
                includeFileName,
                includeOwnerInfo,
                safeMode);
        }

        throw new PlatformNotSupportedException(
            "File scanner support metadata is inconsistent with runtime platform detection.");
    }

    /// <summary>
    /// Gets information about the current platform file scanning support.
    /// </summary>
    /// <returns>Detailed platform support information and capabilities</returns>
    public static FileScannerSupportInfo GetSupportInfo()
    {
        // The single source of platform support; Create, IsPlatformSupported, GetScannerName and
        // GetImplementationStatus all derive from it.
        if (OperatingSystem.IsWindows())
        {
            return new FileScannerSupportInfo(
                "Windows",
                nameof(WindowsFileScanner),
                FileScannerSupportLevel.ProductionReady,
                "Windows file assessment is production-ready.");
        }

        if (OperatingSystem.IsLinux())
        {
            return new FileScannerSupportInfo(
                "Linux",
                nameof(LinuxFileScanner),
                FileScannerSupportLevel.Preview,
                "Linux file assessment is available in preview. Owner resolution, extended attributes, and some filesystem-specific behaviors are still limited.");
        }

        if (OperatingSystem.IsMacOS())
        {
            return new FileScannerSupportInfo(
                "macOS",
                null,
                FileScannerSupportLevel.Unsupported,
                "macOS file assessment is not available yet. The CLI can be published for macOS, but the assess-files command is not ready on that platform.");
        }

        // Any other OS is reported by its PlatformID name with no scanner.
        return new FileScannerSupportInfo(
            Environment.OSVersion.Platform.ToString(),
            null,
            FileScannerSupportLevel.Unsupported,
            "File scanning is not supported on this platform.");
    }

    /// <summary>
    /// Gets detailed platform information for debugging and support purposes.
    /// </summary>
    /// <returns>Multi-line string with platform details</returns>
    public static string GetPlatformInfo()
    {
        var supportInfo = GetSupportInfo();
        var info = new StringBuilder();
        info.AppendLine($"Operating System: {Environment.OSVersion}");
        info.AppendLine($"Runtime Identifier: {RuntimeInformation.RuntimeIdentifier}");
        info.AppendLine($"Framework Description: {RuntimeInformation.FrameworkDescription}");
        info.AppendLine($"Process Architecture: {RuntimeInformation.ProcessArchitecture}");
        info.AppendLine($"OS Architecture: {RuntimeInformation.OSArchitecture}");
        info.AppendLine($"Available Scanner: {supportInfo.ScannerName ?? "None"}");
        info.AppendLine($"Support Level: {GetImplementationStatus()}");
        info.AppendLine($"Notes: {supportInfo.Message}");

        return info.ToString();
    }

    /// <summary>
    /// Checks if file scanning is supported on the current platform.
    /// </summary>
    /// <returns>True if file scanning is supported, false otherwise</returns>
    public static bool IsPlatformSupported()
    {
        return GetSupportInfo().CanCreateScanner;
    }

    /// <summary>
    /// Gets the recommended scanner class name for the current platform.
    /// </summary>
    /// <returns>Scanner class name or null if unsupported</returns>
    public static string? GetScannerName()
    {
        return GetSupportInfo().ScannerName;
    }

    /// <summary>
    /// Gets the implementation status for the current platform.
    /// </summary>
    /// <returns>Implementation status description</returns>
    public static string GetImplementationStatus()
    {
        // Any level other than the two named maps to "Not Supported".
        return GetSupportInfo().SupportLevel switch
        {
            FileScannerSupportLevel.ProductionReady => "Production Ready",
            FileScannerSupportLevel.Preview => "Preview",
            _ => "Not Supported"
        };
    }
}
