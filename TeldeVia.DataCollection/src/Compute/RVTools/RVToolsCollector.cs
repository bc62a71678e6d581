using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TeldeVia.Core;
using TeldeVia.Core.Interfaces.Compute;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Compute;
using TeldeVia.DataCollection.Workbooks;

namespace TeldeVia.DataCollection.Compute.RVTools;
using File = System.IO.File;

/// <summary>
/// Converts an RVTools export into the scan's JSON output and its cell ledger, and moves them into
/// the final scan folder.
/// </summary>
public sealed partial class RVToolsCollector(ILogger<RVToolsCollector> log) : IRVToolsCollector
{
    private const string ScanType = "RVTools";
    private const string ScanVersion = "1.1.0";
    private const string TimestampFormat = "yyyyMMdd_HHmmss";
    private const string JsonFilePrefix = "RVTools_";
    private const string JsonFileExtension = ".json";
    private const string LedgerFileExtension = ".cells.txt";
    private const string TeldeViaCollectedPath = @"\TeldeVia\Collected\";
    private const string ScanResultFileName = "scanResult.json";

    /// <summary>
    /// One owner-facing line for an RVTools failure: read failures keep their own message and
    /// reason, I/O failures name only the exception type, and anything else has the scan folders
    /// and the input path removed from its message.
    /// </summary>
    internal static string BuildFailureMessage(Exception ex, string inputFile, params string?[] scanDirectories)
    {
        if (ex is XlsxReadException xlsx)
        {
            // Read failures already carry a message meant for the owner, so it is kept with its
            // reason.
            return $"RVTools conversion failed: {xlsx.Message} ({xlsx.Reason})";
        }

        if (ex is IOException || ex is UnauthorizedAccessException)
        {
            // I/O messages can contain full paths, so only the exception type name is kept.
            return "RVTools conversion failed: the workbook could not be read ("
                + ex.GetType().Name + ").";
        }

        string sanitized = SanitizeFailureMessage(
            RemoveScanDirectories(ex.Message, scanDirectories), inputFile);
        return "RVTools conversion failed: " + sanitized;
    }

    /// <summary>
    /// Replaces every scan folder named in the message, longest first, so a nested folder is not
    /// left half-replaced.
    /// </summary>
    private static string RemoveScanDirectories(string message, string?[] scanDirectories)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message;
        }

        // Null and empty folders are dropped; an empty search string would make Replace throw.
        foreach (string directory in scanDirectories.OfType<string>().Where(item => item.Length > 0)
            .OrderByDescending(item => item.Length))
        {
            message = message.Replace(directory, "the scan folder", StringComparison.OrdinalIgnoreCase);
        }
        return message;
    }

    /// <summary>
    /// Replaces the input path, its file name, its folder and its bare name (the last two only
    /// from three characters on) with a neutral phrase.
    /// </summary>
    internal static string SanitizeFailureMessage(string message, string inputFile)
    {
        if (string.IsNullOrEmpty(message))
        {
            return "the workbook could not be converted.";
        }

        (string? fragment, int minimum)[] pieces;
        try
        {
            pieces =
            [
                (inputFile, 1),
                (Path.GetFileName(inputFile), 1),
                (Path.GetDirectoryName(inputFile), 3),
                (Path.GetFileNameWithoutExtension(inputFile), 3)
            ];
        }
        catch (Exception exception) when (exception is ArgumentException or PathTooLongException)
        {
            // A path the Path methods reject cannot be reliably removed, so the whole message is
            // replaced.
            return "the workbook could not be converted.";
        }
        string sanitized = message;
        foreach ((string? fragment, int minimum) in pieces)
        {
            if (!string.IsNullOrWhiteSpace(fragment) && fragment.Length >= minimum)
            {
                sanitized = sanitized.Replace(fragment, "the workbook", StringComparison.OrdinalIgnoreCase);
            }
        }
        return sanitized;
    }

    private async Task MoveOutputsAsync(RVToolsOptions options, string jsonPath, string ledgerPath)
    {
        // On the same volume the working folder is moved, otherwise it is copied. If either fails,
        // the JSON and its ledger are published together into the final folder.
        string[] outputFiles = [jsonPath, ledgerPath];
        // Directory.Move cannot cross volumes, so the path roots decide between a move and a copy.
        bool sameVolume = string.Equals(
            Path.GetPathRoot(options.WorkingDir), Path.GetPathRoot(options.FinalDir),
            StringComparison.OrdinalIgnoreCase);
        try
        {
            if (sameVolume)
            {
                // The move replaces the whole working folder, so nothing is left to delete
                // afterwards.
                Directory.Move(options.WorkingDir, options.FinalDir);
                return;
            }
            await CopyDirectoryAsync(options.WorkingDir, options.FinalDir, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Move failed – publishing the JSON and cell ledger together as fallback");
            // The fallback publishes only the JSON and the ledger; other files in the working
            // folder are not carried over.
            await PublishTogetherAsync(options.FinalDir, outputFiles).ConfigureAwait(false);
            return;
        }

        // The files are already in place; a working folder that cannot be removed is logged and
        // does not fail the scan.
        try
        {
            // Deletion runs only after a successful copy, so the working folder is never removed
            // while it holds the only outputs.
            Directory.Delete(options.WorkingDir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex,
                "The scan was copied to {FinalDir}, but its working folder could not be removed",
                options.FinalDir);
        }
    }

    /// <summary>
    /// Copies the outputs into the final folder through <see cref="XlsxAtomicFile"/>: every member
    /// is staged under its final name and the whole set lands with one
    /// <see cref="XlsxAtomicFile.CommitTogether"/>.
    /// </summary>
    internal static async Task PublishTogetherAsync(string finalDir, params string[] sourcePaths)
    {
        Directory.CreateDirectory(finalDir);
        string[] finalPaths = Array.ConvertAll(sourcePaths,
            sourcePath => Path.Join(finalDir, Path.GetFileName(sourcePath)));
        // Earlier copies of the members are removed before staging.
        foreach (string path in finalPaths)
        {
            // File.Delete does nothing for a missing file, so a first publish passes through here
            // without error.
            File.Delete(path);
        }
        var files = new List<XlsxAtomicFile>(sourcePaths.Length);
        try
        {
            for (int i = 0; i < sourcePaths.Length; i++)
            {
                string sourcePath = sourcePaths[i];
                XlsxAtomicFile file = XlsxAtomicFile.Create(finalPaths[i]);
                // Each file is added before copying, so one that fails mid-copy is still disposed
                // in the finally block.
                files.Add(file);
                await using FileStream source = new(sourcePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                await source.CopyToAsync(file.Stream, CancellationToken.None).ConfigureAwait(false);
            }
            // Nothing becomes visible under its final name until every member has been fully
            // copied.
            XlsxAtomicFile.CommitTogether([.. files]);
        }
        finally
        {
            foreach (XlsxAtomicFile file in files)
            {
                await file.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task CopyDirectoryAsync(string sourceDir, string destDir, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        foreach (string filePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string destPath = Path.Combine(destDir, Path.GetRelativePath(sourceDir, filePath));
            string? parentDir = Path.GetDirectoryName(destPath);
            if (parentDir is not null)
            {
                Directory.CreateDirectory(parentDir);
            }
            // File.Copy is synchronous, so it runs on the thread pool to avoid blocking the
            // caller.
            await Task.Run(() => File.Copy(filePath, destPath, overwrite: true), ct);
        }
    }
}
