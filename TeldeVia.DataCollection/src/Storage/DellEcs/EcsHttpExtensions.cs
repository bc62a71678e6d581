/*
 * Configures HTTP for the DellECS module: shared module options go through AddModuleHttp, then the
 * default factory loggers are removed from its secure and insecure named clients. The ECS
 * collector is registered by a separate method.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Polly;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Networking;

namespace TeldeVia.DataCollection.Storage.DellEcs;

public static class EcsHttpExtensions
{
    public static IServiceCollection ConfigureEcsHttpClients(this IServiceCollection services)
    {
        services.AddModuleHttp("DellECS", opts =>
        {
            opts.LongRunningOperations = false;
            // Takes the larger of the two timeouts so a single chunk request still fits; for
            // example, 90 s against 30 s gives 90 s.
            opts.FastOpTotalTimeout = EcsLimits.Default.PerformanceChunkTimeout > EcsConstants.RequestTimeout
                ? EcsLimits.Default.PerformanceChunkTimeout
                : EcsConstants.RequestTimeout;
            opts.FastOpMaxRetries = 1;
            opts.AllowAutoRedirect = false;
            opts.MaxConnectionsPerServer = 2;
            opts.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
            opts.RedactPathsInLogs = true;
        });

        // Both named clients drop the default HttpClient loggers, whichever one a request ends up
        // using.
        services
            .AddHttpClient(ModuleHttpClientNames.SecureName("DellECS"))
            .RemoveAllLoggers();
        services
            .AddHttpClient(ModuleHttpClientNames.InsecureName("DellECS"))
            .RemoveAllLoggers();

        return services;
    }

    /// <summary>The ECS collector, transient like the other collectors.</summary>
    public static IServiceCollection AddEcsCollector(this IServiceCollection services)
        => services.AddTransient<IEcsCollector, EcsCollector>();
}
