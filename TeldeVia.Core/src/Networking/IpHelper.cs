/*
 * Picks an IPv4 address of the local host from DNS, using IsPrivate to prefer either private or
 * public addresses.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TeldeVia.Core.Networking;

/// <summary>
/// IP address resolution helpers
/// </summary>
internal static class IpHelper
{
    public static IPAddress GetLocalIPv4(bool preferPrivate = true)
    {
        var hostName = Dns.GetHostName();
        var ips = Dns.GetHostAddresses(hostName).Where(a => a.AddressFamily == AddressFamily.InterNetwork);

        // With preferPrivate false there is no fallback to the first address, so a host with only
        // private addresses ends up on loopback.
        var result = preferPrivate
            ? ips.FirstOrDefault(a => a.IsPrivate()) ?? ips.FirstOrDefault()
            : ips.FirstOrDefault(a => !a.IsPrivate());

        return result ?? IPAddress.Loopback;
    }
}
