/*
 * Presents the compute assessment cards and opens the page for whichever card is clicked. The
 * constructor builds two child control view models from the injected navigation and scan services.
 * It then reads license data once and lets NavigationCardHelper rework the default cards, and the
 * collection the helper returns replaces the bound list. A click turns the card name into a page
 * type through NameToPageTypeConverter and navigates there, and Dispose releases the two child
 * view models.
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

namespace TeldeVia.WPF.ViewModels.Pages.Compute;

public partial class ComputeViewModel : ObservableObject, IDisposable
{
    private readonly INavigationService _navigationService;
    private readonly IMessenger _messenger;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ILogger<DataCollectViewModel> _logger;
    private readonly IScanManager _scanManager;
    private readonly IScanCountService _scanCountService;
    private readonly CardActionsControlViewModel _cardActionsControlViewModel;
    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;
    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

    /// <summary>
    /// The toolkit generates a NavigationCards property from this field that raises change
    /// notification on assignment. The initializer only supplies the starting cards, which the
    /// constructor reassigns after license filtering. Link keeps a key separate from the display
    /// Name, as with "HyperV" for "Hyper-V".
    /// </summary>
    [ObservableProperty]
    private ICollection<NavigationCard> _navigationCards = new ObservableCollection<NavigationCard>
    {
        new NavigationCard { Name = "VMware", Icon = SymbolRegular.Server16, Description = "VMware Assessment", Link = "VMware" },
        new NavigationCard { Name = "Hyper-V", Icon = SymbolRegular.Server16, Description = "Hyper-V Assessment", Link = "HyperV" },
        new NavigationCard { Name = "RVTools", Icon = SymbolRegular.Server16, Description = "RVTools Assessment", Link = "RVTools" },
    };

    public ComputeViewModel(INavigationService navigationService,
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
        _scanManager = scanManager;
        _scanCountService = scanCountService;
        // Both child view models are created per page instance rather than injected, so this class
        // owns them and must release them in Dispose.
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        // Read once at construction, and nothing in this class reads it again, so the cards
        // reflect the license as it stood when the page model was built.
        var licenseFiledata = _licenseFileDataRepository.GetLicenseFileData();
        NavigationCards = NavigationCardHelper.UpdateNavigationCards(NavigationCards, licenseFiledata);
        _logger.LogInformation("ComputeViewModel Accessed");
    }

    /// <summary>
    /// Generated as CardClickCommand. A blank name, or one the converter cannot map, returns
    /// without navigating and without any message.
    /// </summary>
    [RelayCommand]
    private void OnCardClick(string parameter)
    {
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

    public void Dispose()
    {
        _cardActionsControlViewModel?.Dispose();
        _ongoingScansControlViewModel?.Dispose();
    }
}
