/*
 * Builds the generic host: default host configuration plus a JSON file embedded in the entry
 * assembly, then logging, the hosted startup services, and core, data collection and WPF view
 * registrations. Any failure throws from Create, which App's constructor reports as a fatal host
 * creation error.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.IO;
using System.Reflection;
using System.Text;
using TeldeVia.Core.Logging;
using TeldeVia.WPF.Services;
using TeldeVia.WPF.Startup;

namespace TeldeVia.WPF
{
    public static class AppHost
    {
        public static IHost Create(string[] args) => Host
         .CreateDefaultBuilder(args)
         .ConfigureAppConfiguration(c =>
         {

             var assembly = Assembly.GetEntryAssembly();
             // Without an entry assembly the embedded settings cannot be found, so host creation
             // fails.
             if (assembly is null)
             {
                 var msg = "Failed to get entry assembly.";
                 Log.Error(msg);
                 throw new InvalidOperationException(msg);
             }

             // Added after the default sources, so its keys override same-named keys from
             // appsettings files, environment variables and command-line arguments.
             LoadEmbeddedConfiguration("TeldeVia.WPF.appsettings.Production.json");

             void LoadEmbeddedConfiguration(string resourceName)
             {
                 using var stream = assembly.GetManifestResourceStream(resourceName);
                 if (stream is not null)
                 {

                     using var reader = new StreamReader(stream);
                     var jsonContent = reader.ReadToEnd();
                     // Copied into a MemoryStream because the resource stream is disposed when
                     // this function returns, while the JSON source reads its stream later during
                     // Build.
                     c.AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(jsonContent)));
                 }
                 else
                 {
                     var msg = $"Failed to load configuration resource: {resourceName}";
                     Log.Error(msg);
                     throw new InvalidOperationException(msg);
                 }
             }
         })
         .ConfigureServices((context, services) =>
         {

             services.AddTeldeViaLogging(context.Configuration, TeldeViaHostType.WPF);
             // Hosted services start in registration order when App calls StartAsync.
             services.AddHostedService<ApplicationHostService>();
             services.AddHostedService<StartupTasksService>();
             services.AddTransient<StartupTasks>();

             services.AddCoreApplicationServices(context.Configuration);
             services.AddDataCollectionServices();

             services.AddWpfUserInterface();
             services.AddViewsAndViewModels();
         }).Build();
    }
}
