using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Networking;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

public static class PowerMaxLiveServiceCollectionExtensions
{
    /// <summary>The collector the PowerMax Live page resolves in its own scope.</summary>
    public static IServiceCollection AddPowerMaxLiveCollector(this IServiceCollection services)
    {
        services.AddTransient<IPowerMaxLiveCollector, PowerMaxLiveCollector>();
        return services;
    }

    /// <summary>
    /// The module's HttpClients. UnisphereClient makes its own attempts, waits and per-attempt
    /// timeout, so the pipeline only bounds one attempt and does not retry.
    /// </summary>
    public static IServiceCollection ConfigurePowerMaxLiveHttpClients(this IServiceCollection services)
    {
        services.AddModuleHttp(ModuleNames.PowerMaxLive, options =>
        {
            options.LongRunningOperations = false;
            options.FastOpTotalTimeout = PowerMaxLiveConstants.RequestTimeout;
            options.FastOpMaxRetries = 0;
        });
        return services;
    }
}
