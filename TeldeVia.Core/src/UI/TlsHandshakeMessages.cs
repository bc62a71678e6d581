using TeldeVia.Core.Networking;

namespace TeldeVia.Core.UI;

/// <summary>
/// The text the operator sees when the TLS connection check stops a scan, by finding code.
/// </summary>
public static class TlsHandshakeMessages
{
    /// <summary>A hint to open the device's address in a browser on this computer.</summary>
    public static string BrowserCheck(string url, string device) =>
        $"To check the connection, open {url} in a browser on this computer and see whether the {device} answers.";

    /// <summary>The full message for a finding; the browser hint is added when a URL is known.</summary>
    public static string For(string finding, string device, int port, string? acceptedWith, string? browserUrl)
    {
        string message = finding switch
        {
            TlsFindingCodes.Unreachable => $"The {device} could not be reached on port {port}. Check the host name, the port and any firewall between this computer and the {device}.",
            TlsFindingCodes.PlainHttp => $"The {device} answered on port {port} without TLS. Check that the port is the device's HTTPS management port.",
            TlsFindingCodes.ProxyRefused => $"The proxy refused the connection to the {device} on port {port}. Ask the network administrator to allow it or to bypass the proxy for this host.",
            TlsFindingCodes.WindowsPolicy => $"This computer's TLS settings do not allow a protocol or cipher the {device} offers on port {port}.",
            TlsFindingCodes.LegacyOnly => $"The {device} on port {port} offers only TLS versions this computer no longer allows.",
            TlsFindingCodes.AcceptedOnRetry or TlsFindingCodes.PinnedTls12 or TlsFindingCodes.PinnedTls13 =>
                $"The {device} on port {port} accepted the connection only with {acceptedWith ?? "a pinned TLS version"}.",
            _ => $"The {device} refused the TLS connection on port {port}. Check that the device's certificate and TLS settings allow this computer to connect.",
        };
        return browserUrl is null ? message : message + " " + BrowserCheck(browserUrl, device);
    }

    /// <summary>A short label for the scan list.</summary>
    public static string StatusLabel(string code) => code switch
    {
        TlsFindingCodes.Unreachable => "Device unreachable",
        TlsFindingCodes.PlainHttp => "Port is not HTTPS",
        TlsFindingCodes.ProxyRefused => "Proxy refused connection",
        TlsFindingCodes.WindowsPolicy or TlsFindingCodes.LegacyOnly => "TLS settings mismatch",
        _ => "TLS connection refused",
    };
}
