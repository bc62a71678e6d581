/*
 * Fills a dependency-injection container for the WPF desktop app through four chainable extension
 * methods, each returning the same collection. AddCoreApplicationServices binds and validates the
 * option sections and registers networking, licensing, scanning, redaction and upload services.
 * AddWpfUserInterface adds windows, dialogs and dispatching, and AddDataCollectionServices adds
 * the collectors. AddViewsAndViewModels registers every page with its view model. Several UI
 * factories resolve core services such as IScanManager and IFileService, so the core method must
 * also run before the provider is built; the order of the calls themselves does not matter for
 * those lazy lookups.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Linq;
using TeldeVia.Core;
using TeldeVia.Core.API;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Azure;
using TeldeVia.Core.Concurrency;
using TeldeVia.Core.Helpers.FileSystem;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Options;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.ArtifactIntake;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Services.Keygen;
using TeldeVia.Core.Services.Orchestration;
using TeldeVia.Core.Services.Scanning;
using TeldeVia.Core.Services.Upload;
using TeldeVia.Core.Startup;
using TeldeVia.DataCollection;
using TeldeVia.DataCollection.Compute;
using TeldeVia.DataCollection.File;
using TeldeVia.DataCollection.Storage;
using TeldeVia.DataCollection.Storage.DellEcs;
using TeldeVia.DataCollection.Storage.Netapp;
using TeldeVia.DataCollection.Storage.PowerMaxLive;
using TeldeVia.DataCollection.Storage.PowerScale;
using TeldeVia.WPF.Helpers.AutoUpdater;
using TeldeVia.WPF.Services;
using TeldeVia.WPF.Services.Contracts;
using TeldeVia.WPF.ViewModels.Controls;
using TeldeVia.WPF.ViewModels.Pages;
using TeldeVia.WPF.ViewModels.Pages.Compute;
using TeldeVia.WPF.ViewModels.Pages.Database;
using TeldeVia.WPF.ViewModels.Pages.DataProtection;
using TeldeVia.WPF.ViewModels.Pages.File;
using TeldeVia.WPF.ViewModels.Pages.HyperConverged;
using TeldeVia.WPF.ViewModels.Pages.Storage;
using TeldeVia.WPF.Views.Pages;
using TeldeVia.WPF.Views.Pages.Compute;
using TeldeVia.WPF.Views.Pages.Database;
using TeldeVia.WPF.Views.Pages.DataProtection;
using TeldeVia.WPF.Views.Pages.File;
using TeldeVia.WPF.Views.Pages.HyperConverged;
using TeldeVia.WPF.Views.Pages.Storage;
using TeldeVia.WPF.ViewModels.Windows;
using TeldeVia.WPF.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.DependencyInjection;

namespace TeldeVia.WPF.Startup;

public static class ServicesExtensions
{
    /// <summary>
    /// Brand passed to WoolApiClientIdentity.ForBrand below; internal, so other code in this
    /// assembly can read the same value.
    /// </summary>
    internal const string BuildBrand = "Pure";

    /// <summary>
    /// Binds each options class to its configuration section of the same name. ValidateOnStart
    /// makes data-annotation failures surface when the host starts rather than on the first read of
    /// the options.
    /// </summary>
    public static IServiceCollection AddCoreApplicationServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<WoolAPIsOptions>()
            .Bind(configuration.GetSection("WoolAPIs"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        services.AddOptions<KeygenOptions>()
            .Bind(configuration.GetSection("Keygen"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        services.AddOptions<SeqOptions>()
            .Bind(configuration.GetSection("Seq"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        services.AddOptions<BrandingOptions>()
            .Bind(configuration.GetSection("Branding"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        // Registered with no Bind and no validation, so no configuration section feeds it from
        // here.
        services.AddOptions<SubstitutionLogOptions>();

        services.AddOptions<WindowPlacementOptions>()
            .Bind(configuration.GetSection("WindowPlacement"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        services.AddWoolNetworking();

        // RemoveAll drops identities registered earlier. Without it, a single resolve would still
        // get the last one added, but resolving IEnumerable<WoolApiClientIdentity> would return
        // every registration.
        services.RemoveAll<WoolApiClientIdentity>();
        services.AddSingleton(WoolApiClientIdentity.ForBrand(BuildBrand));

        // Each Configure…HttpClients call below adds settings for one module's HTTP clients on top
        // of the defaults from AddDefaultModuleHttpClients.
        services.AddSingleton<IHttpClientFactoryService, HttpClientFactoryService>();
        services.AddDefaultModuleHttpClients();
        services.ConfigureEcsHttpClients();
        services.ConfigurePowerScaleHttpClients();
        services.ConfigureVMwareHttpClients();
        services.ConfigureNetAppHttpClients();
        services.ConfigurePowerMaxLiveHttpClients();

        services.AddTeldeViaAuth();
        // Four implementations share one service type. Resolving IEnumerable<IAuthenticator>
        // yields all of them in this order, while a single IAuthenticator resolve returns only the
        // last one, PowerMaxLiveAuthenticator.
        services.AddSingleton<IAuthenticator, NetAppAuthenticator>();
        services.AddSingleton<IAuthenticator, VMwareAuthenticator>();
        services.AddSingleton<IAuthenticator, PowerScaleAuthenticator>();
        services.AddSingleton<IAuthenticator, PowerMaxLiveAuthenticator>();
        // The options instance is built from fixed constructor arguments, not from configuration,
        // so changing appsettings has no effect on it.
        services.AddSingleton<Microsoft.Extensions.Options.IOptions<HttpClientWrapperOptions>>(_ =>
            Microsoft.Extensions.Options.Options.Create(new HttpClientWrapperOptions(true, "RemoteResilient")));
        // Scoped: each DI scope gets its own wrapper, while a resolve from the root provider
        // reuses one root-held instance.
        services.AddScoped<IHttpClientWrapper, HttpClientWrapper>();
        services.AddSingleton<IAPIService, APIService>();
        services.AddSingleton<ISiteInfoService, SiteInfoService>();

        services.AddArtifactIntake();

        services.AddSingleton<ILicenseManager, LicenseManager>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ILicenseServiceConfigurationRepository, LicenseServiceConfigurationRepository>();
        services.AddSingleton<ILicenseFileDataRepository, LicenseFileDataRepository>();
        services.AddSingleton<IMachineRepository, MachineRepository>();

        services.AddSingleton<JsonRepository>();
        services.AddSingleton<IFileIO, FileIO>();
        services.AddSingleton<IFileService, FileService>();

        services.AddSingleton<IScanManager, ScanManager>();
        services.AddSingleton<IFileAssessmentConcurrencyGate, FileAssessmentConcurrencyGate>();
        services.AddSingleton<ScanDirectoryManager>();
        services.AddSingleton<IScanCountService, ScanCountService>();
        services.AddSingleton<ISubstitutionLogRepository, JsonSubstitutionLogRepository>();
        services.AddSingleton<ISubstitutionLogService, SubstitutionLogService>();
        services.AddSingleton<RedactionProgressLedger>();

        // TextFileScanner is registered both behind the interface and as its concrete type.
        // Transient means each resolve builds a new scanner.
        services.AddTransient<ISensitiveInfoScanner, TextFileScanner>();
        services.AddTransient<TextFileScanner>();
        services.AddTransient<DuckDbFileScanner>();
        // The concrete substituters are registered by type so they can be resolved directly,
        // alongside the composite that serves ISensitiveInfoSubstituter.
        services.AddTransient<TextFileSubstituter>();
        services.AddTransient<DuckDbFileSubstituter>();
        services.AddTransient<ISensitiveInfoSubstituter, CompositeSensitiveInfoSubstituter>();
        services.AddTransient<IFolderScanOrchestrator, FolderScanOrchestrator>();
        // Both concrete scanners are resolved once, when this delegate is created, and handed to
        // the classifier's factory. Every call to one delegate instance works from that same pair;
        // a new resolve of the Func gets a fresh pair.
        services.AddTransient<Func<string, ISensitiveInfoScanner>>(provider =>
            ReviewArtifactClassifier.CreateScannerFactory(
                provider.GetRequiredService<TextFileScanner>(),
                provider.GetRequiredService<DuckDbFileScanner>()));
        // The string argument is ignored. Each call resolves a new composite substituter from the
        // provider that created the delegate, so a scoped provider stays captured for the
        // delegate's lifetime.
        services.AddTransient<Func<string, ISensitiveInfoSubstituter>>(provider =>
            _ => provider.GetRequiredService<ISensitiveInfoSubstituter>());

        services.AddSingleton<UploadNameClock>();
        services.AddTransient<IUploadService, UploadService>();
        services.AddTransient<IBlobStorageService, BlobStorageService>();
        services.AddSingleton<BlobService>();

        // Uses the shared static default messenger, so code that resolves IMessenger and code that
        // uses WeakReferenceMessenger.Default exchange messages on one instance. Its weak
        // references do not keep recipients alive.
        services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);

        services.AddSingleton<IAppInitState, AppInitState>();

        services.AddDuckDbRuntimeProbe();
        services.AddSqliteRuntimeProbe();

        return services;
    }

    /// <summary>
    /// Registers the shell window, wpfui navigation, snackbar and dialog services, and
    /// Windows-specific adapters for the Core UI abstractions.
    /// </summary>
    public static IServiceCollection AddWpfUserInterface(this IServiceCollection services)
    {
        // Singleton, so the container hands out one main window for its lifetime.
        services.AddSingleton<IWindow, MainWindow>();
        services.AddSingleton<MainWindowViewModel>();

        // Provides all the necessary pages and views to the NavigationView service
        services.AddNavigationViewPageProvider();

        // Services needed from wpfui.com nuget package
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<ISnackbarService, SnackbarService>();
        services.AddSingleton<IContentDialogService, ContentDialogService>();

        services.AddSingleton<IWindowPlacementService, WindowsWindowPlacementService>();
        services.AddSingleton<TeldeVia.Core.Helpers.Interfaces.IDialogService, WpfDialogService>();
        // The factory supplies the constructor arguments explicitly. They are resolved only when
        // the coordinator is first requested, so IScanManager must be registered by then, not
        // necessarily before this line.
        services.AddSingleton<ScanExitCoordinator>(sp => new ScanExitCoordinator(
            sp.GetRequiredService<IScanManager>(),
            sp.GetRequiredService<TeldeVia.Core.Helpers.Interfaces.IDialogService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ScanExitCoordinator>>()));
        services.AddSingleton<TeldeVia.Core.Helpers.Interfaces.IClipboardService, WindowsClipboardService>();
        services.AddSingleton<IApplicationLifetimeService, WpfApplicationLifetimeService>();
        services.AddSingleton<IUserNotificationService, WpfUserNotificationService>();
        // Depends on IFileService from AddCoreApplicationServices. The Core dialog and clipboard
        // interfaces are named in full to pick them out by namespace.
        services.AddSingleton<IFolderWatcherService>(sp => new FolderWatcherService(
            sp.GetRequiredService<ILogger<FolderWatcherService>>(),
            sp.GetRequiredService<TeldeVia.Core.Helpers.Interfaces.IClipboardService>(),
            sp.GetRequiredService<IFileService>(),
            sp.GetRequiredService<TeldeVia.Core.Helpers.Interfaces.IDialogService>()));

        // As with the client identity above, removing earlier registrations leaves the Windows
        // dialog service as the only one, including for IEnumerable resolves.
        services.RemoveAll<IFileDialogService>();
        services.AddSingleton<IFileDialogService, WindowsFileDialogService>();

        services.AddWpfDispatching();
        // Runs after AddWpfDispatching, so it sees the registrations that call has just made.
        DispatcherDefaults.EnsureDispatcherRegistered(services);

        // Transient: each resolve gets a new UpdateHelper.
        services.AddTransient<UpdateHelper>();

        return services;
    }

    /// <summary>
    /// Registers the per-platform collector classes as transient, so each resolve starts with no
    /// state from an earlier collection. The Add…Collector calls then add each collector's own
    /// services.
    /// </summary>
    public static IServiceCollection AddDataCollectionServices(this IServiceCollection services)
    {
        services.AddTransient<NetAppCluster>();
        services.AddTransient<PowerScaleCluster>();
        services.AddTransient<DellPowerMax>();
        services.AddTransient<VMware>();
        services.AddTransient<FileAssessment>();

        services.AddEcsCollector();
        services.AddRVToolsCollector();
        services.AddPowerScaleCollector();
        services.AddPowerMaxLiveCollector();

        return services;
    }

    /// <summary>
    /// Public entry point that forwards to the private explicit list below.
    /// </summary>
    public static IServiceCollection AddViewsAndViewModels(this IServiceCollection services)
    {
        return services.AddViewsAndViewModelsExplicit();
    }

    /// <summary>
    /// Pages and their view models are registered in pairs and all transient, so each resolve
    /// builds a new instance and no page keeps state from an earlier resolve.
    /// </summary>
    private static IServiceCollection AddViewsAndViewModelsExplicit(this IServiceCollection services)
    {
        // Transient, unlike the singleton MainWindow, so each resolve opens a separate editor
        // window with its own view model.
        services.AddTransient<MonacoWindow>();
        services.AddTransient<MonacoWindowViewModel>();

        services.AddTransient<CardActionsControlViewModel>();
        services.AddTransient<OngoingScansControlViewModel>();
        services.AddTransient<PopupViewModel>();

        services.AddTransient<DataCollectPage>();
        services.AddTransient<DataCollectViewModel>();

        services.AddTransient<DataReviewPage>();
        services.AddTransient<DataReviewViewModel>();

        services.AddTransient<DataUploadPage>();
        services.AddTransient<DataUploadViewModel>();

        services.AddTransient<TaskManagerPage>();
        services.AddTransient<TaskManagerViewModel>();

        services.AddTransient<SupportPage>();
        services.AddTransient<SupportViewModel>();
        services.AddTransient<LicensingPage>();
        services.AddTransient<LicensingViewModel>();

        services.AddTransient<ComputePage>();
        services.AddTransient<ComputeViewModel>();
        services.AddTransient<VMwarePage>();
        services.AddTransient<VMwareViewModel>();
        services.AddTransient<RVToolsPage>();
        services.AddTransient<RVToolsViewModel>();

        services.AddTransient<StoragePage>();
        services.AddTransient<StorageViewModel>();
        services.AddTransient<DellEcsPage>();
        services.AddTransient<DellEcsViewModel>();
        services.AddTransient<DellPowerScalePage>();
        services.AddTransient<DellPowerScaleViewModel>();
        services.AddTransient<DellPowerMaxPage>();
        services.AddTransient<DellPowerMaxViewModel>();
        services.AddTransient<DellPowerMaxLivePage>();
        services.AddTransient<DellPowerMaxLiveViewModel>();
        services.AddTransient<NetAppPage>();
        services.AddTransient<NetAppViewModel>();

        services.AddTransient<HyperConvergedPage>();
        services.AddTransient<HyperConvergedViewModel>();

        services.AddTransient<DataProtectionPage>();
        services.AddTransient<DataProtectionViewModel>();

        services.AddTransient<DatabasePage>();
        services.AddTransient<DatabaseViewModel>();
        services.AddTransient<OracleAWRPage>();
        services.AddTransient<OracleAWRViewModel>();

        services.AddTransient<FilePage>();
        services.AddTransient<FileViewModel>();
        // Page pairs for local and network file assessment. The FileAssessment collector that does
        // the work is registered separately in AddDataCollectionServices.
        services.AddTransient<FileAssessmentPage>();
        services.AddTransient<FileAssessmentViewModel>();
        services.AddTransient<NetworkFileAssessmentPage>();
        services.AddTransient<NetworkFileAssessmentViewModel>();

        return services;
    }
}
