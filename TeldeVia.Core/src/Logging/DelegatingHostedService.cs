/*
 * Wraps a callback as a hosted service that does nothing on start and runs the callback on each
 * stop.
 */
using Microsoft.Extensions.Hosting;

namespace TeldeVia.Core.Logging;

/// <summary>Hosted service that runs a callback when the host stops.</summary>
internal sealed class DelegatingHostedService : IHostedService
{
    private readonly Action _onStop;

    public DelegatingHostedService(Action onStop)
    {
        _onStop = onStop;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Runs synchronously; a throw escapes StopAsync directly.
        _onStop();
        return Task.CompletedTask;
    }
}
