using System;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using TeldeVia.Core.Helpers.Networking;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Optional knobs for module HttpClients.
/// </summary>
public sealed class ModuleHttpOptions
{
    /// <summary>
    /// Pooled connection lifetime (defaults to <see cref="SmartSockets.DefaultPooledLifetime"/>).
    /// </summary>
    public TimeSpan PooledConnectionLifetime { get; set; } = SmartSockets.DefaultPooledLifetime;

    /// <summary>
    /// Max connections per server (defaults to 8).
    /// </summary>
    public int MaxConnectionsPerServer { get; set; } = 8;

    /// <summary>
    /// HttpMessageHandler lifetime; recreates handlers periodically to respect DNS changes.
    /// </summary>
    public TimeSpan HandlerLifetime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Preferred HTTP version (default 1.1).
    /// </summary>
    public Version RequestVersion { get; set; } = HttpVersion.Version11;

    /// <summary>
    /// Version policy (default exact version).
    /// </summary>
    public HttpVersionPolicy VersionPolicy { get; set; } = HttpVersionPolicy.RequestVersionExact;

    /// <summary>
    /// Redact paths/query strings in logs (default false).
    /// </summary>
    public bool RedactPathsInLogs { get; set; }

    /// <summary>
    /// Optional simple rate limit (requests per second).
    /// </summary>
    public int? RateLimit { get; set; }

    /// <summary>
    /// Apply long-running profile.
    /// </summary>
    public bool LongRunningOperations { get; set; } = true;

    /// <summary>
    /// Total timeout when using long-running profile.
    /// </summary>
    public TimeSpan LongOpTotalTimeout { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Total timeout when using fast profile.
    /// </summary>
    public TimeSpan FastOpTotalTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Max retries for fast profile (0 disables retries).
    /// </summary>
    public int FastOpMaxRetries { get; set; } = 3;

    /// <summary>
    /// Queue size for rate limiter when <see cref="RateLimit"/> is set.
    /// </summary>
    public int RateLimitQueueSize { get; set; } = 50;

    /// <summary>
    /// Register the insecure variant of the module's named client (default on).
    /// </summary>
    public bool RegisterInsecure { get; set; } = true;

    /// <summary>
    /// Register the secure/strict-TLS variant of the module's named client (default on). Combined with
    /// <see cref="RegisterInsecure"/>, a module can opt out of either flavour of HttpClient
    /// (see <see cref="ModuleHttpClientResolver.GetSecure"/>/<see cref="ModuleHttpClientResolver.GetInsecure"/>,
    /// which throw if the flavour a caller resolves was never registered).
    /// </summary>
    public bool RegisterSecure { get; set; } = true;

    /// <summary>
    /// When set, restricts the SSL protocols negotiated per connection. Leave null to allow the platform default.
    /// </summary>
    public SslProtocols? EnabledSslProtocols { get; set; }

    /// <summary>
    /// When false, the handler refuses to follow 3xx redirects. Leave null to keep the HttpClient default (true).
    /// </summary>
    public bool? AllowAutoRedirect { get; set; }

    /// <summary>
    /// Also register a ":Direct" sibling client (both secure and insecure route) for module endpoints
    /// whose host is IP-restricted. Opted into per call site via
    /// <see cref="IModuleHttpClientResolver.UseDirectRoute"/>.
    /// </summary>
    public bool RegisterDirectRoute { get; set; }

    /// <summary>
    /// Also register TLS-version-pinned variants (Tls12/Tls13) of both the secure and insecure routes.
    /// Opted into via <see cref="IModuleHttpClientResolver.GetForTlsVersion"/>.
    /// </summary>
    public bool RegisterTlsVersionVariants { get; set; }

    /// <summary>
    /// Log the negotiated TLS details of authenticated connections.
    /// </summary>
    public bool LogNegotiatedTls { get; set; }

    /// <summary>
    /// When true, a TLS handshake failure is logged at Warning instead of Error.
    /// </summary>
    public bool TlsHandshakeFailureIsWarning { get; set; }
}
