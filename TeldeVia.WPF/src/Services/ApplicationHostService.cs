using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TeldeVia.WPF.Services.Contracts;

namespace TeldeVia.WPF.Services;

/// <summary>
/// Shows the main window once the host starts. The host is started from App.OnStartup on the UI
/// thread, so the window is made and shown there.
/// </summary>
public sealed class ApplicationHostService(IServiceProvider serviceProvider) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        serviceProvider.GetRequiredService<IWindow>().Show();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
