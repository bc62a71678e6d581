using System.Net.Http;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// The PowerScale account could not sign in.
/// </summary>
/// <remarks>
/// A <see cref="HttpRequestException"/>, so the scan's failure policy still sees the HTTP status.
/// What it adds is the shape of the problem, so the operator is not left to tell a refused login from
/// a login host that never answered.
/// </remarks>
internal sealed class PowerScaleSignInException : HttpRequestException
{
    public PowerScaleSignInException(PowerScaleSignInFailure failure, string message)
        : base(message, null, failure.HttpStatus is { } status ? (System.Net.HttpStatusCode)status : null)
    {
        Failure = failure;
    }

    /// <summary>
    /// What stopped the sign-in, as far as the exchange can tell.
    /// </summary>
    public PowerScaleSignInFailure Failure { get; }

    /// <summary>
    /// The session's correlation id, when one had been assigned.
    /// </summary>
    public string CorrelationId { get; init; }

    /// <summary>
    /// How long the sign-in took, in milliseconds. <c>0</c> when the request never answered at all.
    /// </summary>
    public long ElapsedMs { get; init; }
}
