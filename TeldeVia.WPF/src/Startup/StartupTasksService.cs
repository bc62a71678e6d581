using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Utils;

namespace TeldeVia.WPF.Startup;

/// <summary>
/// Hosted service that runs startup tasks asynchronously in the background
/// </summary>
public class StartupTasksService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;

    public StartupTasksService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Don't await - let it run in background after the host has started
        // This allows the UI to render first while initialization happens separately
        var initState = _serviceProvider.GetRequiredService<IAppInitState>();

        // Startup failures are recorded in initState instead of surfacing through StartAsync, so
        // the host still starts.
        Task.Run(async () =>
        {
            try
            {
                // The scope lets scoped dependencies of StartupTasks live only for the duration of
                // the initialization.
                using var scope = _serviceProvider.CreateScope();
                var startupTasks = scope.ServiceProvider.GetRequiredService<StartupTasks>();
                await startupTasks.InitializeAsync();
                Serilog.Log.Information("All startup tasks completed successfully");
                initState.SignalSuccess();
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "Error during startup tasks initialization");
                // This either completes InitializationComplete with the exception or does nothing
                // if it is already completed; awaiting callers must handle the exception.
                initState.SignalFailure(ex);
            }
        }, cancellationToken).FireAndForgetSafeAsync();

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
