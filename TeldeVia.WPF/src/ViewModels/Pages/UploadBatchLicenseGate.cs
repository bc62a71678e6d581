namespace TeldeVia.WPF.ViewModels.Pages;

/// <summary>
/// Per-batch license guard for the Data Sources upload queue.
/// The first rejection is honored during the batch. Every following scan will be skipped
/// without the network roundtrip of the normal upload. 
/// </summary>
internal sealed class UploadBatchLicenseGate
{
    /// <summary>
    /// Null means no rejection yet; the first message stored becomes the reason reported for every
    /// skipped scan.
    /// </summary>
    private string _rejectionMessage;

    /// <summary>
    /// Indicates whether the current batch was rejected based on license.
    /// </summary>
    public bool IsRejected => _rejectionMessage != null;

    /// <summary>
    /// Count of scans that were skipped during this batch due to license rejection.
    /// </summary>
    public int SkippedCount { get; private set; }

    /// <summary>
    /// Records the server's rejection report at most once per batch.
    /// </summary>
    /// <param name="message">The rejection message reported by the server.</param>
    public void Reject(string message)
    {
        // Set the rejection message only on the first rejection; subsequent rejections do not change the message.
        if (IsRejected is false)
        {
            // A null message leaves the gate unrejected, so a later Reject call can still set it.
            _rejectionMessage = message;
        }
    }

    /// <summary>
    /// Claims one subsequent scan for the skip summary when the batch has been rejected.
    /// </summary>
    /// <returns>true when the scan should be skipped; false when the scan should run normally.</returns>
    public bool TrySkip()
    {
        // Before any rejection, every scan runs normally and nothing is counted.
        if (IsRejected is false)
        {
            return false;
        }

        // Each call counts one skip, so the caller should call TrySkip exactly once per scan.
        SkippedCount++;
        return true;
    }

    /// <summary>
    /// Create a license block message summary if any further non rejected scans are skpped that are blocked by the license rejection
    /// </summary>
    public string BuildSkippedSummary()
    {
        // Only construct a summary if there were skipped scans; otherwise the caller will see no summary and can skip showing any additional UI.
        if (SkippedCount > 0)
            return $"{SkippedCount} more {(SkippedCount == 1 ? "scan was" : "scans were")} not uploaded for the same reason:\n{_rejectionMessage}";

        // Null, not an empty string, signals that no summary should be shown, e.g. when the only
        // rejection was the first scan itself.
        return null;
    }
}
