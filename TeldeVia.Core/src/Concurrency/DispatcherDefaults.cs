using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TeldeVia.Core.Interfaces;

namespace TeldeVia.Core.Concurrency;

public static class DispatcherDefaults
{
    /// <summary>Registers the NullUIDispatcher for whichever dispatcher interface has no registration yet.</summary>
    public static void EnsureDispatcherRegistered(IServiceCollection services)
    {
        services.TryAddSingleton<IUIDispatcher, NullUIDispatcher>();
        services.TryAddSingleton<IDispatcher, NullUIDispatcher>();
    }
}
