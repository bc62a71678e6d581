using System;
using System.Threading;
using System.Threading.Tasks;

namespace TeldeVia.Core.Utils;

/// <summary>
/// A lock that can be held across awaits. The lease returned by LockAsync releases it when
/// disposed.
/// </summary>
public sealed class AsyncLock : IDisposable
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IAsyncDisposable> LockAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(_semaphore);
    }

    /// <summary>Returns null when the lock could not be taken within the timeout.</summary>
    public async Task<IAsyncDisposable?> TryLockAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        return await _semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false)
            ? new Releaser(_semaphore)
            : null;
    }

    public void Dispose() => _semaphore.Dispose();

    internal sealed class Releaser : IAsyncDisposable, IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public Releaser(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
