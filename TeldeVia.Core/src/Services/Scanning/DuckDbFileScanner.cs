/*
 * ScanFileAsync turns a missing file, a DuckDB runtime that failed to load, or any scan error
 * other than cancellation into an empty result, so such a database yields no matches instead of a
 * thrown exception. ScanDatabaseAsync opens the file read-only, lists its VARCHAR columns, and
 * runs ScanTableAsync on each table. ScanTableAsync streams the rows and hands each distinct match
 * in a cell to RecordOccurrence, which fills a map from matched value to (table, column) to row
 * count and sample. BuildResults turns that map into one result per value, with one detail per
 * column it appeared in.
 */
using System.Text.RegularExpressions;
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Searches a DuckDB database, opened read-only, for the configured values: every native
/// VARCHAR column of every table is read and each cell is matched with the same regex
/// classification as the text scan. Only matching values are kept, each with a per-column
/// count of matching rows and one truncated sample.
///
/// Only native VARCHAR columns are searched. Text-bearing columns of any other SQL type are
/// recorded in the log but keep their values unchanged.
/// </summary>
public sealed class DuckDbFileScanner : ISensitiveInfoScanner
{
    /// <summary>
    /// HandlesPath compares the extension case-insensitively, so "data.DuckDB" matches; a path
    /// without an extension never does.
    /// </summary>
    private static readonly string[] _handledExtensions = [".db", ".duckdb"];

    private const int SampleMaxLength = 120;

    private readonly ILogger<DuckDbFileScanner> _logger;
    /// <summary>
    /// Evaluated on every scan; a non-null exception means DuckDB is unusable and the file is left
    /// unsearched.
    /// </summary>
    private readonly Func<Exception?> _loadFailure;

    public DuckDbFileScanner(ILogger<DuckDbFileScanner> logger)
        : this(logger, () => DuckDbRuntimeAvailability.LoadFailure)
    {
    }

