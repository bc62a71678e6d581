using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Log text for a customer's host without the host itself: its kind and a short hash, so the
/// lines of one host can be joined without logging its name or address.
/// </summary>
public static class HostLogText
{
    /// <summary>For example "ipv4-3f2a9c01b7d4" or "name-0c4e1f77a2b9"; "none" when no host is given.</summary>
    public static string Describe(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return "none";
        }

        string trimmed = host.Trim();
        string kind = IPAddress.TryParse(trimmed.Trim('[', ']'), out var address)
            ? address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4"
            : "name";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(trimmed.ToLowerInvariant()));
        return kind + "-" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    /// <summary>Replaces every occurrence of the host in the text with its description.</summary>
    public static string? Scrub(string? text, string? host)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(host))
        {
            return text;
        }

        return text.Replace(host.Trim(), Describe(host), StringComparison.OrdinalIgnoreCase);
    }
}
