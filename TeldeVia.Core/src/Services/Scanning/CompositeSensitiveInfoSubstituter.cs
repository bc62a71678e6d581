/*
 * Splits a batch of per-file substitution requests by the kind ReviewArtifactClassifier assigns
 * each path, sends text files and DuckDB databases to their own substituters, and merges the two
 * results into one. Paths of any other kind go to no substituter: they are counted as skipped and
 * reported as warnings. The partitions run one after another, because each partition's progress
 * offsets come from the totals the previous partition returned. OffsetProgress rebases each
 * partition's progress reports so the caller sees one running count over the whole batch, with
 * files outside review counted as done from the start.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Services.Scanning;

public sealed class CompositeSensitiveInfoSubstituter : ISensitiveInfoSubstituter
{
    private readonly ISensitiveInfoSubstituter _textSubstituter;
    private readonly ISensitiveInfoSubstituter _duckDbSubstituter;
    private readonly ILogger<CompositeSensitiveInfoSubstituter> _logger;

    /// <summary>
    /// The casts make the call resolve to the internal interface overload; without them this
    /// constructor would select itself.
    /// </summary>
    public CompositeSensitiveInfoSubstituter(
        TextFileSubstituter textSubstituter,
        DuckDbFileSubstituter duckDbSubstituter,
        ILogger<CompositeSensitiveInfoSubstituter> logger)
        : this((ISensitiveInfoSubstituter)textSubstituter, (ISensitiveInfoSubstituter)duckDbSubstituter, logger)
    {
    }

    /// <summary>
    /// Accepts any pair of substitutors, and each argument is null-checked before it is stored.
    /// </summary>
    internal CompositeSensitiveInfoSubstituter(
        ISensitiveInfoSubstituter textSubstituter,
        ISensitiveInfoSubstituter duckDbSubstituter,
        ILogger<CompositeSensitiveInfoSubstituter> logger)
    {
        _textSubstituter = textSubstituter
            ?? throw new ArgumentNullException(nameof(textSubstituter));
        _duckDbSubstituter = duckDbSubstituter
            ?? throw new ArgumentNullException(nameof(duckDbSubstituter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<SubstitutionBatchResult> SubstituteBatchAsync(
        IReadOnlyDictionary<string, List<SensitiveInfoResult>> fileSubstitutions,
        SubstitutionOptions? options = null,
        IProgress<SubstitutionProgress>? progress = null,
        CancellationToken ct = default)
    {
        var textFileSubstitutions = new Dictionary<string, List<SensitiveInfoResult>>(
            StringComparer.Ordinal);
        var duckDbFileSubstitutions = new Dictionary<string, List<SensitiveInfoResult>>(
            StringComparer.Ordinal);
        // Paths that are neither text nor DuckDB; they are never opened and only feed the skipped
        // count and the warnings.
        var outsideReview = new List<string>();

        foreach (var (filePath, detectedValues) in fileSubstitutions)
        {
            switch (ReviewArtifactClassifier.Classify(filePath))
            {
                case ReviewArtifactKind.Text:
                    textFileSubstitutions.Add(filePath, detectedValues);
                    break;

                case ReviewArtifactKind.DuckDb:
                    duckDbFileSubstitutions.Add(filePath, detectedValues);
                    break;

                default:
                    outsideReview.Add(filePath);
                    break;
            }
        }

        // The routing summary is logged only when some path is not plain text, so an all-text
        // batch logs nothing here.
        if (duckDbFileSubstitutions.Count > 0 || outsideReview.Count > 0)
        {
            _logger.LogInformation(
                "Composite substitution: routing {TextCount} text files and {DuckDbCount} DuckDB databases; "
                + "{OutsideCount} non-DuckDB database files are left unchanged",
                textFileSubstitutions.Count,
                duckDbFileSubstitutions.Count,
                outsideReview.Count);
        }

        var totalFiles = fileSubstitutions.Count;
        var stopwatch = Stopwatch.StartNew();
        // Text runs first, then DuckDB; this order fixes the offsets each partition's progress is
        // shifted by.
        var partitions = new (ISensitiveInfoSubstituter Substituter, Dictionary<string, List<SensitiveInfoResult>> Files)[]
        {
            (_textSubstituter, textFileSubstitutions),
            (_duckDbSubstituter, duckDbFileSubstitutions),
        };
        var results = new List<SubstitutionBatchResult>(partitions.Length);
        // Counters start at the outside-review count, so those paths show as processed and skipped
        // before any partition reports.
        var completedFiles = outsideReview.Count;
        var completedModified = 0;
        var completedSkipped = outsideReview.Count;

        foreach (var (substituter, files) in partitions)
        {
            // An empty partition never reaches its substituter, and it adds no result to merge.
            if (files.Count == 0)
            {
                continue;
            }

            // Example: 10 paths, 2 outside review, 5 text; the text partition gets a file offset
            // of 2, the DuckDB partition 2 + 5 = 7.
            var partitionOffset = progress == null
                ? null
                : new OffsetProgress(
                    progress,
                    totalFiles,
                    completedFiles,
                    completedModified,
                    completedSkipped,
                    stopwatch);
            var result = await substituter
                .SubstituteBatchAsync(files, options, partitionOffset, ct)
                .ConfigureAwait(false);
            results.Add(result);
            // Offsets advance by the totals each partition returns, not by its last progress
            // report.
            completedFiles += result.TotalFiles;
            completedModified += result.ModifiedFiles;
            completedSkipped += result.SkippedFiles;
        }

        stopwatch.Stop();
        // TotalFiles is the input count, so it includes the paths left outside review.
        return new SubstitutionBatchResult
        {
            TotalFiles = totalFiles,
            ModifiedFiles = results.Sum(r => r.ModifiedFiles),
            SkippedFiles = results.Sum(r => r.SkippedFiles) + outsideReview.Count,
            ErrorFiles = results.Sum(r => r.ErrorFiles),
            TotalReplacements = (int)Math.Min(
                results.Sum(r => (long)r.TotalReplacements),
                int.MaxValue),
            Duration = stopwatch.Elapsed,
            WasDryRun = (options ?? SubstitutionOptions.Default).DryRun,
            Conflicts = results.SelectMany(r => r.Conflicts).ToArray(),
            Warnings = outsideReview
                .Select(path => path
                    + ": not a DuckDB database, so review leaves it unchanged")
                .Concat(results.SelectMany(r => r.Warnings))
                .ToArray(),
            ErrorFilePaths = results.SelectMany(r => r.ErrorFilePaths).ToArray()
        };
    }

    /// <summary>
    /// Wraps the caller's progress and adds the counts finished before the current partition, with
    /// totals and timing taken over the whole batch.
    /// </summary>
    private sealed class OffsetProgress : IProgress<SubstitutionProgress>
    {
        private readonly IProgress<SubstitutionProgress> _inner;
        private readonly int _totalFiles;
        private readonly int _fileOffset;
        private readonly int _modifiedOffset;
        private readonly int _skippedOffset;
        private readonly Stopwatch _stopwatch;

        public OffsetProgress(
            IProgress<SubstitutionProgress> inner,
            int totalFiles,
            int fileOffset,
            int modifiedOffset,
            int skippedOffset,
            Stopwatch stopwatch)
        {
            _inner = inner;
            _totalFiles = totalFiles;
            _fileOffset = fileOffset;
            _modifiedOffset = modifiedOffset;
            _skippedOffset = skippedOffset;
            _stopwatch = stopwatch;
        }

        public void Report(SubstitutionProgress value)
        {
            // Example: offset 7 plus 2 reported files gives 9 of 10 processed, a fraction of 0.9.
            var processedFiles = _fileOffset + value.ProcessedFiles;
            var percentComplete = _totalFiles > 0
                ? (double)processedFiles / _totalFiles
                : 0d;
            var elapsed = _stopwatch.Elapsed;
            // Remaining time is extrapolated linearly: 30 s elapsed at 0.25 gives 30 / 0.25 × 0.75
            // = 90 s; a fraction of 0 yields zero rather than dividing by zero.
            var estimatedRemaining = percentComplete > 0
                ? TimeSpan.FromTicks(
                    (long)(elapsed.Ticks / percentComplete
                        * (1d - percentComplete)))
                : TimeSpan.Zero;

            // The stopwatch is shared and started before the first partition, so Elapsed covers
            // the whole batch; PercentComplete is the fraction scaled to 0–100.
            _inner.Report(new SubstitutionProgress
            {
                TotalFiles = _totalFiles,
                ProcessedFiles = processedFiles,
                ModifiedFiles = _modifiedOffset + value.ModifiedFiles,
                SkippedFiles = _skippedOffset + value.SkippedFiles,
                PercentComplete = percentComplete * 100,
                Elapsed = elapsed,
                EstimatedRemaining = estimatedRemaining
            });
        }
    }
}
