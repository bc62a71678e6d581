/*
 * Records holding the results of probing one endpoint through DNS, ping, ports, TCP, TLS,
 * certificate and HTTP. The endpoint record carries its HTTP results, and two properties pick the
 * vimServiceVersions.xml result reached directly or through a proxy.
 */
using System.Collections.Generic;
using System.Linq;

namespace TeldeVia.DataCollection.Compute;

internal sealed record VMwareHttpProbe(
    string Route,
    string Path,
    int? Status,
    string? Server,
    string? Kind,
    string? Product,
    string? Version,
    long? Ms,
    string? Error
)
{
    /// <summary>
    /// Only these three exact lowercase values count; null or any other Kind gives false.
    /// </summary>
    internal bool IsVmware => Kind is "vcenter" or "esxi" or "vsphere-api";
}

internal sealed record VMwareEndpointProbe(
    int AddressCount,
    string? AddressFamily,
    long? DnsMs,
    string? DnsError,
    bool? PingAnswered,
    long? PingMs,
    IReadOnlyList<VMwarePortProbe> Ports,
    bool TcpConnected,
    bool TlsCompleted,
    string? TlsProtocol,
    long? TlsMs,
    string? TlsError,
    VMwareCertificateFacts? Certificate,
    IReadOnlyList<VMwareHttpProbe> Http,
    long ElapsedMs
)
{
    /// <summary>
    /// Takes the first match or null when none; string comparison here is case-sensitive.
    /// </summary>
    internal VMwareHttpProbe? DirectApi => Http.FirstOrDefault(h => h.Route == "direct" && h.Path == "/sdk/vimServiceVersions.xml");
    internal VMwareHttpProbe? ProxyApi => Http.FirstOrDefault(h => h.Route == "proxy" && h.Path == "/sdk/vimServiceVersions.xml");
}
