using System.Net;

namespace TeldeVia.DataCollection.Networking;

/// <summary>
/// How long an endpoint may spend on a diagnostic probe: a cap for each step, an overall
/// budget, and the path the probe requests.
/// </summary>
internal sealed record TlsCheckOptions(TimeSpan StepCap, TimeSpan Budget, string ProbePath)
{
    /// <summary>
    /// The routing that decides direct or via an upstream, or <c>null</c> for the host's
    /// own machine-wide setting.
    /// </summary>
    public IWebProxy? Proxy { get; init; }

    /// <summary>
    /// Opens a socket to a host, so a probe can exercise the round trip its request would
    /// make and not only the TLS layer beneath it.
    /// </summary>
    public Func<string, int, CancellationToken, Task<Stream>>? Connect { get; init; }
}
