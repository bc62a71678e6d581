using Serilog.Core;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Extension methods for <see cref="ILogEventSink"/> that provide type-safe
/// access to <see cref="BatchedFileSink"/>-specific control methods.
/// </summary>
public static class BatchedFileSinkExtensions
{
    /// <summary>
    /// Closes the per-scan log file associated with the given key (typically the scan path).
    /// Other sinks (console, Seq) receive no-op behaviour silently.
    /// </summary>
    /// <param name="sink">The log event sink to operate on.</param>
    /// <param name="key">The scan path or other key identifying which file to close.</param>
    public static void CloseForKey(this ILogEventSink sink, string key)
    {
        // Any other sink type leaves the call with no effect, so callers may pass any
        // ILogEventSink.
        if (sink is BatchedFileSink batchedFileSink)
        {
            batchedFileSink.CloseFile(key);
        }
        // Silently no-op for other sink types (Seq, Console, etc.)
    }
}
