using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Polly.Timeout;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Endpoints a scan could not read: refused ones with the privileges they lacked, and ones that
/// failed or timed out, each traced back to the discovered template it was expanded from.
/// </summary>
internal sealed class PowerScaleAccessGaps
{
    private readonly ILogger? _logger;
    private readonly ConcurrentDictionary<string, string> _templates = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _gaps = new(StringComparer.Ordinal);

    internal PowerScaleAccessGaps()
    {
    }

    internal PowerScaleAccessGaps(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>Endpoints recorded as denied or unreadable.</summary>
    internal int IncompleteEndpointCount => _gaps.Count;

    internal void RegisterTemplate(string path, string template) => _templates[path] = template;

    internal void RecordDenied(string endpoint, string[] privileges)
    {
        string reason = privileges.Length == 0 ? "denied" : "denied: " + string.Join(",", privileges);
        _gaps[endpoint] = reason;
        _logger?.LogInformation("PowerScale: Access gap {Endpoint} (template {Template}): {Reason}", endpoint, TemplateOf(endpoint), reason);
    }

    internal void RecordUnreadableCore(string endpoint, int? httpStatus, bool timedOut, bool expandedChain)
    {
        string reason = timedOut ? "timed out" : httpStatus is { } status ? $"HTTP {status}" : "no answer";
        if (expandedChain)
        {
            reason += " (expanded chain)";
        }
        _gaps[endpoint] = reason;
        _logger?.LogInformation("PowerScale: Unreadable endpoint {Endpoint} (template {Template}): {Reason}", endpoint, TemplateOf(endpoint), reason);
    }

    /// <summary>True when the failure is a request timeout rather than the caller's cancellation.</summary>
    internal static bool IsTimeout(Exception exception, CancellationToken cancellationToken)
    {
        for (Exception? ex = exception; ex != null; ex = ex.InnerException)
        {
            if (ex is TimeoutRejectedException or TimeoutException)
            {
                return true;
            }
            if (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                return true;
            }
        }
        return false;
    }

    private string TemplateOf(string endpoint) =>
        _templates.TryGetValue(endpoint, out var template) ? template : endpoint;
}
