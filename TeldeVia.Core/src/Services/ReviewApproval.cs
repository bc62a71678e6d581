using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Services;

/// <summary>
/// What a file operation left behind, and the receipt an Approve answers with. The App says
/// nothing arrived when that is not what happened: indexing waits for the Reviewed copies,
/// and only the next Approve removes the Collected copies.
/// </summary>
public sealed record ReviewMoveResult(
    IReadOnlyList<string> Moved,
    IReadOnlyList<string> Copied,
    IReadOnlyList<string> LeftInCollected,
    IReadOnlyList<string> NotReviewed)
{
    /// <summary>
    /// The scans Approve could not move, in words the App can show, or null when it moved them
    /// all. Its next question: Approve again when the file is not open somewhere else.
    /// </summary>
    public string DescribeHeldScans() => LeftInCollected.Count == 0
        ? null
        : "These scans could not be approved and stay in Step 2:" + Environment.NewLine +
          string.Join(Environment.NewLine, LeftInCollected.Select(entry => $"- {entry}")) +
          Environment.NewLine + Environment.NewLine +
          "A file in them may be open in another program. Close it, then select Substitute " +
          "and Approve again. Any other scans continue to Step 3.";
}

/// <summary>
/// The Collected files Approve already moved, plus the file it deletes each one with.
/// </summary>
public static class ApprovedLeftovers
{
    /// <summary>
    /// Used two ways: as the whole name of a folder marker, and as a suffix appended to a file's
    /// name for a file marker.
    /// </summary>
    public const string MarkerSuffix = ".wool-reviewed-copy-complete";

    /// <summary>
    /// The scans a previous Approve copied to Reviewed but could not delete from Collected: each
    /// scan folder that holds a marker, and each file that has a marker beside it.
    /// </summary>
    public static IReadOnlySet<string> Find(string root)
    {
        // Paths are compared case-insensitively, so the same folder spelled two ways is one entry.
        var marked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing root has no leftovers. The empty set is returned without touching the disk.
        if (!Directory.Exists(root))
            return marked;
        foreach (var marker in Directory.EnumerateFiles(root, $"*{MarkerSuffix}",
                     SearchOption.AllDirectories))
        {
            var fileName = Path.GetFileName(marker);
            // A marker named exactly the suffix marks the whole folder it sits in. Any other
            // marker marks the file whose name it extends, so "a.tif.wool-reviewed-copy-complete"
            // yields "…/a.tif".
            marked.Add(fileName.Equals(MarkerSuffix, StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(marker)!
                : marker[..^MarkerSuffix.Length]);
        }
        return marked;
    }

    /// <summary>
    /// Whether a file is one an earlier Approve already moved: its own marker, or a scan that
    /// carries one somewhere above it. Done's count and the export's list have to agree, and
    /// everything downstream of an approval reads those two, so neither may decide for itself.
    /// </summary>
    public static bool IsLeftover(string path, IReadOnlySet<string> marked)
    {
        // A marker file is itself always a leftover, even when no other marker has been found.
        if (path.EndsWith(MarkerSuffix, StringComparison.OrdinalIgnoreCase))
            return true;
        // With nothing marked, the parent walk cannot match, so it is skipped.
        if (marked.Count == 0)
            return false;
        // This walks from the path up through every parent folder. For "C/p/s/x.tif" it checks
        // x.tif, then s, then p, then C, so a file deep inside a marked scan folder counts as a
        // leftover.
        for (var folder = path; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            if (marked.Contains(folder))
                return true;
        return false;
    }
}

/// <summary>
/// Moves what a review has approved from Collected to Reviewed, and proves each one's placement
/// before it removes anything.
/// </summary>
internal sealed class ReviewApprovalMover
{
    /// <summary>
    /// Between attempts the wait doubles. The count of entries caps the number of retries.
    /// </summary>
    private static readonly TimeSpan[] DefaultRetryDelays =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)
    ];

    /// <summary>
    /// The ceiling for all waiting in one Approve, measured by _elapsed from the start of
    /// MoveAsync.
    /// </summary>
    private static readonly TimeSpan DefaultRetryBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The staging folder a scan builds in while it is being copied, a sibling of the shared
    /// Reviewed folder. This name is what a non-destructive AI pass must skip, so it stays
    /// greppable and outside the module-code sequence.
    /// </summary>
    private const string StagingFolderName = ".approve-staging";

    private readonly ILogger _logger;

