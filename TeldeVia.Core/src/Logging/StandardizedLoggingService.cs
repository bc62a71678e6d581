using Serilog;
using Serilog.Context;
using Serilog.Core;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Options;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Options;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Standardized logging service with global logging for application-wide activities
/// and per-scan logging for module-specific scan operations
/// </summary>
public class StandardizedLoggingService : IDisposable
{
    /// <summary>
    /// Maps each open scan to the directory used as its log-file key; TryAdd keeps the first
    /// directory when the same scan ID is begun twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _scanIdToDirectoryMap = new();
    private ILogger? _globalLogger;
    private readonly Serilog.Core.LoggingLevelSwitch _sharedSeqLevelSwitch;
    private readonly BatchedFileSink _batchedFileSink;
    /// <summary>
    /// Starts as defaults and is replaced only by a successfully read settings file; saves rewrite
    /// this whole object, so fields other than the two toggles survive a save.
    /// </summary>
    private InsightsSettings _fileStateCache = new InsightsSettings();
    private readonly SeqOptions _seqOptions;
    private readonly string _logDirectory;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="StandardizedLoggingService"/> class
    /// </summary>
    /// <param name="seqOptions">Seq configuration options</param>
    /// <param name="sharedSeqLevelSwitch">Shared logging level switch</param>
    /// <param name="batchedFileSink">Shared batched file sink</param>
    public StandardizedLoggingService(
        IOptions<SeqOptions> seqOptions,
        Serilog.Core.LoggingLevelSwitch sharedSeqLevelSwitch,
        BatchedFileSink batchedFileSink)
    {
        _seqOptions = seqOptions.Value;
        _sharedSeqLevelSwitch = sharedSeqLevelSwitch;
        _batchedFileSink = batchedFileSink;

        // Get standardized log directory from ApplicationPaths
        try
        {
            _logDirectory = ApplicationPaths.LogsPath;
            System.IO.Directory.CreateDirectory(_logDirectory);
        }
        catch (Exception ex)
        {
            // Keep ApplicationPaths.LogsPath even though it could not be created
            _logDirectory = ApplicationPaths.LogsPath;
            // Console is used because the global logger may not be configured yet during
            // construction.
            Console.WriteLine("Warning: Could not create standardized log directory. Using ApplicationPaths.LogsPath. Error: " + ex.Message);
        }

        // Runs after _logDirectory is set, since the settings file lives in the log directory.
        LoadCachedSettings();
    }

    /// <summary>
    /// Gets the global logger for application-wide logging
    /// </summary>
    public ILogger GlobalLogger => _globalLogger ?? (_globalLogger = Serilog.Log.Logger);


    /// <summary>
    /// Gets whether Seq logging is currently enabled
    /// </summary>
    public bool IsSeqEnabled => _sharedSeqLevelSwitch.MinimumLevel <= Serilog.Events.LogEventLevel.Information;

    /// <summary>
    /// Creates a logging scope for a specific scan operation
    /// </summary>
    /// <param name="scanId">Unique identifier for the scan</param>
    /// <param name="scanDirectory">Directory where scan files are stored</param>
    /// <returns>Disposable scope for the scan logging context</returns>
    public IDisposable BeginScanScope(string scanId, string scanDirectory)
    {
        if (string.IsNullOrEmpty(scanId))
            throw new ArgumentException("Scan ID cannot be null or empty", nameof(scanId));
        if (string.IsNullOrEmpty(scanDirectory))
            throw new ArgumentException("Scan directory cannot be null or empty", nameof(scanDirectory));

        // Register mapping so the scan's log file can be closed when the scope ends
        _scanIdToDirectoryMap.TryAdd(scanId, scanDirectory);

        // Push Serilog context properties so all logging inside this scope carries scan metadata
        var popScanId = LogContext.PushProperty("ScanId", scanId);
        var popScanDir = LogContext.PushProperty("ScanDirectory", scanDirectory);

        // The scope owns both context bookmarks; disposing it pops them and closes the scan's log
        // file.
        return new ScanScope(this, scanId, popScanId, popScanDir);
    }

    /// <summary>
    /// Ends a scan logging scope
    /// </summary>
    /// <param name="scanId">The scan identifier</param>
    private void EndScanScope(string scanId)
    {
        // Only the first disposal finds the entry, so disposing a scope twice closes the file
        // once.
        if (_scanIdToDirectoryMap.TryRemove(scanId, out var scanLogDir))
        {
            _batchedFileSink.CloseForKey(scanLogDir);
            // Logged after the handle is closed, and through the static logger with ScanId set
            // explicitly because the scope's context properties are already popped.
            Serilog.Log.ForContext("ScanId", scanId).Information("Closed log file handle for scan.");
        }
    }

