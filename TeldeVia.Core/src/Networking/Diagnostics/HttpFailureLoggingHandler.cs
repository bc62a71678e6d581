using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Networking.Diagnostics;

/// <summary>
/// First handler of a module client: logs each failed request (4xx/5xx, or an exception) with the
/// method, the path without its query (left out when paths are redacted), the status and the
/// response's safe header diagnostics. The host is described, never logged.
/// </summary>
public sealed class HttpFailureLoggingHandler : DelegatingHandler
{
    private readonly ILogger _logger;
    private readonly string _clientName;
    private readonly bool _redactPaths;

    public HttpFailureLoggingHandler(ILogger logger, string clientName, bool redactPaths = false)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clientName = clientName;
        _redactPaths = redactPaths;
    }

    private string? PathOf(HttpRequestMessage request) => _redactPaths ? "(redacted)" : request.RequestUri?.AbsolutePath;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if ((int)response.StatusCode >= 400)
            {
                _logger.LogWarning(
                    "{Client}: HTTP {Method} {Path} on {Host} returned {StatusCode}. Diagnostics={@Diagnostics}",
                    _clientName, request.Method, PathOf(request), HostLogText.Describe(request.RequestUri?.Host),
                    (int)response.StatusCode, SafeHttpResponseDiagnostics.Capture(response));
            }

            return response;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                "{Client}: HTTP {Method} {Path} on {Host} failed. ExceptionType={ExceptionType}",
                _clientName, request.Method, PathOf(request), HostLogText.Describe(request.RequestUri?.Host), ex.GetType().Name);
            throw;
        }
    }
}
