using System.Net;
using System.Net.Http;

namespace TeldeVia.Core.Helpers.Networking;

/// <summary>
/// Factory for a production <see cref="SocketsHttpHandler"/>. Provides bounded connect timeout,
/// rotating pooled connections, and automatic decompression. Callers own the instance lifetime
/// (wrap into <see cref="HttpClient"/> and dispose when done).
/// </summary>
public static class SmartSockets
{
    internal static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan DefaultPooledLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every call returns a new handler; the pooled lifetime of five minutes makes long-lived
    /// clients reconnect and pick up DNS changes.
    /// </summary>
    internal static SocketsHttpHandler Create() => new()
    {
        ConnectTimeout = DefaultConnectTimeout,
        PooledConnectionLifetime = DefaultPooledLifetime,
        AutomaticDecompression = DecompressionMethods.All
    };
}