    /// <summary>
    /// Configures Seq logging to be enabled or disabled at runtime
    /// </summary>
    /// <param name="enabled">True to enable Seq logging, false to disable</param>
    public void ConfigureSeqLogging(bool enabled)
    {
        if (enabled)
        {
            // Enable Information + Warning + Error + Fatal logs
            _sharedSeqLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Information;
            // The switch changes before saving, so a failed save still leaves logging enabled for
            // this run and only loses the persisted choice.
            SaveSeqSetting(enabled);
            GlobalLogger.Information("Seq logging enabled - logs will now be sent to Seq server");
        }
        else
        {
            // Disabling logging - do the last Information log BEFORE disabling
            GlobalLogger.Information("Seq logging disabled - this is the final message sent to Seq");
            
            // Now disable logging by setting to a level higher than Fatal
            _sharedSeqLevelSwitch.MinimumLevel = (Serilog.Events.LogEventLevel)int.MaxValue;
            // Saved after the farewell line and the switch change; the message reaches Seq only
            // because it precedes the level change.
            SaveSeqSetting(enabled);
        }
    }

    /// <summary>
    /// Saves the Seq enabled setting to the JSON file for persistence across restarts
    /// </summary>
    /// <param name="enabled">The Seq enabled state to save</param>
    private void SaveSeqSetting(bool enabled)
    {
        try
        {
            var settingsPath = Path.Combine(_logDirectory, "InsightsSettings.json");
            
            // Both flags always receive the same value here.
            _fileStateCache.Enabled = enabled;
            _fileStateCache.LogToSeq = enabled;
            
            var json = System.Text.Json.JsonSerializer.Serialize(_fileStateCache, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            WriteFileAtomically(settingsPath, json);
        }
        catch (Exception ex)
        {
            // Don't throw - this is a secondary operation
            GlobalLogger.Warning(ex, "Failed to save Seq setting to settings file");
        }
    }

    internal static void WriteFileAtomically(string filePath, string content)
    {
        // A unique temp name beside the target keeps concurrent writers from sharing one temp
        // file, and keeps the move on the same volume.
        var tmpPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(content);
                writer.Flush();
                // Flushes the writer's buffer and then the OS cache to disk before the rename, so
                // the replaced file is never left partly written.
                stream.Flush(true);
            }

            // File.Replace needs an existing destination; the first save uses Move instead.
            if (File.Exists(filePath))
                File.Replace(tmpPath, filePath, null);
            else
                File.Move(tmpPath, filePath, true);
        }
        finally
        {
            // Removes the temp file only when the write or rename failed; after a successful
            // rename it no longer exists.
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
        }
    }
    
    private void LoadCachedSettings()
    {
        try
        {
            var settingsPath = Path.Combine(_logDirectory, "InsightsSettings.json");
            if (File.Exists(settingsPath))
            {
                var json = File.ReadAllText(settingsPath);
                var settings = System.Text.Json.JsonSerializer.Deserialize<InsightsSettings>(json);
                if (settings != null)
                {
                    _fileStateCache = settings;
                }
            }
        }
        catch (Exception ex)
        {
            // A missing, unreadable or malformed file leaves the defaults in place; a JSON null
            // leaves them too.
            GlobalLogger.Warning(ex, "Failed to load cached settings from file. Using defaults.");
        }
    }

    /// <summary>
    /// Disposes of the logging service
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
    }

    /// <summary>
    /// Disposable scope for scan logging context
    /// </summary>
    private sealed class ScanScope : IDisposable
    {
        private readonly StandardizedLoggingService _service;
        private readonly string _scanId;
        private readonly IDisposable _popScanId;
        private readonly IDisposable _popScanDir;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScanScope"/> class
        /// </summary>
        /// <param name="service">The logging service</param>
        /// <param name="scanId">The scan identifier</param>
        /// <param name="popScanId">The ScanId context property scope</param>
        /// <param name="popScanDir">The ScanDirectory context property scope</param>
        public ScanScope(StandardizedLoggingService service, string scanId, IDisposable popScanId, IDisposable popScanDir)
        {
            _service = service;
            _scanId = scanId;
            _popScanId = popScanId;
            _popScanDir = popScanDir;
        }

        /// <summary>
        /// Disposes the scope and cleans up resources
        /// </summary>
        public void Dispose()
        {
            // Pops in reverse order of pushing, as Serilog's LogContext bookmarks expect.
            _popScanDir.Dispose();
            _popScanId.Dispose();
            _service.EndScanScope(_scanId);
        }
    }
}
