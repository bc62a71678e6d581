/*
 * Decides whether an unobserved task failure holds only cancellation or aborted-socket errors,
 * marking it as a cancelled network operation.
 */
using System.Net.Sockets;

namespace TeldeVia.Core.Helpers;

public static class UnobservedTaskExceptionClassifier
{
    public static bool IsCancelledNetworkOperation(AggregateException? exception)
    {
        if (exception == null)
            return false;

        var innerExceptions = exception.Flatten().InnerExceptions;
        // The count check stops an empty aggregate from passing, since All is true on an empty
        // sequence.
        return innerExceptions.Count > 0 && innerExceptions.All(IsCancelledOrAborted);
    }

    private static bool IsCancelledOrAborted(Exception exception)
    {
        // An IOException qualifies only when its inner exception, checked recursively, does.
        return exception is OperationCanceledException
            or SocketException { SocketErrorCode: SocketError.OperationAborted }
            || exception is IOException { InnerException: { } inner } && IsCancelledOrAborted(inner);
    }
}
