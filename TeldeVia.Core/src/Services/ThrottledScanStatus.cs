using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;

namespace TeldeVia.Core.Services
{
    /// <summary>
    /// Publishes a scan's status and message onto its <see cref="ScanTask"/> from a background thread
    /// through <see cref="ThrottledUIUpdater{T}"/>. <c>Status()</c>/<c>Message()</c> only record the
    /// newest value and return; at most one drain runs at a time per target, and the pending status
    /// and message are applied together on the same publish.
    /// </summary>
    public sealed class ThrottledScanStatus : ThrottledUIUpdater<ScanTask>
    {
        /// <param name="dispatcher">Marshals onto the UI thread. Core stays free of any UI framework dependency.</param>
        /// <param name="scan">The target whose <see cref="ScanTask.Status"/>/<see cref="ScanTask.Message"/> are updated from the UI thread.</param>
        /// <param name="minIntervalMs">Minimum gap between UI publishes, unless an update is forced.</param>
        public ThrottledScanStatus(IUIDispatcher dispatcher, ScanTask scan, int minIntervalMs = 300)
            : base(
                  dispatcher,
                  scan,
                  apply: (t, status, message) => { if (status is not null) t.Status = status; if (message is not null) t.Message = message; },
                  minIntervalMs: minIntervalMs)
        {
        }

        /// <summary>Publishes a new message (throttled).</summary>
        public void Update(string message) => Message(message);

        /// <summary>Publishes a count of items done, out of the total when it is known (throttled).</summary>
        public void Tick(int done, int? total) => Message(total is int all ? $"{done}/{all} processed" : $"{done} processed");
    }
}
