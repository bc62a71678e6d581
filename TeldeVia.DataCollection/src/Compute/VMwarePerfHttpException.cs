/*
 * Names the outcomes of a VMware performance request and which timeout ended it, if any.
 */
namespace TeldeVia.DataCollection.Compute;

internal enum VmwarePerfOutcome
{
    Success = 0,
    Timeout = 1,
    HttpError = 2,
    SoapFault = 3,
    Cancelled = 4,
    AuthExpired = 5,
    NetworkError = 6,
    OtherError = 7
}

/// <summary>
/// None is zero, so a default value means no timeout.
/// </summary>
internal enum VmwarePerfTimeoutKind
{
    None = 0,
    PerRequest = 1,
    HttpClient = 2,
    Resilience = 3,
    Budget = 4,
    PerAttempt = 5,
    CallerOrUnknown = 6
}
