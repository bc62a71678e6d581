/*
 * Registers the DuckDB and SQLite runtime probes as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Services;

namespace TeldeVia.Core.Startup;

/// <summary>Registers the native-engine probes that StartupTasks runs.</summary>
public static class RuntimeProbeServiceCollectionExtensions
{
    public static IServiceCollection AddDuckDbRuntimeProbe(this IServiceCollection services)
    {
        // TryAdd keeps any registration already made, so calling these methods again or after a
        // custom registration changes nothing.
        services.TryAddSingleton<IDuckDbRuntimeStatus, DuckDbRuntimeStatus>();
        services.TryAddSingleton<DuckDbRuntimeProbe>();
        return services;
    }

    public static IServiceCollection AddSqliteRuntimeProbe(this IServiceCollection services)
    {
        services.TryAddSingleton<SqliteRuntimeProbe>();
        return services;
    }
}
