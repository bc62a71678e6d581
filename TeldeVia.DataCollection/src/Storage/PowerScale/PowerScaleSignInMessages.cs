/*
 * Turns a sign-in failure into the text an operator reads. For builds a full sentence from the
 * failure's code, its HTTP status and the port, and StatusLabel gives a short label from the code
 * alone. Both map the same five codes and send any other code to a generic unexpected-answer text.
 */
namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// The text the operator sees when sign-in stops a PowerScale scan, by failure code.
/// </summary>
internal static class PowerScaleSignInMessages
{
    /// <summary>
    /// The port appears only in the timeout and not-a-PowerScale messages, and the status appears
    /// only in the busy and fallback messages.
    /// </summary>
    internal static string For(PowerScaleSignInFailure failure, int port, string? browserCheck)
    {
        // An unmatched code names the status when there is one: a status of 502 gives "...answer
        // to sign-in (HTTP 502).", and a null status drops the parenthesis.
        string message = failure.Code switch
        {
            PowerScaleSignInCodes.SignInRejected =>
                "The PowerScale cluster refused the user name or password. Check the credentials and that the account may use the OneFS API, then scan again.",
            PowerScaleSignInCodes.AccessDenied =>
                "The PowerScale cluster denied the sign-in (HTTP 403). The account needs a role with the OneFS platform API privilege.",
            PowerScaleSignInCodes.ServerBusy =>
                $"The PowerScale cluster is busy (HTTP {failure.HttpStatus}) and did not sign in. Try again in a few minutes.",
            PowerScaleSignInCodes.RequestTimedOut =>
                $"The PowerScale cluster did not answer the sign-in in time on port {port}. Check the network and try again.",
            PowerScaleSignInCodes.NotExpectedProduct =>
                $"The server on port {port} did not answer like the PowerScale OneFS API. Check the host name and that it is a PowerScale cluster.",
            _ =>
                $"The PowerScale cluster gave an unexpected answer to sign-in{(failure.HttpStatus is { } status ? $" (HTTP {status})" : "")}.",
        };
        // A non-null browserCheck is appended after one space; a null one leaves the message with
        // no trailing space.
        return browserCheck is null ? message : message + " " + browserCheck;
    }

    /// <summary>A short label for the scan list.</summary>
    internal static string StatusLabel(string code) => code switch
    {
        PowerScaleSignInCodes.SignInRejected => "Sign-in refused",
        PowerScaleSignInCodes.AccessDenied => "Access denied",
        PowerScaleSignInCodes.ServerBusy => "Cluster busy",
        PowerScaleSignInCodes.RequestTimedOut => "Sign-in timed out",
        PowerScaleSignInCodes.NotExpectedProduct => "Not a PowerScale API",
        _ => "Unexpected sign-in answer",
    };
}
