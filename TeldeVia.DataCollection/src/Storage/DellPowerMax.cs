/*
 * Runs symcfg in offline mode against a SYMAPI database file to list the arrays it holds, then,
 * for each array, lists its CU images and shows each one, saving every output and command outcome
 * to files. ExecuteScan checks for the tool and the database, parses array IDs from the list
 * output and hands each ID to CollectArrayAsync. All of these calls share one CommandRunner, so
 * one cancellation token stops them all. The tracked scan row carries progress to the UI. After
 * any outcome the catches handle, the scan directory is finalized, the row is closed and the scan
 * list is saved.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.PowerMax;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

/// <summary>
/// Collects PowerMax data from SYMCLI files: runs symcfg from the user's SYMCLI bin folder in
/// offline mode against the SYMAPI database file, lists the arrays that file holds, and for each
/// array lists its CU images and shows each one. Every command's outcome goes into the array's
/// symcli_command_outcomes.json; the folder moves to Collected when an array was collected.
/// </summary>
public sealed class DellPowerMax
{
    internal const string ScanType = "DellPowerMax";
    private const string ListArraysCommand = "symcfg list";
    /// <summary>
    /// Matches a line whose first non-blank token is exactly twelve digits followed by whitespace.
    /// For example, "  000123456789 Local" yields 000123456789, while a thirteen-digit run fails
    /// because the twelfth digit must be followed by whitespace.
    /// </summary>
    private static readonly Regex SymmetrixIdLine = new(@"^\s*(\d{12})\s", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly ILogger<DellPowerMax> _logger;
    private readonly IScanManager _scanManager;
    private readonly ScanDirectoryManager _scanDirectoryManager;

    public DellPowerMax(ILogger<DellPowerMax> logger, IScanManager scanManager, ScanDirectoryManager scanDirectoryManager)
    {
        _logger = logger;
        _scanManager = scanManager;
        _scanDirectoryManager = scanDirectoryManager;
    }

    public async Task<ScanResult> ExecuteScan(ScanResult result, string symcliBinDir, string symapiDbPath, string dataCollectionPath, string dataInsightsPath)
    {
        result.ScanType = ScanType;
        var row = new ScanTask { Name = Path.GetFileName(symapiDbPath), Module = "Dell PowerMax", Status = "Starting", Message = "0% - Reading the SYMAPI database" };
        await _scanManager.Initialization.ConfigureAwait(false);
        _scanManager.AddScan(row);
        // Disposed when the method returns, after the final row updates below.
        using var work = row.TrackWork();

        // Read before the try block; its set of missing tools drives the first check, which turns
        // a missing symcfg into a scan error.
        var environment = ReadEnvironment(symcliBinDir);
        var redactions = PowerMaxCommandOutcomes.CreateRedactions(symcliBinDir, symapiDbPath, dataCollectionPath);
        var arrays = new List<PowerMaxArrayOutcome>();
        try
        {
            if (environment.UnavailableTools.Contains("symcfg"))
            {
                throw new PowerMaxScanException("Error: symcfg was not found in the selected SYMCLI bin folder.");
            }
            if (!File.Exists(symapiDbPath))
            {
                throw new PowerMaxScanException("Error: the SYMAPI database file was not found.");
            }

            Directory.CreateDirectory(dataCollectionPath);
            var run = new CommandRunner(symcliBinDir, symapiDbPath, redactions, row.CancellationTokenSource.Token);
            var (list, listOutcome) = await run.RunAsync(ListArraysCommand, "text", Path.Join(dataCollectionPath, "symcfg_list.txt")).ConfigureAwait(false);
            // The list outcome is written to the collection root, with no array ID, before the
            // state check, so a failed read of the database is still recorded.
            PowerMaxCommandOutcomes.Write(dataCollectionPath, null, [listOutcome]);
            if (list.State != PowerMaxCommandState.Succeeded)
            {
                throw new PowerMaxScanException($"Error: symcfg could not read the SYMAPI database: {listOutcome.Stderr ?? "no reason given"}");
            }

            // Splitting on '\n' alone leaves a trailing '\r' on each line, which the pattern
            // tolerates because it only needs whitespace after the ID. Distinct keeps the
            // first-seen order.
            var ids = list.Output.Split('\n').Select(line => SymmetrixIdLine.Match(line)).Where(m => m.Success).Select(m => m.Groups[1].Value).Distinct().ToList();
            if (ids.Count == 0)
            {
                throw new PowerMaxScanException("Error: the SYMAPI database file holds no arrays.");
            }

            foreach (var (sid, index) in ids.Select((sid, index) => (sid, index)))
            {
                row.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                // Progress is reported before each array is collected. For example, the third of
                // five arrays (index 2) shows 200/5 = 40%, so 100% appears only when the run
                // completes.
                _scanManager.InvokeOnUI(() => { row.Status = "Collecting"; row.Message = $"{(index * 100) / ids.Count}% - Array {sid}"; });
                arrays.Add(await CollectArrayAsync(run, sid, Path.Join(dataCollectionPath, sid)).ConfigureAwait(false));
            }

            result.SymmetrixIds = ids;
            result.Device = string.Join(", ", ids);
            // Success needs at least one array that is not NotCollected, while any array short of
            // Collected raises warnings. For example, Collected plus NotCollected gives success
            // with warnings.
            result.IsSuccessful = arrays.Any(array => array.State != PowerMaxArrayState.NotCollected);
            result.HasNonFatalWarnings = arrays.Any(array => array.State != PowerMaxArrayState.Collected);
            result.ScanDetails = $"Arrays: {ids.Count}, SYMCLI: {environment.Version}";
            result.ScanMessage = result.IsSuccessful
                ? $"Dell PowerMax collection finished for {arrays.Count(a => a.State != PowerMaxArrayState.NotCollected)} of {ids.Count} array(s): {string.Join(", ", arrays.Select(a => $"{a.SymmetrixId} ({a.State})"))}."
                : $"Error: no array could be collected. {string.Join(" ", arrays.Select(a => $"{a.SymmetrixId}: {a.Reason}"))}";
        }
        catch (PowerMaxScanException ex)
        {
            result.IsSuccessful = false;
            result.ScanMessage = ex.Message;
        }
        catch (OperationCanceledException)
        {
            result.IsSuccessful = false;
            result.ScanMessage = "Error: the Dell PowerMax scan was stopped before it finished.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            _logger.LogError(ex, "Dell PowerMax: scan failed");
            result.IsSuccessful = false;
            result.ScanMessage = $"Error: the Dell PowerMax scan failed ({ex.GetType().Name}).";
        }

        // Reached after success and after every caught failure. The success flag tells the
        // directory manager how to finalize.
        result.DirectoryPath = await _scanDirectoryManager.FinalizeScanDirectoryAsync(dataCollectionPath, dataInsightsPath, result.IsSuccessful, true).ConfigureAwait(false);
        _logger.LogInformation("Dell PowerMax: {Arrays} array(s), success {Success}", arrays.Count, result.IsSuccessful);
        _scanManager.InvokeOnUI(() =>
        {
            row.Status = result.IsSuccessful ? "Completed" : "Failed";
            row.Message = result.IsSuccessful ? "100% - Completed" : result.ScanMessage;
            row.Completed = true;
        });
        await _scanManager.SaveScanListAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>The CU image list of one array, then a show of each image, into the array's folder.</summary>
    private async Task<PowerMaxArrayOutcome> CollectArrayAsync(CommandRunner run, string sid, string directory)
    {
        var clock = Stopwatch.StartNew();
        Directory.CreateDirectory(directory);
        var outcomes = new List<PowerMaxCommandOutcome>();
        string listPath = Path.Join(directory, "symcfg_list_cuimage.xml");
        var (list, listOutcome) = await run.RunAsync(PowerMaxCuImages.ListCommand(sid), "xml", listPath).ConfigureAwait(false);
        outcomes.Add(listOutcome);
        // Only an outright failure falls back to text. A NotApplicable list skips the fallback and
        // leaves the array without images.
        if (list.State == PowerMaxCommandState.Failed)
        {
            // Kept as plain text when the XML form is refused; no image can be read from it.
            var (text, textOutcome) = await run.RunAsync(PowerMaxCuImages.ListCommand(sid), "text", Path.Join(directory, "symcfg_list_cuimage.txt")).ConfigureAwait(false);
            // A successful text run becomes CollectedAsTextOnly. A failed or not-applicable text
            // run replaces the list result, so the state check below sees the text run's state.
            list = text.State == PowerMaxCommandState.Succeeded ? text with { State = PowerMaxCommandState.CollectedAsTextOnly } : text;
            outcomes.Add(list.State == PowerMaxCommandState.CollectedAsTextOnly ? textOutcome with { Status = PowerMaxCommandOutcomes.CollectedAsText } : textOutcome);
        }

        // Images are read only from a successful XML list and capped at MaxShownPerArray. The text
        // fallback yields no images.
        var images = list.State == PowerMaxCommandState.Succeeded
            ? PowerMaxCuImages.ReadListFile(listPath).Take(PowerMaxCuImages.MaxShownPerArray).ToList()
            : [];
        var shows = await PowerMaxCuImages.RunInGroupsAsync(
            images.Select(image => PowerMaxCuImages.ShowCommand(sid, image)).ToList(),
            command => run.RunAsync(command, "text", Path.Join(directory, FileNameOf(command) + ".txt"))).ConfigureAwait(false);
        outcomes.AddRange(shows.Select(show => show.Outcome));
        PowerMaxCommandOutcomes.Write(directory, sid, outcomes);

        int failed = outcomes.Count(o => o.Status == PowerMaxCommandOutcomes.Failed);
        // A failed list means NotCollected. Any failed command or a text-only list means
        // PartlyCollected. A NotApplicable list with no failures counts as Collected.
        var state = list.State is PowerMaxCommandState.Failed ? PowerMaxArrayState.NotCollected
            : failed > 0 || list.State == PowerMaxCommandState.CollectedAsTextOnly ? PowerMaxArrayState.PartlyCollected
            : PowerMaxArrayState.Collected;
        // Each show file is found again through FileNameOf, the same naming used when it was
        // written. An unsuccessful show writes no file there.
        int devices = shows.Sum(show => PowerMaxCuImages.CountUcbAddresses(Path.Join(directory, FileNameOf(show.Result.Command) + ".txt")));
        _logger.LogInformation("Dell PowerMax: array {Sid}: {Images} CU image(s), {Devices} device address(es), {State}", sid, images.Count, devices, state);
        // For a NotCollected array, the reason is the stderr of the first (XML) list attempt, not
        // the text fallback.
        return new PowerMaxArrayOutcome(sid, state, outcomes.Count, failed,
            state == PowerMaxArrayState.NotCollected ? listOutcome.Stderr ?? "the CU image list failed" : $"{images.Count} CU image(s), {devices} device address(es)",
            outcomes.Count(o => o.Status == PowerMaxCommandOutcomes.NotApplicable), clock.ElapsedMilliseconds,
            outcomes.Count(o => o.Status == PowerMaxCommandOutcomes.CollectedAsText));
    }

    /// <summary>
    /// Drops " -sid " and then turns each run of non-alphanumeric characters into one underscore.
    /// For example, "symcfg -sid 123 show x" becomes "symcfg 123 show x", which becomes
    /// "symcfg_123_show_x".
    /// </summary>
    private static string FileNameOf(string command) =>
        Regex.Replace(command.Replace(" -sid ", " ", StringComparison.Ordinal), @"[^A-Za-z0-9]+", "_").Trim('_');

    /// <summary>The sym* tools in the bin folder; symcfg is the one this scan needs.</summary>
    private static PowerMaxSymcliEnvironment ReadEnvironment(string binDir)
    {
        // A missing bin folder gives an empty tool list rather than an exception.
        var tools = Directory.Exists(binDir)
            ? Directory.EnumerateFiles(binDir, "sym*").Select(Path.GetFileNameWithoutExtension).Where(name => !string.IsNullOrEmpty(name)).Distinct().Order().ToList()
            : [];
        string? symcfg = ToolPath(binDir);
        string version = symcfg is null ? "unknown" : FileVersionInfo.GetVersionInfo(symcfg).FileVersion ?? "unknown";
        // The unavailable set holds symcfg only when neither file name exists in the folder.
        return new PowerMaxSymcliEnvironment(version, tools!, symcfg is null ? new HashSet<string> { "symcfg" } : new HashSet<string>());
    }

    /// <summary>
    /// Tries symcfg.exe before the bare name, so the first existing file wins.
    /// </summary>
    private static string? ToolPath(string binDir) =>
        new[] { "symcfg.exe", "symcfg" }.Select(name => Path.Join(binDir, name)).FirstOrDefault(File.Exists);

    private sealed class PowerMaxScanException(string message) : Exception(message);

    /// <summary>Runs one symcfg command in offline mode, its output written to a file.</summary>
    private sealed class CommandRunner(string binDir, string symapiDbPath, IReadOnlyList<(string Secret, string Placeholder)> redactions, CancellationToken ct)
    {
        /// <summary>
        /// Matches stderr phrases such as "not applicable", "no ckd images", "no cu image" or "not
        /// supported", in any case.
        /// </summary>
        private static readonly Regex NotApplicableText = new(@"not applicable|no (ckd|cu) ?images?|not supported", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public async Task<(PowerMaxCommandResult Result, PowerMaxCommandOutcome Outcome)> RunAsync(string command, string format, string outputPath)
        {
            var clock = Stopwatch.StartNew();
            // The tool path cannot be null here, because ExecuteScan stops before creating a
            // runner when symcfg is missing.
            var start = new ProcessStartInfo(ToolPath(binDir)!)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = binDir,
            };
            // The first word, the tool name, is skipped, since the executable is already set.
            // Splitting on spaces means no single argument may contain a space.
            foreach (string argument in command.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                start.ArgumentList.Add(argument);
            }
            if (format == "xml")
            {
                start.ArgumentList.Add("-output");
                start.ArgumentList.Add("xml");
            }
            // These variables make symcfg read the given database file instead of contacting
            // arrays.
            start.Environment["SYMCLI_OFFLINE"] = "1";
            start.Environment["SYMCLI_DB_FILE"] = symapiDbPath;

            using var process = Process.Start(start)!;
            // Both streams are drained while the process runs, so a full pipe cannot stall the
            // child before WaitForExitAsync returns.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole process tree on cancellation and rethrows, so ExecuteScan
                // reports the scan as stopped.
                process.Kill(entireProcessTree: true);
                throw;
            }

            string output = await stdout.ConfigureAwait(false);
            string error = await stderr.ConfigureAwait(false);
            bool succeeded = process.ExitCode == 0;
            // Not-applicable is checked only on a non-zero exit, and only through stderr text.
            bool notApplicable = !succeeded && NotApplicableText.IsMatch(error);
            if (succeeded)
            {
                // The output file exists only for a zero exit code, so failed commands leave no
                // output file.
                await File.WriteAllTextAsync(outputPath, output, ct).ConfigureAwait(false);
            }

            var state = succeeded ? PowerMaxCommandState.Succeeded : notApplicable ? PowerMaxCommandState.NotApplicable : PowerMaxCommandState.Failed;
            // The error code is null on success, "not_applicable" for a matched refusal and
            // "exit_code" otherwise. The process exit code is copied onto the outcome.
            var outcome = PowerMaxCommandOutcomes.Create(command, format, succeeded ? outputPath : null, error, succeeded ? null : notApplicable ? "not_applicable" : "exit_code",
                succeeded, notApplicable, clock.Elapsed, redactions) with { ExitCode = process.ExitCode };
            return (new PowerMaxCommandResult(command, state, output), outcome);
        }
    }
}
