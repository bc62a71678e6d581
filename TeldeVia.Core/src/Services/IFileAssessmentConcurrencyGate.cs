/*
 * Contract for limiting concurrent file assessments: callers await a lease per scan task and
 * target, and can read the limit, active and queued counts.
 */
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Models;

namespace TeldeVia.Core.Services;

public interface IFileAssessmentConcurrencyGate
{
    int MaxConcurrentAssessments { get; }

    int ActiveCount { get; }

    int QueuedCount { get; }

    ValueTask<FileAssessmentConcurrencyLease> AcquireAsync(
        ScanTask scanTask,
        string target,
        CancellationToken cancellationToken = default);
}
