using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;

namespace TeldeVia.DataCollection.Storage.PowerScale
{
    /// <summary>
    /// Tells a connection failure (the cluster is unreachable) apart from an answer we
    /// couldn't parse or an account that isn't allowed to read an API - the vendor
    /// diagnostics doc breaks failures into categories so support can see what's wrong.
    /// </summary>
    internal static class FailureClassifier
    {
        // A DNS/TCP error carries a diagnostic of its own; every other exception
        // (TLS and authorisation failures, "Protocol error", "InvalidRequestException", ...) returns
        // null so ScanService keeps its existing generic message and behaviour.
        internal static (string Code, string Message)? GetConnectionDiagnostic(Exception exception)
        {
            SocketError? socketError = null;
            var nameResolutionFailed = false;

            // The whole inner chain is walked rather than stopping at the first match, so a DNS
            // flag on an outer HttpRequestException and a SocketException deeper down are both
            // seen before deciding.
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                // A TLS failure or a refused login is a real response from the cluster (it did answer),
                // so it isn't reported as a connection failure.
                if (current is AuthenticationException || current is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                {
                    // Returning here short-circuits everything below, even if a socket error was
                    // already recorded from an outer exception.
                    return null;
                }

                if (current is SocketException socketException)
                {
                    // When several SocketExceptions are nested, the innermost one's code wins
                    // because later assignments overwrite earlier ones.
                    socketError = socketException.SocketErrorCode;
                }

                // .NET flags a DNS failure on the HttpRequestException wrapping it whether the address is
                // bare or already has http:// in front, which is what tells a cluster name that can't be
                // looked up apart from one that's found but isn't reachable.
                if (current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
                {
                    nameResolutionFailed = true;
                }
            }

            // SocketException and its DNS constants live in the same canonical Winsock table on Windows
            // and Linux, so one test covers both operating systems.
            if (nameResolutionFailed || socketError is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
            {
                return ("NameResolutionFailed", "The PowerScale cluster name could not be found (DNS). Check the address and scan again.");
            }

            // Checked only after the DNS test, so a name-resolution flag takes priority over a
            // timeout found in the same chain.
            if (socketError == SocketError.TimedOut)
            {
                return ("TcpTimedOut", "The PowerScale cluster did not answer in time. Check the address and port, and that a firewall allows the connection, then scan again.");
            }

            // A refused connection is grouped with unreachable networks: the message is the same,
            // since either way nothing usable answered on that address and port.
            if (socketError is SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.ConnectionRefused or SocketError.HostUnreachable)
            {
                return ("NetworkUnreachable", "The app could not connect to the PowerScale cluster. Check the address and port, and that a firewall allows the connection, then scan again.");
            }

            // Any other socket error, or none at all, falls through to null just like non-network
            // exceptions.
            return null;
        }

        /// <summary>
        /// These patterns are unanchored and case-sensitive, so they match anywhere in the endpoint
        /// path; "/platform/auth/users" matches, "/Auth/" does not.
        /// </summary>
        private static readonly Regex AuthRestricted = new Regex(@"/auth/");
        private static readonly Regex NeedsMaintenance = new Regex(@"(diagnostics|upgrade|hardening)");
        private static readonly Regex NeedsLicence = new Regex(@"(supportassist|antivirus|cloud)");
        private static readonly Regex PostOnly = new Regex(@"(scan|reload|flush|reset|apply)");

        /// <summary>
        /// Maps an HTTP status/response shape onto the failure categories used across
        /// the vendor diagnostics doc. (code, explanation)
        /// </summary>
        internal static (string Code, string Message) Classify(string ep, int code, string contentType)
        {
            switch (code)
            {
                case 401:
                case 403:
                    return ("auth", AuthRestricted.IsMatch(ep) ? "Requires elevated privileges" : "Access denied");
                case 405:
                    return ("method", PostOnly.IsMatch(ep) ? "Endpoint expects POST/PATCH" : "Verb not allowed");
                case 409:
                case 423:
                    return ("maintenance", NeedsMaintenance.IsMatch(ep) ? "Cluster not in maintenance mode" : "Conflict/locked");
                case 400:
                case 404:
                    // For 400/404 the licence test changes the code, not the message, so a
                    // licence-gated endpoint still reads "Not found / bad request".
                    return (NeedsLicence.IsMatch(ep) ? "license" : "error", "Not found / bad request");
                case 500:
                    return ("error", "Server error (500)");
                default:
                    // Any unlisted status, including 2xx or 502, lands here; contentType must not
                    // be null or StartsWith throws.
                    return (contentType.StartsWith("text", StringComparison.OrdinalIgnoreCase) ? "format" : "error",
                            "Unexpected response");
            }
        }
    }
}
