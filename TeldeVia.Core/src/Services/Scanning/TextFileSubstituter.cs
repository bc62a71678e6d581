/*
 * Replaces sensitive values with their replacement values inside text files, driven by scan
 * results that name the file and the lines where each value was found. SubstituteBatchAsync is the
 * entry point. In dry-run mode it walks the files one at a time and applies the changes only to
 * in-memory lines. Otherwise it runs ProcessFileAsync in parallel, and each file is written back
 * either atomically or in place. Both paths share the same chain: refuse database paths, skip
 * missing files, order the substitutions, read the lines with their encoding, then replace per
 * line. Shared counters and concurrent collections gather the statistics, conflicts and warnings
 * that make up the returned result.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Service to substitute sensitive information in text-based files based on scan results.
/// Supports parallel processing, atomic writes, conflict detection, and dry-run mode.
/// </summary>
public sealed class TextFileSubstituter : ISensitiveInfoSubstituter
{
    /// <summary>
    /// Used both as the dry-run warning text and as the real run's error message, so the two modes
    /// report a refused database file with the same wording.
    /// </summary>
    private const string DatabaseRefusal =
        "this database file is never rewritten as text, so it keeps its original values";

    private readonly ILogger<TextFileSubstituter> _logger;

    public TextFileSubstituter(ILogger<TextFileSubstituter> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Substitutes sensitive information in multiple files in parallel.
    /// </summary>
    /// <param name="fileSubstitutions">Dictionary mapping file paths to their substitution lists.</param>
    /// <param name="options">Options controlling processing behavior (parallelism, dry-run, etc.).</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result containing statistics about the substitution operation.</returns>
    public async Task<SubstitutionBatchResult> SubstituteBatchAsync(
        IReadOnlyDictionary<string, List<SensitiveInfoResult>> fileSubstitutions,
        SubstitutionOptions? options = null,
        IProgress<SubstitutionProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Null options fall back to the defaults. A parallelism of zero or below is clamped to 1,
        // so such a value runs files one at a time.
        options ??= SubstitutionOptions.Default;
        var maxParallelism = options.MaxDegreeOfParallelism > 0
            ? options.MaxDegreeOfParallelism
            : 1;

        // A non-positive interval becomes int.MaxValue, which also avoids a modulo by zero. The
        // interval check then practically never fires, so only the last file (processed ==
        // totalFiles) triggers a report.
        var progressInterval = options.ProgressLogInterval > 0
            ? options.ProgressLogInterval
            : int.MaxValue;

        var stopwatch = Stopwatch.StartNew();
        var totalFiles = fileSubstitutions.Count;
        // Plain ints. The parallel path updates them only through Interlocked; the dry-run path
        // increments them directly because it runs sequentially.
        var processedFiles = 0;
        var modifiedFiles = 0;
        var skippedFiles = 0;
        var errorFiles = 0;
        var totalReplacements = 0;

        // Concurrent collections because parallel workers add to them from several threads. Items
        // in a ConcurrentBag come back in no set order, so the real run's Conflicts and Warnings
        // are unordered.
        var allConflicts = new System.Collections.Concurrent.ConcurrentBag<SubstitutionConflict>();
        var allWarnings = new System.Collections.Concurrent.ConcurrentBag<string>();
        var errorPaths = new System.Collections.Concurrent.ConcurrentQueue<string>();

        _logger.LogInformation(
            "Starting substitution batch: {FileCount} files, parallelism={Parallelism}, dryRun={DryRun}, atomicWrites={AtomicWrites}",
            totalFiles, maxParallelism, options.DryRun, options.AtomicWrites);

        // The dry run counts a file as modified exactly as the real run would, but nothing is
        // written. The lines array is changed and then discarded.
        if (options.DryRun)
        {
            // Sequential processing for dry-run to collect preview data
            var dryRunConflicts = new List<SubstitutionConflict>();

            foreach (var (filePath, substitutions) in fileSubstitutions)
            {
                // Cancellation is checked per file. An OperationCanceledException is rethrown
                // below, so it aborts the whole batch instead of being counted as a file error.
                ct.ThrowIfCancellationRequested();

                try
                {
                    if (ReviewArtifactClassifier.IsDatabasePath(filePath))
                    {
                        errorFiles++;
                        errorPaths.Enqueue(filePath);
                        allWarnings.Add($"{filePath}: {DatabaseRefusal}");
                        _logger.LogWarning(
                            "Text substitution refused the database file {FilePath}", filePath);
                    }
                    else if (!File.Exists(filePath))
                    {
                        skippedFiles++;
                        allWarnings.Add($"File not found: {filePath}");
                    }
                    else
                    {
                        var orderedSubs = GetOrderedSubstitutions(substitutions, filePath);

                        if (orderedSubs.Count > 0)
                        {
                            // The encoding is discarded because nothing is written back in a dry
                            // run.
                            var (lines, _) = await ReadLinesAsync(filePath, ct).ConfigureAwait(false);
                            var (modified, replacements, previewConflicts) = ApplySubstitutionsToFile(lines, orderedSubs, filePath);

                            if (modified)
                            {
                                modifiedFiles++;
                                totalReplacements += replacements;
                            }

                            dryRunConflicts.AddRange(previewConflicts);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    errorFiles++;
                    errorPaths.Enqueue(filePath);
                    allWarnings.Add($"{filePath}: {ex.Message}");
                    _logger.LogWarning(ex, "Error previewing substitutions for file {FilePath}", filePath);
                }

                // Counted for every file, including refused, missing and failed ones, so progress
                // can reach 100%.
                processedFiles++;

                // Example: with an interval of 25 and 60 files, reports go out at 25, 50 and 60.
                if (processedFiles % progressInterval == 0 || processedFiles == totalFiles)
                {
                    ReportProgress(progress, processedFiles, modifiedFiles, skippedFiles, totalFiles, stopwatch.Elapsed);
                }
            }

            stopwatch.Stop();
            _logger.LogInformation(
                "Dry-run complete: {Modified}/{Total} files would be modified with {Replacements} replacements, {Skipped} skipped, {Errors} errors, {Conflicts} conflicts",
                modifiedFiles, totalFiles, totalReplacements, skippedFiles, errorFiles, dryRunConflicts.Count);

            return new SubstitutionBatchResult
            {
                TotalFiles = totalFiles,
                ModifiedFiles = modifiedFiles,
                SkippedFiles = skippedFiles,
                ErrorFiles = errorFiles,
                TotalReplacements = totalReplacements,
                Duration = stopwatch.Elapsed,
                WasDryRun = true,
                Conflicts = dryRunConflicts,
                Warnings = allWarnings.ToArray(),
                ErrorFilePaths = errorPaths.ToArray(),
            };
        }

        // The token in ParallelOptions stops new files from being scheduled. An
        // OperationCanceledException then surfaces from this await, and no result is returned.
        await Parallel.ForEachAsync(
            fileSubstitutions,
            new ParallelOptions { MaxDegreeOfParallelism = maxParallelism, CancellationToken = ct },
            async (kvp, token) =>
            {
                var (filePath, substitutions) = kvp;

                try
                {
                    // An Unchanged outcome falls through the switch, so such a file shows up only
                    // in the processed count and not in the modified, skipped or error counts.
                    var result = await ProcessFileAsync(filePath, substitutions, options, token).ConfigureAwait(false);

                    switch (result.Outcome)
                    {
                        case FileOutcome.Modified:
                            Interlocked.Increment(ref modifiedFiles);
                            Interlocked.Add(ref totalReplacements, result.ReplacementsMade);
                            break;
                        case FileOutcome.Skipped:
                            Interlocked.Increment(ref skippedFiles);
                            if (result.SkipReason != null)
                                allWarnings.Add($"{filePath}: {result.SkipReason}");
                            break;
                        case FileOutcome.Error:
                            Interlocked.Increment(ref errorFiles);
                            errorPaths.Enqueue(filePath);
                            if (result.ErrorMessage != null)
                                allWarnings.Add($"{filePath}: {result.ErrorMessage}");
                            break;
                    }

                    // Conflicts are collected whatever the outcome, including Unchanged and Error.
                    foreach (var c in result.Conflicts)
                        allConflicts.Add(c);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref errorFiles);
                    errorPaths.Enqueue(filePath);
                    allWarnings.Add($"{filePath}: {ex.Message}");
                    _logger.LogWarning(ex, "Error processing file {FilePath}", filePath);
                }
                finally
                {
                    // Runs even when cancellation is rethrown. Using Increment's return value
                    // gives each worker a distinct count, so exactly one worker sees processed ==
                    // totalFiles. modifiedFiles and skippedFiles are read without locking and may
                    // lag other workers.
                    var processed = Interlocked.Increment(ref processedFiles);

                    if (processed % progressInterval == 0 || processed == totalFiles)
                    {
                        ReportProgress(progress, processed, modifiedFiles, skippedFiles, totalFiles, stopwatch.Elapsed);
                    }
                }
            }).ConfigureAwait(false);

        // Once ForEachAsync has returned, every worker has finished, so the plain reads below see
        // final counter values.
        stopwatch.Stop();

        _logger.LogInformation(
            "Substitution complete: {Modified}/{Total} files modified, {Skipped} skipped, {Errors} errors, {Replacements} replacements in {Elapsed:F1}s",
            modifiedFiles, totalFiles, skippedFiles, errorFiles, totalReplacements, stopwatch.Elapsed.TotalSeconds);

        return new SubstitutionBatchResult
        {
            TotalFiles = totalFiles,
            ModifiedFiles = modifiedFiles,
            SkippedFiles = skippedFiles,
            ErrorFiles = errorFiles,
            TotalReplacements = totalReplacements,
            Duration = stopwatch.Elapsed,
            WasDryRun = false,
            Conflicts = allConflicts.ToArray(),
            Warnings = allWarnings.ToArray(),
            ErrorFilePaths = errorPaths.ToArray(),
        };
    }

    /// <summary>
    /// Processes a single file, applying all substitutions.
    /// </summary>
    private async Task<FileProcessingResult> ProcessFileAsync(
        string filePath,
        List<SensitiveInfoResult> substitutions,
        SubstitutionOptions options,
        CancellationToken ct)
    {
        // Checked before the existence test, so a missing database path still reports the refusal
        // as an error rather than being skipped.
        if (ReviewArtifactClassifier.IsDatabasePath(filePath))
        {
            // A database is binary storage, not a line-oriented text document: rewriting it with
            // read-lines/write-lines would corrupt it.
            _logger.LogWarning(
                "Text substitution refused the database file {FilePath}", filePath);
            return new FileProcessingResult(
                FileOutcome.Error,
                ErrorMessage: DatabaseRefusal);
        }

        if (!File.Exists(filePath))
        {
            return new FileProcessingResult(FileOutcome.Skipped, SkipReason: "File not found");
        }

        var orderedSubs = GetOrderedSubstitutions(substitutions, filePath);

        // With no applicable substitutions the file is never opened.
        if (orderedSubs.Count == 0)
        {
            return new FileProcessingResult(FileOutcome.Unchanged);
        }

        ct.ThrowIfCancellationRequested();

        // The encoding is kept so that the write-back encodes the text the same way it was
        // decoded.
        var (lines, encoding) = await ReadLinesAsync(filePath, ct).ConfigureAwait(false);

        var (modified, replacementsMade, conflicts) = ApplySubstitutionsToFile(lines, orderedSubs, filePath);

        // Nothing changed, so nothing is written and the file on disk is left untouched. Its
        // conflicts are still returned.
        if (!modified)
        {
            return new FileProcessingResult(FileOutcome.Unchanged, Conflicts: conflicts);
        }

        // Write back with atomic write or direct write
        try
        {
            // The atomic path writes a temporary file and swaps it in. The direct path overwrites
            // the target, so a failure midway can leave it partly written.
            if (options.AtomicWrites)
            {
                await WriteFileAtomicAsync(filePath, lines, encoding, ct).ConfigureAwait(false);
            }
            else
            {
                // The join uses '\n' because the read split only at '\n' and left any '\r' on its
                // line. Example: "a\r\nb\n" splits to ["a\r","b",""] and joins back to "a\r\nb\n".
                await File.WriteAllTextAsync(filePath, string.Join('\n', lines), encoding, ct).ConfigureAwait(false);
            }
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Failed to write substituted file {FilePath}", filePath);
            return new FileProcessingResult(
                FileOutcome.Error,
                ErrorMessage: ex.Message,
                Conflicts: conflicts);
        }

        return new FileProcessingResult(
            FileOutcome.Modified,
            ReplacementsMade: replacementsMade,
            Conflicts: conflicts);
    }

    /// <summary>
    /// Gets substitutions sorted by length descending to prevent partial replacements.
    /// </summary>
    private static List<SensitiveInfoResult> GetOrderedSubstitutions(
        List<SensitiveInfoResult> substitutions,
        string filePath)
    {
        // Drops entries with an empty sensitive value or empty replacement, so a substitution can
        // never delete text. It also drops entries with no detail whose FileName equals filePath
        // exactly. Longest values go first: "abc123" is replaced before "abc", whereas "abc" first
        // would break "abc123" into a conflict. Ordinal ties keep the order deterministic.
        return substitutions
            .Where(s => !string.IsNullOrEmpty(s.SensitiveInfo) &&
                       !string.IsNullOrEmpty(s.ReplacementValue) &&
                       s.Details.Any(d => d.FileName == filePath))
            .OrderByDescending(s => s.SensitiveInfo.Length)
            .ThenBy(s => s.SensitiveInfo, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Reads a file's lines split at '\n' alone, so a carriage return stays at the end of its line,
    /// with the encoding it is written in; joined with '\n' in that encoding, the lines give the
    /// file back byte for byte. Text that is not valid UTF-8 is read as Latin-1, which maps each
    /// byte to one character and back.
    /// </summary>
    private static async Task<(string[] Lines, Encoding Encoding)> ReadLinesAsync(string filePath, CancellationToken ct)
    {
        // The bytes are read once, so the Latin-1 fallback decodes exactly the same data without
        // touching the file again.
        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        // throwOnInvalidBytes makes malformed UTF-8 throw instead of being replaced with U+FFFD,
        // which would alter the bytes on write-back. BOM detection may switch the reader to
        // another Unicode encoding.
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true);
        try
        {
            // ReadToEnd runs before CurrentEncoding is read, because detection happens on the
            // first read. An empty file yields a single empty line.
            return (reader.ReadToEnd().Split('\n'), reader.CurrentEncoding);
        }
        catch (DecoderFallbackException)
        {
            return (Encoding.Latin1.GetString(bytes).Split('\n'), Encoding.Latin1);
        }
    }

    /// <summary>
    /// Applies substitutions to lines and returns modification status, count, and any conflicts.
    /// </summary>
    private static (bool Modified, int ReplacementsMade, List<SubstitutionConflict> Conflicts) ApplySubstitutionsToFile(
        string[] lines,
        IReadOnlyList<SensitiveInfoResult> orderedSubstitutions,
        string filePath)
    {
        var modified = false;
        var replacementsMade = 0;
        // Each substitution is paired with the distinct line numbers (1-based) from its details
        // for this file. Numbers of zero or below, or past the last line, are dropped silently.
        // SelectMany and GroupBy keep source order, so each line's list stays longest-first.
        var conflicts = new List<SubstitutionConflict>();

        // Group substitutions by line number for efficient processing
        var substitutionsByLine = orderedSubstitutions
            .SelectMany(sub => sub.Details
                .Where(d => d.FileName == filePath && d.LineNumber > 0 && d.LineNumber <= lines.Length)
                .Select(d => d.LineNumber)
                .Distinct()
                .Select(lineNumber => (LineNumber: lineNumber, Sub: sub)))
            .GroupBy(x => x.LineNumber)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Lines are independent of each other, so the dictionary's enumeration order does not
        // affect the result.
        foreach (var (lineNumber, substitutionsForLine) in substitutionsByLine)
        {
            var lineIndex = lineNumber - 1;
            var line = lines[lineIndex];
            var lineModified = false;

            foreach (var (_, sub) in substitutionsForLine)
            {
                // Skip substitutions that would leave the text unchanged
                if (string.Equals(sub.SensitiveInfo, sub.ReplacementValue, StringComparison.Ordinal))
                {
                    continue;
                }

                // Searching resumes after each inserted replacement. Otherwise a replacement that
                // contains the sensitive value would be matched again without end.
                var searchStart = 0;
                var foundAny = false;

                while (searchStart < line.Length)
                {
                    var index = line.IndexOf(sub.SensitiveInfo, searchStart, StringComparison.Ordinal);
                    if (index < 0)
                    {
                        break;
                    }

                    line = line.Remove(index, sub.SensitiveInfo.Length)
                               .Insert(index, sub.ReplacementValue);
                    lineModified = true;
                    foundAny = true;
                    replacementsMade++;
                    // Example: replacing "ab" with "xaby" in "abab" matches at 0 giving "xabyab"
                    // with the search resuming at 4, then at 4 giving "xabyxaby" with the search
                    // at 8, which ends the loop after 2 replacements.
                    searchStart = index + sub.ReplacementValue.Length;
                }

                // A conflict is also recorded when the scan's line number simply does not contain
                // the value. Each substitution that matches nothing on a line adds one conflict.
                if (!foundAny)
                {
                    // Pattern not found - could have been replaced by earlier substitution
                    conflicts.Add(new SubstitutionConflict(
                        filePath,
                        lineNumber,
                        sub.SensitiveInfo.Length,
                        "Pattern not found in current line (may have been replaced by earlier rule)"));
                }
            }

            // replacementsMade counts individual occurrences, not substitutions, so one rule can
            // add several.
            if (lineModified)
            {
                lines[lineIndex] = line;
                modified = true;
            }
        }

        return (modified, replacementsMade, conflicts);
    }

    /// <summary>
    /// Writes file atomically using a temporary file and rename.
    /// </summary>
    private static async Task WriteFileAtomicAsync(string filePath, string[] lines, Encoding encoding, CancellationToken ct)
    {
        // The temporary file sits beside the target, so the rename stays on the same volume. Eight
        // GUID hex characters keep concurrent runs from colliding on the name.
        var tempPath = filePath + ".tmp." + Guid.NewGuid().ToString("N")[..8];

        try
        {
            await File.WriteAllTextAsync(tempPath, string.Join('\n', lines), encoding, ct).ConfigureAwait(false);

            try
            {
                // A null backup path means no backup copy of the original is kept.
                File.Replace(tempPath, filePath, null, ignoreMetadataErrors: true);
            }
            catch (PlatformNotSupportedException)
            {
                // Fallback for platforms where File.Replace isn't supported
                File.Move(tempPath, filePath, overwrite: true);
            }
            catch (IOException)
            {
                // Fallback if Replace fails (e.g., cross-device)
                File.Move(tempPath, filePath, overwrite: true);
            }
        }
        catch
        {
            // Cleanup temp file on any failure
            try
            {
                File.Delete(tempPath);
            }
            catch (IOException)
            {
                // Ignore cleanup failure - temp file will be orphaned
            }

            // Rethrown after cleanup, so ProcessFileAsync sees the failure: an IOException becomes
            // an Error result, and anything else reaches the batch handler.
            throw;
        }
    }

    /// <summary>
    /// Reports progress to the progress reporter.
    /// </summary>
    private static void ReportProgress(
        IProgress<SubstitutionProgress>? progress,
        int processed,
        int modified,
        int skipped,
        int total,
        TimeSpan elapsed)
    {
        if (progress == null)
        {
            return;
        }

        // A fraction from 0 to 1. Remaining time scales elapsed time by the unfinished share: 25
        // of 100 files after 30s gives 30/0.25*0.75 = 90s. A total of 0 yields zero for both
        // values.
        var percentComplete = total > 0 ? (double)processed / total : 0;
        var estimatedRemaining = percentComplete > 0
            ? TimeSpan.FromTicks((long)(elapsed.Ticks / percentComplete * (1 - percentComplete)))
            : TimeSpan.Zero;

        // PercentComplete is scaled to 0 to 100, while the estimate uses the 0 to 1 fraction.
        progress.Report(new SubstitutionProgress
        {
            TotalFiles = total,
            ProcessedFiles = processed,
            ModifiedFiles = modified,
            SkippedFiles = skipped,
            PercentComplete = percentComplete * 100,
            Elapsed = elapsed,
            EstimatedRemaining = estimatedRemaining,
        });
    }

    /// <summary>
    /// Internal result of processing a single file.
    /// </summary>
    private sealed record FileProcessingResult(
        FileOutcome Outcome,
        int ReplacementsMade = 0,
        string? SkipReason = null,
        string? ErrorMessage = null,
        List<SubstitutionConflict>? Conflicts = null)
    {
        /// <summary>
        /// Shadows the positional parameter so Conflicts is never null, and callers can enumerate
        /// it without a check.
        /// </summary>
        public List<SubstitutionConflict> Conflicts { get; } = Conflicts ?? [];
    }

    /// <summary>
    /// Only Modified, Skipped and Error feed a batch counter; Unchanged is counted only as
    /// processed.
    /// </summary>
    private enum FileOutcome
    {
        Modified,
        Unchanged,
        Skipped,
        Error,
    }
}
