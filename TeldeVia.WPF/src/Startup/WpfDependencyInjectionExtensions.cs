/*
 * Registers WpfUIDispatcher as a singleton under both dispatcher interfaces. Each registration
 * yields its own instance rather than one shared object.
 */
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Interfaces;
using TeldeVia.WPF.Services;

namespace TeldeVia.WPF.Startup;

public static class WpfDependencyInjectionExtensions
{
    public static IServiceCollection AddWpfDispatching(this IServiceCollection services)
    {
        services.AddSingleton<IUIDispatcher, WpfUIDispatcher>();
        services.AddSingleton<IDispatcher, WpfUIDispatcher>();
        return services;
    }
}
