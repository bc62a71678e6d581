using System.Data.Common;
using System.Diagnostics;
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Substitutes sensitive values inside DuckDB database files by rewriting the database into a fresh file. Every
/// reviewed text column is copied with each sensitive value replaced by its substitution. The rewrite is published
/// only when none of the replaced values remains in it; otherwise the database keeps its original values.
/// </summary>
public sealed class DuckDbFileSubstituter : ISensitiveInfoSubstituter
{
/// <summary>Maximum number of substitutions nested as <c>replace</c> calls in one layer of the rewrite query.</summary>
internal const int ReplaceChainLayerSize = 200;

/// <summary>
/// A single private-use code point, bound as the last parameter of the leftover check and used to
/// blank out replacement values before the search.
/// </summary>
private static readonly string LeftoverCheckMask = char.ConvertFromUtf32(0xE000);

private readonly ILogger<DuckDbFileSubstituter> _logger;
private readonly Func<DuckDbReviewRewrite, string, CancellationToken, Task> _publishAsync;
private readonly Func<Exception?> _loadFailure;

/// <summary>
/// Creates the substituter with the default publish path and the default DuckDB load check.
/// </summary>
public DuckDbFileSubstituter(ILogger<DuckDbFileSubstituter> logger)
    : this(logger, DuckDbReviewRewrite.PublishAsync)
{
}

/// <summary>Creates the substituter with an injectable publish path. The load-failure check stays at <see cref="DuckDbRuntimeAvailability.LoadFailure"/>.</summary>
internal DuckDbFileSubstituter(ILogger<DuckDbFileSubstituter> logger,
                               Func<DuckDbReviewRewrite, string, CancellationToken, Task> publishAsync)
    : this(logger, publishAsync, () => DuckDbRuntimeAvailability.LoadFailure)
{
}

/// <summary>
/// Creates the substituter with an injectable publish path and an injectable load-failure check. When the check
/// reports a failure, every database is reported as failed and keeps its original values.
/// </summary>
internal DuckDbFileSubstituter(ILogger<DuckDbFileSubstituter> logger,
                               Func<DuckDbReviewRewrite, string, CancellationToken, Task> publishAsync,
                               Func<Exception?> loadFailure)
{
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _publishAsync = publishAsync ?? throw new ArgumentNullException(nameof(publishAsync));
    _loadFailure = loadFailure ?? throw new ArgumentNullException(nameof(loadFailure));
}

/// <inheritdoc/>
public async Task<SubstitutionBatchResult> SubstituteBatchAsync(
    IReadOnlyDictionary<string, List<SensitiveInfoResult>> fileSubstitutions,
    SubstitutionOptions? options = null,
    IProgress<SubstitutionProgress>? progress = null,
    CancellationToken ct = default)
{
    options ??= SubstitutionOptions.Default;
    // An interval of 0 or less turns off periodic reports. A final report still fires when the
    // last file finishes.
    var progressInterval = options.ProgressLogInterval > 0 ? options.ProgressLogInterval : int.MaxValue;

    var stopwatch = Stopwatch.StartNew();
    var totalFiles = fileSubstitutions.Count;
    var processedFiles = 0;
    var modifiedFiles = 0;
    var skippedFiles = 0;
    var totalReplacements = 0;
    var warnings = new List<string>();
    var errorPaths = new List<string>();

    _logger.LogInformation(
        "Starting DuckDB substitution batch: {FileCount} databases, dryRun={DryRun}",
        totalFiles, options.DryRun);

    // Report and skip the DuckDB batch entirely when the native library is unavailable: a commit
    // that would change data while the files keep their original values must not look successful.
    var duckDbLoadFailure = totalFiles > 0 ? _loadFailure() : null;
    if (duckDbLoadFailure is not null)
    {
        _logger.LogWarning(
            "DuckDB could not be loaded ({FailureType}); {FileCount} database(s) keep their original values",
            duckDbLoadFailure.GetType().Name, totalFiles);
        foreach (var filePath in fileSubstitutions.Keys)
        {
            errorPaths.Add(filePath);
            warnings.Add($"{filePath}: DuckDB could not be loaded, so this database keeps its original values");
        }

        // All files are marked processed at once so that progress reaches 100% even though none
        // were opened.
        processedFiles = totalFiles;
        ReportProgress(progress, processedFiles, modifiedFiles, skippedFiles, totalFiles, stopwatch.Elapsed);
    }

    // After a load failure every file is already counted as an error, so the loop below gets no
    // files.
    var filesToProcess = duckDbLoadFailure is not null
        ? Enumerable.Empty<KeyValuePair<string, List<SensitiveInfoResult>>>()
        : fileSubstitutions;

    foreach (var (filePath, substitutions) in filesToProcess)
    {
        // Cancellation is checked between files and always propagates rather than being recorded
        // as a per-file error.
        ct.ThrowIfCancellationRequested();

        try
        {
            var result = await ProcessDatabaseAsync(filePath, substitutions, options.DryRun, ct)
                .ConfigureAwait(false);

            switch (result.Outcome)
            {
                case FileOutcome.Modified:
                    modifiedFiles++;
                    totalReplacements += result.ReplacementsMade;
                    break;
                case FileOutcome.Skipped:
                    skippedFiles++;
                    if (result.SkipReason is not null)
                    {
                        warnings.Add($"{filePath}: {result.SkipReason}");
                    }
                    break;
            }

            // Unreviewed columns and schema text only add warnings. They never change the file's
            // outcome or its error status.
            if (result.UnreviewedColumns.Count > 0)
            {
                var examples = string.Join(", ", result.UnreviewedColumns.Take(5));
                var more = result.UnreviewedColumns.Count > 5 ? $" (+{result.UnreviewedColumns.Count - 5} more)" : string.Empty;
                warnings.Add($"{filePath}: {result.UnreviewedColumns.Count} column(s) that can carry text were not reviewed (non-VARCHAR): {examples}{more}");
            }

            if (result.SchemaTextMatches.Count > 0)
            {
                warnings.Add($"{filePath}: {SchemaTextWarning(result.SchemaTextMatches)}");
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the catch-all below so that a cancelled batch is not reported as a
            // failed file.
            throw;
        }
        catch (DuckDbReviewRefusedException ex)
        {
            errorPaths.Add(filePath);
            warnings.Add($"{filePath}: {ex.Message}");
        }
        catch (DuckDBException ex)
        {
            errorPaths.Add(filePath);
            warnings.Add($"{filePath}: DuckDB could not rewrite the database ({ex.GetType().Name}); it keeps its original values");
            _logger.LogWarning(
                "Error substituting values in DuckDB database {FilePath} ({FailureType}); it keeps its original values",
                filePath, ex.GetType().Name);
        }
        catch (Exception ex)
        {
            errorPaths.Add(filePath);
            warnings.Add($"{filePath}: {ex.Message}");
            _logger.LogWarning(ex, "Error substituting values in DuckDB database {FilePath}; it keeps its original values", filePath);
        }

        processedFiles++;
        // A report is also forced on the last file so that consumers always see processed ==
        // total.
        if (processedFiles % progressInterval == 0 || processedFiles == totalFiles)
        {
            ReportProgress(progress, processedFiles, modifiedFiles, skippedFiles, totalFiles, stopwatch.Elapsed);
        }
    }

    stopwatch.Stop();

    _logger.LogInformation(
        "DuckDB substitution complete: {Modified}/{Total} databases modified, {Skipped} skipped, {Errors} errors, {Replacements} row replacements in {Elapsed:F1}s (dryRun={DryRun})",
        modifiedFiles, totalFiles, skippedFiles, errorPaths.Count, totalReplacements, stopwatch.Elapsed.TotalSeconds, options.DryRun);

    return new SubstitutionBatchResult
    {
        TotalFiles = totalFiles,
        ModifiedFiles = modifiedFiles,
        SkippedFiles = skippedFiles,
        ErrorFiles = errorPaths.Count,
        TotalReplacements = totalReplacements,
        Duration = stopwatch.Elapsed,
        WasDryRun = options.DryRun,
        Warnings = warnings,
        ErrorFilePaths = errorPaths
    };
}

private async Task<FileProcessingResult> ProcessDatabaseAsync(
    string filePath,
    List<SensitiveInfoResult> substitutions,
    bool dryRun,
    CancellationToken ct)
{
    if (!File.Exists(filePath))
    {
        return new FileProcessingResult(FileOutcome.Skipped, SkipReason: "File not found");
    }

    // Substitutions that are empty, that map to themselves, or that were not found in this file
    // are dropped. If none remain, the file is left unchanged and no rewrite is started.
    var orderedSubs = GetOrderedSubstitutions(substitutions, filePath);
    if (orderedSubs.Count == 0)
    {
        return new FileProcessingResult(FileOutcome.Unchanged);
    }

    if (dryRun)
    {
        return await CountDatabaseAsync(filePath, orderedSubs, ct).ConfigureAwait(false);
    }

    // The whole database is rewritten into a new file, one table at a time, with each sensitive value in the
    // reviewed text columns replaced by its substitution.
    using var rewrite = await DuckDbReviewRewrite.CreateAsync(filePath, _logger, ct).ConfigureAwait(false);

    FileProcessingResult result;
    using (var connection = await DuckDbReviewRewrite.OpenSourceAsync(filePath, ct).ConfigureAwait(false))
    {
        result = await RewriteDatabaseAsync(connection, rewrite, orderedSubs, filePath, ct).ConfigureAwait(false);
    }

    // The file on disk is a fresh database that holds only the reviewed values: nothing of the original
    // remains in it, not even in pages the database no longer uses.
    await _publishAsync(rewrite, filePath, ct).ConfigureAwait(false);
    _logger.LogDebug("Published the reviewed DuckDB database as a fresh file so replaced values do not remain in unused pages");

    return result;
}

/// <summary>Counts, per table, the text cells the replacement map would change, without writing anything.</summary>
private static async Task<FileProcessingResult> CountDatabaseAsync(
    string filePath,
    IReadOnlyList<SensitiveInfoResult> orderedSubs,
    CancellationToken ct)
{
    // DuckDB allows only one writer for a database file, so a preview must not write through the
    // connection that the batch, or a sibling preview request, might already hold.
    using var connection = new DuckDBConnection(DuckDbConnectionStrings.Create(filePath, readOnly: true));
    await connection.OpenAsync(ct).ConfigureAwait(false);

    var scope = await ReadReviewScopeAsync(connection, orderedSubs, ct).ConfigureAwait(false);
    // The matched-column set is not needed for the count, because a preview writes nothing.
    var (replacements, _) = await CountMatchesAsync(connection, scope.Tables, orderedSubs, ct).ConfigureAwait(false);

    // The count is a long and is capped at int.MaxValue to fit ReplacementsMade.
    return scope.Apply(replacements > 0
        ? new FileProcessingResult(FileOutcome.Modified, ReplacementsMade: (int)Math.Min(replacements, int.MaxValue))
        : new FileProcessingResult(FileOutcome.Unchanged));
}

/// <summary>
/// Writes the reviewed rewrite: every table is copied into <paramref name="rewrite"/>, with each replacement applied
/// to the reviewed columns, judging the result with the same scope the preview is judged by. The caller publishes
/// the target only when this returns without reporting the database as failed.
/// </summary>
private async Task<FileProcessingResult> RewriteDatabaseAsync(
    DuckDBConnection connection,
    DuckDbReviewRewrite rewrite,
    IReadOnlyList<SensitiveInfoResult> orderedSubs,
    string filePath,
    CancellationToken ct)
{
    var scope = await ReadReviewScopeAsync(connection, orderedSubs, ct).ConfigureAwait(false);
    var allTables = await DuckDbVarcharSchema.GetTableColumnsAsync(connection, ct).ConfigureAwait(false);

    var (replacements, matchedColumns) = await CountMatchesAsync(connection, scope.Tables, orderedSubs, ct).ConfigureAwait(false);
    if (scope.SchemaTextMatches.Count > 0)
    {
        _logger.LogWarning("DuckDB review of {FilePath}: {SchemaWarning}", filePath, SchemaTextWarning(scope.SchemaTextMatches));
    }

    await rewrite.AttachTargetWithSchemaAsync(connection, ct).ConfigureAwait(false);

    // Only columns with at least one match go through the replace chain, and every other column is
    // copied as it is. The leftover check still scans every reviewed column.
    var reviewedColumns = scope.Tables.ToDictionary(
        t => (t.Schema, t.Table),
        t => (IReadOnlySet<string>)t.Columns
            .Where(c => matchedColumns.Contains((t.Schema, t.Table, c)))
            .ToHashSet(StringComparer.Ordinal));

    foreach (var table in allTables)
    {
        ct.ThrowIfCancellationRequested();

        var reviewed = reviewedColumns.TryGetValue((table.Schema, table.Table), out var c)
            ? c
            : new HashSet<string>(StringComparer.Ordinal);

        using var command = connection.CreateCommand();
        command.CommandText = BuildRewriteInsert(table, reviewed, orderedSubs.Count);
        // Parameters are bound only when BuildRewriteInsert emitted replace calls. A table with no
        // reviewed column gets a plain copy with no placeholders.
        if (table.Columns.Any(reviewed.Contains))
        {
            foreach (var substitution in orderedSubs)
            {
                command.Parameters.Add(new DuckDBParameter(substitution.SensitiveInfo));
                command.Parameters.Add(new DuckDBParameter(substitution.ReplacementValue));
            }
        }

        // The replacements can make two rows of the same table identical over a key: the primary key, or a
        // column with a UNIQUE index. DuckDB then refuses the insert, so the database keeps its original values
        // instead of failing with a raw engine exception.
        try
        {
            // This copies every table, including those with no text columns, because the target is
            // a whole new database that replaces the original file.
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (DuckDBException ex) when (IsConstraintViolation(ex))
        {
            _logger.LogWarning(
                "Review could not rewrite {FilePath}: the replacements would make rows of table {Table} identical in its primary key or a unique column ({FailureType}). The database keeps its original values",
                filePath, table.DisplayName, ex.GetType().Name);
            throw new DuckDbReviewRefusedException(
                "the replacements would make rows of table " + table.DisplayName + " identical in its primary key or a unique column; the database keeps its original values");
        }
    }

    // The rewrite is accepted only when nothing the replacement map can rewrite remains in it.
    var remaining = await CountRemainingValuesAsync(connection, scope.Tables, orderedSubs, ct).ConfigureAwait(false);
    // Here, remaining counts substitutions rather than cells.
    if (remaining > 0)
    {
        _logger.LogWarning("Review did not publish the rewritten {FilePath}: it still contains {Count} value(s) being replaced. The database keeps its original values", filePath, remaining);
        throw new DuckDbReviewRefusedException($"the rewritten database still contains {remaining} value(s) being replaced, so it was not published; the database keeps its original values");
    }

    // The connection closes only after the leftover check passes. When the check throws, the
    // caller never reaches publishing.
    await DuckDbReviewRewrite.CloseAsync(connection, ct).ConfigureAwait(false);

    if (replacements > 0)
    {
        _logger.LogDebug("Replaced values in {RowCount} rows in {FilePath}", replacements, filePath);
        return scope.Apply(new FileProcessingResult(
            FileOutcome.Modified, ReplacementsMade: (int)Math.Min(replacements, int.MaxValue)));
    }

    return scope.Apply(new FileProcessingResult(FileOutcome.Unchanged));
}

/// <summary>
/// Builds the copy of <paramref name="table"/> into the rewrite target: every cell comes from the source, and when
/// the table has reviewed columns, those columns pass through nested <c>replace</c> calls with the batch's
/// substitutions as bound parameters. Each layer of nested calls is a subquery that aliases every column back to
/// its own name, and the outer select names the target's columns.
/// </summary>
internal static string BuildRewriteInsert(DuckDbVarcharSchema.TableColumns table, IReadOnlySet<string> reviewed, int substitutionCount)
{
    var columns = table.Columns.Select(DuckDbVarcharSchema.QuoteIdentifier).ToList();
    var select = $"SELECT {string.Join(", ", columns.Select(c => $"s.{c} AS {c}"))} FROM review_source.{table.QualifiedName} AS s";

    // At most ReplaceChainLayerSize substitutions go into one layer, so a long map becomes several stacked
    // subqueries rather than one deeply nested expression.
    if (table.Columns.Any(reviewed.Contains))
    {
        // Each layer takes substitutions start..end. Substitution s binds its sensitive value to
        // $(2s-1) and its replacement to $(2s), matching the order in which RewriteDatabaseAsync
        // adds the parameters. For example, 450 substitutions give layers 1..200, 201..400 and
        // 401..450.
        for (var start = 1; start <= substitutionCount; start += ReplaceChainLayerSize)
        {
            var end = Math.Min(substitutionCount, start + ReplaceChainLayerSize - 1);
            var projected = new List<string>(table.Columns.Count);
            for (var i = 0; i < table.Columns.Count; i++)
            {
                var expression = "l." + columns[i];
                if (reviewed.Contains(table.Columns[i]))
                {
                    for (var s = start; s <= end; s++)
                    {
                        expression = $"replace({expression}, ${2 * s - 1}, ${2 * s})";
                    }
                }

                projected.Add(expression + " AS " + columns[i]);
            }

            // The new layer wraps the previous select, so the substitutions in later layers apply
            // to text that earlier layers have already replaced. The order within the chain
            // follows orderedSubs, which puts the longest sensitive value first.
            select = $"SELECT {string.Join(", ", projected)} FROM ({select}) AS l";
        }
    }

    var targetColumns = string.Join(", ", columns);
    return $"INSERT INTO review_rewrite.{table.QualifiedName} ({targetColumns}) " +
           $"SELECT {string.Join(", ", columns.Select(c => "f." + c))} FROM ({select}) AS f";
}

private static async Task<ReviewScope> ReadReviewScopeAsync(
    DuckDBConnection connection,
    IReadOnlyList<SensitiveInfoResult> orderedSubs,
    CancellationToken ct)
{
    var tables = await DuckDbVarcharSchema.GetVarcharColumnsByTableAsync(connection, ct).ConfigureAwait(false);
    var unreviewedColumns = await DuckDbVarcharSchema.GetUnreviewedTextBearingColumnsAsync(connection, ct).ConfigureAwait(false);
    var schemaTextMatches = await DuckDbVarcharSchema.FindValuesInSchemaTextAsync(
        connection, orderedSubs.Select(s => s.SensitiveInfo).ToList(), ct).ConfigureAwait(false);

    return new ReviewScope(tables, unreviewedColumns, schemaTextMatches);
}

/// <summary>
/// Counts the cells that contain a sensitive value, per substitution, also returning the columns that hold at
/// least one such cell. Only those columns are rewritten.
/// </summary>
private static async Task<(long Replacements, IReadOnlySet<(string Schema, string Table, string Column)> MatchedColumns)> CountMatchesAsync(
    DuckDBConnection connection,
    IReadOnlyList<DuckDbVarcharSchema.TableVarcharColumns> tables,
    IReadOnlyList<SensitiveInfoResult> orderedSubs,
    CancellationToken ct)
{
    long total = 0;
    var matched = new HashSet<(string Schema, string Table, string Column)>();

    foreach (var table in tables)
    {
        ct.ThrowIfCancellationRequested();

        using var command = connection.CreateCommand();
        var expressions = new List<string>(table.Columns.Count * orderedSubs.Count);
        foreach (var column in table.Columns)
        {
            var quoted = DuckDbVarcharSchema.QuoteIdentifier(column);
            for (var i = 1; i <= orderedSubs.Count; i++)
            {
                // coalesce: count_if yields NULL over an empty table, and a NULL cell counts nothing here.
                expressions.Add($"CAST(coalesce(count_if(contains({quoted}, ${i})), 0) AS BIGINT)");
            }
        }

        foreach (var sub in orderedSubs)
        {
            command.Parameters.Add(new DuckDBParameter(sub.SensitiveInfo));
        }

        command.CommandText = "SELECT " + string.Join(", ", expressions) + " FROM " + table.QualifiedName;

        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var count = Convert.ToInt64(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                total += count;
                if (count > 0)
                {
                    // Expressions are laid out column-major, with one per substitution for each
                    // column. Field i therefore belongs to column i / orderedSubs.Count. For
                    // example, with 3 substitutions, field 7 belongs to column 2.
                    matched.Add((table.Schema, table.Table, table.Columns[i / orderedSubs.Count]));
                }
            }
        }
    }

    return (total, matched);
}

/// <summary>
/// Counts the substitutions whose sensitive value still occurs in the rewritten tables. When a replacement value
/// itself contains its sensitive value, occurrences of the replacement value are masked out before the check.
/// </summary>
private static async Task<int> CountRemainingValuesAsync(
    DuckDBConnection connection,
    IReadOnlyList<DuckDbVarcharSchema.TableVarcharColumns> tables,
    IReadOnlyList<SensitiveInfoResult> orderedSubs,
    CancellationToken ct)
{
    var n = orderedSubs.Count;
    var remaining = new bool[n];

    foreach (var table in tables)
    {
        ct.ThrowIfCancellationRequested();

        var expressions = new List<string>(table.Columns.Count * n);
        foreach (var column in table.Columns)
        {
            var quoted = DuckDbVarcharSchema.QuoteIdentifier(column);
            for (var i = 0; i < n; i++)
            {
                // A replacement that contains its own sensitive value would always seem to leave
                // that value behind. Masking the replacement with the private-use character first
                // means only occurrences that are not part of a replacement still count. The
                // parameters are laid out as follows: $1..$n are the sensitive values, $n+1..$2n
                // are the replacements, and $2n+1 is the mask.
                var source = orderedSubs[i].ReplacementValue.Contains(orderedSubs[i].SensitiveInfo, StringComparison.Ordinal)
                    ? $"replace({quoted}, ${n + i + 1}, ${2 * n + 1})"
                    : quoted;

                expressions.Add($"coalesce(bool_or(contains({source}, ${i + 1})), false)");
            }
        }

        using var command = connection.CreateCommand();
        foreach (var sub in orderedSubs)
        {
            command.Parameters.Add(new DuckDBParameter(sub.SensitiveInfo));
        }

        foreach (var sub in orderedSubs)
        {
            command.Parameters.Add(new DuckDBParameter(sub.ReplacementValue));
        }

        command.Parameters.Add(new DuckDBParameter(LeftoverCheckMask));
        command.CommandText = $"SELECT {string.Join(", ", expressions)} FROM review_rewrite.{table.QualifiedName}";

        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Field i tests substitution i % n, so a value is reported as remaining if any
                // column of any table still holds it.
                remaining[i % n] |= reader.GetBoolean(i);
            }
        }
    }

