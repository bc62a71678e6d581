using System;
using System.Linq;
using System.Net;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Extension methods for IPAddress
/// </summary>
internal static class IpAddressExtensions
{
    /// <summary>
    /// Checks if an IP address is within private network ranges
    /// </summary>
    public static bool IsPrivate(this IPAddress address)
    {
        return PrivateNetworks.Any(n => n.Contains(address));
    }

    /// <summary>
    /// An address matches only a network of its own family, so IPv4 addresses never hit the IPv6
    /// entries.
    /// </summary>
    private static readonly IPNetwork[] PrivateNetworks =
    {
        IPNetwork.Parse("10.0.0.0/8"),
        IPNetwork.Parse("172.16.0.0/12"),
        IPNetwork.Parse("192.168.0.0/16"),
        IPNetwork.Parse("169.254.0.0/16"), 	// APIPA
        IPNetwork.Parse("100.64.0.0/10"),   // Tailscale etc.
        IPNetwork.Parse("127.0.0.0/8"),
        IPNetwork.Parse("fc00::/7"),        // IPv6 ULA
        IPNetwork.Parse("fe80::/10")        // IPv6 Link-Local
    };
}
