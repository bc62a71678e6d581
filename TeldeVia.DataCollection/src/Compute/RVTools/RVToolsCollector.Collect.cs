/*
 * Converts one RVTools workbook. The parser writes a JSON file and its ledger through atomic files
 * in the working folder, the parsed metadata fills a ScanResult, and that result is saved as
 * scanResult.json in the working folder. With MoveOnSuccess the outputs are then moved to the
 * final folder. Stage reports and a double-valued progress sink for the parser are both optional.
 * Any failure other than cancellation comes back as an unsuccessful result rather than an
 * exception. A second class registers the collector for dependency injection.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TeldeVia.Core.Interfaces.Compute;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Compute;
using TeldeVia.DataCollection.Compute.RVTools;
using TeldeVia.DataCollection.Workbooks;

namespace TeldeVia.DataCollection.Compute.RVTools
{
    using File = System.IO.File;
    public sealed partial class RVToolsCollector
    {
        /// <summary>
        /// Overload without stage reports; the double progress is passed on as simpleProgress.
        /// </summary>
        public Task<ScanResult> CollectAsync(RVToolsOptions options, IProgress<double>? progress = null, CancellationToken ct = default)
            => CollectAsync(options, null, progress, ct);

        /// <summary>
        /// Converts the workbook into <c>RVTools_&lt;timestamp&gt;.json</c> and its cell ledger in the
        /// working folder, writes <c>scanResult.json</c> beside them and, with MoveOnSuccess, moves the
        /// folder to the final one. A failure is returned as an unsuccessful result with its
        /// owner-facing message; cancellation is thrown.
        /// </summary>
        public async Task<ScanResult> CollectAsync(RVToolsOptions options, IProgress<ScanProgress>? progress = null,
            IProgress<double>? simpleProgress = null, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(options);
            string fileName = Path.GetFileName(options.InputFile);
            // The result is filled before the try, so a failed run still returns the file name,
            // site, project and working-folder path.
            var result = new ScanResult
            {
                ScanName = fileName,
                ScanType = ScanType,
                ScanVersion = ScanVersion,
                LicenseKey = options.LicenseKey,
                Site = options.Site,
                Project = options.Project,
                DirectoryPath = options.WorkingDir,
                ScanDate = DateTimeOffset.UtcNow,
            };
            // Stages are reported as Starting, Processing and Finalizing, or Failed from the
            // catch.
            progress?.Report(new ScanProgress(ScanType, fileName, ScanStage.Starting));
            try
            {
                Directory.CreateDirectory(options.WorkingDir);
                // Both files share one UTC timestamp base name, so the JSON and its ledger pair up
                // by name.
                string baseName = JsonFilePrefix + DateTime.UtcNow.ToString(TimestampFormat);
                string jsonPath = Path.Combine(options.WorkingDir, baseName + JsonFileExtension);
                string ledgerPath = Path.Combine(options.WorkingDir, baseName + LedgerFileExtension);

                progress?.Report(new ScanProgress(ScanType, fileName, ScanStage.Processing));
                RVToolsMetadata meta;
                // Both atomic files are disposed when this block ends. An exception from the parse
                // skips CommitTogether.
                await using (XlsxAtomicFile json = XlsxAtomicFile.Create(jsonPath))
                await using (XlsxAtomicFile ledger = XlsxAtomicFile.Create(ledgerPath))
                {
                    // The parse runs on the thread pool with the same token and writes into the
                    // streams of both atomic files.
                    meta = await Task.Run(() => RVToolsLegacyParser.ParseAsync(options.InputFile, json.Stream, log, ct,
                        simpleProgress, ledger.Stream), ct).ConfigureAwait(false);
                    // The JSON and its ledger appear together or not at all.
                    XlsxAtomicFile.CommitTogether(json, ledger);
                }
                // Runs only after both files are committed.
                RVToolsLegacyParser.FillMetadata(meta, result, fileName, log, ct);

                progress?.Report(new ScanProgress(ScanType, fileName, ScanStage.Finalizing));
                result.IsSuccessful = true;
                result.ScanMessage = "RVTools conversion completed: " + meta.ScanDetails;
                // The final path is set before the result is serialized, so the saved
                // scanResult.json already names the folder the outputs will move to.
                result.DirectoryPath = options.MoveOnSuccess ? options.FinalDir : options.WorkingDir;
                // The result is written to the working folder before any move.
                await File.WriteAllTextAsync(Path.Combine(options.WorkingDir, ScanResultFileName),
                    JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), ct).ConfigureAwait(false);
                if (options.MoveOnSuccess)
                {
                    // Directory.Move needs the final folder's parent to exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(options.FinalDir)!);
                    await MoveOutputsAsync(options, jsonPath, ledgerPath).ConfigureAwait(false);
                }
                log.LogInformation("RVTools conversion of {File} completed", fileName);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation propagate. Every other exception, including one
                // from the write or the move, is logged and turned into a failed result.
                log.LogError(ex, "RVTools conversion of {File} failed", fileName);
                result.IsSuccessful = false;
                // The message is built from the exception together with the input, working and
                // final paths.
                result.ScanMessage = BuildFailureMessage(ex, options.InputFile, options.WorkingDir, options.FinalDir);
                progress?.Report(new ScanProgress(ScanType, fileName, ScanStage.Failed, result.ScanMessage));
            }
            return result;
        }
    }
}

namespace TeldeVia.DataCollection.Compute
{
    /// <summary>
    /// The registration is transient, so each resolve creates a new collector.
    /// </summary>
    public static class RVToolsCollectorServiceCollectionExtensions
    {
        /// <summary>Registers <see cref="RVToolsCollector"/> as the <see cref="IRVToolsCollector"/>.</summary>
        public static IServiceCollection AddRVToolsCollector(this IServiceCollection services)
            => services.AddTransient<IRVToolsCollector, RVToolsCollector>();
    }
}
