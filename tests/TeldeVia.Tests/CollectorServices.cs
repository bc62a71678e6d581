using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Concurrency;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;

namespace TeldeVia.Tests;

/// <summary>
/// What AddCoreApplicationServices registers for every collector (logging, the named and module
/// HTTP clients, sign-in, the headless dispatcher, the scan list, the scan folders), with the given
/// settings; the job adds its own registrations.
/// </summary>
internal static class CollectorServices
{
    public static ServiceProvider Build(string? insecureModule, Action<IServiceCollection> addJob, bool allowInsecure = false)
    {
        var settings = new Dictionary<string, string?>();
        if (insecureModule is not null)
        {
            // The stand-in's self-signed certificate, through the module's own setting.
            settings[$"Modules:{insecureModule}:UseInsecure"] = "true";
        }
        if (allowInsecure)
        {
            // The general setting that IBadSslPolicy starts from.
            settings["Networking:AllowInsecure"] = "true";
        }
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        services.AddTeldeViaCliLogging();
        services.AddWoolNetworking();
        services.AddDefaultModuleHttpClients();
        services.AddTeldeViaAuth();
        DispatcherDefaults.EnsureDispatcherRegistered(services);
        services.AddSingleton<IScanManager, ScanManager>();
        services.AddSingleton<ScanDirectoryManager>();
        addJob(services);
        return services.BuildServiceProvider();
    }
}