    // Production uses the shipping delays through the default constructor; the tests pass
    // millisecond delays and a small budget to the constructor below so they do not wait the
    // seconds a real lock keeps, or accept a failure the real ceiling would have absorbed.
    private readonly IReadOnlyList<TimeSpan> _retryDelays;
    private readonly TimeSpan _retryBudget;
    private readonly Stopwatch _elapsed = new();

    // Which of the copied files were rewritten for masking. Approve must leave Collected
    // complete, so a rewritten file is not stranded there as the answer to a failed move.
    private IReadOnlySet<string> _unredacted = new HashSet<string>();

    internal ReviewApprovalMover(
        ILogger logger,
        IReadOnlyList<TimeSpan>? retryDelays = null,
        TimeSpan? retryBudget = null)
    {
        _logger = logger;
        _retryDelays = retryDelays ?? DefaultRetryDelays;
        _retryBudget = retryBudget ?? DefaultRetryBudget;
    }

    /// <summary>
    /// The scans a review saw, read once at review time. The folder and file names the App's
    /// Reviewed scan is built from are that same folder's pipeline names, so a name present in
    /// both is already reviewed. An earlier Approve removes what it moves, so its markers stand
    /// in for them and they are not waiting again. A scan a researcher drops in after the review
    /// is neither, and stays for the next review.
    /// </summary>
    internal static ReviewSnapshot Capture(string collectedPath)
    {
        var entries = new List<string>();
        if (!Directory.Exists(collectedPath))
            return new ReviewSnapshot(entries);
        // Only two levels are listed for folders (platform, then scan). Files are taken only from
        // the Collected root.
        foreach (var platformFolder in Directory.GetDirectories(collectedPath))
        {
            var platform = Path.GetFileName(platformFolder);
            try
            {
                foreach (var scanFolder in Directory.GetDirectories(platformFolder))
                {
                    // A scan folder that holds a marker was already copied by an earlier Approve.
                    // It is left to leftover cleanup and is not offered for review again.
                    if (File.Exists(Path.Join(scanFolder, ApprovedLeftovers.MarkerSuffix)))
                        continue;
                    // Entries are relative, as "platform/scan", so the same entry joins onto both
                    // Collected and Reviewed.
                    entries.Add(Path.Join(platform, Path.GetFileName(scanFolder)));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A platform folder that cannot be listed is skipped; the next review lists it again.
            }
        }
        foreach (var file in Directory.GetFiles(collectedPath))
        {
            // Skips marker files themselves, and top-level files that carry a marker beside them.
            if (file.EndsWith(ApprovedLeftovers.MarkerSuffix, StringComparison.OrdinalIgnoreCase) ||
                File.Exists(file + ApprovedLeftovers.MarkerSuffix))
                continue;
            entries.Add(Path.GetFileName(file));
        }
        return new ReviewSnapshot(entries);
    }

    internal async Task<ReviewMoveResult> MoveAsync(
        string collectedPath,
        string reviewedPath,
        ReviewSnapshot? snapshot,
        CancellationToken cancellationToken,
        IReadOnlyCollection<string>? unredactedFiles = null)
    {
        // One stopwatch spans the whole Approve, so the retry budget is shared by every file and
        // folder in it, not granted per file.
        _elapsed.Restart();
        // Both sides are turned into full paths so they compare equal with the paths enumerated
        // from Collected later. Null means no file failed redaction.
        _unredacted = new HashSet<string>(
            (unredactedFiles ?? Array.Empty<string>()).Select(Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);
        var moved = new List<string>();
        var copied = new List<string>();
        var left = new List<string>();
        var notReviewed = new List<string>();

        if (!Directory.Exists(collectedPath))
        {
            _logger.LogWarning("Approve: the Collected folder does not exist: {CollectedPath}", collectedPath);
            return new ReviewMoveResult(moved, copied, left, notReviewed);
        }

        // Without a snapshot, everything in Collected now is treated as reviewed, and notReviewed
        // ends up empty.
        var reviewed = snapshot ?? Capture(collectedPath);
        var reviewedSet = new HashSet<string>(reviewed.Entries, StringComparer.OrdinalIgnoreCase);

        // An AV lock or a locked file in an earlier Approve can leave a scan whose Reviewed
        // copy is complete and marked. Deleting what is still in Collected is how the next
        // Approve finishes that move, so it runs first.
        try
        {
            await DeleteApprovedLeftoversAsync(collectedPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Approve: could not clean up earlier leftovers; moving the reviewed scans anyway");
        }

        foreach (var entry in reviewed.Entries)
        {
            var source = Path.Join(collectedPath, entry);
            var destination = Path.Join(reviewedPath, entry);
            try
            {
                if (Directory.Exists(source))
                    await MoveScanFolderAsync(entry, source, destination, reviewedPath,
                        moved, copied, left, cancellationToken).ConfigureAwait(false);
                else if (File.Exists(source))
                    await MoveFileAsync(entry, source, destination, moved, copied, left,
                        cancellationToken).ConfigureAwait(false);
                else
                    _logger.LogWarning("Approve: reviewed entry {Entry} is no longer in Collected", entry);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(e, "Approve: could not move {Entry}; it stays in Collected and the next Approve moves it", entry);
                left.Add(entry);
            }
        }

        try
        {
            // Anything in Collected now that the snapshot did not hold arrived after the review.
            // It is reported, never moved.
            notReviewed.AddRange(Capture(collectedPath).Entries.Where(e => !reviewedSet.Contains(e)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Approve: could not list what is still waiting in Collected");
        }

        // Runs after the moves so that platform folders emptied by this Approve go too.
        RemoveEmptyModuleFolders(collectedPath);

        _logger.LogInformation(
            "Approve: moved {Moved}, copied {Copied}, left in Collected {Left}, not part of this review {NotReviewed}",
            moved.Count, copied.Count, left.Count, notReviewed.Count);
        foreach (var entry in notReviewed)
            _logger.LogInformation(
                "Approve: {Entry} arrived after the review started and stays in Collected for its own review",
                entry);
        return new ReviewMoveResult(moved, copied, left, notReviewed);
    }

    private async Task MoveScanFolderAsync(
        string entry,
        string source,
        string destination,
        string reviewedPath,
        List<string> moved,
        List<string> copied,
        List<string> left,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Directory.Move fails onto an existing folder, so a scan already in Reviewed goes
        // straight to the copy-and-merge path. So does a scan holding a file that failed
        // redaction, where the copy path refuses it.
        if (!Directory.Exists(destination) &&
            (_unredacted.Count == 0 ||
             !Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                 .Any(f => _unredacted.Contains(Path.GetFullPath(f)))))
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    Directory.Move(source, destination);
                    moved.Add(entry);
                    return;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // With the default delays there are at most four attempts, waiting 1, 2 and 4
                    // seconds (7 s in all). Attempts stop earlier once the shared 30 s budget has
                    // run out.
                    if (attempt >= _retryDelays.Count || _elapsed.Elapsed >= _retryBudget)
                    {
                        _logger.LogWarning(e, "Approve: could not move {Entry} after {Attempts} attempts; copying it instead",
                            entry, attempt + 1);
                        break;
                    }
                    // Cancellation throws out of Task.Delay and is not caught here, so it ends the
                    // whole Approve.
                    await Task.Delay(_retryDelays[attempt], cancellationToken).ConfigureAwait(false);
                }
            }
        }

        if (await CopyThenDeleteAsync(entry, source, destination, reviewedPath, cancellationToken).ConfigureAwait(false))
            copied.Add(entry);
        else
            left.Add(entry);
    }

    private async Task<bool> CopyThenDeleteAsync(
        string entry,
        string source,
        string destination,
        string reviewedPath,
        CancellationToken cancellationToken)
    {
        // Staging sits beside Reviewed, so the later Directory.Move stays on the same volume. The
        // GUID keeps two copies of the same scan from sharing a folder.
        var staging = Path.Join(
            Path.GetDirectoryName(Path.GetFullPath(reviewedPath))!,
            StagingFolderName,
            Guid.NewGuid().ToString("N"));
        try
        {
            // The list is taken up front so the enumeration does not change under the copies that
            // follow.
            var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToList();
            // The shared Reviewed study is indexed from this copy, so it has to be the redacted
            // file Collected no longer has. A file that was rewritten for masking and cannot be
            // found in Reviewed is a suppression that did not happen, which is worse than one
            // that stays local. Nothing has been deleted from Collected at this point.
            var unredacted = files.FirstOrDefault(f => _unredacted.Contains(Path.GetFullPath(f)));
            // Checked before any file is copied, so a refusal leaves both Collected and Reviewed
            // as they were.
            if (unredacted != null)
            {
                _logger.LogError(
                    "Approve: redaction could not change {File} in {Entry}, which is probably open in another program; " +
                    "the scan stays in Collected until the next Approve",
                    Path.GetRelativePath(source, unredacted), entry);
                return false;
            }
            foreach (var file in files)
            {
                if (file.EndsWith(ApprovedLeftovers.MarkerSuffix, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Names beginning "~$" are not published. They are still deleted along with the
                // tree below.
                if (Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal))
                    continue;
                var target = Path.Join(staging, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // overwrite allows a copy to land on a staging file that already exists.
                if (!await TryWithRetriesAsync(() => File.Copy(file, target, overwrite: true), cancellationToken).ConfigureAwait(false))
                {
                    _logger.LogError("Approve: could not read {File} in {Entry}; the scan stays in Collected and the next Approve moves it",
                        Path.GetRelativePath(source, file), entry);
                    return false;
                }
            }
            // Publish throws on failure. The catch below then reports the scan as staying in
            // Collected, before any marker or delete happens.
            Publish(staging, destination);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(e, "Approve: could not copy {Entry}; the scan stays in Collected and the next Approve moves it", entry);
            return false;
        }
        finally
        {
            // Staging is removed on every path, whether success, refusal or exception.
            TryDeleteDirectory(staging);
            // The shared staging parent goes only when empty, since another scan's staging folder
            // may still be in it.
            TryDeleteDirectory(Path.GetDirectoryName(staging), onlyIfEmpty: true);
        }

        // Mark before deleting, so a crash in between cannot leave a complete copy unmarked.
        // Unmarked, the scan lists as unreviewed in the next review, where Approve would merge
        // it again. Marked, the next Approve deletes it and that next review finds the scan
        // already approved.
        if (!WriteMarker(Path.Join(source, ApprovedLeftovers.MarkerSuffix), entry))
        {
            _logger.LogError(
                "Approve: {Entry} is in Reviewed, but its Collected copy could not be marked, so it was not deleted; " +
                    "the next review lists it again and the next Approve merges it into the Reviewed scan",
                entry);
            // Reviewed already has the copy, so this counts as copied even though nothing was
            // deleted.
            return true;
        }
        // Marker files are kept through this delete. If anything stays behind, the folder is still
        // recognised as approved next time.
        var leftovers = await DeleteTreeAsync(source, cancellationToken).ConfigureAwait(false);
        if (leftovers > 0)
            _logger.LogWarning(
                "Approve: {Entry} was copied to Reviewed, but {Leftovers} files could not be deleted from Collected; " +
                    "a later Approve deletes them", entry, leftovers);
        return true;
    }

    private void Publish(string staging, string destination)
    {
        // With no earlier scan in Reviewed, the staged folder simply becomes it.
        if (!Directory.Exists(destination))
        {
            Directory.Move(staging, destination);
            return;
        }
        // A file that is already in the Reviewed scan but not in the new copy is carried
        // across before the old copy goes.
        foreach (var existing in Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories).ToList())
        {
            var target = Path.Join(staging, Path.GetRelativePath(destination, existing));
            // Files in the new copy win. Only files missing from it are taken from the old one.
            if (File.Exists(target))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(existing, target);
        }
        // Unique per call because staging ends in a GUID.
        var previous = staging + "-previous";
        // The old scan is renamed aside rather than deleted, so it can be put back if the swap
        // fails.
        Directory.Move(destination, previous);
        try
        {
            Directory.Move(staging, destination);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { Directory.Move(previous, destination); }
            catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(restore,
                    "Approve: could not put the earlier Reviewed scan back; it is in {PreviousPath} and belongs at {Destination}",
                    previous, destination);
            }
            // Rethrown so CopyThenDeleteAsync reports failure and Collected keeps the scan.
            throw;
        }
        // The old copy is removed only once the new one is in place.
        TryDeleteDirectory(previous);
    }

    private async Task MoveFileAsync(
        string entry,
        string source,
        string destination,
        List<string> moved,
        List<string> copied,
        List<string> left,
        CancellationToken cancellationToken)
    {
        // A file that failed redaction is refused as the copy path refuses one in a scan folder.
        if (_unredacted.Contains(Path.GetFullPath(source)))
        {
            _logger.LogError("Approve: redaction could not change {Entry}; it stays in Collected until the next Approve", entry);
            left.Add(entry);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // overwrite replaces a file of the same name already in Reviewed.
        if (await TryWithRetriesAsync(() => File.Move(source, destination, overwrite: true), cancellationToken).ConfigureAwait(false))
        {
            moved.Add(entry);
            return;
        }
        if (await TryWithRetriesAsync(() => File.Copy(source, destination, overwrite: true), cancellationToken).ConfigureAwait(false))
        {
            copied.Add(entry);
            // Here the copy is already counted. A failed delete only adds a marker beside the
            // file, so the next Approve removes it.
            if (!await TryWithRetriesAsync(() => DeleteFile(source), cancellationToken).ConfigureAwait(false))
            {
                WriteMarker(source + ApprovedLeftovers.MarkerSuffix, entry);
                _logger.LogWarning("Approve: {Entry} was copied to Reviewed but could not be deleted from Collected; a later Approve deletes it", entry);
            }
            return;
        }
        _logger.LogError("Approve: could not move or copy {Entry}; it stays in Collected and the next Approve moves it", entry);
        left.Add(entry);
    }

    private async Task DeleteApprovedLeftoversAsync(string collectedPath, CancellationToken cancellationToken)
    {
        foreach (var marked in ApprovedLeftovers.Find(collectedPath))
        {
            try
            {
                if (Directory.Exists(marked))
                {
                    // Cleanup tries each file once, leaving the retry budget to this Approve's own
                    // moves.
                    var leftovers = await DeleteTreeAsync(marked, cancellationToken, retry: false).ConfigureAwait(false);
                    if (leftovers > 0)
                        _logger.LogWarning("Approve: {Folder} still has {Leftovers} files that could not be deleted",
                            Path.GetRelativePath(collectedPath, marked), leftovers);
                }
                else if (!File.Exists(marked) || TryOnce(() => DeleteFile(marked)))
                {
                    File.Delete(marked + ApprovedLeftovers.MarkerSuffix);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(e, "Approve: could not delete the leftover {Path}", Path.GetRelativePath(collectedPath, marked));
            }
        }
    }

    /// <summary>
    /// Deletes a tree that is already safe in Reviewed, and reports what is left. The markers
    /// go only with the folder itself, so an entry that cannot fully go stays recognisable.
    /// </summary>
    private async Task<int> DeleteTreeAsync(string root, CancellationToken cancellationToken, bool retry = true)
    {
        var leftovers = 0;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList())
        {
            // Markers are deleted only by TryDeleteDirectory, together with their folder.
            if (file.EndsWith(ApprovedLeftovers.MarkerSuffix, StringComparison.OrdinalIgnoreCase))
                continue;
            var deleted = retry
                ? await TryWithRetriesAsync(() => DeleteFile(file), cancellationToken).ConfigureAwait(false)
                : TryOnce(() => DeleteFile(file));
            if (!deleted)
                leftovers++;
        }
        // A root with leftovers is kept, along with its marker.
        if (leftovers == 0)
            TryDeleteDirectory(root);
        return leftovers;
    }

    private bool WriteMarker(string markerPath, string entry)
    {
        try
        {
            // An empty file is enough. Only the marker's name carries meaning.
            File.WriteAllText(markerPath, string.Empty);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Approve: could not mark the leftover files of {Entry}", entry);
            return false;
        }
    }

    private void TryDeleteDirectory(string? path, bool onlyIfEmpty = false)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // In onlyIfEmpty mode a folder with anything in it is left alone, and nothing is
                // recursed into.
                if (onlyIfEmpty && Directory.EnumerateFileSystemEntries(path).Any())
                    return;
                if (!onlyIfEmpty)
                {
                    // A read-only file would stop the recursive delete, so none of these files
                    // stays read-only once they are safe.
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        File.SetAttributes(file, FileAttributes.Normal);
                }
                // A non-recursive delete only succeeds on an empty folder.
                Directory.Delete(path, recursive: !onlyIfEmpty);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Approve: could not remove the folder {Folder}", path);
        }
    }

    private static void RemoveEmptyModuleFolders(string collectedPath)
    {
        // A platform's folder goes once its scans have.
        foreach (var folder in Directory.GetDirectories(collectedPath))
        {
            try
            {
                // Only empty platform folders go. One still holding a leftover or waiting scan
                // stays.
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // It stays, and the next Approve looks again.
            }
        }
    }

    private async Task<bool> TryWithRetriesAsync(Action action, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The same limits as the folder move apply: one attempt per delay plus one, and no
                // new attempt once the shared budget has run out.
                if (attempt >= _retryDelays.Count || _elapsed.Elapsed >= _retryBudget)
                    return false;
                await Task.Delay(_retryDelays[attempt], cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static bool TryOnce(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void DeleteFile(string path)
    {
        // File.Delete fails on a read-only file, so the flag is cleared first and the other
        // attributes are kept.
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }
}
