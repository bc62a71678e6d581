using System.Threading;

namespace TeldeVia.Core.Services.Upload
{
    /// <summary>
    /// Issues upload-name timestamps that are unique within this process.
    ///
    /// The upload name's only distinctness is its whole-second UTC timestamp, and two uploads of one
    /// captured environment can finalize in the same second. Reserving the issued value under a
    /// lock and advancing a colliding one by a second keeps names unique without dependence on the
    /// wall clock's behavior between calls.
    ///
    /// Each caller reserves its slot under the lock and only then waits, outside it: holding the lock
    /// across the delay would serialize concurrent uploads behind each other's waits.
    /// </summary>
    public sealed class UploadNameClock
    {
        // Injectable time source and delay, so tests can drive the wall clock and observe the delay
        // without real one-second waits.
        private readonly Func<DateTime> _utcNow;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <summary>Creates a clock backed by the real wall clock and the real timer.</summary>
        public UploadNameClock()
            : this(() => DateTime.UtcNow, Task.Delay)
        {
        }

        // Guards _lastIssuedUtc. MinValue guarantees the first reservation is taken unchanged.
        private readonly Lock _gate = new();
        /// <summary>
        /// The gate serializes reservations across concurrent callers.
        /// </summary>
        private DateTime _lastIssuedUtc = DateTime.MinValue;

        /// <summary>
        /// Creates a clock with the given time source and delay. Both constructors reserve under the
        /// same gate against the same field.
        /// </summary>
        internal UploadNameClock(
            Func<DateTime> utcNow,
            Func<TimeSpan, CancellationToken, Task> delay)
        {
            _utcNow = utcNow;
            _delay = delay;
        }

        /// <summary>
        /// Returns the moment to put in the upload name. When a collision advanced the reserved
        /// second past the current time, the call waits until that moment is reached.
        /// </summary>
        public async Task<DateTime> NextAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var observed = _utcNow();

            DateTime reserved;
            using (_gate.EnterScope())
            {
                // Truncate to whole seconds before reserving: the truncated form is what the name
                // actually carries, so reserving the raw value could let two names share a second.
                var now = new DateTime(observed.Ticks - (observed.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);

                // First of its second takes it unchanged; a colliding or reversed clock advances
                // exactly one second past the last issuance.
                reserved = now > _lastIssuedUtc ? now : _lastIssuedUtc.AddSeconds(1);
                _lastIssuedUtc = reserved;
            }

            // Outside the lock: an advanced value can lie in the future, so wait until it is current
            // rather than stamping ahead of real time.
            var wait = reserved - observed;
            if (wait > TimeSpan.Zero)
                await _delay(wait, cancellationToken).ConfigureAwait(false);

            return reserved;
        }
    }
}
