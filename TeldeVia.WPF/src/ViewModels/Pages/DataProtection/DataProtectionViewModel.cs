/*
 * Shows the data protection assessment cards for four backup products and opens the page for
 * whichever card is clicked. The scan manager and scan count service passed in are not kept as
 * fields; they go straight into the two child control view models built here, which this class
 * later disposes. Once the children exist, license data is read once and NavigationCardHelper's
 * result replaces the default card list. Card clicks map the name to a page type and navigate, and
 * names with no matching page are ignored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using TeldeVia.WPF.Models;
using TeldeVia.WPF.ViewModels.Controls;
using TeldeVia.WPF.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Wpf.Ui;
using Wpf.Ui.Controls;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Models;
using TeldeVia.WPF.Helpers;
using TeldeVia.WPF.Helpers.Converters;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.DataProtection;

public partial class DataProtectionViewModel : ObservableObject, IDisposable
{
    private readonly INavigationService _navigationService;
    private readonly IMessenger _messenger;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ILogger<DataCollectViewModel> _logger;
    private readonly CardActionsControlViewModel _cardActionsControlViewModel;
    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;
    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

    /// <summary>
    /// Starting set of four cards. Link is a short key distinct from the display Name, for example
    /// "PowerProtect" for the "Dell PowerProtect" card.
    /// </summary>
    [ObservableProperty]
    private ICollection<NavigationCard> _navigationCards = new ObservableCollection<NavigationCard>
    {
        new NavigationCard { Name = "Veeam", Icon = SymbolRegular.Database16, Description = "Veeam Assessment", Link = "Veeam" },
        new NavigationCard { Name = "NetBackup", Icon = SymbolRegular.Database16, Description = "NetBackup Assessment", Link = "NetBackup" },
        new NavigationCard { Name = "Commvault", Icon = SymbolRegular.Database16, Description = "Commvault Assessment", Link = "Commvault" },
        new NavigationCard { Name = "Dell PowerProtect", Icon = SymbolRegular.Database16, Description = "Dell PowerProtect Assessment", Link = "PowerProtect" },
    };

    public DataProtectionViewModel(INavigationService navigationService, 
        IMessenger messenger, 
        ILicenseFileDataRepository licenseFileDataRepository, 
        ILogger<DataCollectViewModel> logger,
        IScanManager scanManager,
        IScanCountService scanCountService)
    {
        _navigationService = navigationService;
        _messenger = messenger;
        _licenseFileDataRepository = licenseFileDataRepository;
        _logger = logger;
        // Both children are built here rather than injected, so this view model owns them and
        // Dispose is where they are released.
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);
        
        // Runs after the field initializer, so the helper sees all four default cards together
        // with the license data. Assigning its result through the generated property notifies
        // bindings.
        var licenseFiledata = _licenseFileDataRepository.GetLicenseFileData();
        NavigationCards = NavigationCardHelper.UpdateNavigationCards(NavigationCards, licenseFiledata);
        _logger.LogInformation("DataProtectionViewModel Accessed");
    }

    [RelayCommand]
    private void OnCardClick(string parameter)
    {
        // Whitespace-only names are rejected as well as empty ones, so the converter is never
        // called with them.
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        Type? pageType = NameToPageTypeConverter.Convert(parameter);

        if (pageType == null)
        {
            return; // Handle invalid parameter
        }

        _navigationService.Navigate(pageType);
    }
    /// <summary>
    /// The null-conditional calls are defensive only, since the constructor assigns both fields
    /// unconditionally.
    /// </summary>
    public void Dispose()
    {
        _cardActionsControlViewModel?.Dispose();
        _ongoingScansControlViewModel?.Dispose();
    }
}
