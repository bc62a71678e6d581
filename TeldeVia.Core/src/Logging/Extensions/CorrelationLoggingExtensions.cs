using System;
using System.Threading;
using Serilog;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Logging.Extensions;

/// <summary>
/// Extensions for correlation context management in logging
/// </summary>
public static class CorrelationLoggingExtensions
{
    /// <summary>
    /// AsyncLocal flows the value into awaited continuations and child tasks, while changes made
    /// inside a child do not leak back to the parent.
    /// </summary>
    private static readonly AsyncLocal<string?> _correlationId = new();

    /// <summary>
    /// Gets the current correlation ID for the async context
    /// </summary>
    public static string? CorrelationId => _correlationId.Value;

    /// <summary>
    /// Creates a correlation scope that can be disposed to restore previous context
    /// </summary>
    public static IDisposable BeginCorrelationScope(string correlationId)
    {
        return new CorrelationScope(correlationId);
    }

    /// <summary>
    /// Adds correlation context to log messages via Serilog enrichment
    /// </summary>
    public static Serilog.ILogger WithCorrelationId(this Serilog.ILogger logger)
    {
        // Without an active scope the logger is returned unchanged, so no CorrelationId property
        // is added.
        var correlationId = _correlationId.Value;
        return correlationId != null
            ? logger.ForContext("CorrelationId", correlationId)
            : logger;
    }

    /// <summary>
    /// Correlation scope implementation
    /// </summary>
    private class CorrelationScope : IDisposable
    {
        private readonly string? _previousId;

        public CorrelationScope(string correlationId)
        {
            // The previous value is captured so nested scopes restore the outer ID on dispose;
            // scopes should be disposed in reverse order of creation.
            _previousId = _correlationId.Value;
            _correlationId.Value = correlationId;
        }

        public void Dispose()
        {
            _correlationId.Value = _previousId;
        }
    }
}
