using System.Linq;
using TeldeVia.Core.Services;

namespace TeldeVia.Core.Logging;

/// <summary>
/// The visible playback of a collection-folder review: one row per scan
/// folder that was moved or copied, labelled Approved, and one per scan
/// folder left in the collection, labelled Held.
/// </summary>
public static class ReviewPlaybackLog
{
    public static void Approved(ReviewMoveResult result, string collectedRoot)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Moved and copied entries both count as approved, and moved ones are written first.
        foreach (string entry in result.Moved.Concat(result.Copied))
        {
            Write(entry, collectedRoot, "Review approved", "Approved");
        }

        foreach (string entry in result.LeftInCollected)
        {
            Write(entry, collectedRoot, "Review not approved", "Held");
        }
    }

    public static void NotApproved(string outcome) => UserVisibleLog.Write(
        "outcome", "Review not approved", outcome: outcome);

    /// <summary>
    /// Other entries, such as plain files, are skipped without a line. "a_b" counts as a scan
    /// folder and "a_b.txt" does not. Kept entries are labelled by their path under collectedRoot.
    /// </summary>
    private static void Write(string entry, string collectedRoot, string title, string outcome)
    {
        // Only scan folders are played back: entries holding a separator, or
        // an underscore without a file extension.
        bool isScanFolder = entry.IndexOfAny(new[] { '/', '\\' }) >= 0
            || (entry.Contains('_') && !Path.HasExtension(entry));
        if (!isScanFolder)
        {
            return;
        }

        UserVisibleScan subject = UserVisibleLog.ForScanFolder(Path.Join(collectedRoot, entry));
        UserVisibleLog.Write(
            "outcome", title, scan: subject, outcome: outcome);
    }
}
