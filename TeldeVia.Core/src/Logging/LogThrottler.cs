using System.Diagnostics;
using Serilog;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Admits at most one Information event per fixed interval through a lock-free
/// Stopwatch gate. Suppressed events are written at Debug.
/// </summary>
public sealed class LogThrottler
{
    private readonly ILogger _logger;
    private readonly TimeSpan _cadence;
    private long _nextEmitTimestamp;

    public LogThrottler(ILogger logger, TimeSpan cadence)
    {
        _logger = logger;
        _cadence = cadence;
        // The gate starts open, so the first Information call is emitted.
        _nextEmitTimestamp = Stopwatch.GetTimestamp();
    }

    public void Debug(string template, params object[] args) => _logger.Debug(template, args);

    public void Information(string template, params object[] args)
    {
        long now = Stopwatch.GetTimestamp();
        // Cadence in Stopwatch ticks. For example, 5 s at a frequency of 10,000,000 gives
        // 50,000,000 ticks.
        long next = now + (long)(_cadence.TotalSeconds * Stopwatch.Frequency);
        // The exchange publishes the next deadline. This call emits only when the exchange returns
        // a deadline not after now.
        if (now >= _nextEmitTimestamp
            && Interlocked.CompareExchange(ref _nextEmitTimestamp, next, _nextEmitTimestamp) <= now)
        {
            _logger.Information(template, args);
            return;
        }

        // Suppressed events keep their template and arguments.
        _logger.Debug(template, args);
    }
}
