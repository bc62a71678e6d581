/*
 * Runs one file-system assessment of a local drive, folder or SMB share and stores the results in
 * a DuckDB file inside the data-collection folder. ScanDriveAsync drives the flow: it publishes a
 * row to the scan manager, waits for an optional capacity lease, connects to a share, reads drive
 * sizes and prepares the database with InitializeDuckDB. It then inserts a scan_info row, runs the
 * scanner, and writes reconciliation counts, final scan_info values, per-depth directory_stats and
 * a reparse summary before composing the result message. Drive details, the database path and a
 * task.log logger live on the instance between these calls; Dispose releases the logger.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Scanning;
using TeldeVia.Core.Services;
using TeldeVia.Core.Utilities;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// An instance keeps the drive details, database path and last-scan results of its most recent
/// ScanDriveAsync call in fields, so a later call on the same instance overwrites them.
/// </summary>
public class FileAssessment : IDisposable
{
    // Windows error code returned by WNetAddConnection2 when this machine already holds a
    // connection to the same \\server with a different account. Commonly the Windows SMB client
    // reusing the sign-in credential, so the fix is to disconnect — never to keep retrying.
    internal const int SessionCredentialConflict = 1219;

    /// <summary>
    /// Receives the scan row through AddScan, runs row updates through InvokeOnUI and persists the
    /// scan list through SaveScanListAsync.
    /// </summary>
    private readonly IScanManager _scanManager;
    /// <summary>
    /// When null, a scan starts at once without waiting for capacity; otherwise one lease is held
    /// per ScanDriveAsync call.
    /// </summary>
    private readonly IFileAssessmentConcurrencyGate? _concurrencyGate;
    /// <summary>
    /// The default lambda reads DuckDbRuntimeAvailability.LoadFailure at each call rather than once
    /// at construction. A non-null exception makes ScanDriveAsync fail the scan before any share
    /// connection or database work.
    /// </summary>
    private readonly Func<Exception?> _duckDbLoadFailure = () => DuckDbRuntimeAvailability.LoadFailure;
    /// <summary>
    /// Set by the constructors and cleared to null by DestroyTaskLogger; all logging goes through
    /// TaskLogger rather than this field.
    /// </summary>
    private Serilog.ILogger? _taskLogger;

    /// <summary>
    /// Once the field is null (after Dispose), logging calls still succeed but their events are
    /// discarded by the silent logger.
    /// </summary>
    private Serilog.ILogger TaskLogger => _taskLogger ?? Serilog.Core.Logger.None.ForContext<FileAssessment>();
    private readonly string _dataCollectionPath;
    /// <summary>
    /// Set by InitializeDuckDB and read by LogDatabaseFileSizeAndFreeSpace, which logs a warning
    /// and returns while it is still empty.
    /// </summary>
    private string _dbPath = string.Empty;
    /// <summary>
    /// Root of the database folder, such as "D:\" for "D:\Scans\Run1", used only to report free
    /// space next to the database file.
    /// </summary>
    private string _dbDrive = string.Empty;
    /// <summary>
    /// Assigned in ScanDriveAsync and again in InitializeScan; InsertScanInfoAsync reads it with
    /// the null-forgiving operator, so it must be set before the scan_info row is inserted.
    /// </summary>
    private CollectedDriveInfo? _collectedDriveInfo;
    private bool _disposed;
    /// <summary>
    /// Reset to null at the start of each ScanDriveAsync call and set as soon as the scan_info row
    /// exists, so a scan that fails after that point still exposes its id.
    /// </summary>
    internal int? LastScanId { get; private set; }
    /// <summary>
    /// Replaced only on the completed path of ScanDriveAsync; every other outcome leaves the empty
    /// array set at the start of the call.
    /// </summary>
    internal IReadOnlyList<string> LastScanNotes { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Invoked once per ScanDriveAsync call with the new row, before the row is added to the scan
    /// manager; any exception it throws is logged and the scan continues.
    /// </summary>
    public Action<ScanTask>? ScanRowCreated { get; set; }
    private readonly object _statsLock = new();

    /// <summary>
    /// Creates the data-collection folder and a task.log logger inside it. Any failure in that
    /// setup leaves a silent logger in place instead of failing construction, so the object is
    /// usable even when the folder cannot be written.
    /// </summary>
    public FileAssessment(IScanManager scanManager, string dataCollectionPath, IFileAssessmentConcurrencyGate? concurrencyGate = null)
    {
        _scanManager = scanManager;
        _dataCollectionPath = dataCollectionPath;
        _concurrencyGate = concurrencyGate;

        // Initialize task logger safely
        try
        {
            // Both the folder creation and the logger creation run inside this call, so an
            // exception from either lands in the catch below.
            InitializeTaskLogger(dataCollectionPath);
        }
        catch
        {
            // If task logger fails to initialize, continue without it
            _taskLogger = Serilog.Core.Logger.None.ForContext<FileAssessment>();
        }

        // Use TaskLogger now that it's available
        _taskLogger.Information("FileAssessment initialized successfully");
    }

    // Internal constructor for testing purposes only
    internal FileAssessment(IScanManager scanManager, string dataCollectionPath, Serilog.ILogger testLogger, IFileAssessmentConcurrencyGate? concurrencyGate = null, Func<Exception?>? duckDbLoadFailure = null)
    {
        // Unlike the public constructor, this one creates no folder and no log file; the caller
        // supplies the logger and may replace the DuckDB runtime probe.
        _scanManager = scanManager;
        _dataCollectionPath = dataCollectionPath;
        _taskLogger = testLogger;
        _concurrencyGate = concurrencyGate;

        // A null probe keeps the field's default, which reads the real runtime load state.
        if (duckDbLoadFailure is not null)
            _duckDbLoadFailure = duckDbLoadFailure;
    }

    /// <summary>
    /// The task.log path is always "&lt;dataCollectionPath&gt;\task.log"; the folder is created
    /// first because the file sink needs its parent directory to exist.
    /// </summary>
    private void InitializeTaskLogger(string dataCollectionPath)
    {
        // Ensure the directory exists
        Directory.CreateDirectory(dataCollectionPath);

        // Create task logger that will be destroyed after scan completion
        _taskLogger = CreateTaskLogger(Path.Combine(dataCollectionPath, "task.log"));
    }

    /// <summary>
    /// Builds a logger whose root level switch is fixed at Information, so Debug and Verbose events
    /// never reach either sink despite the Verbose settings inside them. Each logger gets a fresh
    /// 32-hex-digit ScanId property. Events are forwarded to the global Serilog logger, except
    /// those TaskLogOnlyEvents.IsTaskLogOnly marks, and every event also goes to the file through
    /// the redacting wrapper.
    /// </summary>
    internal static Serilog.Core.Logger CreateTaskLogger(string taskLogFilePath)
    {
        // The file sink is wrapped in the redacting sink like the other scan log files.
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
        // The file rolls daily, so each day's file name gains a date suffix and at most five such
        // files are kept. With rollOnFileSizeLimit false, once a day's file reaches 50,000,000
        // bytes further events for that day are dropped rather than starting a new file.
        return new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .Enrich.WithProperty("ScanId", Guid.NewGuid().ToString("N"))
            .WriteTo.Logger(forward => forward
                .MinimumLevel.Verbose()
                .Filter.ByExcluding(TaskLogOnlyEvents.IsTaskLogOnly)
                .WriteTo.Logger(Serilog.Log.Logger))
            .WriteTo.Redacted(writeTo => writeTo.File(
                taskLogFilePath,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 50_000_000,
                flushToDiskInterval: TimeSpan.Zero,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: false,
                retainedFileCountLimit: 5))
            .CreateLogger();
    }

    /// <summary>
    /// Disposing the Serilog logger flushes and closes task.log, which releases the file handle so
    /// the folder can be moved afterwards.
    /// </summary>
    private void DestroyTaskLogger()
    {
        // A null field means the logger was already destroyed, so a second call does nothing.
        if (_taskLogger is not null)
        {
            // Log the destruction of the task logger before it's released
            _taskLogger.Information("Destroying task logger and releasing file handle.");

            // First, dispose the underlying logger if it is disposable.
            (_taskLogger as IDisposable)?.Dispose();

            // Replace the reference with a null logger.
            _taskLogger = new Serilog.LoggerConfiguration().CreateLogger();

            (_taskLogger as IDisposable)?.Dispose();

            // From here on TaskLogger returns the silent fallback logger.
            _taskLogger = null;
        }
    }

    /// <summary>
    /// Opens a temporary in-memory DuckDB connection, attaches the database file, ensures the
    /// schema and then closes that connection. The returned connection string points at the file,
    /// and every later method opens its own short-lived connection with it. Exceptions are logged
    /// and rethrown unchanged.
    /// </summary>
    public string InitializeDuckDB(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new ArgumentException("Directory path cannot be null or empty", nameof(directoryPath));

        // Use a consistent database filename
        var dbFileName = "file_analysis.db";
        // For directoryPath "C:\Scans" this gives "C:\Scans\file_analysis.db".
        var dbPath = Path.Combine(directoryPath, dbFileName);

        _dbPath = dbPath;
        // GetPathRoot keeps only the root, for example "C:\" from "C:\Scans"; a null result is
        // stored as empty, which disables the free-space log line.
        _dbDrive = Path.GetPathRoot(directoryPath) ?? string.Empty;

        // First, create the connection to get the connection string right
        var connectionString = $"Data Source={dbPath}";

        try
        {
            TaskLogger.Information("Initializing DuckDB. Target path: {DbPath}", dbPath);

            // Creating the folder here means the ATTACH below can create the database file when it
            // is missing.
            if (!Directory.Exists(directoryPath))
            {
                TaskLogger.Warning("Directory {DirectoryPath} does not exist. Creating.", directoryPath);
                Directory.CreateDirectory(directoryPath);
            }

            // Open in-memory connection
            using (var connection = new DuckDBConnection("Data Source=:memory:"))
            {
                TaskLogger.Information("Opening in-memory DuckDB connection for initial setup.");

                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    // 1) Attach to the persistent database file for this run
                    var fileExists = System.IO.File.Exists(dbPath);
                    TaskLogger.Information("Database file at {DbPath} exists: {FileExists}", dbPath, fileExists);

                    // DuckDB string literal escape: single quotes only; backslash paths use no doubling needed.
                    var escapedPath = dbPath.Replace("'", "''", StringComparison.Ordinal);
                    // The alias db_file is what the USE statement and the duckdb_databases()
                    // filter below refer to.
                    command.CommandText = $"ATTACH '{escapedPath}' AS db_file (STORAGE_VERSION 'v1.2.0');";
                    command.ExecuteNonQuery();
                    // After USE, unqualified table names in the schema statements resolve to the
                    // attached file instead of the in-memory catalog.
                    command.CommandText = "USE db_file;";
                    command.ExecuteNonQuery();

                    if (!fileExists)
                    {
                        TaskLogger.Information("New database file detected. Creating database schema...");
                    }
                    else
                    {
                        TaskLogger.Information("Existing database detected. Ensuring schema is present (no migration).");
                    }

                    // 2) Get database information (useful for debugging)
                    command.CommandText = @"
                SELECT 
                    database_name, 
                    tags::VARCHAR AS tags -- Convert to VARCHAR so we get JSON
                FROM duckdb_databases()
                WHERE database_name = 'db_file';
            ";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var dbName = reader["database_name"]?.ToString() ?? "Unknown";
                            var tags = reader["tags"]?.ToString() ?? "{}";
                            TaskLogger.Information("Attached database: {DatabaseName} with tags: {Tags}", dbName, tags);
                        }
                    }

                    // 3) Create Schema - use IF NOT EXISTS to preserve existing tables
                    TaskLogger.Information("Ensuring database schema is up-to-date...");
                    // Every table CREATE is IF NOT EXISTS and the macros are OR REPLACE, so running
                    // this against an existing file keeps its data and adds only missing tables.
                    // No columns are altered.
                    CreateDatabaseSchema(command);
                }
            }

            TaskLogger.Information("DuckDB initialization completed successfully. Returning final connection string.");
            // Logging the file size and free space right after the schema step records the
            // starting size of the database.
            LogDatabaseFileSizeAndFreeSpace();
            return connectionString;
        }
        catch (Exception ex)
        {
            // The exception is rethrown, so in ScanDriveAsync it reaches the general catch and the
            // row is marked Failed with its message.
            TaskLogger.Error(ex, "Failed to initialize DuckDB with path {DbPath}.", dbPath);
            throw;
        }
    }

    /// <summary>
    /// Runs one complete scan and reports the outcome in the supplied ScanResult, which is also the
    /// return value. Apart from the argument check at the top, failures inside the main body are
    /// caught and turned into IsSuccessful false, a ScanMessage and a Canceled or Failed row
    /// status. When hostname is a UNC path it replaces selectedDrive as the path to scan, and
    /// username and password are used only to connect to that share.
    /// </summary>
    public async Task<ScanResult> ScanDriveAsync(string hostname, string remotePort, string username, string password, string directoryPath, string selectedDrive, int scanIndex, int scanDuration, bool includeRelativePath, bool includeFileName, bool includeOwnerInfo, ScanResult scanResult, ScanMode scanMode = default, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new ArgumentException("Directory path cannot be null or empty", nameof(directoryPath));

        // Use the method parameter directly instead of scanResult.DirectoryPath
        scanResult.DirectoryPath = directoryPath;

        // Reset the result this runner reports for this scan
        LastScanId = null;
        LastScanNotes = Array.Empty<string>();

        // Create a scan status object; its name is what the ScanManager list shows for this run
        var scanRowName = ScanRowName(hostname, selectedDrive);
        var scanStatus = new ScanTask
        {
            Name = scanRowName,
            Module = nameof(FileAssessment),
            Status = "Waiting",
            Message = $"Waiting for file assessment capacity for {scanRowName}",
        };
        // The returned handle is disposed when the method returns, after the finally block has
        // run.
        using var scanGuard = scanStatus.TrackWork();
        // The callback runs before AddScan, so the caller sees the row in its Waiting state.
        try { ScanRowCreated?.Invoke(scanStatus); }
        catch (Exception ex)
        {
            // The reporter's row callback touching a detached window must not end the scan.
            TaskLogger.Warning(ex, "FileAssessment: ScanDriveAsync: the scan row callback failed; the scan goes on.");
        }

        // Stopwatch to track scan duration
        var stopwatch = new Stopwatch();
        // These locals live outside the try block because the catch and finally blocks and the
        // final message need them.
        int scanId = 0;
        string? connectionString = null;
        // Each accumulator starts at zero and receives the results of the single scan below, so
        // the sums equal that scan's own totals.
        double totalDataGiB = 0;
        double totalScanDurationSeconds = 0;
        long fileSuccessCountSum = 0;
        long fileFailureCountSum = 0;
        long directoryCountSum = 0;
        var allDepthStats = new Dictionary<int, DepthStatistics>();
        int maxEncounteredDepth = 0;
        // The three share flags decide in the finally block whether the share connection is
        // dropped; they stay false for local paths.
        bool isNetworkShare = false;
        bool connectedToShare = false;
        bool connectionExistedBeforeScan = false;

        try
        {
            stopwatch.Start();
            TaskLogger.Information($"FileAssessment: ScanDriveAsync: Starting scan for drive '{selectedDrive}' on {hostname}");
            _scanManager.AddScan(scanStatus);
            // Cancelling the token calls RequestAbort on the row. The registration is disposed
            // when the try block is left, so a cancellation after that point no longer reaches the
            // row.
            using var cancellationRegistration = cancellationToken.Register(scanStatus.RequestAbort);

            // The project/job may be used on machines without the DuckDB runtime; note it in
            // the Scan Control Panel only here, at the moment a scan is actually about to run.
            if (_duckDbLoadFailure() is { } duckDbLoadFailure)
                throw DuckDbRuntimeAvailability.CreateUnavailableException("File Assessment", duckDbLoadFailure);

            // One lease covers the whole scan, including the SMB share connection.
            using var concurrencyLease = _concurrencyGate is null
                ? null
                : await _concurrencyGate.AcquireAsync(scanStatus, selectedDrive, cancellationToken);

            // Check if this is a UNC path and handle network share connection
            if (NetworkShareInterop.IsUncPath(hostname))
            {
                // From here selectedDrive holds the share path, so drive information, the scanner,
                // every message and the disconnect all use it.
                isNetworkShare = true;
                selectedDrive = hostname; // Use the hostname as the actual path to scan

                TaskLogger.Information($"Detected UNC path: {selectedDrive}. Validating path format.");

                // The share connection calls exist only on Windows; elsewhere the scan fails here
                // with the reason, before anything is connected or written.
                if (!OperatingSystem.IsWindows())
                {
                    throw new PlatformNotSupportedException(
                        $"Scanning the SMB share {selectedDrive} needs Windows. On this system, mount the share and scan the mounted folder instead.");
                }

                // Rejects a path with fewer than two non-empty segments, such as "\\server" alone,
                // before any connection is attempted.
                if (!IsValidUncPathForShare(selectedDrive))
                {
                    throw new ArgumentException($"Invalid UNC path format. Please specify a path in the format \\\\ServerName\\ShareName");
                }

                TaskLogger.Information($"Attempting to connect to {selectedDrive} using provided credentials.");
                // Checked before connecting, so ShouldDisconnectAfterScan can tell a connection
                // this scan added from one the machine already held.
                connectionExistedBeforeScan = NetworkShareInterop.HasExistingConnection(selectedDrive);
                int connectionResult = ConnectToShare(selectedDrive, username, password);

                // A nonzero Win32 code is turned into readable text; the exception thrown here
                // reaches the general catch, so the result message starts with "Scan failed:
                // Failed to connect to SMB share".
                if (connectionResult != 0)
                {
                    var errorMessage = GetErrorMessage(connectionResult, selectedDrive);
                    TaskLogger.Error($"Failed to connect to SMB share {selectedDrive}. {errorMessage}");
                    throw new Exception($"Failed to connect to SMB share {selectedDrive}. {errorMessage}");
                }

                // Set only after a successful connect, so a failed connection attempt is never
                // followed by a disconnect.
                connectedToShare = true;
                TaskLogger.Information($"Successfully connected to SMB share {selectedDrive}");
            }

            // Collect drive information
            _collectedDriveInfo = GetDriveInformation(selectedDrive);
            // Validate critical drive information
            if (!_collectedDriveInfo.IsReady)
            {
                TaskLogger.Warning($"Drive information not available: {_collectedDriveInfo.ErrorMessage}");

                // Set default values for critical fields instead of failing
                _collectedDriveInfo.TotalSizeBytes = 0;
                _collectedDriveInfo.UsedSpaceBytes = 0;
                _collectedDriveInfo.AvailableFreeSpaceBytes = 0;
                _collectedDriveInfo.UsagePercentage = 0;
                _collectedDriveInfo.ErrorMessage = "Limited drive information available";
            }

            // Initialize Database
            connectionString = InitializeDuckDB(scanResult.DirectoryPath);

            // Initialize Scan
            scanId = await InitializeScan(selectedDrive, scanResult, scanStatus, connectionString, _collectedDriveInfo);
            // Published immediately, so callers see the id even if a later step fails.
            LastScanId = scanId;

            // Create a scanner
            using IFileScanner scanner = FileScannerFactory.Create(
                TaskLogger,
                connectionString,
                scanId,
                scanStatus,
                totalDataSizeBytes: _collectedDriveInfo.UsedSpaceBytes,
                includeRelativePath,
                includeFileName,
                includeOwnerInfo,
                SafeModeOptions.Resolve(scanMode)
            );

            // This stopwatch times only the directory walk, so connect and database setup time is
            // left out of the speeds and the reported duration.
            Stopwatch scanStopwatch = Stopwatch.StartNew();

            // Perform the directory scan
            FileScanResult driveScanResult = await scanner.ScanDirectoryAsync(selectedDrive);

            scanStopwatch.Stop();

            // Save failure to the DB before throwing, so the scan history reflects the cause of the failure.
            if (driveScanResult.RootFailureReason is { } rootFailureReason
                && driveScanResult.TotalFiles == 0
                && driveScanResult.TotalDirectories == 0)
            {
                // The scan_info row is updated with is_successful false and this message before
                // the throw, so the stored history shows why nothing was scanned.
                var rootFailureMessage = DescribeUnreadableRoot(
                    selectedDrive, driveScanResult.RootAccessDenied, rootFailureReason);
                await UpdateScanInfoAsync(scanId, 0, driveScanResult.TotalOmitted, 0, 0, 0, 0, 0, 0, 0, 0, 0, false,
                    rootFailureMessage, connectionString, _collectedDriveInfo);
                throw new ScanRootUnreadableException(rootFailureMessage, driveScanResult.RootAccessDenied);
            }

            // The stored file rows are counted and compared before scan_info is updated, and the
            // comparison result is kept on driveScanResult for later use.
            await ReconcileStoredRowsAsync(TaskLogger, driveScanResult, connectionString, scanId, scanMode);

            // Calculate speed metrics
            double gigabytesPerSecond = (scanStopwatch.Elapsed.TotalSeconds > 0)
                ? (driveScanResult.TotalDataGiB / scanStopwatch.Elapsed.TotalSeconds)
                : 0;
            double filesPerSecond = (scanStopwatch.Elapsed.TotalSeconds > 0)
                ? (driveScanResult.TotalFiles / scanStopwatch.Elapsed.TotalSeconds)
                : 0;

            // Update scan info with results
            await UpdateScanInfoAsync(
                scanId,
                driveScanResult.TotalFiles,
                driveScanResult.TotalOmitted,
                driveScanResult.TotalDirectories,
                driveScanResult.MaxDepth,
                driveScanResult.TotalDataGiB,
                gigabytesPerSecond,
                filesPerSecond,
                driveScanResult.AverageDirectoryLatency,
                driveScanResult.PeakDirectoryLatency,
                driveScanResult.AverageAttributeLatency,
                driveScanResult.PeakAttributeLatency,
                true,
                FileScanAdvisories.StoredScanMessage(driveScanResult, selectedDrive),
                connectionString,
                _collectedDriveInfo);

            // Accumulate metrics
            fileSuccessCountSum += driveScanResult.TotalFiles;
            fileFailureCountSum += driveScanResult.TotalOmitted;
            directoryCountSum += driveScanResult.TotalDirectories;
            totalDataGiB += driveScanResult.TotalDataGiB;
            totalScanDurationSeconds += scanStopwatch.Elapsed.TotalSeconds;

            // Collect depth statistics
            var driveDepthStats = driveScanResult.GetDirectoryLatencyStatsByDepth();
            foreach (var kvp in driveDepthStats)
            {
                var depth = kvp.Key;
                var stats = kvp.Value;

                if (allDepthStats.TryGetValue(depth, out var existing) && existing is not null)
                {
                    allDepthStats[depth] = existing.Merge(stats);
                }
                else
                {
                    allDepthStats[depth] = stats;
                }
            }

            // Track maximum depth encountered
            if (allDepthStats.Count > 0)
            {
                var maxDepthInDrive = allDepthStats.Keys.DefaultIfEmpty(0).Max();
                maxEncounteredDepth = Math.Max(maxEncounteredDepth, maxDepthInDrive);
            }

            // Update scan status
            await UpdateScanStatus(scanStatus, selectedDrive,
                driveScanResult.TotalFiles,
                driveScanResult.TotalOmitted,
                driveScanResult.TotalDirectories,
                driveScanResult.TotalDataGiB,
                scanStopwatch.Elapsed.TotalSeconds,
                driveScanResult);

            TaskLogger.Information($"FileAssessment: ScanDriveAsync: Completed scan for drive {selectedDrive} in {scanStopwatch.Elapsed.TotalSeconds:N2} seconds");

            // Save the scan list after all drives are completed
            await _scanManager.SaveScanListAsync();

            // Batch insert all depth statistics at once
            using (var connection = new DuckDBConnection(connectionString))
            {
                connection.Open();
                using var transaction = connection.BeginTransaction();
                using (var command = connection.CreateCommand())
                {
                    foreach (var kvp in allDepthStats)
                    {
                        var depth = kvp.Key;
                        var stats = kvp.Value;

                        // The same command is reused for every depth; its placeholders are
                        // positional, so values must be added in the column order listed here.
                        command.CommandText = @"
                            INSERT INTO directory_stats (
                                scan_id, depth, total_directories, total_files, total_size, avg_latency,
                                peak_total_access_time, avg_entries_per_dir, peak_entries, time_to_first_entry, 
                                peak_time_to_first_entry, enumeration_time, processing_time, 
                                first_entry_to_enumeration_ratio)
                            VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                        // Clearing is required because the parameters of the previous depth would
                        // otherwise remain ahead of the new ones.
                        command.Parameters.Clear();

                        // Add parameters in the same order as the columns
                        command.Parameters.Add(new DuckDBParameter { Value = scanId });
                        command.Parameters.Add(new DuckDBParameter { Value = depth });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.TotalSubdirs });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.TotalFiles });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.TotalSize });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.AverageLatency });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.PeakTotalAccessTime });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.AverageEntriesPerDirectory });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.PeakEntries });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.AverageTimeToFirstEntry });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.PeakTimeToFirstEntry });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.AverageEnumerationTime });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.AverageProcessingTime });
                        command.Parameters.Add(new DuckDBParameter { Value = stats.FirstEntryToEnumerationRatio });

                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }

            // Generate reparse point summary for this scan
            try
            {
                // The summary is built from the file_info and reparse_point_details rows already
                // written; a failure only loses the summary and leaves the scan successful.
                await GenerateReparseSummaryAsync(connectionString, scanId);
            }
            catch (Exception ex)
            {
                TaskLogger.Warning(ex, "Failed to generate reparse point summary for scan {ScanId}. Continuing without summary.", scanId);
            }

            TaskLogger.Information($"FileAssessment: ScanDriveAsync: Inserted directory stats for scan ID {scanId}");

            // Calculate core statistics for the message
            int maxDepthWithHighestPeak = 0;
            int peakEntries = 0;
            double avgFirstEntryLatency = 0;
            double peakFirstEntryLatency = 0;
            int peakFirstEntryDepth = 0;
            double peakAccessTime = 0;
            int peakAccessTimeDepth = 0;

            if (allDepthStats.Any())
            {
                // Find the depth with the highest peak entries
                var maxEntriesEntry = allDepthStats.MaxBy(kvp => kvp.Value.PeakEntries);
                maxDepthWithHighestPeak = maxEntriesEntry.Key;
                peakEntries = maxEntriesEntry.Value.PeakEntries;

                // Calculate average first entry latency across all depths
                avgFirstEntryLatency = allDepthStats.Values.Average(s => s.AverageLatency);

                // Find peak first entry latency across all depths
                peakFirstEntryLatency = allDepthStats.Values.Max(s => s.PeakTimeToFirstEntry);

                // Find which depth has the highest first entry latency
                var maxFirstEntryEntry = allDepthStats.MaxBy(kvp => kvp.Value.PeakTimeToFirstEntry);
                peakFirstEntryDepth = maxFirstEntryEntry.Key;

                // Find the peak access time across all depths
                peakAccessTime = allDepthStats.Values.Max(s => s.PeakTotalAccessTime);

                // Find which depth has the highest peak access time
                var maxAccessTimeEntry = allDepthStats.MaxBy(kvp => kvp.Value.PeakTotalAccessTime);
                peakAccessTimeDepth = maxAccessTimeEntry.Key;
            }

            // Create the scan message with the actual depth where the peak occurred
            string driveInfoNote = _collectedDriveInfo.IsReady ? "" : "\nNote: Scan completed with limited drive information.";
            string overrunNote = FileScanAdvisories.CompletedOverrunNote(driveScanResult);
            // Notes are published only here, so canceled and failed scans keep the empty list set
            // at the start.
            LastScanNotes = FileScanAdvisories.CompletedNotes(driveScanResult);
            // The duration uses FormatDuration, so a 3,725-second scan shows "1 hour 2 minutes".
            // The speed line divides total GiB by total seconds, for example 12 GiB over 4 s shows
            // 3.00 GiB/s.
            scanResult.ScanMessage = $"Scan completed for {selectedDrive} in {FormatDuration(totalScanDurationSeconds)}:{driveInfoNote}"
                + $"{overrunNote}\n\n"
                + $"{FormatDriveInformation(_collectedDriveInfo)}\n"
                + $"• Total data scanned: {totalDataGiB:F2} GiB\n"
                + $"• Files processed successfully: {fileSuccessCountSum:N0}\n"
                + $"• Permission errors encountered: {fileFailureCountSum:N0}\n"
                + $"{FileScanAdvisories.OmittedFoldersBullet(driveScanResult)}"
                + $"{FileScanAdvisories.SnapshotsSkippedBullet(driveScanResult)}"
                + $"• Directories traversed: {directoryCountSum:N0}\n"
                + $"• Maximum directory depth reached: {maxEncounteredDepth}\n"
                + $"• Average processing speed: {totalDataGiB / totalScanDurationSeconds:F2} GiB/s\n"
                + $"• Files processed per second: {filesPerSecond:N0}\n"
                + $"• Average directory first entry latency: {avgFirstEntryLatency:F2} ms\n"
                + $"• Peak directory first entry latency: {peakFirstEntryLatency:F2} ms (at depth {peakFirstEntryDepth})\n"
                + $"• Peak total directory access time: {peakAccessTime:F2} ms (at depth {peakAccessTimeDepth})\n"
                + $"• Largest directory: {peakEntries} entries (at depth {maxDepthWithHighestPeak})";

            // Retrieve Reparse Point Summary (optional, only if data exists)
            try
            {
                // When no summary row exists, GetReparseSummaryAsync returns an all-zero summary,
                // which skips this whole section.
                var summary = await GetReparseSummaryAsync(connectionString, scanId);

                if (summary.TotalReparsePoints > 0)
                {
                    // Symlink and junction totals are the local and remote counts added together,
                    // for example 3 local plus 2 remote shows 5.
                    scanResult.ScanMessage += $"\n\nReparse Point Summary:\n" +
                        $"• Total reparse points: {summary.TotalReparsePoints:N0}\n" +
                        $"• Symlinks: {summary.SymlinksLocal + summary.SymlinksRemote:N0} " +
                        $"(Local: {summary.SymlinksLocal:N0}, Remote: {summary.SymlinksRemote:N0})\n" +
                        $"• Junctions: {summary.JunctionsLocal + summary.JunctionsRemote:N0} " +
                        $"(Local: {summary.JunctionsLocal:N0}, Remote: {summary.JunctionsRemote:N0})\n";

                    if (summary.CloudStubsTotal > 0)
                    {
                        scanResult.ScanMessage += $"• Cloud stubs: {summary.CloudStubsTotal:N0} " +
                            $"(OneDrive: {summary.CloudStubsOneDrive:N0}, " +
                            $"Azure: {summary.CloudStubsAzure:N0}, " +
                            $"Other: {summary.CloudStubsOther:N0})\n";

                        if (summary.RecallRiskCount > 0)
                        {
                            // Bytes are divided by 1,073,741,824, so 2,147,483,648 bytes show as
                            // 2.00 GiB.
                            scanResult.ScanMessage += $"• Recall risk: {summary.RecallRiskCount:N0} files " +
                                $"({summary.RecallRiskBytes / (1024.0 * 1024 * 1024):F2} GiB)\n";
                        }
                    }

                    if (summary.BrokenLinks > 0)
                    {
                        scanResult.ScanMessage += $"• Broken links: {summary.BrokenLinks:N0}\n";
                    }

                    if (summary.MaxResolutionMs > 0)
                    {
                        scanResult.ScanMessage += $"• Resolution time: Avg {summary.AvgResolutionMs:F1}ms, " +
                            $"Max {summary.MaxResolutionMs:F1}ms";
                    }
                }
            }
            catch (Exception ex)
            {
                // If we can't get summary, just log and continue
                TaskLogger.Debug(ex, "Could not retrieve reparse summary for display");
            }

            // Set only after the message is built, so any exception earlier in the try block
            // leaves IsSuccessful false.
            scanResult.IsSuccessful = true;
        }
        catch (OperationCanceledException) when (scanStatus.CancellationTokenSource.IsCancellationRequested
            || scanStatus.Canceled)
        {
            // A scan canceled from the Scan Control Panel is a completed, reported outcome (it stays in the list
            // with a Canceled status); it is not reported as a failure or as an unhandled exception.
            TaskLogger.Information("FileAssessment: ScanDriveAsync: Scan canceled for drive {Drive}", selectedDrive);
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = $"Scan canceled for {selectedDrive}.";
            // The row becomes Canceled unless it already reached a completed state.
            MarkScanCanceled(scanStatus, selectedDrive);
        }
        catch (DuckDbUnavailableException ex)
        {
            TaskLogger.Error(ex, "FileAssessment: ScanDriveAsync: DuckDB is unavailable, so the scan for drive {Drive} was not started", selectedDrive);
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = ex.Message;
            MarkScanFailed(scanStatus, selectedDrive, "the database engine (duckdb.dll) couldn't be loaded");
        }
        catch (ScanRootUnreadableException rootUnreadable)
        {
            TaskLogger.Warning(
                "FileAssessment: ScanDriveAsync: the scan root could not be listed, so nothing was scanned. AccessDenied={AccessDenied}",
                rootUnreadable.AccessDenied);
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = rootUnreadable.Message;
            MarkScanFailed(scanStatus, selectedDrive,
                rootUnreadable.AccessDenied
                    ? "access to this folder was denied"
                    : "this folder could not be listed");
            try
            {
                await _scanManager.SaveScanListAsync();
            }
            catch (Exception saveEx) when (saveEx is not OperationCanceledException)
            {
                TaskLogger.Warning(saveEx, "FileAssessment: ScanDriveAsync: could not save the scan list after the scan root failure.");
            }
        }
        catch (Exception ex)
        {
            TaskLogger.Error(ex, "FileAssessment: ScanDriveAsync: Exception occurred: {ErrorMessage}", ex.Message);
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = $"Scan failed: {ex.Message}";
            MarkScanFailed(scanStatus, selectedDrive, ex.Message);
            if (ex.InnerException is not null)
            {
                scanResult.ScanMessage += $"\nInner Exception: {ex.InnerException.Message}";
            }
        }
        finally
        {
            // Disconnect from network share if it was connected
            stopwatch.Stop();
            // Only a connection this scan added is dropped; a connection the machine already held
            // stays in place for its other users.
            if (ShouldDisconnectAfterScan(isNetworkShare, connectedToShare, connectionExistedBeforeScan))
            {
                DisconnectFromShare(selectedDrive);
            }
            else if (isNetworkShare && connectedToShare)
            {
                // The scan rode on an existing Windows connection that WNetCancelConnection2
                // would drop for everyone using it - leave it in place.
                TaskLogger.Information("Left the existing connection to {SelectedDrive} in place.", selectedDrive);
            }
        }

        return scanResult;
    }

    // A scan whose root itself could not be listed: nothing was scanned, so the reported outcome is "Failed".
    private sealed class ScanRootUnreadableException(string message, bool accessDenied)
        : Exception(message)
    {
        public bool AccessDenied { get; } = accessDenied;
    }

    // Non-faulting outcome for a scan the user canceled.
    private void MarkScanCanceled(ScanTask scanStatus, string selectedDrive)
    {
        // The change runs through InvokeOnUI, so the row's properties are set on the thread the
        // scan manager uses for updates.
        _scanManager.InvokeOnUI(() =>
        {
            // A scan that is already completed is terminal; ignore a late cancellation path.
            if (scanStatus.Completed)
                return;

            scanStatus.Status = "Canceled";
            scanStatus.Message = $"Scan canceled for {selectedDrive}.";
            // Mark as an intentional user stop.
            scanStatus.Canceled = true;
            scanStatus.Completed = true;
        });
    }

    // The message for a scan whose root could not be listed, telling apart a denied listing
    // from any other failure and carrying the reason.
    internal static string DescribeUnreadableRoot(string selectedDrive, bool accessDenied, string reason) =>
        accessDenied
            ? $"Scan failed: access to {selectedDrive} was denied for the account running the scan, so nothing was scanned. " +
              "Give that account permission to list this folder, or run the scan as an account that has it, then scan again."
            : $"Scan failed: {selectedDrive} could not be listed, so nothing was scanned. " +
              $"Check that the folder exists and can be reached, then scan again. Details: {reason}";

    // Final failure surfaced in the Scan Control Panel: "Failed" status, completed.
    private void MarkScanFailed(ScanTask scanStatus, string selectedDrive, string errorMessage)
    {
        // Runs through InvokeOnUI like MarkScanCanceled; a row already Completed keeps its status.
        _scanManager.InvokeOnUI(() =>
        {
            // A scan the user already acted on (canceled) is terminal; ignore a late failure path.
            if (scanStatus.Completed)
                return;

            scanStatus.Status = "Failed";
            scanStatus.Message = $"Scan failed for {selectedDrive}: {errorMessage}";
            scanStatus.Completed = true;
        });
    }

    /// <summary>
    /// Splitting "\\srv\share" on backslashes with empty entries removed gives ["srv", "share"],
    /// which passes; "\\srv\" gives ["srv"] and fails. Leading backslashes are not checked here
    /// because the caller has already confirmed a UNC path.
    /// </summary>
    private bool IsValidUncPathForShare(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Deeper paths such as "\\srv\share\sub" also pass, since only a minimum of two segments
        // is required.
        string[] parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2;
    }

    private int ConnectToShare(string uncPath, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(uncPath))
            throw new ArgumentException("UNC path cannot be null or empty", nameof(uncPath));

        // If username isn't provided, we might use Windows auth.
        if (string.IsNullOrEmpty(username))
        {
            TaskLogger.Information($"Using Windows Authentication");
            return NetworkShareInterop.ConnectToUncPath(uncPath, null, null);
        }

        // If username includes a backslash, split it into domain and username.
        if (username.Contains("\\"))
        {
            var parts = username.Split('\\');
            string domain = parts[0];
            string user = parts[1];
            TaskLogger.Information($"Using domain authentication. Domain: {domain}, User: {user}");
            return NetworkShareInterop.ConnectToUncPathWithDomain(uncPath, domain, user, password);
        }

        TaskLogger.Information($"Using provided credentials: {username}");
        return NetworkShareInterop.ConnectToUncPath(uncPath, username, password);
    }

    /// <summary>
    /// A failed disconnect is logged with its readable message and never throws, so it cannot
    /// replace the scan's reported outcome from inside the finally block.
    /// </summary>
    private void DisconnectFromShare(string uncPath)
    {
        if (string.IsNullOrWhiteSpace(uncPath))
        {
            TaskLogger.Warning("Cannot disconnect from null or empty UNC path");
            return;
        }

        int result = NetworkShareInterop.DisconnectFromUncPath(uncPath);

        if (result == 0)
        {
            TaskLogger.Information($"Successfully disconnected from SMB share {uncPath}");
        }
        else
        {
            var errorMessage = GetErrorMessage(result, uncPath);
            TaskLogger.Error($"Failed to disconnect from SMB share {uncPath}. {errorMessage}");
        }
    }

    // Disconnect only if this scan opened the connection, and only when it added one
    // (HasExistingConnection is resolved before this scan connects). A share the computer already
    // held is shared state that other users of the connection still rely on.
    internal static bool ShouldDisconnectAfterScan(bool isNetworkShare, bool isConnected, bool connectionExistedBeforeScan) =>
        isNetworkShare && isConnected && !connectionExistedBeforeScan;

    // The message for the session credential conflict, naming the server. Retrying cannot succeed
    // while this machine's connection to the server remains under another account.
    internal static string GetCredentialConflictMessage(string uncPath) =>
        $"This computer is already connected to {GetServerDisplayName(uncPath)} with a different account. " +
        "Disconnect that connection (or sign out of Windows and back in), then select Begin Scan again.";

    // "\\server\share" -> "\\server" for messages; falls back to a plain wording when the path
    // could not be parsed.
    private static string GetServerDisplayName(string? uncPath)
    {
        string[] parts = (uncPath ?? string.Empty).Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 1 ? $"\\\\{parts[0]}" : "the server";
    }

    /// <summary>
    /// Maps a Win32 error code to user-facing text; codes not listed fall to the generic wording,
    /// so 9999 gives "An error occurred (Code: 9999). Please check your connection and try again."
    /// </summary>
    internal static string GetErrorMessage(int errorCode, string? uncPath)
    {
        return errorCode switch
        {
            2 => "The system cannot find the file specified.",
            3 => "The system cannot find the path specified.",
            5 => "Access denied. Please check your permissions for this resource.",
            32 => "The process cannot access the file because it is being used by another process.",
            53 => "Network path not found. Please check the share name and ensure the server is accessible.",
            67 => "The network name cannot be found. The specified share does not exist or has been renamed.",
            161 => "The specified path is invalid.",
            SessionCredentialConflict => GetCredentialConflictMessage(uncPath!),
            1231 => $"The network location {GetServerDisplayName(uncPath)} cannot be reached. Check the server name and the network connection.",
            1326 => "Logon failure: The user name or password is incorrect.",
            // The server's service ticket does not certify the SPN Windows derived from the name
            // this computer used (for example a file server's short name) -- not wrong credentials.
            1396 => $"The target account name is incorrect: the name {GetServerDisplayName(uncPath)} does not match the name the server uses for itself. " +
                    "Enter the server's full name (for example fileserver.example.com), then select Begin Scan again.",
            _ => $"An error occurred (Code: {errorCode}). Please check your connection and try again."
        };
    }

    /// <summary>
    /// Checks its inputs, moves the row through its setup statuses and inserts the scan_info row.
    /// On failure it sets the row to "Error" and rethrows; ScanDriveAsync then calls
    /// MarkScanFailed, which replaces that with "Failed" because the row is not yet Completed.
    /// </summary>
    private async Task<int> InitializeScan(string selectedDrive, ScanResult scanResult, ScanTask? scanStatus, string connectionString, CollectedDriveInfo driveInfo)
    {
        if (string.IsNullOrWhiteSpace(scanResult.DirectoryPath))
            throw new ArgumentException("Directory path cannot be null or empty", nameof(scanResult.DirectoryPath));

        if (scanStatus == null)
            throw new ArgumentNullException(nameof(scanStatus));

        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Connection string cannot be null or empty", nameof(connectionString));

        try
        {
            scanStatus.Status = "Initializing";
            scanStatus.Message = $"Preparing for scan of drive {selectedDrive}";
            TaskLogger.Information($"FileAssessment: Initializing scan for drive {selectedDrive}");

            scanStatus.Status = "Collecting Meta Data";
            scanStatus.Message = $"Directory created, inserting scan info for drive {selectedDrive}";

            // Store the drive info in a class field for later use
            _collectedDriveInfo = driveInfo;

            // Insert scan info into DB
            int scanId = await InsertScanInfoAsync(connectionString, scanResult);

            TaskLogger.Information($"FileAssessment: Scan initialized successfully for drive {selectedDrive}. ScanID: {scanId}");
            return scanId;
        }
        catch (Exception ex)
        {
            TaskLogger.Error($"FileAssessment: Error initializing scan for drive {selectedDrive}: {ex.Message}");
            scanStatus.Status = "Error";
            scanStatus.Message = $"Failed to initialize scan for drive {selectedDrive}: {ex.Message}";
            throw;
        }
    }

    /// <summary>
    /// Builds a 16-bit id from the clock: Unix milliseconds times 1,000 plus the sub-millisecond
    /// ticks divided by 10 (0 to 999) gives a microsecond count, of which only the low 16 bits are
    /// kept. For a value of 1,000,123 the result is 1,000,123 minus 15 × 65,536, which is 17,083.
    /// The range 0 to 65,535 matches the USMALLINT scan_id column, and scan_info's primary key
    /// rejects an id already present in the file.
    /// </summary>
    private ushort GenerateUniqueId()
    {
        // Use current time with high precision plus additional entropy to minimize collision risk
        var now = DateTimeOffset.UtcNow;
        // Combine milliseconds and ticks for better uniqueness
        var uniqueValue = (now.ToUnixTimeMilliseconds() * 1000) + ((now.Ticks % 10000) / 10);
        // Use only the lower 16 bits to fit ushort range
        return (ushort)(uniqueValue & 0xFFFF);
    }

    /// <summary>
    /// Returns drive details without throwing: empty paths, drives that are not ready and
    /// exceptions all produce IsReady false with an ErrorMessage. Paths starting with two
    /// backslashes go to the network variant; anything else is read through DriveInfo.
    /// </summary>
    private CollectedDriveInfo GetDriveInformation(string drivePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(drivePath))
            {
                TaskLogger.Error("GetDriveInformation: Drive path is empty.");
                return new CollectedDriveInfo
                {
                    IsReady = false,
                    ErrorMessage = "Drive path is empty."
                };
            }

            // A mapped network drive letter does not start with two backslashes, so it takes the
            // DriveInfo path and is flagged as network only through NetworkDriveDetector.
            if (drivePath.StartsWith(@"\\"))
            {
                return GetNetworkDriveInformation(drivePath);
            }

            var drive = new DriveInfo(drivePath);
            if (!drive.IsReady)
            {
                TaskLogger.Error("GetDriveInformation: Drive '" + drivePath + "' is not ready.");
                return new CollectedDriveInfo
                {
                    IsReady = false,
                    ErrorMessage = "Drive not ready."
                };
            }

            var volumeLabel = string.IsNullOrEmpty(drive.VolumeLabel) ? "No Label" : drive.VolumeLabel;
            var driveTypeText = drive.DriveType.ToString();
            var fileSystem = drive.DriveFormat;
            var totalSizeBytes = drive.TotalSize;
            var availableFreeSpaceBytes = drive.AvailableFreeSpace;
            // Used space is total minus the space available to the current user, for example 500
            // GB total with 120 GB available gives 380 GB used and 76 %.
            var usedSpaceBytes = totalSizeBytes - availableFreeSpaceBytes;
            // A zero total size gives 0 % instead of dividing by zero.
            var usagePercentage = totalSizeBytes != 0 ? ((double)usedSpaceBytes / totalSizeBytes) * 100 : 0;

            var driveName = drive.Name;
            var rootDirectory = drive.RootDirectory.FullName;
            var isReady = drive.IsReady;
            var isNetworkDrive = NetworkDriveDetector.IsNetworkDrive(drivePath);

            return new CollectedDriveInfo
            {
                DriveName = driveName,
                RootDirectory = rootDirectory,
                VolumeLabel = volumeLabel,
                DriveType = driveTypeText,
                FileSystem = fileSystem,
                IsReady = isReady,
                TotalSizeBytes = totalSizeBytes,
                UsedSpaceBytes = usedSpaceBytes,
                UsagePercentage = usagePercentage,
                AvailableFreeSpaceBytes = availableFreeSpaceBytes,
                IsNetworkDrive = isNetworkDrive
            };
        }
        catch (Exception ex)
        {
            TaskLogger.Error("Error getting drive information for '" + drivePath + "': " + ex.Message);
            // DriveName is set to the requested path so the result message can still name the
            // drive.
            return new CollectedDriveInfo
            {
                DriveName = drivePath,
                IsReady = false,
                ErrorMessage = ex.Message,
                IsNetworkDrive = NetworkDriveDetector.IsNetworkDrive(drivePath)
            };
        }
    }

    /// <summary>
    /// Reads share sizes with GetDiskFreeSpaceEx on the UNC path. The free space available to the
    /// caller is used both as available space and to derive used space, exactly as in the local
    /// branch. A failed call returns IsReady false with the Win32 code in ErrorMessage.
    /// </summary>
    private CollectedDriveInfo GetNetworkDriveInformation(string uncPath)
    {
        try
        {
            if (!NativeMethods.GetDiskFreeSpaceEx(uncPath, out ulong freeSpaceForUser, out ulong totalSizeBytes, out ulong freeSpaceOnDisk))
            {
                int errorCode = Marshal.GetLastWin32Error();
                TaskLogger.Error($"Error getting disk space for '{uncPath}'. Win32 Error Code: {errorCode}");
                return new CollectedDriveInfo
                {
                    DriveName = uncPath,
                    IsReady = false,
                    ErrorMessage = $"Win32 Error Code: {errorCode}",
                    IsNetworkDrive = true
                };
            }

            // The unsigned sizes are cast to long for the signed BIGINT columns and the shared
            // CollectedDriveInfo fields.
            var totalSize = (long)totalSizeBytes;
            var availableFreeSpaceBytes = (long)freeSpaceForUser;
            var usedSpaceBytes = totalSize - availableFreeSpaceBytes;
            var usagePercentage = totalSize != 0 ? ((double)usedSpaceBytes / totalSize) * 100 : 0;

            // Extract server and share names from UNC path
            var pathParts = uncPath.TrimStart('\\').Split('\\');
            var serverName = pathParts.Length > 0 ? pathParts[0] : "Unknown";
            var shareName = pathParts.Length > 1 ? pathParts[1] : "Unknown";

            return new CollectedDriveInfo
            {
                DriveName = uncPath,
                RootDirectory = uncPath,
                ServerName = serverName,
                ShareName = shareName,
                IsReady = true,
                TotalSizeBytes = totalSize,
                UsedSpaceBytes = usedSpaceBytes,
                UsagePercentage = usagePercentage,
                AvailableFreeSpaceBytes = availableFreeSpaceBytes,
                IsNetworkDrive = true
            };
        }
        catch (Exception ex)
        {
            TaskLogger.Error("Error getting network drive information for '" + uncPath + "': " + ex.Message);
            return new CollectedDriveInfo
            {
                DriveName = uncPath,
                IsReady = false,
                ErrorMessage = ex.Message,
                IsNetworkDrive = true
            };
        }
    }

    /// <summary>
    /// Builds the drive block of the result message. A drive that is not ready gets only its name
    /// and note. A network share lists server and share; a local drive lists label, type and file
    /// system. Missing text fields show as "Unknown".
    /// </summary>
    private string FormatDriveInformation(CollectedDriveInfo driveInfo)
    {
        if (!driveInfo.IsReady)
        {
            return $"• Drive Information:\n" +
                   $"  - Drive: {driveInfo.DriveName}\n" +
                   $"  - Status: Limited Information Available\n" +
                   $"  - Note: {driveInfo.ErrorMessage}";
        }

        string driveType = driveInfo.IsNetworkDrive ? "Network Share" : "Drive";
        var sb = new System.Text.StringBuilder();

        sb.AppendLine($"• {driveType} Information:");
        sb.AppendLine($"  - Name: {driveInfo.DriveName}");

        if (driveInfo.IsNetworkDrive)
        {
            sb.AppendLine($"  - Server Name: {driveInfo.ServerName ?? "Unknown"}");
            sb.AppendLine($"  - Share Name: {driveInfo.ShareName ?? "Unknown"}");
        }
        else
        {
            sb.AppendLine($"  - Volume Label: {driveInfo.VolumeLabel ?? "Unknown"}");
            sb.AppendLine($"  - Drive Type: {driveInfo.DriveType ?? "Unknown"}");
            sb.AppendLine($"  - File System: {driveInfo.FileSystem ?? "Unknown"}");
        }

        sb.AppendLine($"  - Root Directory: {driveInfo.RootDirectory ?? "Unknown"}");

        // A TotalSizeBytes of exactly long.MaxValue switches the three size lines to "Not
        // Available".
        if (driveInfo.TotalSizeBytes != long.MaxValue)
        {
            sb.AppendLine($"  - Total Size: {SizeFormatter.Format(driveInfo.TotalSizeBytes)}");
            sb.AppendLine($"  - Used Space: {SizeFormatter.Format(driveInfo.UsedSpaceBytes)} ({driveInfo.UsagePercentage:F2}%)");
            sb.AppendLine($"  - Available Free Space: {SizeFormatter.Format(driveInfo.AvailableFreeSpaceBytes)}");
        }
        else
        {
            sb.AppendLine($"  - Size Information: Not Available");
        }

        // A ready drive can still carry a note, which is printed last.
        if (!string.IsNullOrEmpty(driveInfo.ErrorMessage))
        {
            sb.AppendLine($"  - Note: {driveInfo.ErrorMessage}");
        }

        return sb.ToString();
    }

    // Information about the drive being scanned
    public class CollectedDriveInfo
    {
        public string? DriveName { get; set; }
        public string? RootDirectory { get; set; }
        public string? VolumeLabel { get; set; }
        public string? DriveType { get; set; }
        public string? FileSystem { get; set; }
        public bool IsReady { get; set; }
        public long TotalSizeBytes { get; set; }
        public long UsedSpaceBytes { get; set; }
        public double UsagePercentage { get; set; }
        public long AvailableFreeSpaceBytes { get; set; }
        public bool IsNetworkDrive { get; set; }
        public string? ServerName { get; set; }
        public string? ShareName { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Runs every table and macro statement on the given command inside one transaction on its
    /// connection, so either the whole set is applied or, after a rollback, none of it is.
    /// </summary>
    private void CreateDatabaseSchema(DuckDBCommand command)
    {
        TaskLogger.Information("Creating database schema");

        string[] tableCreationCommands = new[]
                {
            @"CREATE TABLE IF NOT EXISTS scan_info (
                scan_id USMALLINT PRIMARY KEY,
                scan_name VARCHAR,
                hostname VARCHAR,
                license_key VARCHAR,
                directory_path VARCHAR,
                site VARCHAR,
                project VARCHAR,
                desktop_app_version VARCHAR,
                scan_type VARCHAR,
                scan_version VARCHAR,
                is_successful BOOLEAN,
                device VARCHAR,
                device_model VARCHAR,
                device_version VARCHAR,
                scan_details VARCHAR,
                scan_message VARCHAR,
                scan_start_time INTEGER,
                scan_end_time INTEGER,
                total_files INTEGER,
                failed_files INTEGER,
                total_directories INTEGER,
                max_depth INTEGER,
                total_data_gib DOUBLE,
                average_processing_speed_gib_per_second DOUBLE,
                files_processed_per_second DOUBLE,
                average_directory_access_latency_ms DOUBLE,
                peak_directory_access_latency_ms DOUBLE,
                average_file_attribute_read_latency_ms DOUBLE,
                peak_file_attribute_read_latency_ms DOUBLE,
                drive_name VARCHAR,
                root_directory VARCHAR,
                volume_label VARCHAR,
                drive_type VARCHAR,
                file_system VARCHAR,
                total_size_bytes BIGINT,
                used_space_bytes BIGINT,
                usage_percentage DOUBLE,
                available_free_space_bytes BIGINT,
                is_network_drive BOOLEAN,
                server_name VARCHAR,
                share_name VARCHAR
            );",

                    @"CREATE TABLE IF NOT EXISTS file_info (
                scan_id INTEGER,
                root_path VARCHAR,
                relative_path VARCHAR,
                file_name VARCHAR,
                file_extension VARCHAR,
                file_size BIGINT,
                creation_date USMALLINT,
                last_access_date USMALLINT,
                last_write_date USMALLINT,            
                attributes INTEGER,
                owner VARCHAR,
                read_failure BOOLEAN,
                error_code USMALLINT,
                is_reparse_point BOOLEAN,
                link_target VARCHAR,
                reparse_tag UINTEGER,
                reparse_category VARCHAR(20),
                link_is_local BOOLEAN,
                would_trigger_recall BOOLEAN
            );",

                    @"CREATE TABLE IF NOT EXISTS reparse_point_details (
                scan_id INTEGER NOT NULL,
                root_path VARCHAR NOT NULL,
                relative_path VARCHAR NOT NULL,
                file_name VARCHAR NOT NULL,
                file_extension VARCHAR,
                reparse_tag_name VARCHAR,
                link_resolution_ms DOUBLE,
                link_depth INTEGER,
                chain_paths TEXT,
                final_target VARCHAR,
                target_server VARCHAR,
                target_share VARCHAR,
                is_dfs_link BOOLEAN,
                is_cloud_stub BOOLEAN,
                is_nas_junction BOOLEAN,
                reparse_error_code INTEGER,
                reparse_error_msg VARCHAR,
                PRIMARY KEY (scan_id, root_path, relative_path, file_name, file_extension)
            );",

                    @"CREATE TABLE IF NOT EXISTS reparse_summary (
                scan_id INTEGER PRIMARY KEY,
                total_reparse_points INTEGER DEFAULT 0,
                symlinks_local INTEGER DEFAULT 0,
                symlinks_remote INTEGER DEFAULT 0,
                junctions_local INTEGER DEFAULT 0,
                junctions_remote INTEGER DEFAULT 0,
                dfs_links INTEGER DEFAULT 0,
                cloud_stubs_onedrive INTEGER DEFAULT 0,
                cloud_stubs_azure INTEGER DEFAULT 0,
                cloud_stubs_other INTEGER DEFAULT 0,
                broken_links INTEGER DEFAULT 0,
                recall_risk_count INTEGER DEFAULT 0,
                recall_risk_bytes BIGINT DEFAULT 0,
                avg_resolution_ms DOUBLE,
                max_resolution_ms DOUBLE
            );",

                    @"CREATE TABLE IF NOT EXISTS directory_stats (
                scan_id INTEGER,
                depth INTEGER,
                total_directories INTEGER,
                total_files INTEGER,
                total_size BIGINT,
                avg_latency DOUBLE,
                peak_total_access_time DOUBLE,
                avg_entries_per_dir DOUBLE,
                peak_entries INTEGER,
                time_to_first_entry DOUBLE,
                peak_time_to_first_entry DOUBLE,
                enumeration_time DOUBLE,
                processing_time DOUBLE,
                first_entry_to_enumeration_ratio DOUBLE
            );",

                    @"CREATE TABLE IF NOT EXISTS scan_logs (
                scan_id INTEGER,
                timestamp BIGINT,
                level VARCHAR,
                message TEXT,
                exception TEXT,
                properties TEXT
            )",

                    @"CREATE OR REPLACE MACRO days_since_epoch(unix_timestamp) AS unix_timestamp / 86400;",

                    @"CREATE OR REPLACE MACRO date_from_days(days) AS 
            DATE_ADD(DATE '1970-01-01', INTERVAL (days || ' days')::INTERVAL);"
                };

        // The transaction below is opened on this connection, so a command without one cannot
        // proceed.
        if (command.Connection == null)
            throw new InvalidOperationException("Database connection is null");

        // The transaction covers every statement in the list, including the macros.
        using var transaction = command.Connection.BeginTransaction();

        try
        {
            // Statements run in list order; because every table uses IF NOT EXISTS, a rerun
            // against an existing file changes nothing for tables that are already present.
            foreach (var sql in tableCreationCommands)
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch (Exception ex)
        {
            // The rollback undoes any statements from this list that already ran; the rethrown
            // exception is logged again by InitializeDuckDB.
            transaction.Rollback();
            TaskLogger.Error($"Error creating database schema: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// This table is not part of the main schema; ReconcileStoredRowsAsync creates it on demand
    /// before each write. persisted_file_rows is nullable because the stored count may be unknown.
    /// </summary>
    internal const string RowReconciliationTableSql = @"CREATE TABLE IF NOT EXISTS scan_row_reconciliation (
            scan_id INTEGER PRIMARY KEY,
            enumerated_file_count BIGINT NOT NULL,
            link_directory_rows BIGINT NOT NULL,
            writer_file_rows BIGINT NOT NULL,
            persisted_file_rows BIGINT,
            rows_reconcile BOOLEAN NOT NULL);";

    /// <summary>
    /// Inserts the initial scan_info row for a new scan and returns its id. Drive values come from
    /// _collectedDriveInfo, which must already be set. The dictionary only feeds the log line; the
    /// parameters are added separately in the column order of the INSERT, so both lists must be
    /// changed together.
    /// </summary>
    private async Task<int> InsertScanInfoAsync(string connectionString, ScanResult scanResult)
    {
        TaskLogger.Information("InsertScanInfoAsync: Inserting scan info");

        // A fresh id per call; the insert fails if that id already exists in this database file.
        int scanId = GenerateUniqueId();

        // Guard for potential drive properties not retrieved - critical fields only
        if (!_collectedDriveInfo!.IsReady)
        {
            TaskLogger.Warning("_collectedDriveInfo is not ready during InsertScanInfoAsync; using fallback size fields.");
        }

        // Only stop if missing these critical values (which we've already defaulted to 0 earlier)
        long safeTotalSizeBytes = _collectedDriveInfo.IsReady ? _collectedDriveInfo.TotalSizeBytes : 0;
        long safeUsedSpaceBytes = _collectedDriveInfo.IsReady ? _collectedDriveInfo.UsedSpaceBytes : 0;
        double safeUsagePercentage = _collectedDriveInfo.IsReady ? _collectedDriveInfo.UsagePercentage : 0;
        long safeAvailableFreeSpaceBytes = _collectedDriveInfo.IsReady ? _collectedDriveInfo.AvailableFreeSpaceBytes : 0;

        var insertValues = new Dictionary<string, object>
        {
            {"scan_id", scanId},
            {"scan_name", scanResult.ScanName ?? (object)DBNull.Value},
            {"license_key", scanResult.LicenseKey ?? (object)DBNull.Value},
            {"directory_path", scanResult.DirectoryPath ?? (object)DBNull.Value},
            {"site", scanResult.Site ?? (object)DBNull.Value},
            {"project", scanResult.Project ?? (object)DBNull.Value},
            {"desktop_app_version", scanResult.DesktopAppVersion ?? (object)DBNull.Value},
            {"scan_type", scanResult.ScanType ?? (object)DBNull.Value},
            {"scan_version", scanResult.ScanVersion ?? (object)DBNull.Value},
            {"is_successful", scanResult.IsSuccessful},
            {"device", scanResult.Device ?? (object)DBNull.Value},
            {"device_model", scanResult.DeviceModel ?? (object)DBNull.Value},
            {"device_version", scanResult.DeviceVersion ?? (object)DBNull.Value},
            {"scan_details", scanResult.ScanDetails ?? (object)DBNull.Value},
            {"scan_message", scanResult.ScanMessage ?? (object)DBNull.Value},
            {"scan_start_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds()},
            {"drive_name", _collectedDriveInfo.DriveName ?? (object)DBNull.Value},
            {"root_directory", _collectedDriveInfo.RootDirectory ?? (object)DBNull.Value},
            {"volume_label", _collectedDriveInfo.VolumeLabel ?? (object)DBNull.Value},
            {"drive_type", _collectedDriveInfo.DriveType ?? (object)DBNull.Value},
            {"file_system", _collectedDriveInfo.FileSystem ?? (object)DBNull.Value},
            {"total_size_bytes", safeTotalSizeBytes},
            {"used_space_bytes", safeUsedSpaceBytes},
            {"usage_percentage", safeUsagePercentage},
            {"available_free_space_bytes", safeAvailableFreeSpaceBytes},
            {"is_network_drive", _collectedDriveInfo.IsNetworkDrive},
            {"server_name", _collectedDriveInfo.ServerName ?? (object)DBNull.Value},
            {"share_name", _collectedDriveInfo.ShareName ?? (object)DBNull.Value}
        };

        // The log line passes through FormatDatabaseLogValue, which replaces license_key with
        // [REDACTED] and shortens long values.
        LogDatabaseOperation("Inserting", "scan_info", insertValues);

        using (var connection = new DuckDBConnection(connectionString))
        {
            await connection.OpenAsync();
            // The insert is a single statement wrapped in its own transaction and committed after
            // it succeeds.
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                INSERT INTO scan_info (
                    scan_id, scan_name, license_key, directory_path, site, project,
                    desktop_app_version, scan_type, scan_version, is_successful, device,
                    device_model, device_version, scan_details, scan_message, scan_start_time,
                    drive_name, root_directory, volume_label, drive_type, file_system,
                    total_size_bytes, used_space_bytes, usage_percentage, available_free_space_bytes,
                    is_network_drive, server_name, share_name
                ) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";

                // Add all parameters

                command.Parameters.Add(new DuckDBParameter { Value = scanId });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.ScanName ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.LicenseKey ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.DirectoryPath ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.Site ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.Project ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.DesktopAppVersion ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.ScanType ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.ScanVersion ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.IsSuccessful });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.Device ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.DeviceModel ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.DeviceVersion ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.ScanDetails ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = scanResult.ScanMessage ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.DriveName ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.RootDirectory ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.VolumeLabel ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.DriveType ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.FileSystem ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = safeTotalSizeBytes });
                command.Parameters.Add(new DuckDBParameter { Value = safeUsedSpaceBytes });
                command.Parameters.Add(new DuckDBParameter { Value = safeUsagePercentage });
                command.Parameters.Add(new DuckDBParameter { Value = safeAvailableFreeSpaceBytes });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.IsNetworkDrive });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.ServerName ?? (object)DBNull.Value });
                command.Parameters.Add(new DuckDBParameter { Value = _collectedDriveInfo.ShareName ?? (object)DBNull.Value });

                await command.ExecuteNonQueryAsync();
                transaction.Commit();
            }
        }

        return scanId;
    }

    /// <summary>
    /// Overwrites the end-of-scan columns of the scan_info row with this scanId. Drive columns are
    /// rewritten as well, so a drive that became not ready stores zero sizes. A scanId with no row
    /// updates nothing and raises no error.
    /// </summary>
    private async Task UpdateScanInfoAsync(int scanId, long totalFiles, long failedFiles, long totalDirectories, int maxDepth,
                               double totalDataGiB, double averageProcessingSpeed, double filesPerSecond,
                               double averageDirectoryLatency, double peakDirectoryLatency, double averageAttributeLatency, double peakAttributeLatency,
                               bool isSuccessful, string scanMessage, string connectionString, CollectedDriveInfo collectedDriveInfo)
    {
        TaskLogger.Information($"UpdateScanInfoAsync: Updating scan info for scan ID {scanId}");

        if (!collectedDriveInfo.IsReady)
        {
            TaskLogger.Warning($"_collectedDriveInfo is not ready for scanId {scanId}. Using fallback for size fields.");
        }

        // Override risky nulls
        long safeTotalSizeBytes = collectedDriveInfo.IsReady ? collectedDriveInfo.TotalSizeBytes : 0;
        long safeUsedSpaceBytes = collectedDriveInfo.IsReady ? collectedDriveInfo.UsedSpaceBytes : 0;
        double safeUsagePercentage = collectedDriveInfo.IsReady ? collectedDriveInfo.UsagePercentage : 0;
        long safeAvailableFreeSpaceBytes = collectedDriveInfo.IsReady ? collectedDriveInfo.AvailableFreeSpaceBytes : 0;

        var updateValues = new Dictionary<string, object>
        {
            {"scan_id", scanId},
            {"is_successful", isSuccessful},
            {"scan_end_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds()},
            {"total_files", totalFiles},
            {"failed_files", failedFiles},
            {"total_directories", totalDirectories},
            {"max_depth", maxDepth},
            {"total_data_gib", totalDataGiB},
            {"average_processing_speed_gib_per_second", averageProcessingSpeed},
            {"files_processed_per_second", filesPerSecond},
            {"average_directory_access_latency_ms", averageDirectoryLatency},
            {"peak_directory_access_latency_ms", peakDirectoryLatency},
            {"average_file_attribute_read_latency_ms", averageAttributeLatency},
            {"peak_file_attribute_read_latency_ms", peakAttributeLatency},
            {"scan_message", scanMessage ?? (object)DBNull.Value},
            {"drive_name", collectedDriveInfo.DriveName ?? (object)DBNull.Value},
            {"root_directory", collectedDriveInfo.RootDirectory ?? (object)DBNull.Value},
            {"volume_label", collectedDriveInfo.VolumeLabel ?? (object)DBNull.Value},
            {"drive_type", collectedDriveInfo.DriveType ?? (object)DBNull.Value},
            {"file_system", collectedDriveInfo.FileSystem ?? (object)DBNull.Value},
            {"total_size_bytes", safeTotalSizeBytes},
            {"used_space_bytes", safeUsedSpaceBytes},
            {"usage_percentage", safeUsagePercentage},
            {"available_free_space_bytes", safeAvailableFreeSpaceBytes},
            {"is_network_drive", collectedDriveInfo.IsNetworkDrive},
            {"server_name", collectedDriveInfo.ServerName ?? (object)DBNull.Value},
            {"share_name", collectedDriveInfo.ShareName ?? (object)DBNull.Value}
        };

        LogDatabaseOperation("Updating", "scan_info", updateValues);

        using (var connection = new DuckDBConnection(connectionString))
        {
            await connection.OpenAsync();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                UPDATE scan_info 
                SET is_successful = ?,
                    scan_end_time = ?,
                    total_files = ?,
                    failed_files = ?,
                    total_directories = ?,
                    max_depth = ?,
                    total_data_gib = ?,
                    average_processing_speed_gib_per_second = ?,
                    files_processed_per_second = ?,
                    average_directory_access_latency_ms = ?,
                    peak_directory_access_latency_ms = ?,
                    average_file_attribute_read_latency_ms = ?,
                    peak_file_attribute_read_latency_ms = ?,
                    scan_message = ?,
                    drive_name = ?,
                    root_directory = ?,
                    volume_label = ?,
                    drive_type = ?,
                    file_system = ?,
                    total_size_bytes = ?,
                    used_space_bytes = ?,
                    usage_percentage = ?,
                    available_free_space_bytes = ?,
                    is_network_drive = ?,
                    server_name = ?,
                    share_name = ?
                WHERE scan_id = ?;";

                // Parameters are positional, so their order must follow the SET list, with scanId
                // added last for the WHERE clause.
                command.Parameters.Add(new DuckDBParameter(isSuccessful));
                command.Parameters.Add(new DuckDBParameter(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                command.Parameters.Add(new DuckDBParameter(totalFiles));
                command.Parameters.Add(new DuckDBParameter(failedFiles));
                command.Parameters.Add(new DuckDBParameter(totalDirectories));
                command.Parameters.Add(new DuckDBParameter(maxDepth));
                command.Parameters.Add(new DuckDBParameter(totalDataGiB));
                command.Parameters.Add(new DuckDBParameter(averageProcessingSpeed));
                command.Parameters.Add(new DuckDBParameter(filesPerSecond));
                command.Parameters.Add(new DuckDBParameter(averageDirectoryLatency));
                command.Parameters.Add(new DuckDBParameter(peakDirectoryLatency));
                command.Parameters.Add(new DuckDBParameter(averageAttributeLatency));
                command.Parameters.Add(new DuckDBParameter(peakAttributeLatency));
                command.Parameters.Add(new DuckDBParameter(scanMessage ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.DriveName ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.RootDirectory ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.VolumeLabel ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.DriveType ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.FileSystem ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(safeTotalSizeBytes));
                command.Parameters.Add(new DuckDBParameter(safeUsedSpaceBytes));
                command.Parameters.Add(new DuckDBParameter(safeUsagePercentage));
                command.Parameters.Add(new DuckDBParameter(safeAvailableFreeSpaceBytes));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.IsNetworkDrive));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.ServerName ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(collectedDriveInfo.ShareName ?? (object)DBNull.Value));
                command.Parameters.Add(new DuckDBParameter(scanId));

                await command.ExecuteNonQueryAsync();
            }
        }
    }

    // Compares the file rows stored for the scan with the counted files and the writer's count,
    // logs the outcome and records it in scan_row_reconciliation.
    internal static async Task ReconcileStoredRowsAsync(
        Serilog.ILogger logger, FileScanResult result, string connectionString, int scanId,
        ScanMode scanMode)
    {
        // Per-scan context carried by every reconciliation event.
        var reconciliationLog = logger.ForContext("ScanRowReconciliation", "Checked")
            .ForContext("FileScanId", scanId)
            .ForContext("ScanMode", scanMode)
            .ForContext("LinkDirectoryRows", result.LinkDirectoryRows);

        try
        {
            using var connection = new DuckDBConnection(connectionString);
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM file_info WHERE scan_id = ?;";
            command.Parameters.Add(new DuckDBParameter { Value = scanId });
            var storedRows = await command.ExecuteScalarAsync();
            // COUNT(*) is read as an object and converted with the invariant culture so any
            // numeric type the provider returns becomes a long.
            result.RecordRowReconciliation(Convert.ToInt64(storedRows, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The reconciliation is a consistency guard, not scan data: a count query failure
            // must not fail a finished scan.
            reconciliationLog.Warning(ex, "Could not count the stored file rows for scan {ScanId}; comparing the expected rows with the writer's count instead.", scanId);
            result.RecordWriterRowMismatch();
        }

        // The three branches cover: counts agree, counts differ with a known stored count, and
        // counts differ with the stored count unknown.
        if (!result.HasRowReconciliationMismatch)
        {
            // This Debug event is below the task logger's Information level, so a matching count
            // leaves no line in task.log.
            reconciliationLog.Debug(
                "File rows reconcile: counted {CountedFiles}, writer reported {WriterRows}, database holds {PersistedRows}.",
                result.ExpectedRows, result.TotalInserted, result.StoredRows);
        }
        else if (result.StoredRows is { } persistedRows)
        {
            // Counts of rows only, never paths or names.
            reconciliationLog.Warning(
                "File rows do not reconcile: counted {CountedFiles}, writer reported {WriterRows}, database holds {PersistedRows}. The results may be incomplete.",
                result.ExpectedRows, result.TotalInserted, persistedRows);
        }
        else
        {
            reconciliationLog.Warning(
                "File rows do not reconcile: counted {CountedFiles}, writer reported {WriterRows}; the database count is unknown. The results may be incomplete.",
                result.ExpectedRows, result.TotalInserted);
        }

        try
        {
            using var connection = new DuckDBConnection(connectionString);
            await connection.OpenAsync();

            // Creating the table on each call means older database files gain it the first time a
            // scan reconciles.
            using (var create = connection.CreateCommand())
            {
                create.CommandText = RowReconciliationTableSql;
                await create.ExecuteNonQueryAsync();
            }

            using var command = connection.CreateCommand();
            // INSERT OR REPLACE keeps one row per scan_id, so rerunning the check for a scan
            // overwrites its previous row.
            command.CommandText =
                "INSERT OR REPLACE INTO scan_row_reconciliation VALUES (?, ?, ?, ?, ?, ?);";
            command.Parameters.Add(new DuckDBParameter { Value = scanId });
            // Values follow the table's column order: enumerated files, link directory rows,
            // writer rows, stored rows and whether they reconcile.
            command.Parameters.Add(new DuckDBParameter { Value = result.TotalFiles });
            command.Parameters.Add(new DuckDBParameter { Value = result.LinkDirectoryRows });
            command.Parameters.Add(new DuckDBParameter { Value = result.TotalInserted });
            // An unknown stored count is written as NULL rather than 0.
            command.Parameters.Add(new DuckDBParameter { Value = (object?)result.StoredRows ?? DBNull.Value });
            command.Parameters.Add(new DuckDBParameter { Value = !result.HasRowReconciliationMismatch });
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            reconciliationLog.Warning(ex, "Could not record the row reconciliation for scan {ScanId}; the scan log keeps the counts.", scanId);
        }
    }

    /// <summary>
    /// Logs the totals and database size, then marks the row Completed through InvokeOnUI with its
    /// speed and totals. For 10 GiB and 20,000 files in 5 s, the status reads "Completed in 5
    /// seconds at 2.0 GB/s and 4,000 Files/s".
    /// </summary>
    private async Task UpdateScanStatus(
        ScanTask? scanStatus,
        string driveLetter,
        long fileSuccessCount,
        long fileFailureCount,
        long directoryCount,
        double totalDataGiB,
        double scanDurationInSeconds,
        FileScanResult driveScanResult)
    {
        TaskLogger.Information($"UpdateScanStatus: {driveLetter}, {fileSuccessCount}, {fileFailureCount}, {directoryCount}, {totalDataGiB}, {scanDurationInSeconds}");

        TaskLogger.Information("UpdateScanStatus scan status for drive " + driveLetter);
        LogDatabaseFileSizeAndFreeSpace();
        string formattedDuration = FormatDuration(scanDurationInSeconds);
        // These rates use the walk duration passed in, the same value the result message uses.
        double gigabytesPerSecond = totalDataGiB / scanDurationInSeconds;
        double filesPerSecond = fileSuccessCount / scanDurationInSeconds;

        _scanManager.InvokeOnUI(() =>
        {
            scanStatus!.Status = $"Completed in {formattedDuration} at {gigabytesPerSecond:F1} GB/s and {filesPerSecond:N0} Files/s";
            scanStatus.Message = FileScanAdvisories.CompletedRowMessage(
                driveScanResult, 
                $"{totalDataGiB:F2} GiB in {fileSuccessCount:N0} Files with {fileFailureCount:N0} Perm Errs");
            scanStatus.Completed = true;
        });
    }

    // The name shown for a scan's row in the Scan Control Panel: a network path for
    // "\\host\share" style scans, otherwise the drive letter or directory path the scan targets.
    internal static string ScanRowName(string hostname, string selectedDrive) =>
        string.IsNullOrWhiteSpace(hostname) || !NetworkShareInterop.IsUncPath(hostname.Trim())
            ? selectedDrive
            : hostname.Trim();

    /// <summary>
    /// Formats whole seconds as days, hours, minutes and, only under an hour, seconds, skipping
    /// zero units. For 3,725.9 s this gives "1 hour 2 minutes"; 59.5 s gives "59 seconds"; 90,000 s
    /// gives "1 day 1 hour". Values below 1, NaN and infinities give "less than 1 second".
    /// </summary>
    internal static string FormatDuration(double durationInSeconds)
    {
        if (!double.IsFinite(durationInSeconds) || durationInSeconds < 1)
            return "less than 1 second";

        // The cap keeps very large finite inputs from overflowing the cast to long.
        long totalSeconds = (long)Math.Min(Math.Floor(durationInSeconds), long.MaxValue / 2);
        long days = totalSeconds / 86_400;
        long hours = (totalSeconds % 86_400) / 3_600;
        long minutes = (totalSeconds % 3_600) / 60;
        long seconds = totalSeconds % 60;

        // Seconds are shown only for durations under an hour.
        var parts = new List<string>(3);
        AppendDurationUnit(parts, days, "day");
        AppendDurationUnit(parts, hours, "hour");
        AppendDurationUnit(parts, minutes, "minute");
        if (days == 0 && hours == 0)
            AppendDurationUnit(parts, seconds, "second");

        return string.Join(' ', parts);
    }

    /// <summary>
    /// Zero values add nothing; 1 is singular and any larger value gets an "s", as in "1 hour" and
    /// "2 hours".
    /// </summary>
    private static void AppendDurationUnit(List<string> parts, long value, string unit)
    {
        if (value > 0)
            parts.Add($"{value.ToString(CultureInfo.InvariantCulture)} {unit}{(value == 1 ? string.Empty : "s")}");
    }

    /// <summary>
    /// Writes one Information event listing every key with its formatted value, one per line, in
    /// the dictionary's insertion order.
    /// </summary>
    internal void LogDatabaseOperation(string operation, string table, Dictionary<string, object> values)
    {
        var message = new System.Text.StringBuilder($"{operation} into {table}:\n");
        foreach (var kvp in values)
        {
            message.AppendLine($"  {kvp.Key}: {FormatDatabaseLogValue(kvp.Key, kvp.Value)}");
        }
        TaskLogger.Information(message.ToString());
    }

    /// <summary>
    /// Redaction is checked before the null test, so a sensitive field shows [REDACTED] even when
    /// empty. Strings longer than 50 characters become the first 47 followed by "...", so a
    /// 60-character value logs as 50 characters.
    /// </summary>
    private static string FormatDatabaseLogValue(string key, object? value)
    {
        if (IsSensitiveDatabaseLogField(key))
            return "[REDACTED]";

        if (value is null || value == DBNull.Value)
            return "null";

        // Truncate long strings
        string valueStr = value.ToString() ?? "null";
        return valueStr.Length <= 50 ? valueStr : valueStr[..47] + "...";
    }

    /// <summary>
    /// Matches the normalized name exactly or by suffix: "license_key" becomes "licensekey" and
    /// "access_token" becomes "accesstoken", and both are redacted, while "scan_name" is not.
    /// </summary>
    private static bool IsSensitiveDatabaseLogField(string key)
    {
        var normalized = NormalizeDatabaseLogFieldName(key);
        return normalized is "licensekey" or "credential" or "apikey" or "secret" or "credentials" or "password" or "token"
            || normalized.EndsWith("licensekey", StringComparison.Ordinal)
            || normalized.EndsWith("apikey", StringComparison.Ordinal)
            || normalized.EndsWith("credential", StringComparison.Ordinal)
            || normalized.EndsWith("credentials", StringComparison.Ordinal)
            || normalized.EndsWith("password", StringComparison.Ordinal)
            || normalized.EndsWith("secret", StringComparison.Ordinal)
            || normalized.EndsWith("token", StringComparison.Ordinal);
    }

    /// <summary>
    /// "License-Key" and "license key" both normalize to "licensekey", so spelling variants match
    /// the same rule.
    /// </summary>
    private static string NormalizeDatabaseLogFieldName(string key)
    {
        return key
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Aggregates this scan's reparse-point rows in file_info, left-joined to their detail rows,
    /// into one reparse_summary row. Parameters bind by position, so the first added is $1 and the
    /// last is $10. scan_id is the table's primary key, so a second call for the same scan fails,
    /// and ScanDriveAsync then logs a warning.
    /// </summary>
    private async Task GenerateReparseSummaryAsync(string connectionString, int scanId)
    {
        using var connection = new DuckDBConnection(connectionString);
        await connection.OpenAsync();
        using var command = connection.CreateCommand();

        command.CommandText = @"
            INSERT INTO reparse_summary
            SELECT 
                $1 as scan_id,
                COUNT(*) as total_reparse_points,
                SUM(CASE WHEN reparse_tag = $2 AND link_is_local = true THEN 1 ELSE 0 END) as symlinks_local,
                SUM(CASE WHEN reparse_tag = $2 AND link_is_local = false THEN 1 ELSE 0 END) as symlinks_remote,
                SUM(CASE WHEN reparse_tag = $3 AND link_is_local = true THEN 1 ELSE 0 END) as junctions_local,
                SUM(CASE WHEN reparse_tag = $3 AND link_is_local = false THEN 1 ELSE 0 END) as junctions_remote,
                -- The scanner never stores category 'NETWORK'; match the DFS tags or the detail DFS flag.
                SUM(CASE WHEN reparse_tag IN ($9, $10) OR COALESCE(rpd.is_dfs_link, false) = true THEN 1 ELSE 0 END) as dfs_links,
                -- Cloud Files family (IO_REPARSE_TAG_CLOUD..CLOUD_F) plus IO_REPARSE_TAG_ONEDRIVE.
                SUM(CASE WHEN (reparse_tag & $4) = $5 OR reparse_tag = $6 THEN 1 ELSE 0 END) as cloud_stubs_onedrive,
                -- Azure File Sync (IO_REPARSE_TAG_STORAGE_SYNC, IO_REPARSE_TAG_STORAGE_SYNC_FOLDER).
                SUM(CASE WHEN reparse_tag IN ($7, $8) THEN 1 ELSE 0 END) as cloud_stubs_azure,
                -- The scanner stores the category as CLOUD_TIERING; 'CLOUD' never matched.
                SUM(CASE WHEN reparse_category = 'CLOUD_TIERING'
                    AND NOT ((reparse_tag & $4) = $5 OR reparse_tag IN ($6, $7, $8)) THEN 1 ELSE 0 END) as cloud_stubs_other,
                SUM(CASE WHEN rpd.reparse_error_code IS NOT NULL OR (rpd.root_path IS NOT NULL AND rpd.final_target IS NULL) THEN 1 ELSE 0 END) as broken_links,
                SUM(CASE WHEN would_trigger_recall = true THEN 1 ELSE 0 END) as recall_risk_count,
                SUM(CASE WHEN would_trigger_recall = true THEN file_size ELSE 0 END) as recall_risk_bytes,
                AVG(rpd.link_resolution_ms) as avg_resolution_ms,
                MAX(rpd.link_resolution_ms) as max_resolution_ms
            FROM file_info fi
            LEFT JOIN reparse_point_details rpd ON fi.scan_id = rpd.scan_id
                AND fi.root_path = rpd.root_path
                AND fi.relative_path = rpd.relative_path
                AND fi.file_name = rpd.file_name
                AND fi.file_extension = rpd.file_extension
            WHERE fi.scan_id = $1 AND fi.is_reparse_point = true";

        // $1 is used twice in the SQL, for the selected scan_id and for the WHERE filter.
        command.Parameters.Add(new DuckDBParameter { Value = scanId });
        command.Parameters.Add(new DuckDBParameter { Value = 0xA000000CU }); // IO_REPARSE_TAG_SYMLINK
        command.Parameters.Add(new DuckDBParameter { Value = 0xA0000003U }); // IO_REPARSE_TAG_MOUNT_POINT
        // A tag ANDed with this mask equals $5 for any tag differing from it only in the masked
        // bits; for example 0x9000101A & 0xFFFF0FFF gives 0x9000001A and is counted.
        command.Parameters.Add(new DuckDBParameter { Value = 0xFFFF0FFFU }); // Mask that ignores the cloud sub-type bits
        command.Parameters.Add(new DuckDBParameter { Value = 0x9000001AU }); // IO_REPARSE_TAG_CLOUD
        command.Parameters.Add(new DuckDBParameter { Value = 0x80000021U }); // IO_REPARSE_TAG_ONEDRIVE
        command.Parameters.Add(new DuckDBParameter { Value = 0x8000001EU }); // IO_REPARSE_TAG_STORAGE_SYNC
        command.Parameters.Add(new DuckDBParameter { Value = 0x90000027U }); // IO_REPARSE_TAG_STORAGE_SYNC_FOLDER
        command.Parameters.Add(new DuckDBParameter { Value = 0x8000000AU }); // IO_REPARSE_TAG_DFS
        // With $9, this is one of the two tags that dfs_links counts besides the detail row's DFS
        // flag.
        command.Parameters.Add(new DuckDBParameter { Value = 0x400000FFU });

        await command.ExecuteNonQueryAsync();

        TaskLogger.Information("Generated reparse point summary for scan ID {ScanId}", scanId);
    }

    /// <summary>
    /// Reads the stored summary row for a scan. With no row it returns a default
    /// ReparseSummaryData, whose zero total makes ScanDriveAsync skip the summary section. Null
    /// resolution times become 0, which also hides the resolution line.
    /// </summary>
    private async Task<ReparseSummaryData> GetReparseSummaryAsync(string connectionString, int scanId)
    {
        using var connection = new DuckDBConnection(connectionString);
        await connection.OpenAsync();
        using var command = connection.CreateCommand();

        command.CommandText = "SELECT * FROM reparse_summary WHERE scan_id = ?";
        command.Parameters.Add(new DuckDBParameter { Value = scanId });

        using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return new ReparseSummaryData
            {
                TotalReparsePoints = reader.GetInt32(reader.GetOrdinal("total_reparse_points")),
                SymlinksLocal = reader.GetInt32(reader.GetOrdinal("symlinks_local")),
                SymlinksRemote = reader.GetInt32(reader.GetOrdinal("symlinks_remote")),
                JunctionsLocal = reader.GetInt32(reader.GetOrdinal("junctions_local")),
                JunctionsRemote = reader.GetInt32(reader.GetOrdinal("junctions_remote")),
                DfsLinks = reader.GetInt32(reader.GetOrdinal("dfs_links")),
                CloudStubsOneDrive = reader.GetInt32(reader.GetOrdinal("cloud_stubs_onedrive")),
                CloudStubsAzure = reader.GetInt32(reader.GetOrdinal("cloud_stubs_azure")),
                CloudStubsOther = reader.GetInt32(reader.GetOrdinal("cloud_stubs_other")),
                BrokenLinks = reader.GetInt32(reader.GetOrdinal("broken_links")),
                RecallRiskCount = reader.GetInt32(reader.GetOrdinal("recall_risk_count")),
                RecallRiskBytes = reader.GetInt64(reader.GetOrdinal("recall_risk_bytes")),
                AvgResolutionMs = reader.IsDBNull(reader.GetOrdinal("avg_resolution_ms"))
                    ? 0 : reader.GetDouble(reader.GetOrdinal("avg_resolution_ms")),
                MaxResolutionMs = reader.IsDBNull(reader.GetOrdinal("max_resolution_ms"))
                    ? 0 : reader.GetDouble(reader.GetOrdinal("max_resolution_ms"))
            };
        }
        return new ReparseSummaryData();
    }

    /// <summary>
    /// Logs the database file size and the free space on its drive for progress tracking. Any
    /// exception is logged as a warning and never passed on, so a failure here cannot affect the
    /// scan.
    /// </summary>
    private void LogDatabaseFileSizeAndFreeSpace()
    {
        if (string.IsNullOrWhiteSpace(_dbPath))
        {
            TaskLogger.Warning("Cannot log DB file size: _dbPath is empty.");
            return;
        }

        try
        {
            var fileInfo = new FileInfo(_dbPath);
            if (fileInfo.Exists)
            {
                // Refresh re-reads the file's metadata, so the size reflects writes made since the
                // FileInfo was created.
                fileInfo.Refresh();
                long fileSizeBytes = fileInfo.Length;
                TaskLogger.Information("Database file size: {DbFileSize}", SizeFormatter.Format(fileSizeBytes));
            }
            else
            {
                TaskLogger.Warning("Database file not found at {DbPath}", _dbPath);
            }

            if (!string.IsNullOrWhiteSpace(_dbDrive))
            {
                // An exception from DriveInfo, for example for a root it cannot read, lands in the
                // catch below as a warning.
                var drive = new DriveInfo(_dbDrive);
                if (drive.IsReady)
                {
                    long availableFreeSpace = drive.AvailableFreeSpace;
                    TaskLogger.Information("Free space on drive {Drive}: {FreeSpace}", _dbDrive, SizeFormatter.Format(availableFreeSpace));
                }
                else
                {
                    TaskLogger.Warning("Drive {Drive} is not ready; unable to retrieve free space.", _dbDrive);
                }
            }
            else
            {
                TaskLogger.Warning("Cannot log free space: _dbDrive is empty.");
            }
        }
        catch (Exception ex)
        {
            TaskLogger.Warning(ex, "Unable to log DB file size or free space properly");
        }
    }

    /// <summary>
    /// Logs one last line while the file logger is still alive, then closes task.log. The _disposed
    /// flag makes later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            TaskLogger.Information("FileAssessment is being disposed.");

            DestroyTaskLogger();

            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Hands the data-collection folder to the directory manager, which moves or keeps it depending
    /// on the outcome and moveOnSuccess. Any exception is logged and swallowed, and the original
    /// data-collection path is returned, so the caller always gets a path to use.
    /// </summary>
    public static async Task<string> FinalizeScanDirectoryAsync(
        ScanDirectoryManager scanDirectoryManager,
        string dataCollectionPath,
        string dataInsightsPath,
        bool isSuccessful,
        bool moveOnSuccess = true,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        try
        {
            logger?.LogInformation($"FileAssessment: Finalizing scan directory from '{dataCollectionPath}' to '{dataInsightsPath}'");

            // moveOnSuccess decides whether a successful scan's directory is moved or kept.
            string finalPath = await scanDirectoryManager.FinalizeScanDirectoryAsync(
                dataCollectionPath,
                dataInsightsPath,
                isSuccessful,
                moveOnSuccess
            );

            logger?.LogInformation("FileAssessment: Directory finalization completed. Final path: '" + finalPath + "'");
            return finalPath;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "FileAssessment: Failed to finalize scan directory");
            return dataCollectionPath;
        }
    }
}
