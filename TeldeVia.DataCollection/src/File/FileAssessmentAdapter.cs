/*
 * Runs a file scan of one drive through a FileAssessment that writes into an output directory,
 * then reads the totals back from the database file in that directory and maps them into a
 * FileAssessmentResult. AssessAsync controls the order of steps. It awaits the scan, works out the
 * result directory, finds the database file there, and queries it only for a finished scan row.
 * Any missing directory, file, runtime or row gives zero counts instead of an error. The log path
 * is found by two fixed names first, then by the newest matching task log.
 */
using Serilog;
using TeldeVia.Core;
using TeldeVia.Core.Interfaces.File;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Default implementation of <see cref="IFileAssessment"/>. It runs the DuckDB assessment pipeline
/// and reports the totals stored for the finished scan.
/// </summary>
public class FileAssessmentAdapter : IFileAssessment
{
    private readonly IScanManager _scanManager;
    private readonly IFileAssessmentConcurrencyGate _concurrencyGate;

    /// <summary>
    /// Both dependencies are required and are passed into each FileAssessment this adapter creates,
    /// so a null here would only fail later inside the scan.
    /// </summary>
    public FileAssessmentAdapter(IScanManager scanManager, IFileAssessmentConcurrencyGate concurrencyGate)
    {
        _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));
        _concurrencyGate = concurrencyGate ?? throw new ArgumentNullException(nameof(concurrencyGate));
    }

    public async Task<FileAssessmentResult> AssessAsync(
        string drive,
        string outputDirectory,
        FileAssessmentOptions options,
        string scanId,
        CancellationToken cancellationToken = default)
    {
        // Starts as unsuccessful and "In Progress", so the seed reports failure unless the scan
        // sets IsSuccessful itself.
        var scanResult = new ScanResult
        {
            ScanDate = DateTimeOffset.Now,
            ScanType = "FileAssessment",
            DirectoryPath = outputDirectory,
            IsSuccessful = false,
            ScanMessage = "In Progress"
        };

        // One FileAssessment per output directory, disposed at the end of this call.
        using var fileAssessment = new FileAssessment(_scanManager, outputDirectory, _concurrencyGate);
        // The output directory doubles as directoryPath; drive is the only value from the caller
        // that selects what gets scanned.
        var finalScanResult = await fileAssessment.ScanDriveAsync(
            hostname: "localhost",
            remotePort: "",
            username: "",
            password: "",
            directoryPath: outputDirectory,
            selectedDrive: drive,
            scanIndex: 0,
            scanDuration: 0,
            includeRelativePath: true,
            includeFileName: true,
            includeOwnerInfo: options.IncludeOwnerInfo,
            scanResult: scanResult,
            scanMode: options.ScanMode,
            cancellationToken: cancellationToken);

        // Falls back to the caller's directory when the scan reports no path, so later lookups
        // still have somewhere to look.
        var resultDir = finalScanResult.DirectoryPath ?? outputDirectory;
        // May be null when file_analysis.db is absent; ReadStoredScanTotals then returns zeros.
        var dbPath = FindDatabaseFile(resultDir);
        // Read the counts straight from the DuckDB store the scan just wrote.
        var stored = ReadStoredScanTotals(dbPath, fileAssessment.LastScanId);

        // StartTime prefers the scan's own date and uses the current time only when none was
        // recorded.
        return new FileAssessmentResult
        {
            ScanId = scanId,
            TargetPath = drive,
            StartTime = finalScanResult.ScanDate?.DateTime ?? DateTime.Now,
            EndTime = DateTime.Now,
            Success = finalScanResult.IsSuccessful,
            FailureMessage = finalScanResult.IsSuccessful ? null : finalScanResult.ScanMessage,
            OutputDirectory = resultDir,
            FileCount = stored.Files,
            DirectoryCount = stored.Directories,
            TotalSizeBytes = stored.Bytes,
            ErrorCount = (int)Math.Min(stored.Unreadable, int.MaxValue),
            DatabasePath = dbPath,
            LogPath = FindLogFile(resultDir),
            Notes = fileAssessment.LastScanNotes
        };
    }

    /// <summary>
    /// All four counts are zero in the default value, which every early exit below returns.
    /// </summary>
    internal readonly record struct StoredScanTotals(long Files, long Directories, long Bytes, long Unreadable);

    /// <summary>
    /// Totals for a finished scan, read from the DuckDB file store: files, directories and failed
    /// files from <c>scan_info</c>, bytes summed from <c>file_info</c>.
    /// </summary>
    /// <param name="databasePath">Path of the scan database.</param>
    /// <param name="scanId">The scan id recorded by the persistence layer.</param>
    /// <returns>The zero value when the identifier, database, or completed scan row is unavailable.</returns>
    internal static StoredScanTotals ReadStoredScanTotals(string? databasePath, int? scanId)
    {
        // With no id, no path or no file on disk there is nothing to query, so this returns zero
        // totals rather than an error.
        if (!scanId.HasValue || string.IsNullOrEmpty(databasePath) || !System.IO.File.Exists(databasePath))
        {
            return default;
        }

        // A recorded native load failure means opening a connection cannot work, so the query is
        // skipped.
        if (DuckDbRuntimeAvailability.LoadFailure != null)
        {
            return default;
        }

        try
        {
            // Read-only access reads the store the scan just wrote without needing write access to
            // it.
            using var connection = new DuckDB.NET.Data.DuckDBConnection($"Data Source={databasePath};ACCESS_MODE=READ_ONLY");
            connection.Open();
            using var command = connection.CreateCommand();
            // The subquery sums file sizes for the same scan, and COALESCE turns a scan with no
            // file rows into 0. Requiring scan_end_time keeps an unfinished scan from yielding
            // partial totals.
            command.CommandText =
                "SELECT s.total_files, s.total_directories, s.failed_files, " +
                "(SELECT CAST(COALESCE(SUM(f.file_size), 0) AS BIGINT) FROM file_info f WHERE f.scan_id = s.scan_id) " +
                "FROM scan_info s WHERE s.scan_id = ? AND s.scan_end_time IS NOT NULL;";
            command.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(scanId.Value));
            using var reader = command.ExecuteReader();
            // No row means the id is unknown or the scan never recorded an end time.
            if (!reader.Read())
            {
                return default;
            }

            // Column 3 is the byte sum and column 2 the failed-file count, so the reads are out of
            // order on purpose to match the record's Bytes and Unreadable fields. Each NULL column
            // reads as 0.
            return new StoredScanTotals(
                reader.IsDBNull(0) ? 0L : Convert.ToInt64(reader.GetValue(0)),
                reader.IsDBNull(1) ? 0L : Convert.ToInt64(reader.GetValue(1)),
                reader.IsDBNull(3) ? 0L : Convert.ToInt64(reader.GetValue(3)),
                reader.IsDBNull(2) ? 0L : Convert.ToInt64(reader.GetValue(2)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any database failure yields zero totals; cancellation is excluded from the filter,
            // so it still propagates.
            return default;
        }
    }

    private string? FindDatabaseFile(string directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath)) return null;
        var dbPath = System.IO.Path.Join(directoryPath, "file_analysis.db");
        // Uses the same file name as FileAssessmentCore.GetDuckDbConnectionString.
        return System.IO.File.Exists(dbPath) ? dbPath : null;
    }

    private string? FindLogFile(string directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath)) return null;
        // task.log is checked before scan.log, and the first one found wins.
        var logPath = new[]
        {
            System.IO.Path.Combine(directoryPath, "task.log"),
            System.IO.Path.Combine(directoryPath, "scan.log")
        }.FirstOrDefault(System.IO.File.Exists);
        if (logPath is not null) return logPath;

        // Falls back to the most recently written task*.log in the top folder only, or null when
        // there is none.
        return System.IO.Directory
            .EnumerateFiles(directoryPath, "task*.log", System.IO.SearchOption.TopDirectoryOnly)
            .OrderByDescending(System.IO.File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }
}
