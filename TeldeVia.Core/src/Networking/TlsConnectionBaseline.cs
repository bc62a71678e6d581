/*
 * Wraps a certificate validation callback so the first accepted validation for each target host
 * writes one information log with the protocol and cipher suite. The verdict is returned
 * unchanged. With no inner callback, only a validation with no policy errors is accepted. Each
 * Wrap call gets its own host set, shared by every run of the returned delegate.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Wraps a <see cref="RemoteCertificateValidationCallback"/> so every
/// established TLS connection is logged once per target host.
/// </summary>
public static class TlsConnectionBaseline
{
    public static RemoteCertificateValidationCallback Wrap(
        RemoteCertificateValidationCallback? inner,
        ILogger logger,
        string moduleName)
    {
        // Holds case-insensitive host names as keys with unused values, and is safe for concurrent
        // handshakes.
        var logged = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        return (sender, certificate, chain, errors) =>
        {
            bool accepted = inner is null
                ? errors == SslPolicyErrors.None
                : inner(sender, certificate, chain, errors);

            // TryAdd succeeds only for the first caller per host, so concurrent handshakes log
            // once. Rejected validations never claim the slot, and a null host name maps to the
            // empty key shared by all nameless hosts.
            if (accepted
                && sender is SslStream stream
                && logged.TryAdd(stream.TargetHostName ?? string.Empty, 0))
            {
                TryLog(logger, moduleName, stream);
            }

            return accepted;
        };
    }

    // Never allowed to affect the request; some providers do not expose negotiated details mid-handshake.
    private static void TryLog(ILogger logger, string moduleName, SslStream stream)
    {
        try
        {
            logger.LogInformation(
                "{Module}: TLS connection established. Host={Host} TlsProtocol={TlsProtocol} CipherSuite={CipherSuite}",
                moduleName,
                HostLogText.Describe(stream.TargetHostName),
                stream.SslProtocol,
                stream.NegotiatedCipherSuite);
        }
        catch (Exception ex)
        {
            // The host is already marked as logged, so a failed read is never retried for that
            // host.
            logger.LogDebug(
                "{Module}: TLS details not readable during the handshake. ExceptionType={ExceptionType}",
                moduleName,
                ex.GetType().Name);
        }
    }
}
