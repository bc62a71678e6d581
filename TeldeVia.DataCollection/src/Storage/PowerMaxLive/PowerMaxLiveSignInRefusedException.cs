namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// Unisphere stopped accepting the sign-in part way through a scan.
/// </summary>
/// <remarks>
/// Thrown once a run of consecutive HTTP 401s says the server is refusing every read. Unlike a
/// per-area 401, which is a gap for that array, this ends the reads: the run records a
/// <see cref="PowerMaxLiveAccessPreflight.SignInRefused"/> gap rather than a failure, and everything
/// read before the run of refusals is kept.
/// </remarks>
internal sealed class PowerMaxLiveSignInRefusedException : Exception
{
    public PowerMaxLiveSignInRefusedException(int refusals)
        : base($"Unisphere refused the sign-in {refusals} times in a row (HTTP 401).") => Refusals = refusals;

    /// <summary>The length of the run that was judged to be a lost session, for the stop's detail.</summary>
    public int Refusals { get; }
}
