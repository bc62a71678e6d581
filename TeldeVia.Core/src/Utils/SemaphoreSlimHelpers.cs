using System;
using System.Threading;
using System.Threading.Tasks;

namespace TeldeVia.Core.Utils;

public static class SemaphoreSlimHelpers
{
    /// <summary>Waits for the semaphore and returns a lease that releases it once when disposed.</summary>
    public static async Task<IAsyncDisposable> LeaseAsync(this SemaphoreSlim semaphore, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(semaphore);
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AsyncLock.Releaser(semaphore);
    }
}
