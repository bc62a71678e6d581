using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// Periodic progress log for a silent wait on a pool of in-flight Unisphere reads.
/// Claiming each tick with Interlocked lets exactly one caller log it, however many
/// reads complete in the same window.
/// </summary>
internal sealed class PowerMaxLiveProgress : IDisposable
{
    /// <summary>
    /// Shared by every instance; zero or a negative value turns the heartbeat timer off, while Step
    /// still rate-limits on it.
    /// </summary>
    internal static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(60);

    private readonly ILogger logger;
    private readonly string symmetrixId;
    private readonly string label;
    private readonly int total;
    private readonly System.Threading.Timer? _heartbeat;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public PowerMaxLiveProgress(ILogger logger, string symmetrixId, string label, int total)
    {
        this.logger = logger;
        this.symmetrixId = symmetrixId;
        this.label = label;
        this.total = total;
        // No timer for an empty pool: with total zero there is nothing to wait on, and done >=
        // total would silence every tick anyway.
        if (Interval > TimeSpan.Zero && total > 0)
        {
            _heartbeat = new System.Threading.Timer(_ => Heartbeat(), null, Interval, Interval);
        }
    }

    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>
    /// The stopwatch keeps running after disposal; only the timer callbacks stop.
    /// </summary>
    public void Dispose() => _heartbeat?.Dispose();

    /// <summary>
    /// Logs a heartbeat when a fetch has been silent for a full interval, so a pool
    /// of non-streaming reads can be told alive while they wait -- Unisphere buffers
    /// them and sends nothing until everything is gathered.
    /// </summary>
    private void Heartbeat()
    {
        // Ticks here are Stopwatch-derived TimeSpan ticks, so they compare directly with
        // Interval.Ticks.
        var now = _clock.Elapsed.Ticks;
        var seen = Volatile.Read(ref _lastLoggedTicks);
        var done = Volatile.Read(ref _done);
        // The compare-exchange claims the tick: if Step or another heartbeat logged since seen was
        // read, this one backs off instead of logging twice.
        if (done >= total || now - seen < Interval.Ticks
            || Interlocked.CompareExchange(ref _lastLoggedTicks, now, seen) != seen)
        {
            return;
        }
        logger.LogInformation(
            "PowerMax Live: array {SymmetrixId} {Label} in progress: {Done} of {Total} reads done, {Failed} failed, {Seconds:F0}s so far, waiting on Unisphere",
            symmetrixId, label, done, total, Volatile.Read(ref _failed), _clock.Elapsed.TotalSeconds);
    }

    private long _lastLoggedTicks;
    private int _done;
    private int _failed;

    /// <summary>
    /// Call once per finished read, failed or not; done counts both, so failed reads also advance
    /// toward total.
    /// </summary>
    public void Step(bool failed)
    {
        var done = Interlocked.Increment(ref _done);
        // A read of _failed taken without incrementing may trail a concurrent failure by one; the
        // logged figure is approximate under contention.
        var failedTotal = failed ? Interlocked.Increment(ref _failed) : Volatile.Read(ref _failed);
        var now = _clock.Elapsed.Ticks;
        var seen = Volatile.Read(ref _lastLoggedTicks);
        // Same claim as the heartbeat: a completion and a timer tick in one interval produce a
        // single line. With a 60s interval, reads at 30s and 70s log once, at 70s.
        if (now - seen < Interval.Ticks || Interlocked.CompareExchange(ref _lastLoggedTicks, now, seen) != seen)
        {
            return;
        }
        logger.LogInformation(
            "PowerMax Live: array {SymmetrixId} {Label} in progress: {Done} of {Total} reads done, {Failed} failed, {Seconds:F0}s so far",
            symmetrixId, label, done, total, failedTotal, _clock.Elapsed.TotalSeconds);
    }
}
