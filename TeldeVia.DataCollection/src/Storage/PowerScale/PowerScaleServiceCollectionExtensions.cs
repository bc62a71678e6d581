using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Interfaces.Storage;

namespace TeldeVia.DataCollection.Storage.PowerScale;

public static class PowerScaleServiceCollectionExtensions
{
    /// <summary>
    /// The PowerScale collector and its performance collector, transient like the cluster engine,
    /// so every scan starts without state from an earlier one.
    /// </summary>
    public static IServiceCollection AddPowerScaleCollector(this IServiceCollection services)
    {
        services.AddTransient<IPowerScaleCollector, PowerScaleCollector>();
        services.AddTransient<PowerScalePerformanceCollector>();
        return services;
    }
}
