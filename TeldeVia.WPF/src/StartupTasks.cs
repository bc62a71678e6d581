/*
 * Runs the application's startup sequence and logs how long each step takes, measured from
 * Stopwatch timestamps. The DuckDB probe runs to completion first, then the SQLite probe is
 * started without being awaited, and the license is validated afterwards. Only a license whose
 * validation code is VALID triggers an update check, and the resulting key, or null, is handed to
 * the application context enricher.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Keygen;
using TeldeVia.WPF.Helpers.AutoUpdater;

public class StartupTasks
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IApplicationContextEnricher _applicationContextEnricher;

    /// <summary>
    /// The enricher is resolved once here, so constructing this class throws if
    /// IApplicationContextEnricher is not registered.
    /// </summary>
    public StartupTasks(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _applicationContextEnricher = serviceProvider.GetRequiredService<IApplicationContextEnricher>();
    }

    public async Task InitializeAsync()
    {
        var initializationStartedAt = Stopwatch.GetTimestamp();
        Log.Information("StartupTasks: Initialization started.");

        var probeStartedAt = Stopwatch.GetTimestamp();
        Log.Information("StartupTasks: DuckDB runtime probe starting.");
        _serviceProvider.GetRequiredService<DuckDbRuntimeProbe>().ProbeOnStartup();
        Log.Information(
            "StartupTasks: DuckDB runtime probe completed. DurationMs={DurationMs}",
            GetElapsedMilliseconds(probeStartedAt));

        // Without a registered IHostApplicationLifetime the token falls back to
        // CancellationToken.None, so the background probe then cannot be cancelled at shutdown.
        _serviceProvider.GetRequiredService<SqliteRuntimeProbe>().StartInBackground(
            _serviceProvider.GetService<IHostApplicationLifetime>()?.ApplicationStopping ?? CancellationToken.None);

        var license = await ValidateLicenseAndCheckForUpdatesAsync();

        // A null license, or one without a License object, passes null as the key.
        _applicationContextEnricher.SetLicenseKey(license?.License?.Key);

        Log.Information(
            "StartupTasks: Initialization completed. DurationMs={DurationMs} ValidationCode={ValidationCode} RemoteFailureKind={RemoteFailureKind}",
            GetElapsedMilliseconds(initializationStartedAt),
            license?.ValidationCode,
            license?.RemoteFailureKind);
    }

    private async Task<LicenseFileData?> ValidateLicenseAndCheckForUpdatesAsync()
    {
        var licenseManager = _serviceProvider.GetRequiredService<ILicenseManager>();
        var validationStartedAt = Stopwatch.GetTimestamp();
        Log.Information("StartupTasks: Cached license validation starting.");

        LicenseFileData? license;
        try
        {
            license = await licenseManager.ValidateLicenseAsync();
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "StartupTasks: Cached license validation failed. DurationMs={DurationMs} ExceptionType={ExceptionType}",
                GetElapsedMilliseconds(validationStartedAt),
                ex.GetType().FullName);
            // Rethrowing after logging makes InitializeAsync fail too, so SetLicenseKey is never
            // called on this path.
            throw;
        }

        Log.Information(
            "StartupTasks: Cached license validation completed. DurationMs={DurationMs} ValidationCode={ValidationCode} RemoteFailureKind={RemoteFailureKind}",
            GetElapsedMilliseconds(validationStartedAt),
            license?.ValidationCode,
            license?.RemoteFailureKind);

        // A null result or any code other than VALID skips the update check, but the license is
        // still returned to the caller.
        if (license is not null && license.ValidationCode == ValidationCode.VALID)
        {
            var updateHelper = _serviceProvider.GetRequiredService<UpdateHelper>();
            updateHelper.CheckForUpdates(ignoreLabCheck: false);
        }

        return license;
    }

    /// <summary>
    /// Returns the time from the given timestamp to now, so a step that started 250 ms earlier
    /// yields about 250.0.
    /// </summary>
    private static double GetElapsedMilliseconds(long startedAt)
    {
        return Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
    }
}
