namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// The scan cannot read from this Unisphere at all, and why.
/// </summary>
/// <remarks>
/// Thrown when the preflight finds that nothing can be read — the address does not answer as
/// Unisphere, the account is refused, or the account may not read the arrays — or that the server's
/// REST API version is one this tool does not read (<see cref="PowerMaxLiveStop.UnsupportedVersion"/>).
///
/// A per-array failure is a <see cref="PowerMaxLiveAccessPreflight.Gap"/>, not this: everything that
/// reads is kept and the unread areas are named. This aborts instead, because without at least the
/// array list there is no inventory to keep a gap against.
/// </remarks>
internal sealed class PowerMaxLiveStopException : Exception
{
    /// <summary>
    /// The reason is the stop's category for callers, and the message carries the remedy the
    /// operator reads.
    /// </summary>
    public PowerMaxLiveStopException(PowerMaxLiveStop reason, string message, Exception inner = null)
        : base(message, inner)
    {
        // Set once here and never changed, so a stop keeps the reason it was created with.
        Reason = reason;
    }

    public PowerMaxLiveStop Reason { get; }
}
