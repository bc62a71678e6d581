using TeldeVia.Core.Helpers;
using TeldeVia.Core.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace TeldeVia.Core.Logging;

public static class LoggingServiceCollectionExtensions
{
    /// <summary>
    /// Adds TeldeVia logging with Serilog to the service collection.
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configuration">Configuration</param>
    /// <param name="hostType">Host type (WPF or CLI)</param>
    /// <param name="enrichers">Optional Serilog enrichers (e.g., license key)</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddTeldeViaLogging(
        this IServiceCollection services,
        IConfiguration configuration,
        TeldeViaHostType hostType = TeldeViaHostType.WPF,
        params ILogEventEnricher[] enrichers)
    {
        // Configure Seq options
        services.Configure<SeqOptions>(configuration.GetSection("Seq"));

        // Path to WPF settings JSON — used to determine the Seq sink level at startup
        var logDirectory = ApplicationPaths.LogsPath;

        // Load settings before creating the Serilog sink.
        // A missing file enables log sharing; an unreadable one keeps it off.
        var loggingEnabled = LoadSeqSettingForStartup(logDirectory);

        // A dynamic level switch allows existing Serilog sinks to be
        // raised/lowered at runtime while the application is running.
        var sharedSeqLevelSwitch = new LoggingLevelSwitch(
            loggingEnabled
                ? LogEventLevel.Information
                : LevelAlias.Off);

        // Registered as the same instance the Seq sink holds, so changing its level through DI
        // changes what Seq receives.
        services.AddSingleton(sharedSeqLevelSwitch);

        // Singleton batched file sink - handles routing to ScanDirectory-specific files.
        // Registered separately so it can be resolved to close per-scan files.
        var batchedFileSink = new BatchedFileSink(
            "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] [{ScanId}] {Message:lj}{NewLine}{Exception}");
        // The same instance that the Serilog pipeline writes to, so CloseFile through DI affects
        // live output.
        services.AddSingleton(batchedFileSink);

        // Register the standardised logging service that owns scan lifecycle logging.
        services.AddSingleton<StandardizedLoggingService>();

        // Flush and close Serilog when the host shuts down.
        services.AddSingleton<IHostedService>(sp =>
            new DelegatingHostedService(() => Log.CloseAndFlush())
        );

        // Create and configure Serilog
        services.AddLogging(loggingBuilder =>
        {
            // Removes the default providers so events reach only Serilog and are not written
            // twice.
            loggingBuilder.ClearProviders();

            // --- Suppress Runtime Noise ---
            // Microsoft.Extensions.Http.Resilience is very verbose at Information level.
            // Suppress at Warning while still allowing actual request warnings/errors through.
            loggingBuilder.AddFilter("Microsoft.Extensions.Http.Resilience", LogLevel.Warning);

            // Get Seq options from configuration (strict)
            var seqOptions = configuration.GetSection("Seq").Get<SeqOptions>() ?? new SeqOptions();

            // Override with JSON config if present (backward compatibility)
            ApplySeqOverrides(seqOptions, logDirectory);

            // Create Serilog logger with enrichers
            var serilogConfigBuilder = new LoggerConfiguration();

            // Configure Serilog based on host type
            ConfigureLoggerForHostType(serilogConfigBuilder, hostType, seqOptions, sharedSeqLevelSwitch, batchedFileSink, enrichers);

            // Built inside the AddLogging callback, so the logger exists only once the logging
            // setup runs.
            var serilogLogger = serilogConfigBuilder.CreateLogger();

            // Set Serilog as the global logger
            Log.Logger = serilogLogger;

            // Add Serilog to the logging builder
            loggingBuilder.AddSerilog(serilogLogger, dispose: true);
        });

        return services;
    }

    /// <summary>
    /// Adds TeldeVia CLI logging with Serilog to the service collection.
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="verbose">Whether to enable verbose (Debug) logging</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddTeldeViaCliLogging(this IServiceCollection services, bool verbose = false)
    {
        // Empty options; ConfigureLoggerForHostType only reads Seq under WPF and Service.
        services.Configure<SeqOptions>(options => { });

        // Seq sink is switched off under CLI (unlike the user-controlled switch on WPF).
        var sharedSeqLevelSwitch = new LoggingLevelSwitch(LevelAlias.Off);

        // Off, and never attached to a Seq sink under CLI; registered so DI consumers that expect
        // the switch still resolve.
        services.AddSingleton(sharedSeqLevelSwitch);

        var batchedFileSink = new BatchedFileSink(
            "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] [{ScanId}] {Message:lj}{NewLine}{Exception}");
        services.AddSingleton(batchedFileSink);

        services.AddSingleton<StandardizedLoggingService>();

        services.AddLogging(loggingBuilder =>
        {
            loggingBuilder.ClearProviders();
            loggingBuilder.AddFilter("Microsoft.Extensions.Http.Resilience", LogLevel.Warning);

            // CLI: debug if verbose was requested, otherwise information
            var level = verbose ? LogEventLevel.Debug : LogEventLevel.Information;

            // MinimumLevel.Information() inside ConfigureLoggerForHostType would win over this
            // level, so it is set again once the host configuration is done.
            var config = new LoggerConfiguration()
                .MinimumLevel.Is(level);

            // ConfigureCliLogging adds the console sink here.
            ConfigureLoggerForHostType(config, TeldeViaHostType.CLI, new SeqOptions(), sharedSeqLevelSwitch, batchedFileSink);
            config.MinimumLevel.Is(level);

            var serilogLogger = config.CreateLogger();
            Log.Logger = serilogLogger;
            loggingBuilder.AddSerilog(serilogLogger, dispose: true);
        });

        return services;
    }

    /// <summary>
    /// Adds TeldeVia Service logging with Serilog (Console + Optional Seq).
    /// </summary>
    public static IServiceCollection AddTeldeViaServiceLogging(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Resolves to the three-parameter overload, so the service host also gets an
        // ApplicationContextEnricher.
        return services.AddTeldeViaLogging(configuration, TeldeViaHostType.Service);
    }

    /// <summary>
    /// Configures Serilog settings based on host type.
    /// </summary>
    private static void ConfigureLoggerForHostType(
        LoggerConfiguration loggerConfiguration,
        TeldeViaHostType hostType,
        SeqOptions seqOptions,
        LoggingLevelSwitch sharedSeqLevelSwitch,
        BatchedFileSink batchedFileSink,
        params ILogEventEnricher[] enrichers)
    {
        // Base configuration with common settings
        _ = loggerConfiguration
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Extensions.Http.Resilience", LogEventLevel.Warning)
            .MinimumLevel.Override("Polly", LogEventLevel.Error)
            // Suppress the "Handler LifetimeTimer expired" noise that surfaces when a
            // resilience handler rotates — fired by the Http.Resilience pipeline above.
            .MinimumLevel.Override("System.Net.Http.HttpClient", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .Enrich.WithMachineName()
            .Enrich.WithProperty("Application", $"TeldeVia.{hostType}")
            .Enrich.WithProperty("HostType", hostType.ToString());

        // Wrap the per-scan file sink in an Async wrapper with a 10 000-event buffer,
        // so slow file writes cannot stall the caller of Log.Information().
        loggerConfiguration.WriteTo.Async(a =>
        {
            // Route each event to the per-scan file.
            // Redacted strips sensitive data from all written log entries.
            a.Map("ScanDirectory", (scanDir, cfg) =>
                cfg.Redacted(writeTo => writeTo.Sink(batchedFileSink)));
        }, bufferSize: 10000);

        // Apply enrichers passed from host wiring
        foreach (var enricher in enrichers)
        {
            // Host enrichers are added once the sinks are set up, but Serilog still runs every
            // enricher before any sink.
            loggerConfiguration.Enrich.With(enricher);
        }

        // Host-specific configuration
        switch (hostType)
        {
            case TeldeViaHostType.WPF:
                ConfigureWpfLogging(loggerConfiguration, seqOptions, sharedSeqLevelSwitch);
                break;

            case TeldeViaHostType.CLI:
                ConfigureCliLogging(loggerConfiguration);
                break;

            case TeldeViaHostType.Service:
                ConfigureServiceLogging(loggerConfiguration, seqOptions);
                break;

            // Test hosts get the same console-only output as CLI.
            case TeldeViaHostType.Test:
                // Test: Console only
                ConfigureCliLogging(loggerConfiguration);
                break;
        }
    }

    /// <summary>
    /// WPF logging: a daily rolling file in the logs folder plus optional Seq.
    /// The shared level switch lets the user's saved setting raise/lower the Seq sink at runtime.
    /// </summary>
    private static void ConfigureWpfLogging(
        LoggerConfiguration loggerConfiguration,
        SeqOptions seqOptions,
        LoggingLevelSwitch sharedSeqLevelSwitch)
    {
        // Always start a new log file at application startup.
        var logDirectory = ApplicationPaths.LogsPath;
        Directory.CreateDirectory(logDirectory);

        // A timestamp to the second in the name means each launch starts a fresh file; rolling and
        // the 7-file limit then act on that name.
        var logFile = Path.Combine(logDirectory, $"TeldeVia_{DateTime.Now:yyyyMMdd_HHmmss}.log");

        // File size capped at 100,000,000 bytes, about 95 MB per file.
        loggerConfiguration.WriteTo.Async(a =>
        {
            a.Sink(SensitiveDataRedactingSink.Create(writeTo =>
                writeTo.File(
                    logFile,
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 100000000,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7)));
        }, bufferSize: 10000);

        // Seq (if configured)
        if (!string.IsNullOrEmpty(seqOptions.Url))
        {
            // Only configuration errors raised while setting up are caught; delivery failures at
            // runtime happen later, outside this try.
            try
            {
                loggerConfiguration.WriteTo.Async(a =>
                {
                    a.Sink(SensitiveDataRedactingSink.Create(writeTo =>
                        writeTo.Seq(
                            serverUrl: seqOptions.Url,
                            batchPostingLimit: 1000,
                            apiKey: seqOptions.ApiKey,
                            controlLevelSwitch: sharedSeqLevelSwitch)));
                }, bufferSize: 10000);
            }
            catch (Exception ex)
            {
                // Log.Logger at this point is still the logger from before this one is built, so
                // this warning may not go to any of these sinks.
                Log.Warning(ex,
                    "Failed to initialize Seq sink at {SeqUrl}. Continuing without centralized logging.",
                    seqOptions.Url);
            }
        }
    }

    /// <summary>
    /// CLI logging: Console only (no file logging).
    /// </summary>
    private static void ConfigureCliLogging(LoggerConfiguration loggerConfiguration)
    {
        LogOnlyEvents.WriteToUserConsole(loggerConfiguration, console =>
            console.Sink(SensitiveDataRedactingSink.Create(writeTo =>
                writeTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"))));
    }

    /// <summary>
    /// Service logging: Console + Optional Seq.
    /// </summary>
    private static void ConfigureServiceLogging(
        LoggerConfiguration loggerConfiguration,
        SeqOptions seqOptions)
    {
        // Console (SystemD/Docker friendly format)
        loggerConfiguration.WriteTo.Sink(SensitiveDataRedactingSink.Create(writeTo =>
            writeTo.Console(
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {Message:lj}{NewLine}{Exception}")));

        // Seq (if configured)
        if (!string.IsNullOrEmpty(seqOptions.Url))
        {
            try
            {
                // Unlike WPF, this Seq sink has no level switch or async wrapper, so it always
                // runs at the logger minimum.
                loggerConfiguration.WriteTo.Sink(SensitiveDataRedactingSink.Create(writeTo =>
                    writeTo.Seq(
                        serverUrl: seqOptions.Url,
                        batchPostingLimit: 1000,
                        apiKey: seqOptions.ApiKey)));
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "Failed to initialize Seq sink at {SeqUrl} for service. Continuing without centralized logging.",
                    seqOptions.Url);
            }
        }
    }

    /// <summary>
    /// Reads the WPF settings JSON to determine whether Seq logging is enabled.
    /// Determines the initial LoggingLevelSwitch level at startup.
    /// </summary>
    internal static bool LoadSeqSettingForStartup(string logDirectory)
    {
        var state = SeqSettingsFile.Load(logDirectory, out var settings);
        if (state == SeqSettingsFileState.Missing)
        {
            return true;
        }

        if (state == SeqSettingsFileState.Loaded)
        {
            // Either flag on its own turns sharing on.
            return settings?.LogToSeq == true || settings?.Enabled == true;
        }

        // Written before Serilog is set up, so this may go to a logger that was never configured.
        Log.Warning(
            "Log sharing settings in {LogDirectory} could not be read; keeping log sharing off.",
            logDirectory);
        return false;
    }

    private static void ApplySeqOverrides(SeqOptions seqOptions, string logDirectory)
    {
        // A missing or unreadable file leaves the configured options as they are.
        if (!SeqSettingsFile.TryLoad(logDirectory, out InsightsSettings? uiSettings) || uiSettings is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(uiSettings.SeqUrl))
        {
            var originalUrl = seqOptions.Url;
            seqOptions.Url = uiSettings.SeqUrl;
            // The URL change is logged only when the value really changes, ignoring case; the
            // value itself is always replaced.
            if (!string.Equals(originalUrl, seqOptions.Url, StringComparison.OrdinalIgnoreCase))
            {
                SelfLog.WriteLine(
                    $"[Logging Bootstrap] Seq URL overridden: {originalUrl ?? "(not set)"} -> {seqOptions.Url}");
            }
        }

        if (!string.IsNullOrWhiteSpace(uiSettings.ApiKey))
        {
            var hadExistingKey = !string.IsNullOrWhiteSpace(seqOptions.ApiKey);
            seqOptions.ApiKey = uiSettings.ApiKey;
            // Only whether a key was set is logged, never the key text.
            SelfLog.WriteLine(
                $"[Logging Bootstrap] Seq API key overridden (was {(hadExistingKey ? "set" : "empty")})");
        }
    }

    /// <summary>
    /// Adds TeldeVia logging with Serilog to the service collection.
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configuration">Configuration</param>
    /// <param name="hostType">Host type (WPF or CLI)</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddTeldeViaLogging(
        this IServiceCollection services,
        IConfiguration configuration,
        TeldeViaHostType hostType = TeldeViaHostType.WPF)
    {
        // Create shared ApplicationContextEnricher instance
        var applicationContextEnricher = new ApplicationContextEnricher();

        // Register it as singleton for runtime property injection
        services.AddSingleton<IApplicationContextEnricher>(applicationContextEnricher);

        // Delegate to main method, passing the enricher as a Serilog enricher
        return services.AddTeldeViaLogging(
            configuration,
            hostType,
            applicationContextEnricher);
    }
}
