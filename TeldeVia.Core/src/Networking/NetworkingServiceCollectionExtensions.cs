/*
 * Builds the named HttpClient registrations in two layers. AddWoolNetworking adds the shared
 * services and the general clients once per collection. AddModuleHttp calls it, then adds the
 * module's secure and/or insecure client, plus optional no-proxy and per-TLS-protocol siblings.
 * Every client starts with HttpFailureLoggingHandler. General clients may add a fixed timeout and
 * the standard resilience handler. Module clients get an infinite HttpClient timeout and a
 * resilience pipeline that owns the timeout and the retries.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Logging;
using Polly;
using TeldeVia.Core.Helpers.Networking;
using TeldeVia.Core.Networking.Diagnostics;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Registers the program's named HttpClients: the general ones (HttpClientNames) and, per
/// module, the secure and insecure clients that ModuleHttpClientResolver hands out.
/// </summary>
public static class NetworkingServiceCollectionExtensions
{
    /// <summary>The TLS policy, the client identity, the module resolver and the general clients.</summary>
    public static IServiceCollection AddWoolNetworking(this IServiceCollection services)
    {
        // Each module registration asks for these too; the general clients are added only once.
        if (services.Any(descriptor => descriptor.ServiceType == typeof(IModuleHttpClientResolver)))
        {
            // A second AddHttpClient call for the same name would append another set of handlers,
            // so any call after the first must return here.
            return services;
        }

        services.TryAddSingleton<IBadSslPolicy, BadSslPolicy>();
        services.TryAddSingleton(WoolApiClientIdentity.ForBrand(null));
        services.TryAddSingleton<IModuleHttpClientResolver, ModuleHttpClientResolver>();
        services.TryAddSingleton(_ => SmartSockets.Create());

        // Default and LocalCollector keep HttpClient's own 100 s timeout. Only the licence clients
        // and the blob data plane override it.
        AddGeneralClient(services, HttpClientNames.Default, resilient: false);
        AddGeneralClient(services, HttpClientNames.LocalCollector, resilient: false);
        AddGeneralClient(services, HttpClientNames.RemoteResilient, resilient: true);
        AddGeneralClient(services, HttpClientNames.LicenseValidationPrimary, resilient: false, timeout: TimeSpan.FromSeconds(20));
        AddGeneralClient(services, HttpClientNames.LicenseValidationFallback, resilient: false, timeout: TimeSpan.FromSeconds(20));
        AddGeneralClient(services, HttpClientNames.BlobUploadControlPlane, resilient: true);
        // Blob uploads stream large bodies; the storage SDK's own retries are off and the client
        // sets no overall timeout.
        AddGeneralClient(services, HttpClientNames.BlobUploadDataPlane, resilient: false, timeout: Timeout.InfiniteTimeSpan);
        return services;
    }

    /// <summary>The module clients of the modules that register none of their own.</summary>
    public static IServiceCollection AddDefaultModuleHttpClients(this IServiceCollection services)
    {
        services.AddModuleHttp(ModuleNames.Vmware);
        services.AddModuleHttp(ModuleNames.NetApp);
        services.AddModuleHttp(ModuleNames.PowerScale);
        return services;
    }

    /// <summary>
    /// The module's ":Secure" client (certificates checked unless the policy or the setting
    /// Networking:&lt;module&gt;:AllowInsecure allows otherwise) and ":Insecure" client (any
    /// certificate accepted; chosen by Modules:&lt;module&gt;:UseInsecure), with the siblings the
    /// options ask for.
    /// </summary>
    public static IServiceCollection AddModuleHttp(this IServiceCollection services, string moduleName, Action<ModuleHttpOptions>? configure = null)
    {
        // Checked first, so a bad name throws before anything is registered.
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleName);
        var options = new ModuleHttpOptions();
        // Options are applied before any registration, so configure sees the defaults and its
        // changes shape every client below.
        configure?.Invoke(options);
        services.AddWoolNetworking();

        var routes = new List<(string Name, bool Insecure)>();
        if (options.RegisterSecure)
        {
            routes.Add((ModuleHttpClientNames.SecureName(moduleName), false));
        }
        if (options.RegisterInsecure)
        {
            routes.Add((ModuleHttpClientNames.InsecureName(moduleName), true));
        }

        // Each base route yields itself, plus a direct twin, plus one client per protocol in
        // ModuleTlsVariantRegistration.Protocols. With both routes, both sibling kinds and two
        // protocols, that is 2 × (1 + 1 + 2) = 8 clients.
        foreach (var (name, insecure) in routes)
        {
            AddModuleClient(services, moduleName, name, insecure, options, null, direct: false);
            if (options.RegisterDirectRoute)
            {
                AddModuleClient(services, moduleName, ModuleHttpClientNames.DirectName(name), insecure, options, null, direct: true);
            }
            if (options.RegisterTlsVersionVariants)
            {
                foreach (var protocol in ModuleTlsVariantRegistration.Protocols)
                {
                    AddModuleClient(services, moduleName, ModuleHttpClientNames.TlsName(name, protocol), insecure, options, protocol, direct: false);
                }
            }
        }

        if (options.RegisterDirectRoute)
        {
            services.AddSingleton(new ModuleDirectRouteRegistration(moduleName));
        }
        if (options.RegisterTlsVersionVariants)
        {
            services.AddSingleton(new ModuleTlsVariantRegistration(moduleName));
        }
        return services;
    }

    private static void AddGeneralClient(IServiceCollection services, string name, bool resilient, TimeSpan? timeout = null)
    {
        var builder = services.AddHttpClient(name)
            .ConfigurePrimaryHttpMessageHandler(sp => HttpHandlerFactory.BuildWithScope(sp, name))
            .AddHttpMessageHandler(sp => new HttpFailureLoggingHandler(sp.GetRequiredService<ILoggerFactory>().CreateLogger("Http." + name), name));
        if (timeout is { } limit)
        {
            builder.ConfigureHttpClient(client => client.Timeout = limit);
        }
        if (resilient)
        {
            // Appended after the logging handler, so it runs inside it: its retries stay within
            // one logged call.
            builder.AddStandardResilienceHandler();
        }
    }

    private static void AddModuleClient(IServiceCollection services, string moduleName, string name, bool insecure,
        ModuleHttpOptions options, SslProtocols? protocol, bool direct)
    {
        // HandlerLifetime sets how long the factory reuses a handler chain.
        // PooledConnectionLifetime below separately caps each pooled connection.
        var builder = services.AddHttpClient(name)
            .SetHandlerLifetime(options.HandlerLifetime)
            .ConfigureHttpClient(client =>
            {
                // The resilience pipeline below owns the overall timeout.
                client.Timeout = Timeout.InfiniteTimeSpan;
                client.DefaultRequestVersion = options.RequestVersion;
                client.DefaultVersionPolicy = options.VersionPolicy;
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                // The insecure handler is built without the service provider or module name. The
                // secure one is built per module through BuildWithScope.
                var handler = insecure ? HttpHandlerFactory.BuildInsecure() : HttpHandlerFactory.BuildWithScope(sp, moduleName);
                handler.PooledConnectionLifetime = options.PooledConnectionLifetime;
                handler.MaxConnectionsPerServer = options.MaxConnectionsPerServer;
                if (options.AllowAutoRedirect is { } redirect)
                {
                    handler.AllowAutoRedirect = redirect;
                }
                // A TLS variant's protocol overrides options.EnabledSslProtocols. With neither
                // set, the handler keeps its own default protocols.
                if ((protocol ?? options.EnabledSslProtocols) is { } protocols)
                {
                    handler.SslOptions.EnabledSslProtocols = protocols;
                }
                if (direct)
                {
                    handler.UseProxy = false;
                }
                if (options.LogNegotiatedTls)
                {
                    // Wraps the validation callback the factory already set on the handler, so it
                    // must run after that callback is chosen.
                    handler.SslOptions.RemoteCertificateValidationCallback = TlsConnectionBaseline.Wrap(
                        handler.SslOptions.RemoteCertificateValidationCallback!,
                        sp.GetRequiredService<ILoggerFactory>().CreateLogger("Http." + moduleName),
                        moduleName);
                }
                return handler;
            })
            .AddHttpMessageHandler(sp => new HttpFailureLoggingHandler(
                sp.GetRequiredService<ILoggerFactory>().CreateLogger("Http." + name), name, options.RedactPathsInLogs));

        // Appended after the logging handler, so the pipeline sits inside it. Retries happen
        // within one logged call, and only the final response or exception is logged.
        builder.AddResilienceHandler(name, pipeline =>
        {
            // Long-running clients get only a total timeout and no retry.
            if (options.LongRunningOperations)
            {
                pipeline.AddTimeout(options.LongOpTotalTimeout);
                return;
            }

            // Added before the retry, so the timeout is the outer strategy: FastOpTotalTimeout
            // bounds all attempts and waits together.
            pipeline.AddTimeout(options.FastOpTotalTimeout);
            if (options.FastOpMaxRetries > 0)
            {
                // Exponential backoff from 500 ms: with three retries the base waits are 0.5 s, 1
                // s and 2 s. The request is read from the response, or from the context when an
                // exception left no response.
                pipeline.AddRetry(new HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = options.FastOpMaxRetries,
                    BackoffType = DelayBackoffType.Exponential,
                    Delay = TimeSpan.FromMilliseconds(500),
                    // A request marked send-once is never repeated here.
                    ShouldHandle = args => new ValueTask<bool>(
                        !((args.Outcome.Result?.RequestMessage ?? args.Context.GetRequestMessage())?.Options
                            .TryGetValue(ModuleHttpRegistrationExtensions.SendOnceRequestOption, out var once) == true && once)
                        && HttpClientResiliencePredicates.IsTransient(args.Outcome)),
                });
            }
        });
    }
}
