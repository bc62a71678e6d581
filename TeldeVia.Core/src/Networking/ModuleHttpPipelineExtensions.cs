using System.Net.Http;
using System.Security.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Http.Resilience;
using System;
using System.Collections.Generic;
using System.Linq;
using TeldeVia.Core.Networking.Diagnostics;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Helper extensions to attach custom delegating handlers (e.g. rate-limiting) onto module HttpClients.
/// </summary>
public static class ModuleHttpPipelineExtensions
{
    /// <summary>
    /// Adds one or more <see cref="DelegatingHandler"/> instances to the secure, insecure, direct and
    /// TLS-pinned HttpClient variants for the supplied module. A handler type already present in a
    /// pipeline is not added again.
    /// </summary>
    public static IServiceCollection AddModuleHttpHandlers(
        this IServiceCollection services,
        string moduleName,
        params Func<IServiceProvider, DelegatingHandler>[] handlerFactories)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (string.IsNullOrWhiteSpace(moduleName))
            throw new ArgumentException("moduleName cannot be null or whitespace.", nameof(moduleName));

        // With null or empty factories nothing is registered and no PostConfigure is added.
        if (handlerFactories is null || handlerFactories.Length == 0)
            return services;

        // Eight names are configured (2 base, 2 direct, 4 TLS-pinned), whether or not the module
        // registered those variants.
        Configure(services, ModuleHttpClientNames.SecureName(moduleName), handlerFactories);
        Configure(services, ModuleHttpClientNames.InsecureName(moduleName), handlerFactories);

        // The ":Direct" siblings share the same handler chain, so a single request can be placed on
        // either route via ModuleHttpClientResolver.UseDirectRoute.
        Configure(services, ModuleHttpClientNames.DirectName(ModuleHttpClientNames.SecureName(moduleName)), handlerFactories);
        Configure(services, ModuleHttpClientNames.DirectName(ModuleHttpClientNames.InsecureName(moduleName)), handlerFactories);

        // TLS-version-pinned variants (Tls12/Tls13) of both routes.
        foreach (var protocol in ModuleTlsVariantRegistration.Protocols)
        {
            Configure(services, ModuleHttpClientNames.TlsName(ModuleHttpClientNames.SecureName(moduleName), protocol), handlerFactories);
            Configure(services, ModuleHttpClientNames.TlsName(ModuleHttpClientNames.InsecureName(moduleName), protocol), handlerFactories);
        }

        return services;
    }

    /// <summary>
    /// Adds the handlers to the pipeline of the named client.
    /// </summary>
    private static void Configure(
        IServiceCollection services,
        string clientName,
        IReadOnlyList<Func<IServiceProvider, DelegatingHandler>> factories)
    {
        // PostConfigure runs after the Configure actions for this name, so handlers added at
        // registration are already in AdditionalHandlers when this action runs.
        services.PostConfigure<HttpClientFactoryOptions>(clientName, options =>
        {
            options.HttpMessageHandlerBuilderActions.Add(builder =>
            {
                var handlers = builder.AdditionalHandlers;

                // Insert custom handlers right after any HttpFailureLoggingHandler, falling back to the
                // start of the list when absent.
                var insertIndex = -1;
                for (var i = 0; i < handlers.Count; i++)
                {
                    if (handlers[i] is HttpFailureLoggingHandler)
                    {
                        insertIndex = i;
                        break;
                    }
                }
                // Example: a logging handler at index 2 gives insertion at 3. If none is found the
                // index is 0, which makes the custom handlers outermost.
                var index = insertIndex >= 0 ? insertIndex + 1 : 0;

                foreach (var factory in factories)
                {
                    // The factory runs on every pipeline build, including each rebuild after the
                    // handler lifetime ends, so it must return a fresh instance.
                    var handler = factory(builder.Services);
                    if (handler is null)
                        continue;

                    if (HasHandlerType(handlers, handler.GetType()))
                    {
                        // A duplicate is disposed because it never enters the pipeline. An earlier
                        // factory in the same call can make a later one of the same type a
                        // duplicate.
                        handler.Dispose();
                        continue;
                    }

                    // The post-increment keeps factory order: the first factory's handler sits
                    // outside the second's.
                    handlers.Insert(index++, handler);
                }
            });
        });
    }

    private static bool HasHandlerType(IList<DelegatingHandler> handlers, Type handlerType)
        => handlers.Any(h => h.GetType() == handlerType);
}
