namespace TeldeVia.WPF.Services;

/// <summary>
/// Ensures the fatal-error dialog is shown at most once and not after
/// exit has begun.
/// </summary>
internal sealed class FatalDialogGate
{
    private int _exitStarted;
    private int _claimed;

    public bool ExitStarted => Volatile.Read(ref _exitStarted) == 1;

    public void BeginExit()
    {
        // Once set, this is never cleared, so TryClaim returns false for the rest of the process.
        Volatile.Write(ref _exitStarted, 1);
    }

    /// <summary>
    /// Returns true if this caller obtained the right to show the
    /// dialog. After a successful claim no subsequent call returns
    /// true, regardless of whether shutdown has already started.
    /// </summary>
    public bool TryClaim()
    {
        // If exit has already started, the claim is not consumed; the exchange guarantees exactly
        // one winner across threads.
        return !ExitStarted && Interlocked.Exchange(ref _claimed, 1) == 0;
    }
}
