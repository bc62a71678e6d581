/*
 * Hands out HttpClient instances, either by name from the injected IHttpClientFactory or as
 * standalone clients with a caller-chosen timeout. A name that makes the factory throw
 * InvalidOperationException is logged and rethrown unchanged. Standalone clients reuse the
 * injected SocketsHttpHandler unless invalid certificates are allowed. In that case each client
 * gets its own handler, which accepts any server certificate and skips revocation checks.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using TeldeVia.Core.Helpers.Networking;

namespace TeldeVia.Core.Services;

public class HttpClientFactoryService : IHttpClientFactoryService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<HttpClientFactoryService> _logger;
    private readonly SocketsHttpHandler _sharedSecureHandler;

    public HttpClientFactoryService(
        IHttpClientFactory httpClientFactory,
        ILogger<HttpClientFactoryService> logger,
        SocketsHttpHandler socketsHandler)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _sharedSecureHandler = socketsHandler;
    }

    public HttpClient CreateClient(string name)
    {
        // Blank or whitespace names are rejected up front rather than falling back to a default
        // client.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException(
                "HttpClient name must be explicitly specified. Use 'RemoteResilient', 'LocalCollector', or 'Default'.",
                nameof(name));

        try
        {
            return _httpClientFactory.CreateClient(name);
        }
        catch (InvalidOperationException ioe)
        {
            _logger.LogError(ioe, "Unknown HttpClient name \"{Name}\" – check registration.", name);
            throw;
        }
    }

    public HttpClient CreateUniqueClient(int timeoutMs, bool allowInvalidCerts)
    {
        var handler = allowInvalidCerts
            ? new SocketsHttpHandler
            {
                ConnectTimeout = SmartSockets.DefaultConnectTimeout,
                PooledConnectionLifetime = TimeSpan.FromSeconds(30),
                MaxConnectionsPerServer = 12,
                AutomaticDecompression = DecompressionMethods.All,
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, _, _, _) => true,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }
            }
            : _sharedSecureHandler;

        // disposeHandler is true only for the per-call handler, so disposing the client frees that
        // handler but leaves the shared handler usable by other clients.
        var client = new HttpClient(handler, disposeHandler: allowInvalidCerts)
        {
            Timeout = TimeSpan.FromMilliseconds(timeoutMs)
        };

        // Clearing first leaves the client with exactly one Accept value, application/json.
        client.DefaultRequestHeaders.Accept.Clear();
        client.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));

        return client;
    }
}