    return remaining.Count(r => r);
}

private static bool IsConstraintViolation(DuckDBException ex)
    => ex.Message.Contains("Duplicate key", StringComparison.OrdinalIgnoreCase);

/// <summary>
/// The database schema text cannot be rewritten by a value substitution: table and column names, macros, views and
/// indexes are copied unchanged.
/// </summary>
private static string SchemaTextWarning(IReadOnlyList<string> matches)
    => "a value being replaced appears in the database schema (" + string.Join(", ", matches)
       + "); table and column names, views, macros and indexes are copied unchanged";

/// <summary>
/// Returns the substitutions that apply to the file, longest sensitive value first, so that a short value does
/// not rewrite the middle of a longer one.
/// </summary>
private static List<SensitiveInfoResult> GetOrderedSubstitutions(List<SensitiveInfoResult> substitutions, string filePath)
    => substitutions
        .Where(s => !string.IsNullOrEmpty(s.SensitiveInfo)
                    && !string.IsNullOrEmpty(s.ReplacementValue)
                    && !string.Equals(s.SensitiveInfo, s.ReplacementValue, StringComparison.Ordinal)
                    && s.Details.Any(d => d.FileName == filePath))
        .OrderByDescending(s => s.SensitiveInfo.Length)
        .ThenBy(s => s.SensitiveInfo, StringComparer.Ordinal)
        .ToList();

