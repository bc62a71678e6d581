/*
 * Works out how this computer reaches a vCenter and explains why a first request failed.
 * DescribeRouteAsync asks the given or default proxy whether the endpoint goes through it.
 * ProbeAsync uses that route to check DNS, ping, ports, a TLS handshake and an unauthenticated
 * read of the version document, directly and also through the proxy when the route uses one.
 * Classify combines the failure exception, the proxy flag and the probe into a failure kind.
 * MessageWithBrowserCheck turns that kind into user text, and Summarize turns it into a log line.
 * No state is shared between calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Polly.Timeout;
using TeldeVia.Core.Networking;
using TeldeVia.Core.UI;

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// What is learned about the way to a vCenter before and around the first request: the proxy
/// route, a connectivity probe when the first request failed, and the user message for the
/// failure. Nothing here sends a credential.
/// </summary>
internal static class VMwarePreSignIn
{
    /// <summary>The whole connectivity probe (DNS, ping, ports, TLS, HTTP) runs within this time.</summary>
    internal static readonly TimeSpan ProbeBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A rooted path, so new Uri(endpoint, path) replaces any endpoint path: an endpoint ending in
    /// /sdk gives /sdk/vimServiceVersions.xml on the same host and port.
    /// </summary>
    private const string ServiceVersionsPath = "/sdk/vimServiceVersions.xml";

    internal static async Task<VMwareRoute> DescribeRouteAsync(Uri endpoint, IWebProxy? proxy, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // A null proxy falls back to HttpClient.DefaultProxy, the process-wide system proxy.
            proxy ??= HttpClient.DefaultProxy;
            // A system proxy lookup can block on auto-configuration, so it runs off the caller.
            var (bypassed, proxyUri) = await Task.Run(() =>
            {
                var bypass = proxy.IsBypassed(endpoint);
                // GetProxy is only asked when the endpoint is not bypassed, so a bypassed endpoint
                // yields a null proxy URI and reads as direct.
                return (bypass, bypass ? null : proxy.GetProxy(endpoint));
            }, cancellationToken).ConfigureAwait(false);
            // No proxy reads as null or as the destination itself.
            var viaProxy = proxyUri is not null && proxyUri != endpoint;
            return new VMwareRoute(viaProxy, viaProxy ? proxyUri : null, bypassed, "ok", clock.ElapsedMilliseconds);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and reaches the caller. Any other lookup
            // error gives a "failed" route that reports a direct connection.
            return new VMwareRoute(false, null, false, "failed", clock.ElapsedMilliseconds);
        }
    }

    internal static string DescribeHost(string? host) => HostLogText.Describe(host);

    /// <summary>
    /// Keeps scheme and authority and drops the path. Authority omits a default port, so https on
    /// 443 shows no port, while 8443 stays in the URL.
    /// </summary>
    internal static string BrowserUrl(Uri endpoint) => $"{endpoint.Scheme}://{endpoint.Authority}/";

    internal static bool IsCertificateRejection(Exception exception) => TlsHandshakeClassifier.IsCertificateRejection(exception);

    /// <summary>Exception types with their socket or HTTP error, outermost first; no message text, the host scrubbed.</summary>
    internal static string FormatExceptionChain(Exception? exception, string host)
    {
        if (exception is null)
        {
            return "none";
        }
        var parts = new List<string>();
        // The chain is capped at eight entries so a deeply nested exception cannot make the log
        // text unbounded.
        for (var current = exception; current is not null && parts.Count < 8; current = current.InnerException)
        {
            // For example, an HttpRequestException wrapping a SocketException gives
            // "HttpRequestException(ConnectionError) > SocketException(ConnectionRefused)".
            parts.Add(current switch
            {
                SocketException socket => $"{current.GetType().Name}({socket.SocketErrorCode})",
                HttpRequestException http => $"{current.GetType().Name}({http.HttpRequestError})",
                _ => current.GetType().Name,
            });
        }
        // The host is scrubbed from the joined text, and "none" is the fallback when Scrub returns
        // null.
        return HostLogText.Scrub(string.Join(" > ", parts), host) ?? "none";
    }

    /// <summary>
    /// Classifies a failed first request. <paramref name="preAccepted"/> is true when the proxy
    /// took the request and the direct retry failed too, so a connection failure is put down to
    /// the proxy route. The probe, when there is one, tells an unreachable host from one that
    /// connects but does not set up TLS.
    /// </summary>
    internal static VMwarePreSignInFailure Classify(Exception exception, bool preAccepted, VMwareEndpointProbe? probe = null)
    {
        // Tested before the broader TLS classification below, so a rejected certificate is
        // reported as such rather than as an incomplete handshake.
        if (IsCertificateRejection(exception))
        {
            return VMwarePreSignInFailure.CertificateRejected;
        }
        if (TlsHandshakeClassifier.Classify(exception) is not null)
        {
            return VMwarePreSignInFailure.TlsNotCompleted;
        }
        // Walks the exception and its inner exceptions; the first link that is a timeout or a
        // proxy tunnel error decides. TaskCanceledException counts as no reply.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is TimeoutException or TimeoutRejectedException or TaskCanceledException)
            {
                return VMwarePreSignInFailure.NoReply;
            }
            if (current is HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError })
            {
                return VMwarePreSignInFailure.ProxyBlocked;
            }
        }
        // preAccepted is only consulted once no TLS, timeout or tunnel cause was found in the
        // chain.
        if (preAccepted)
        {
            return VMwarePreSignInFailure.ProxyBlocked;
        }
        // The probe reached the port but the handshake failed, so the fault lies in TLS rather
        // than reachability.
        if (probe is { TcpConnected: true, TlsCompleted: false })
        {
            return VMwarePreSignInFailure.TlsNotCompleted;
        }
        if (probe is { TcpConnected: true, TlsCompleted: true })
        {
            // TCP and TLS both worked in the probe, so the host is reachable and the first request
            // is read as unanswered.
            return VMwarePreSignInFailure.NoReply;
        }
        // Reached with no probe or with a probe whose TCP connect failed.
        return VMwarePreSignInFailure.Unreachable;
    }

    internal static string MessageWithBrowserCheck(VMwarePreSignInFailure failure, Uri endpoint)
    {
        var message = failure switch
        {
            VMwarePreSignInFailure.NoReply => $"{endpoint.Host} accepted the connection on port {endpoint.Port} but did not answer in time. Check that the vCenter services are running, then run the scan again.",
            VMwarePreSignInFailure.TlsNotCompleted => $"The secure connection (TLS) to {endpoint.Host} on port {endpoint.Port} could not be set up. Check that the address and port belong to the vCenter or ESXi host and that nothing between this computer and it blocks TLS.",
            VMwarePreSignInFailure.NotVcenterApi => UiMessages.VcenterNotVcenterApi,
            VMwarePreSignInFailure.CertificateRejected => $"This computer did not accept the certificate of {endpoint.Host}. Install the vCenter's root certificate on this computer, or ask your administrator about the certificate it presents.",
            VMwarePreSignInFailure.ProxyBlocked => $"The system proxy did not pass the connection to {endpoint.Host}, and a direct connection failed too. Ask your network administrator to let this computer reach port {endpoint.Port} of the vCenter.",
            _ => $"Could not connect to {endpoint.Host} on port {endpoint.Port}. Check the address, and that no firewall blocks the port from this computer.",
        };
        // Every message, including the default arm for Unreachable, ends with a line pointing the
        // user at the browser URL.
        return message + Environment.NewLine + UiMessages.VcenterBrowserCheck(BrowserUrl(endpoint));
    }

    /// <summary>
    /// A null failure is logged as AnswerNotUsable; Api shows the direct probe's Kind or "none".
    /// </summary>
    internal static string Summarize(VMwarePreSignInFailure? failure, VMwareRoute route, VMwareEndpointProbe probe, int attempts, long elapsedMs) =>
        $"Failure={failure?.ToString() ?? "AnswerNotUsable"} Attempts={attempts} ElapsedMs={elapsedMs} ViaProxy={route.ViaProxy} " +
        $"Addresses={probe.AddressCount} Tcp={probe.TcpConnected} Tls={probe.TlsCompleted} Api={probe.DirectApi?.Kind ?? "none"}";

    /// <summary>DNS, ping, TCP ports, a TLS handshake and the API version document, each bounded, all within <paramref name="budget"/>.</summary>
    internal static async Task<VMwareEndpointProbe> ProbeAsync(Uri endpoint, VMwareRoute route, TimeSpan budget, CancellationToken cancellationToken)
    {
        var total = Stopwatch.StartNew();
        // One linked source carries the whole budget, so every step below that uses limit.Token
        // shares the same deadline.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(budget);
        // IdnHost gives the ASCII (punycode) form, which DNS, ping, TCP and the TLS target name
        // all use.
        var host = endpoint.IdnHost;

        var (addressCount, addressFamily, dnsMs, dnsError) = (0, (string?)null, (long?)null, (string?)null);
        var clock = Stopwatch.StartNew();
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, limit.Token).ConfigureAwait(false);
            addressCount = addresses.Length;
            addressFamily = addresses.FirstOrDefault()?.AddressFamily.ToString();
            dnsMs = clock.ElapsedMilliseconds;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            dnsError = exception is SocketException socket ? socket.SocketErrorCode.ToString() : exception.GetType().Name;
        }

        bool? pingAnswered = null;
        long? pingMs = null;
        try
        {
            // Capped at three seconds. A timeout leaves pingAnswered null, meaning unknown, which
            // is distinct from false, meaning no echo reply.
            var (answered, latency) = await NetworkTools.PingHostAsync(host, 1).WaitAsync(TimeSpan.FromSeconds(3), limit.Token).ConfigureAwait(false);
            pingAnswered = answered;
            pingMs = answered ? (long)latency : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
        }

        var ports = new List<VMwarePortProbe>();
        // DistinctBy drops the second entry when the endpoint port is 80, keeping the "api" role.
        // These checks take the caller's token, so each is bounded by its own three seconds rather
        // than by the budget.
        foreach (var (port, role) in new[] { (endpoint.Port, "api"), (80, "http") }.DistinctBy(item => item.Item1))
        {
            clock.Restart();
            var open = await NetworkTools.IsPortOpenAsync(host, port, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
            ports.Add(new VMwarePortProbe(port, role, open ? "open" : "closed", clock.ElapsedMilliseconds));
        }

        var (tcpConnected, tlsCompleted, tlsProtocol, tlsMs, tlsError, certificate) = (false, false, (string?)null, (long?)null, (string?)null, (VMwareCertificateFacts?)null);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, endpoint.Port, limit.Token).ConfigureAwait(false);
            // Set before the handshake, so a TLS failure still reports that TCP connected, which
            // is the distinction Classify relies on.
            tcpConnected = true;
            clock.Restart();
            var nameErrors = SslPolicyErrors.None;
            // The probe only observes the certificate; it sends nothing over the connection.
            await using var tls = new SslStream(tcp.GetStream(), false, (_, presented, _, errors) =>
            {
                // Accepting every certificate lets the handshake finish on untrusted ones; the
                // policy errors are kept for the name check after the handshake.
                nameErrors = errors;
                if (presented is not null)
                {
                    using var cert = new X509Certificate2(presented);
                    // NameMatches starts false and is only set after a completed handshake; if the
                    // handshake fails, a captured certificate keeps false.
                    certificate = new VMwareCertificateFacts(cert.Subject, cert.Subject == cert.Issuer, cert.NotBefore.ToUniversalTime(), cert.NotAfter.ToUniversalTime(), false);
                }
                return true;
            });
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, limit.Token).ConfigureAwait(false);
            tlsCompleted = true;
            tlsProtocol = tls.SslProtocol.ToString();
            tlsMs = clock.ElapsedMilliseconds;
            if (certificate is not null)
            {
                // The name mismatch flag refers to TargetHost, which is the IDN host.
                certificate = certificate with { NameMatches = (nameErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 };
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            tlsError = exception.GetType().Name;
        }

        // The direct read is always made; a second read through the route's proxy is added only
        // when the route uses one.
        var http = new List<VMwareHttpProbe> { await ProbeApiAsync(endpoint, "direct", null, limit.Token).ConfigureAwait(false) };
        if (route.ViaProxy && route.Proxy is not null)
        {
            http.Add(await ProbeApiAsync(endpoint, "proxy", new WebProxy(route.Proxy), limit.Token).ConfigureAwait(false));
        }

        return new VMwareEndpointProbe(addressCount, addressFamily, dnsMs, dnsError, pingAnswered, pingMs, ports,
            tcpConnected, tlsCompleted, tlsProtocol, tlsMs, tlsError, certificate, http, total.ElapsedMilliseconds);
    }

    /// <summary>Reads the API version document without credentials and tells whether it is the vSphere API.</summary>
    private static async Task<VMwareHttpProbe> ProbeApiAsync(Uri endpoint, string routeName, IWebProxy? proxy, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // UseProxy is false without a proxy, so the direct read bypasses the system proxy. Any
            // server certificate is accepted so the document can be read from hosts with untrusted
            // certificates.
            using var handler = new SocketsHttpHandler
            {
                Proxy = proxy,
                UseProxy = proxy is not null,
                SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
            };
            // The client's own five-second timeout surfaces as a TaskCanceledException while the
            // passed token is not cancelled. The filter below therefore records it as an error.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await client.GetAsync(new Uri(endpoint, ServiceVersionsPath), cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Classified from the body regardless of status code: "urn:vim25" anywhere, compared
            // ordinally, marks the vSphere API.
            var kind = body.Contains("urn:vim25", StringComparison.Ordinal) ? "vsphere-api" : "other";
            return new VMwareHttpProbe(routeName, ServiceVersionsPath, (int)response.StatusCode,
                response.Headers.Server.FirstOrDefault()?.Product?.Name, kind, null, null, clock.ElapsedMilliseconds, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Only the exception type name is kept, so no server text or host reaches the record.
            return new VMwareHttpProbe(routeName, ServiceVersionsPath, null, null, null, null, null, clock.ElapsedMilliseconds, exception.GetType().Name);
        }
    }
}