    internal DuckDbFileScanner(ILogger<DuckDbFileScanner> logger, Func<Exception?> loadFailure)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loadFailure = loadFailure ?? throw new ArgumentNullException(nameof(loadFailure));
    }

    public static bool HandlesPath(string filePath) =>
        _handledExtensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<SensitiveInfoResult>> ScanFileAsync(
        string filePath,
        ScanOptions options,
        CancellationToken ct = default)
    {
        // A missing file returns nothing and is not logged.
        if (!File.Exists(filePath))
        {
            return Array.Empty<SensitiveInfoResult>();
        }

        if (_loadFailure() is { } failure)
        {
            _logger.LogError(
                "Review could not search the database {FilePath} because DuckDB could not be loaded ({FailureType}); it keeps its original values",
                filePath,
                failure.GetType().Name);
            return Array.Empty<SensitiveInfoResult>();
        }

        try
        {
            return await ScanDatabaseAsync(filePath, options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                "Review could not search the database {FilePath} ({FailureType}); it keeps its original values",
                filePath,
                ex.GetType().Name);
            return Array.Empty<SensitiveInfoResult>();
        }
    }

    private async Task<IReadOnlyList<SensitiveInfoResult>> ScanDatabaseAsync(
        string filePath,
        ScanOptions options,
        CancellationToken ct)
    {
        var regexPatterns = SensitiveInfoPatternFactory.GetPatterns(options);
        // Without patterns the database is never opened.
        if (regexPatterns.Count == 0)
        {
            return Array.Empty<SensitiveInfoResult>();
        }

        // Ordinal value comparison keeps any distinct case variants of a value under their own key.
        var occurrences = new Dictionary<string, Dictionary<(string Table, string Column), ColumnOccurrence>>(
            StringComparer.Ordinal);

        // The connection closes before results are built, so the file is released once every table
        // has been read.
        using (var connection = new DuckDBConnection(DuckDbConnectionStrings.Create(filePath, readOnly: true)))
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);

            var tables = await DuckDbVarcharSchema.GetVarcharColumnsByTableAsync(connection, ct).ConfigureAwait(false);
            var skippedColumns = await DuckDbVarcharSchema.GetUnreviewedTextBearingColumnsAsync(connection, ct)
                .ConfigureAwait(false);
            // The full count is logged but at most the first 10 column names, to keep the message
            // bounded.
            if (skippedColumns.Count > 0)
            {
                _logger.LogWarning(
                    "DuckDB review search of {FilePath} skipped {Count} text-bearing non-VARCHAR column(s): {Columns}",
                    filePath,
                    skippedColumns.Count,
                    string.Join(", ", skippedColumns.Take(10)));
            }

            foreach (var table in tables)
            {
                // Cancellation is checked between tables; inside a table the token passed to
                // ReadAsync applies.
                ct.ThrowIfCancellationRequested();
                await ScanTableAsync(connection, table, regexPatterns, occurrences, ct).ConfigureAwait(false);
            }
        }

        if (occurrences.Count == 0)
        {
            return Array.Empty<SensitiveInfoResult>();
        }

        var results = BuildResults(filePath, occurrences);
        SensitiveInfoPatternFactory.AddCustomPatternDependencies(results, regexPatterns);
        _logger.LogDebug(
            "DuckDB review search of {FilePath} found {DistinctValueCount} distinct values",
            filePath,
            results.Count);
        return results;
    }

    private static async Task ScanTableAsync(
        DuckDBConnection connection,
        DuckDbVarcharSchema.TableVarcharColumns table,
        IReadOnlyList<(Regex Regex, bool IsCustom)> regexPatterns,
        Dictionary<string, Dictionary<(string Table, string Column), ColumnOccurrence>> occurrences,
        CancellationToken ct)
    {
        // The select list keeps the order of table.Columns, so reader ordinal i matches
        // table.Columns[i] in the loop below.
        var selectList = string.Join(", ", table.Columns.Select(DuckDbVarcharSchema.QuoteIdentifier));
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {selectList} FROM {table.QualifiedName}";

        // Streaming mode reads rows as they are produced instead of materialising the table.
        command.UseStreamingMode = true;

        using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // One set is reused and cleared per cell; it makes a value found several times in one
        // cell, or by several patterns, count that row once for that column.
        var cellMatches = new HashSet<string>(StringComparer.Ordinal);

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            for (var i = 0; i < table.Columns.Count; i++)
            {
                // Both NULL and empty cells are skipped, so neither counts toward matching rows.
                if (reader.IsDBNull(i))
                {
                    continue;
                }

                var cellValue = reader.GetString(i);
                if (string.IsNullOrEmpty(cellValue))
                {
                    continue;
                }

                cellMatches.Clear();
                foreach (var (regex, _) in regexPatterns)
                {
                    foreach (Match match in regex.Matches(cellValue))
                    {
                        cellMatches.Add(match.Value);
                    }
                }

                foreach (var matchedValue in cellMatches)
                {
                    RecordOccurrence(
                        occurrences,
                        matchedValue,
                        table.DisplayName,
                        table.Columns[i],
                        cellValue);
                }
            }
        }
    }

    private static void RecordOccurrence(
        Dictionary<string, Dictionary<(string Table, string Column), ColumnOccurrence>> occurrences,
        string matchedValue,
        string tableDisplayName,
        string columnName,
        string sampleValue)
    {
        // The first sighting of a value creates its per-column map.
        if (!occurrences.TryGetValue(matchedValue, out var columns))
        {
            columns = new Dictionary<(string Table, string Column), ColumnOccurrence>();
            occurrences.Add(matchedValue, columns);
        }

        if (!columns.TryGetValue((tableDisplayName, columnName), out var columnOccurrence))
        {
            // The sample is the first cell in that column that held the value, truncated.
            columnOccurrence = new ColumnOccurrence(Truncate(sampleValue));
            columns.Add((tableDisplayName, columnName), columnOccurrence);
        }

        // Counts rows, not matches: the cell-level set already removed repeats within one cell.
        columnOccurrence.MatchingRows++;
    }

    private static List<SensitiveInfoResult> BuildResults(
        string filePath,
        Dictionary<string, Dictionary<(string Table, string Column), ColumnOccurrence>> occurrences)
    {
        // Display path is everything after the first ordinal "Review": "/data/Review/a.db" becomes
        // "/a.db"; with no "Review" the full path is used.
        var reviewIndex = filePath.IndexOf("Review", StringComparison.Ordinal);
        var relativePath = reviewIndex >= 0 ? filePath[(reviewIndex + "Review".Length)..] : filePath;

        var results = new List<SensitiveInfoResult>(occurrences.Count);
        foreach (var (value, columns) in occurrences)
        {
            var primary = new SensitiveInfoResult { SensitiveInfo = value };
            foreach (var ((table, column), occurrence) in columns)
            {
                primary.Details.Add(new SensitiveInfoDetail
                {
                    FileName = filePath,
                    FilePathDisplay = relativePath,
                    LineNumber = 0,
                    Context = $"{table}.{column} ({occurrence.MatchingRows} matching rows), e.g. {occurrence.Sample}"
                });
            }
            results.Add(primary);
        }

        return results;
    }

    /// <summary>
    /// Example: a 150-character value becomes its first 120 characters plus "...", 123 in all.
    /// </summary>
    private static string Truncate(string value) =>
        value.Length > SampleMaxLength ? string.Concat(value.AsSpan(0, SampleMaxLength), "...") : value;

    /// <summary>
    /// Mutable per-column tally: MatchingRows starts at 0 and the sample is fixed when the tally is
    /// created.
    /// </summary>
    private sealed class ColumnOccurrence
    {
        public ColumnOccurrence(string sample) => Sample = sample;

        public int MatchingRows { get; set; }

        public string Sample { get; }
    }
}
