namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// Classifies sign-in failures to surface accurate, targeted messages to the user.
/// </summary>
internal sealed record VMwareSignInFailure(
    string Code,
    string StatusLabel,
    int? HttpStatus,
    string FaultType)
{
    /// <summary>
    /// True when the failure is a network or service-readiness condition
    /// rather than a credential rejection: no fault type, a busy, refused or timed-out code,
    /// and an HTTP status that is missing, 5xx or 429.
    /// </summary>
    internal bool IsTransient =>
        FaultType == "none" && Code is "server_busy" or "connection_refused" or "tls_refused" or "request_timed_out"
        && HttpStatus is null or >= 500 or 429;

    /// <summary>
    /// Always uses the "sign_in_rejected" code, which is not among the busy, refused or timed-out
    /// codes, so IsTransient is never true here. The HTTP status and fault type are passed through
    /// unchanged; the HTTP status may be null.
    /// </summary>
    /// <summary>The sign-in succeeded; no failure to report.</summary>
    internal static VMwareSignInFailure Ok { get; } = new("ok", "Authenticated", null, "none");

    internal static VMwareSignInFailure Rejected(int? httpStatus, string faultType)
        => new(
            Code: "sign_in_rejected",
            StatusLabel: "Authentication Failure",
            HttpStatus: httpStatus,
            FaultType: faultType);
}
