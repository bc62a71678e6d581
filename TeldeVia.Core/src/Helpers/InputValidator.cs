using System.Net;
using System.Text.RegularExpressions;

namespace TeldeVia.Core.Helpers;

public class InputValidator
{
    /// <summary>
    /// Validates the host.
    /// </summary>
    /// <param name="host">The hostname or IP address to validate.</param>
    /// <returns>True if the host is valid; otherwise, false.</returns>
    public static bool IsValidHost(string host)
    {
        if (string.IsNullOrEmpty(host))
            return false;
        
        // Any address that parses as IPv6 is rejected. The IPv4 parser also accepts short forms,
        // so input such as "1" counts as valid.
        if (IPAddress.TryParse(host, out var ipAddress))
            return ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        
        // Dot-separated labels of letters, digits and inner hyphens. There is no length limit, a
        // trailing dot fails, and underscores fail.
        string hostRegex = @"^(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$";
        return Regex.IsMatch(host, hostRegex);
    }
}
