/*
 * Builds the text for an exit confirmation while scans run: Create chooses singular or plural
 * wording from the count and returns it with a fixed title, and CreateStoppingMessage builds the
 * status line shown while scans stop.
 */
namespace TeldeVia.WPF.Services;

public sealed record ScanExitPrompt(int ActiveScanCount, string Title, string Message)
{
    internal static ScanExitPrompt Create(int activeScanCount)
    {
        // A count of zero or less throws, so a prompt only exists for at least one running scan.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(activeScanCount);

        bool singular = activeScanCount == 1;
        string countText = singular ? "1 scan is still running"
            : $"{activeScanCount} scans are still running";
        string pronoun = singular ? "it" : "them";
        string outcome = singular ? "it is recorded as canceled and keeps what it saved so far"
            : "they are recorded as canceled and keep what they saved so far";
        string message = $"{countText}. Stop {pronoun} and exit TeldeVia? "
            + $"Choose OK to stop {pronoun} and exit; {outcome}. "
            + $"Choose Cancel to stay and review {pronoun} in Task Manager. "
            + "Stopping can take up to a minute.";

        return new ScanExitPrompt(activeScanCount, "Scans are still running", message);
    }

    internal static string CreateStoppingMessage(int scanCount, TimeSpan timeout)
    {
        string scans = scanCount == 1 ? "1 scan" : $"{scanCount} scans";
        string behavior = scanCount == 1 ? "it has stopped" : "they have stopped";
        // Rounds up to whole seconds with a floor of 1, so 2.3 s shows 3 and zero shows 1.
        long seconds = Math.Max(1, (long)Math.Ceiling(timeout.TotalSeconds));
        return $"Stopping {scans}. TeldeVia closes when {behavior}, or after {seconds} seconds.";
    }
}
