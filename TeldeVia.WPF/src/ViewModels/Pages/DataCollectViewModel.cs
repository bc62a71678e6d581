/*
 * Backs the data-collection page with a fixed set of navigation cards, two child view models for
 * card actions and ongoing scans, and a click command that navigates. On construction it creates
 * both children around the same scan manager, reads the license file data, and replaces the card
 * list with whatever NavigationCardHelper.UpdateNavigationCards returns for that data. A card
 * click turns its string parameter into a page type with NameToPageTypeConverter and hands that to
 * the navigation service. Dispose passes disposal on to the two children this instance created.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using Wpf.Ui;
using Wpf.Ui.Controls;
using TeldeVia.WPF.Helpers;
using TeldeVia.WPF.Helpers.Converters;
using TeldeVia.WPF.Models;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.ViewModels.Pages;

public partial class DataCollectViewModel : ObservableObject, IDisposable
{
    private readonly INavigationService _navigationService;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ILogger<DataCollectViewModel> _logger;
    /// <summary>
    /// Built inside the constructor, not injected, so this class owns its lifetime and disposes it
    /// in Dispose.
    /// </summary>
    private readonly CardActionsControlViewModel _cardActionsControlViewModel;
    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

    /// <summary>
    /// Exposed read-only so the page's child controls can bind to the view models created here.
    /// </summary>
    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

    public DataCollectViewModel(
        INavigationService navigationService,
        ILicenseFileDataRepository licenseFileDataRepository,
        ILogger<DataCollectViewModel> logger,
        IScanManager scanManager,
        IScanCountService scanCountService)
    {
        _navigationService = navigationService;
        _licenseFileDataRepository = licenseFileDataRepository;
        _logger = logger;

        // Both children get the same scanManager instance, so scans started through the card
        // actions and scans shown as ongoing use one shared manager; the card actions child also
        // gets the navigation service and the scan count service.
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        // Field initializers run before the constructor body, so NavigationCards still holds the
        // full default list when it is passed in here.
        var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
        // Assigning through the generated property rather than the field raises PropertyChanged,
        // so bound views pick up the updated collection.
        NavigationCards = NavigationCardHelper.UpdateNavigationCards(NavigationCards, licenseFileData);

        _logger.LogDebug("DataCollectViewModel Accessed");
    }

    /// <summary>
    /// The toolkit drops the On prefix and generates CardClickCommand, which passes its command
    /// parameter as the string below.
    /// </summary>
    [RelayCommand]
    private void OnCardClick(string? parameter)
    {
        // A null, empty or whitespace parameter does nothing instead of reaching the converter.
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        // The converter maps the name to a page type; a name it does not recognise gives null, and
        // the click is then ignored without error.
        var pageType = NameToPageTypeConverter.Convert(parameter);
        if (pageType == null)
        {
            return;
        }

        _navigationService.Navigate(pageType);
    }

    /// <summary>
    /// Only the two child view models are disposed; the injected services and the repository are
    /// left alone.
    /// </summary>
    public void Dispose()
    {
        _cardActionsControlViewModel?.Dispose();
        _ongoingScansControlViewModel?.Dispose();
    }

    /// <summary>
    /// Generates the observable NavigationCards property; this default list is what the constructor
    /// passes, with the license data, to the helper.
    /// </summary>
    [ObservableProperty]
    private ICollection<NavigationCard> _navigationCards = new ObservableCollection<NavigationCard>()
    {
        new()
        {
            // Name and Description are display text, Icon is a WPF UI symbol, and Link is the name
            // string kept for the card; only the PowerMax via Unisphere REST card also sets an
            // EntitlementCode, which reaches the license-based update along with every other card.
            Name = "Cohesity",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Cohesity Assessment",
            Link = "Cohesity"
        },
        new()
        {
            Name = "Dell ECS",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Dell ECS Assessment",
            Link = "DellECS"
        },
        new()
        {
            Name = "Dell PowerScale",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Dell PowerScale Assessment",
            Link = "DellPowerScale"
        },
        new()
        {
            Name = "Dell PowerMax",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "PowerMax from SYMCLI files",
            Link = "DellPowerMax"
        },
        new()
        {
            Name = "Dell PowerMax Live",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "PowerMax via Unisphere REST",
            Link = "DellPowerMaxLive",
            EntitlementCode = "DellPowerMaxLive"
        },
        new()
        {
            Name = "Dell Power Protect",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Dell Power Protect Assessment",
            Link = "Dell Power Protect"
        },
        new()
        {
            Name = "Dell Unity",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Dell Unity Assessment",
            Link = "DellUnity"
        },
        new()
        {
            Name = "Dell VNX",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Dell VNX Assessment",
            Link = "DellVNX"
        },
        new()
        {
            Name = "Dell XtremIO",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Dell XtremIO Assessment",
            Link = "DellXtremIO"
        },
        new()
        {
            Name = "NetApp",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "NetApp Assessment",
            Link = "NetApp"
        },
        new()
        {
            Name = "Nimble",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Nimble Assessment",
            Link = "Nimble"
        },
        new()
        {
            Name = "Pure",
            Icon = SymbolRegular.ArchiveOff24,
            Description = "Pure Assessment",
            Link = "Pure"
        },
        new()
        {
            Name = "Nutanix",
            Icon = SymbolRegular.ArchiveMultiple24,
            Description = "Nutanix Assessment",
            Link = "Nutanix"
        },
        new()
        {
            Name = "File Mapped Drive",
            Icon = SymbolRegular.Document24,
            Description = "File Assessment",
            Link = "FileAssessment"
        },
        new()
        {
            Name = "File SMB Mount",
            Icon = SymbolRegular.Document24,
            Description = "SMB File Assessment",
            Link = "NetworkFileAssessment"
        },
        new()
        {
            Name = "Compressability Analyzer",
            Icon = SymbolRegular.Document24,
            Description = "Compressability Assessment",
            Link = "Compression"
        },
        new()
        {
            Name = "Veeam",
            Icon = SymbolRegular.Library48,
            Description = "Veeam Assessment",
            Link = "Veeam"
        },
        new()
        {
            Name = "NetBackup",
            Icon = SymbolRegular.Library48,
            Description = "NetBackup Assessment",
            Link = "NetBackup"
        },
        new()
        {
            Name = "Commvault",
            Icon = SymbolRegular.Library48,
            Description = "Commvault Assessment",
            Link = "Commvault"
        },
        new()
        {
            Name = "Oracle RMAN",
            Icon = SymbolRegular.AnimalCatPaw24,
            Description = "Oracle RMAN Assessment",
            Link = "OracleRMAN"
        },
        new()
        {
            Name = "Dell PowerProtect",
            Icon = SymbolRegular.Library48,
            Description = "Dell PowerProtect Assessment",
            Link = "PowerProtect"
        },
        new()
        {
            Name = "Microsoft SQL Server",
            Icon = SymbolRegular.AnimalCatPaw24,
            Description = "Microsoft SQL Server Assessment",
            Link = "SQL"
        },
        new()
        {
            Name = "Oracle AWR",
            Icon = SymbolRegular.AnimalCatPaw24,
            Description = "Oracle AWR Assessment",
            Link = "OracleAWR"
        },
        new()
        {
            Name = "VMware",
            Icon = SymbolRegular.ComputerProhibited24,
            Description = "VMware Assessment",
            Link = "VMware"
        },
        new()
        {
            Name = "Hyper-V",
            Icon = SymbolRegular.ComputerProhibited24,
            Description = "Hyper-V Assessment",
            Link = "HyperV"
        },
        new()
        {
            Name = "RVTools",
            Icon = SymbolRegular.ComputerProhibited24,
            Description = "RVTools Assessment",
            Link = "RVTools"
        }
    };
}
