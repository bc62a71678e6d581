using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Services.Contracts;

namespace TeldeVia.Core.ViewModels.Bases;

/// <summary>
/// The base of the scan pages' view models: the site and project the user files a scan under,
/// offered from and saved to the site configuration.
/// </summary>
public abstract partial class ScanPageViewModelBase : ObservableValidator, IDisposable
{
    protected readonly ISiteInfoService _siteInfoService;
    protected readonly IDispatcher _dispatcher;
    private readonly ILogger _siteLogger;

    [ObservableProperty]
    private string _siteTextEntered = string.Empty;

    [ObservableProperty]
    private string _projectTextEntered = string.Empty;

    /// <summary>The sites and projects used before, for the pages' pick lists.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _siteNames = Array.Empty<string>();

    [ObservableProperty]
    private IReadOnlyList<string> _projectNames = Array.Empty<string>();

    public bool IsDisposed { get; private set; }

    protected ScanPageViewModelBase(ISiteInfoService siteInfoService, ILogger logger, IDispatcher dispatcher)
    {
        _siteInfoService = siteInfoService ?? throw new ArgumentNullException(nameof(siteInfoService));
        _siteLogger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>Loads the site configuration in the background; a failure is logged.</summary>
    protected void InitializeSiteConfiguration() => _ = InitializeSiteConfigurationAsync();

    /// <summary>Fills the pick lists and the last site and project used.</summary>
    protected async Task InitializeSiteConfigurationAsync()
    {
        try
        {
            var config = await _siteInfoService.LoadConfigurationAsync().ConfigureAwait(false);
            await _dispatcher.RunAsync(() =>
            {
                SiteNames = config.SiteNames;
                ProjectNames = config.ProjectNames;
                SiteTextEntered = config.LastSite ?? string.Empty;
                ProjectTextEntered = config.LastProject ?? string.Empty;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _siteLogger.LogError(ex, "Failed to load the site configuration");
        }
    }

    /// <summary>Adds the entered site and project to the lists and saves them as the last used.</summary>
    protected async Task UpdateAndSaveSiteConfigurationAsync(CancellationToken cancellationToken = default)
    {
        var site = SiteTextEntered?.Trim() ?? string.Empty;
        var project = ProjectTextEntered?.Trim() ?? string.Empty;
        var config = await _siteInfoService.LoadConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var updated = config.WithUpdatedLists(site, project) with { LastSite = site, LastProject = project };
        await _siteInfoService.SaveConfigurationAsync(updated, cancellationToken).ConfigureAwait(false);
        await _dispatcher.RunAsync(() =>
        {
            SiteNames = updated.SiteNames;
            ProjectNames = updated.ProjectNames;
        }).ConfigureAwait(false);
    }

    public virtual void Dispose()
    {
        IsDisposed = true;
    }
}
