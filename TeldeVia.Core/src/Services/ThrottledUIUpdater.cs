/*
 * Coalesces status and message strings set from any thread and publishes them to a target through
 * IUIDispatcher.PostToUI. Set records the newest pending values under _lock and starts at most one
 * background DrainAsync through Task.Run, guarded by _inFlight. The drain loop takes and clears
 * the pending pair, waits until _nextAllowedTick unless the update was forced, posts the apply
 * callback, and then moves _nextAllowedTick one interval ahead. Close makes later Set calls
 * no-ops, cancels a pending wait and makes already-posted callbacks skip applying; Dispose calls
 * Close and then disposes the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Interfaces;

namespace TeldeVia.Core.Services
{
    /// <summary>
    /// Collects status and message updates made from a background thread and publishes them onto a
    /// target through the UI dispatcher. Only one drain runs at a time per target, publishes are spaced
    /// by a minimum interval unless forced, and each publish carries the newest pending values.
    /// </summary>
    public class ThrottledUIUpdater<T> : IDisposable where T : class
    {
        private readonly IUIDispatcher _dispatcher;
        private readonly T _target;
        /// <summary>
        /// When null, ApplyDefault sets the target's properties through reflection instead.
        /// </summary>
        private readonly Action<T, string?, string?>? _apply;
        private readonly int _minIntervalMs;
        private readonly object _lock = new();
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// True while a drain owns the pending values. Set raises it and the drain clears it on
        /// every exit path under _lock, so only one drain runs per instance.
        /// </summary>
        private bool _inFlight;
        /// <summary>
        /// Volatile because the posted UI callback reads it without taking _lock.
        /// </summary>
        private volatile bool _closed;
        private bool _forceDrain;
        private string? _pendingStatus;
        private string? _pendingMessage;
        /// <summary>
        /// Environment.TickCount64 value in milliseconds before which an unforced publish must
        /// wait; it starts at 0, so the first publish is not delayed.
        /// </summary>
        private long _nextAllowedTick;
        private bool _disposed;

        /// <param name="dispatcher">Marshals onto the UI thread.</param>
        /// <param name="target">The object whose status and message are updated on the UI thread.</param>
        /// <param name="apply">Applies the values to the target; when null, public Status and Message properties are set.</param>
        /// <param name="minIntervalMs">Minimum gap between UI publishes; never less than 50 ms.</param>
        public ThrottledUIUpdater(IUIDispatcher dispatcher, T target, Action<T, string?, string?>? apply = null, int minIntervalMs = 300)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _apply = apply;
            // Example: 10 becomes 50, while 300 stays 300.
            _minIntervalMs = Math.Max(50, minIntervalMs);
        }

        public void Status(string? status, bool force = false) => Set(status, null, force);

        public void Message(string? message, bool force = false) => Set(null, message, force);

        public void Now(string? status = null, string? message = null) => Set(status, message, true);

        /// <summary>
        /// A null argument means "leave unchanged", and if both are null the call does nothing, not
        /// even recording force. Newer values overwrite older pending ones: Message("a") then
        /// Message("b") before a drain takes them publishes only "b". The force flag stays set
        /// until a drain iteration consumes it.
        /// </summary>
        public void Set(string? status, string? message, bool force = false)
        {
            var startDrain = false;
            lock (_lock)
            {
                if (_closed)
                    return;
                if (status is null && message is null)
                    return;

                if (status is not null)
                    _pendingStatus = status;
                if (message is not null)
                    _pendingMessage = message;
                if (force)
                    _forceDrain = true;

                // If a drain is already running, it picks up these values on its next pass,
                // because it re-checks the pending values under this same lock before it exits.
                if (!_inFlight)
                {
                    _inFlight = true;
                    startDrain = true;
                }
            }

            // Started after the lock is released, so the lock is not held while the work is
            // scheduled.
            if (startDrain)
                Task.Run(DrainAsync);
        }

        public void Close()
        {
            lock (_lock)
            {
                _closed = true;
            }

            try
            {
                // Cancels a running Task.Delay in DrainAsync. The empty catch keeps Close from
                // throwing, for example when it runs again after Dispose has already disposed the
                // token source.
                _cts.Cancel();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Close();
            try
            {
                _cts.Dispose();
            }
            catch
            {
            }

            GC.SuppressFinalize(this);
        }

        private async Task DrainAsync()
        {
            var faulted = false;
            try
            {
                while (true)
                {
                    string? status;
                    string? message;
                    bool force;
                    lock (_lock)
                    {
                        if (_closed)
                        {
                            _inFlight = false;
                            return;
                        }

                        // Exiting and clearing _inFlight under the same lock Set uses means a
                        // concurrent Set either lands before this check and is drained, or sees
                        // _inFlight false and starts a new drain.
                        if (_pendingStatus is null && _pendingMessage is null)
                        {
                            _inFlight = false;
                            return;
                        }

                        // Taking and clearing the pair means values that arrive during the wait or
                        // the post go into the next iteration.
                        status = _pendingStatus;
                        _pendingStatus = null;
                        message = _pendingMessage;
                        _pendingMessage = null;
                        force = _forceDrain;
                        _forceDrain = false;
                    }

                    var now = Environment.TickCount64;
                    var nextAllowed = Interlocked.Read(in _nextAllowedTick);
                    // Example: with a 300 ms interval and the last post at tick 1000, the next
                    // allowed tick is 1300; an update taken at 1100 waits 200 ms, while a forced
                    // one posts at once. The snapshot is taken before the wait, so values that
                    // arrive during it wait for the following window.
                    if (!force && now < nextAllowed)
                    {
                        // Clamps the gap into the 0 to int.MaxValue range that Task.Delay accepts.
                        var delayMs = (int)Math.Min(int.MaxValue, Math.Max(0L, nextAllowed - now));
                        try
                        {
                            // Cancellation from Close lands in the catch below, which drops the
                            // snapshotted values and ends the drain.
                            await Task.Delay(delayMs, _cts.Token).ConfigureAwait(false);
                        }
                        catch
                        {
                            lock (_lock)
                            {
                                _inFlight = false;
                                return;
                            }
                        }
                    }

                    // The closure captures this iteration's values, and _closed is checked again
                    // when it runs because Close may happen between posting and execution.
                    _dispatcher.PostToUI(() =>
                    {
                        if (_closed)
                            return;

                        if (_apply is not null)
                        {
                            _apply(_target, status, message);
                            return;
                        }

                        ApplyDefault(_target, status, message);
                    });

                    // The interval is measured from when PostToUI returns.
                    Interlocked.Exchange(ref _nextAllowedTick, Environment.TickCount64 + _minIntervalMs);
                }
            }
            catch (Exception)
            {
                // The exception is swallowed, and the values this iteration took are not
                // published.
                faulted = true;
            }
            finally
            {
                // Normal exits clear _inFlight under the lock before returning; an exception, such
                // as one from the dispatcher, clears it here so later Set calls can start a new drain.
                if (faulted)
                {
                    lock (_lock)
                    {
                        _inFlight = false;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up public properties named exactly Status and Message; if the type has no such
        /// property, that value is skipped.
        /// </summary>
        private static void ApplyDefault(T target, string? status, string? message)
        {
            var type = typeof(T);
            if (status is not null)
                type.GetProperty("Status")?.SetValue(target, status);
            if (message is not null)
                type.GetProperty("Message")?.SetValue(target, message);
        }
    }
}
