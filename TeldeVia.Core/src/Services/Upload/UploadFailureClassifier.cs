/*
 * Maps an upload exception to an UploadFailureKind by walking it and its inner exceptions
 * breadth-first and returning the first match. Checks on each exception run in a fixed order, so
 * earlier, more specific tests win, and anything unmatched becomes Unexpected.
 * IsHandledTransferFailure separately tests only the outer exception's type against a fixed set
 * and does not look inside it.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using Azure;
using Polly.CircuitBreaker;
using Polly.Timeout;
using TeldeVia.Core.Exceptions;
using TeldeVia.Core.Models.Upload;

namespace TeldeVia.Core.Services.Upload
{
    internal static class UploadFailureClassifier
    {
        public static UploadFailureKind Classify(Exception exception)
        {
            // Outer exceptions are tested before their causes, so a matching wrapper decides the
            // result. For example, an HttpRequestException wrapping a SocketException with
            // HostNotFound returns RemotePathFailure from the outer exception.
            foreach (var item in EnumerateExceptions(exception))
            {
                if (item is InvalidDataException invalid &&
                    invalid.Message.StartsWith("vmware_payload_missing:", StringComparison.Ordinal))
                    return UploadFailureKind.InvalidPayload;

                // The server definitively refused the key: an error user input must be able to fix,
                // not an environment failure to rescue with a file save.
                if (item is LicenseKeyRejectedException)
                    return UploadFailureKind.LicenseRejected;

                // HttpClient.Timeout cancels the per-attempt token and raises TaskCanceledException
                // with the caller's token not canceled. That timeout must not masquerade as a user
                // cancellation and leave the operation without a remote-path resolution.
                if (item is TaskCanceledException)
                    return UploadFailureKind.RemotePathFailure;

                // TaskCanceledException derives from OperationCanceledException, so the check
                // above must stay first; only other cancellation types reach this one.
                if (item is OperationCanceledException)
                    return UploadFailureKind.CanceledByUser;

                // The Polly circuit breaker is open and rejecting calls.
                if (item is BrokenCircuitException)
                    return UploadFailureKind.ServiceUnavailable;

                if (item is TimeoutRejectedException)
                    return UploadFailureKind.RemotePathFailure;

                if (item is NetworkConnectivityException)
                    return UploadFailureKind.RemotePathFailure;

                if (item is RequestFailedException request)
                {
                    // Status 0 means no HTTP response was received.
                    if (request.Status == 0)
                        return UploadFailureKind.RemotePathFailure;
                    if (request.Status is 401 or 403)
                        return UploadFailureKind.CredentialUnavailable;
                    // Other statuses, such as 404, fall through to the remaining checks and to
                    // inner exceptions, and end as Unexpected if nothing else matches.
                    if (request.Status is 408 or 429 or 500 or 502 or 503 or 504)
                        return UploadFailureKind.ServiceUnavailable;
                }

                if (item is AuthenticationException or HttpRequestException or TimeoutException)
                    return UploadFailureKind.RemotePathFailure;

                // Socket error codes not listed below fall through unmatched.
                if (item is SocketException socket)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.NetworkDown:
                        case SocketError.NetworkUnreachable:
                        case SocketError.NetworkReset:
                        case SocketError.ConnectionAborted:
                        case SocketError.ConnectionReset:
                        case SocketError.TimedOut:
                        case SocketError.ConnectionRefused:
                        case SocketError.HostUnreachable:
                        case SocketError.HostNotFound:
                        case SocketError.TryAgain:
                            return UploadFailureKind.RemotePathFailure;
                    }
                }

                // A case-insensitive substring test, so "Unable to read data from the transport
                // connection" matches on "connection".
                if (item is IOException io && LooksLikeRemotePathFailure(io.Message))
                    return UploadFailureKind.RemotePathFailure;
            }

            return UploadFailureKind.Unexpected;
        }

        internal static bool IsHandledTransferFailure(Exception exception)
        {
            // Inner exceptions are not examined, so an AggregateException wrapping an IOException
            // returns false. Cancellation exceptions are not in the set.
            return exception is IOException or UnauthorizedAccessException or RequestFailedException or
                CryptographicException or HttpRequestException or TimeoutException or
                TimeoutRejectedException or BrokenCircuitException;
        }

        private static IEnumerable<Exception> EnumerateExceptions(Exception exception)
        {
            var pending = new Queue<Exception>();
            // Skips an exception instance already reached, which also stops cycles in the
            // inner-exception chain.
            var seen = new HashSet<Exception>();
            pending.Enqueue(exception);
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                if (!seen.Add(current))
                    continue;

                yield return current;
                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                        pending.Enqueue(inner);
                }

                // An AggregateException's InnerException is the first of its InnerExceptions,
                // which were already enqueued above, so it is not queued again.
                if (current is not AggregateException && current.InnerException is not null)
                    pending.Enqueue(current.InnerException);
            }
        }

        private static bool LooksLikeRemotePathFailure(string message)
        {
            return message.Contains("tls", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("ssl", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("proxy", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("firewall", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("network", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("timed out", StringComparison.OrdinalIgnoreCase);
        }
    }
}