private static void ReportProgress(IProgress<SubstitutionProgress>? progress, int processed, int modified, int skipped, int total, TimeSpan elapsed)
{
    if (progress is null)
    {
        return;
    }

    var percentComplete = total > 0 ? (double)processed / total : 0;
    // Linear estimate: remaining = elapsed × (1 − p) / p. For example, 30s at p = 0.25 gives 90s.
    var estimatedRemaining = percentComplete > 0
        ? TimeSpan.FromTicks((long)(elapsed.Ticks / percentComplete * (1 - percentComplete)))
        : TimeSpan.Zero;

    progress.Report(new SubstitutionProgress
    {
        TotalFiles = total,
        ProcessedFiles = processed,
        ModifiedFiles = modified,
        SkippedFiles = skipped,
        PercentComplete = percentComplete * 100,
        Elapsed = elapsed,
        EstimatedRemaining = estimatedRemaining
    });
}

/// <summary>
/// The review scope of one database: the text tables and columns that are reviewed, together with the unreviewed
/// columns and schema-text findings, which are informational and never fail the database.
/// </summary>
private sealed record ReviewScope(
    IReadOnlyList<DuckDbVarcharSchema.TableVarcharColumns> Tables,
    IReadOnlyList<string> UnreviewedColumns,
    IReadOnlyList<string> SchemaTextMatches)
{
    public FileProcessingResult Apply(FileProcessingResult result)
        => result with { UnreviewedColumns = UnreviewedColumns, SchemaTextMatches = SchemaTextMatches };
}

/// <summary>
/// Raised when the rewrite cannot be accepted, and reported as a failed database so it keeps its original values
/// instead of tripping the generic error path.
/// </summary>
private sealed class DuckDbReviewRefusedException(string message) : Exception(message);

private sealed record FileProcessingResult(
    FileOutcome Outcome,
    int ReplacementsMade = 0,
    string? SkipReason = null)
{
    public IReadOnlyList<string> UnreviewedColumns { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SchemaTextMatches { get; init; } = Array.Empty<string>();
}

private enum FileOutcome
{
    Modified,
    Unchanged,
    Skipped
}
}
