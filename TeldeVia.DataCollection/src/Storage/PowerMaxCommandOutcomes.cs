using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

/// <summary>
/// The result of one symcli command attempt, as recorded in the command outcome log.
/// </summary>
/// <param name="Command">The symcli command that was run.</param>
/// <param name="Format">The output format the attempt requested.</param>
/// <param name="OutputFile">File name of the output, or null when no output path was given.</param>
/// <param name="Status">One of the status values defined in <see cref="PowerMaxCommandOutcomes"/>.</param>
/// <param name="ExitCode">The process's exit code, when known.</param>
/// <param name="Stderr">
/// The error text, bounded and with known locations replaced by placeholders
/// (see PowerMaxCommandOutcomes.BoundStderr).  Null on success or when empty.
/// </param>
/// <param name="FailureType">The classified cause of a failure, when known.</param>
/// <param name="DurationMs">How long the attempt took, in milliseconds.</param>
internal sealed record PowerMaxCommandOutcome(
    string Command,
    string Format,
    string? OutputFile,
    string Status,
    int? ExitCode,

    // Stderr and FailureType are serialised only when present.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Stderr,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? FailureType,
    long DurationMs);

/// <summary>
/// Writes <c>symcli_command_outcomes.json</c>, the per-command result log.
/// </summary>
internal static class PowerMaxCommandOutcomes
{
    /// <summary>
    /// Status strings as written to the log; Write counts outcomes by exact ordinal match against
    /// these values.
    /// </summary>
    internal const string FileName = "symcli_command_outcomes.json";
    internal const string Succeeded = "succeeded";
    internal const string NotApplicable = "not_applicable";
    internal const string Failed = "failed";
    internal const string CollectedAsText = "collected_as_text";

    // Bound on one stderr payload; longer text is truncated and marked with a suffix.
    internal const int MaxStderrLength = 4096;

    /// <summary>
    /// Builds the outcome of one command attempt.  Stderr is kept only for attempts that did not
    /// succeed, bounded and redacted.
    /// </summary>
    internal static PowerMaxCommandOutcome Create(
        string command, string format, string? outputPath, string? stderr, string? failureType,
        bool succeeded, bool notApplicable, TimeSpan duration,
        IReadOnlyList<(string Secret, string Placeholder)>? redactions = null)
    {
        // Success wins over notApplicable when both flags are set; an attempt that is neither is
        // recorded as failed.
        string status = succeeded
            ? Succeeded
            : (notApplicable ? NotApplicable : Failed);
        // Only the file name is kept, so the log never carries the output directory; an empty path
        // becomes null. The exit code is always left unset here.
        return new(command, format, string.IsNullOrEmpty(outputPath) ? null : Path.GetFileName(outputPath),
            status, default, succeeded ? null : BoundStderr(stderr, redactions), failureType,
            (long)duration.TotalMilliseconds);
    }

    /// <summary>
    /// Literal paths that may be quoted in stderr: the symcli working directory, the symapi database
    /// file and the data-collection target.  They are rewritten to stable placeholders before the
    /// outcome is written.  Longest secret first: one path can be a prefix of another.
    /// </summary>
    internal static IReadOnlyList<(string Secret, string Placeholder)> CreateRedactions(
        string symcliWorkingDirectory, string symapiDbFilePath, string dataCollectionPath) =>
        new (string Secret, string Placeholder)[]
        {
            (Path.TrimEndingDirectorySeparator(symapiDbFilePath ?? string.Empty), "<symapi-db>"),
            (Path.TrimEndingDirectorySeparator(symcliWorkingDirectory ?? string.Empty), "<symcli-dir>"),
            (Path.TrimEndingDirectorySeparator(dataCollectionPath ?? string.Empty), "<output-dir>")
        }.Where(redaction => redaction.Secret.Length > 0)
         .OrderByDescending(redaction => redaction.Secret.Length)
         .ToList();

    /// <summary>
    /// Returns null for null, empty or whitespace-only text, so such stderr is omitted from the
    /// JSON.
    /// </summary>
    internal static string? BoundStderr(string? stderr, IReadOnlyList<(string Secret, string Placeholder)>? redactions = null)
    {
        if (string.IsNullOrWhiteSpace(stderr))
        {
            return null;
        }

        string redacted = stderr.Trim();
        // Replacements run in list order, so CreateRedactions' longest-first ordering stops a
        // shorter prefix path from splitting a longer one.
        foreach ((string secret, string placeholder) in redactions ?? [])
        {
            // Case-insensitive because the same path may be quoted with different casing.
            redacted = redacted.Replace(secret, placeholder, StringComparison.OrdinalIgnoreCase);
        }

        // The limit applies after redaction, so placeholders count toward it; 5000 characters
        // become the first 4096 plus " [truncated]".
        return redacted.Length <= MaxStderrLength ? redacted : redacted[..MaxStderrLength] + " [truncated]";
    }

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Writes the log file into <paramref name="directory"/> and returns its path.  Returns null
    /// when there are no outcomes or the directory does not exist.
    /// </summary>
    internal static string? Write(string directory, string? symmetrixId,
        IEnumerable<PowerMaxCommandOutcome> outcomes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(outcomes);

        // Sorting before writing keeps the file order independent of the order attempts finished
        // in; outputs with a null file name sort first.
        List<PowerMaxCommandOutcome> sorted = outcomes
            .OrderBy(outcome => outcome.Format, StringComparer.Ordinal)
            .ThenBy(outcome => outcome.OutputFile, StringComparer.OrdinalIgnoreCase)
            .ThenBy(outcome => outcome.Command, StringComparer.Ordinal)
            .ToList();
        // Checked after sorting, so an empty sequence still enumerates the source once before
        // returning null.
        if (sorted.Count == 0 || !Directory.Exists(directory))
        {
            return null;
        }

        // Status values other than the four constants are counted in commandCount but in none of
        // the per-status totals.
        var record = new
        {
            schema = 1, symmetrixId,
            commandCount = sorted.Count,
            succeededCount = sorted.Count(outcome => outcome.Status == Succeeded),
            notApplicableCount = sorted.Count(outcome => outcome.Status == NotApplicable),
            failedCount = sorted.Count(outcome => outcome.Status == Failed),
            collectedAsTextCount = sorted.Count(outcome => outcome.Status == CollectedAsText),
            assetSequence = sorted
        };

        string path = Path.Join(directory, FileName);
        // Overwrites any earlier log in the same directory.
        File.WriteAllText(path, JsonSerializer.Serialize(record, SerializerOptions));
        return path;
    }
}
