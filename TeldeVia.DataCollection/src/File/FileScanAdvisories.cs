using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// User-facing wording for the diagnostics a completed file scan can surface: folders that were
/// not fully scanned, snapshot folders that were skipped, and reads beyond the volume's used space.
/// </summary>
internal static class FileScanAdvisories
{
    /// <summary>
    /// Ratio of data read to used space meant to mark an overrun; nothing in this file reads it.
    /// </summary>
    internal const double UsedSpaceOverrunFactor = 1.5;

    // The overrun notes a scan can surface, for the in-progress caption and the completed result.
    internal const string RunningOverrunText =
        "This scan has read more data than the volume reports in use. That can be normal on storage that deduplicates or compresses data. It can also mean the scan is walking snapshots or linked folders; " +
        "if the totals look too high, Stop it and choose a narrower folder.";

    internal const string CompletedOverrunText =
        "This scan read more data than the volume reports in use. That can be normal on storage that deduplicates or compresses data. " +
        "If the totals look too high, it may have walked snapshots or linked folders; scan a narrower folder.";

    /// <summary>The "snapshots skipped" advisory line, or an empty string when there are none.</summary>
    internal static string SnapshotsSkippedText(long skipped) =>
        skipped > 0
            ? skipped == 1
                ? "Skipped 1 snapshot folder (not scanned)"
                : string.Create(CultureInfo.InvariantCulture, $"Skipped {skipped:N0} snapshot folders (not scanned)")
            : string.Empty;

    // The completed-scan overrun note, appended to the result report. It has the same condition as the
    // running caption above; keep the two in step.
    internal static string CompletedOverrunNote(FileScanResult result) =>
        result.ExceededUsedSpace
            ? "\nNote: This scan read more data than the volume reports in use. That can be normal on storage that deduplicates or compresses data. " +
              "If the totals look too high, it may have walked snapshots or linked folders; scan a narrower folder."
            : string.Empty;

    // Advisory line for one-or-more folders the scan could not fully read.
    // Returns null when no such folders were recorded, so callers can omit the line rather than
    // print a zero.
    internal static string? OmittedFoldersText(FileScanResult result) =>
        result.TotalOmitted > 0
            ? string.Create(CultureInfo.InvariantCulture,
                $"Folders not fully scanned: {result.TotalOmitted:N0}. Some or all of their contents may be missing from the results. The scan log (task.log) lists each folder and the reason; scan them again once the cause is dealt with.")
            : null;

    // Bullet-prefixed line for the CLI, or an empty string when no such folders were recorded.
    internal static string OmittedFoldersBullet(FileScanResult result) =>
        OmittedFoldersText(result) is { } line ? $"• {line}\n" : string.Empty;

    // The CLI's snapshot advisory block: the skipped count, then (when there is anything listed)
    // the listed snapshots on their own line.
    internal static string SnapshotsSkippedBullet(FileScanResult result)
    {
        if (result.SnapshotDirectoriesSkipped <= 0)
        {
            return string.Empty;
        }

        var line = $"• {SnapshotsSkippedText(result.SnapshotDirectoriesSkipped)}\n";
        var listed = SnapshotsListedText(result, 20);
        // The listed-snapshot line is added only when SnapshotsListed is positive, so a skipped
        // count can appear alone.
        return listed.Length == 0 ? line : line + $"• {listed}\n";
    }

    // List the advisory notes gathered by a completed scan; each note is only added when it applies.
    internal static IReadOnlyList<string> CompletedNotes(FileScanResult result)
    {
        // Order of notes is fixed: omitted folders, skipped snapshots, listed snapshots, overrun.
        var notes = new List<string>(4);
        var omitted = OmittedFoldersText(result);
        if (omitted != null)
        {
            notes.Add(omitted);
        }

        if (result.SnapshotDirectoriesSkipped > 0)
        {
            notes.Add(SnapshotsSkippedText(result.SnapshotDirectoriesSkipped));
        }

        var listed = SnapshotsListedText(result, 20);
        if (listed.Length > 0)
        {
            notes.Add(listed);
        }

        if (result.ExceededUsedSpace)
        {
            notes.Add(CompletedOverrunText);
        }

        return notes;
    }

    /// <summary>
    /// The snapshot line: how many snapshots the scan listed, plus up to
    /// <paramref name="maxNames"/> of their names. Empty when none were listed.
    /// </summary>
    internal static string SnapshotsListedText(FileScanResult result, int maxNames)
    {
        var listed = result.SnapshotsListed;
        if (listed <= 0)
        {
            return string.Empty;
        }

        var count = string.Create(CultureInfo.InvariantCulture, $"{listed:N0}");
        if (result.SnapshotListingTruncated)
        {
            count = $"at least {count}";
        }

        var names = result.SnapshotNames;
        // Names are shown only when present and maxNames is positive; a truncated listing prefixes
        // the count with "at least".
        var shown = names.Count == 0 || maxNames <= 0
            ? string.Empty
            : $" (first: {string.Join(", ", names.Take(maxNames))})";
        return $"Snapshots listed in them: {count}{shown}";
    }

    // Result-row message: overrun note plus the share totals, with any skipped-snapshot count.
    internal static string CompletedRowMessage(FileScanResult result, string totals) =>
        $"{(result.ExceededUsedSpace ? $"{CompletedOverrunText} | " : string.Empty)}{totals}{SnapshotsSkippedSuffix(result, " | ")}";

    // The stored scan's result message.
    internal static string StoredScanMessage(FileScanResult result, string selectedDrive)
    {
        // The stored message lists at most five names, against twenty in the CLI and completed
        // notes.
        var snapshots = SnapshotsListedText(result, 5);
        return $"Scan completed for drive {selectedDrive}" +
               $"{SnapshotsSkippedSuffix(result, ". ")}" +
               $"{(snapshots.Length == 0 ? string.Empty : $". {snapshots}")}" +
               $"{(result.ExceededUsedSpace ? $". {CompletedOverrunText}" : string.Empty)}";
    }

    internal static string SnapshotsSkippedSuffix(FileScanResult result, string separator) =>
        result.SnapshotDirectoriesSkipped > 0
            ? $"{separator}{SnapshotsSkippedText(result.SnapshotDirectoriesSkipped)}"
            : string.Empty;
}
