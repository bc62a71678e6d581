/*
 * Registers DefaultAuthenticatorResolver as the singleton IAuthenticatorResolver, so it is built
 * once from the IAuthenticator registrations; returns the services for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.FileSystem;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Services;

namespace TeldeVia.Core.Auth;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTeldeViaAuth(this IServiceCollection services)
    {
        services.AddSingleton<IAuthenticatorResolver, DefaultAuthenticatorResolver>();
        return services;
    }
}
