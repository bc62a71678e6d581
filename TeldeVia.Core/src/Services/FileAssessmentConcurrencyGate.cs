/*
 * Limits concurrent file assessments with a semaphore and keeps the active and queued counts.
 * AcquireAsync returns a lease, and disposing the lease frees the slot.
 */
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Models;

namespace TeldeVia.Core.Services;

/// <summary>
/// Lets a fixed number of file assessments run at once; the others wait in line, their scan row
/// showing that they wait. Stopping a waiting scan's row ends its wait.
/// </summary>
public sealed class FileAssessmentConcurrencyGate : IFileAssessmentConcurrencyGate
{
    private readonly SemaphoreSlim _slots;
    private int _active;
    private int _queued;

    public FileAssessmentConcurrencyGate() : this(2) { }

    public FileAssessmentConcurrencyGate(int maxConcurrentAssessments)
    {
        // Values below 1 become 1, so at least one assessment can run.
        MaxConcurrentAssessments = Math.Max(1, maxConcurrentAssessments);
        _slots = new SemaphoreSlim(MaxConcurrentAssessments, MaxConcurrentAssessments);
    }

    public int MaxConcurrentAssessments { get; }

    public int ActiveCount => Volatile.Read(ref _active);

    public int QueuedCount => Volatile.Read(ref _queued);

    public async ValueTask<FileAssessmentConcurrencyLease> AcquireAsync(
        ScanTask scanTask,
        string target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scanTask);
        // The wait ends on either the caller's token or the scan's own cancellation.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, scanTask.CancellationTokenSource.Token);
        Interlocked.Increment(ref _queued);
        try
        {
            // Wait(0) takes a free slot at once; only when none is free is the row marked Waiting.
            if (!_slots.Wait(0))
            {
                scanTask.Status = "Waiting";
                scanTask.Message = $"Waiting for file assessment capacity for {target} ({MaxConcurrentAssessments} running)";
                await _slots.WaitAsync(stop.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            // The queued count drops whether a slot was won or the wait was cancelled; a cancelled
            // wait throws without taking a slot.
            Interlocked.Decrement(ref _queued);
        }

        Interlocked.Increment(ref _active);
        return new FileAssessmentConcurrencyLease(() =>
        {
            Interlocked.Decrement(ref _active);
            _slots.Release();
        });
    }
}
