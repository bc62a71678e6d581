/*
 * Lists the database assessment cards, one for Microsoft SQL Server and one for Oracle AWR, and
 * routes clicks to the matching page. Construction creates the two child control view models from
 * the navigation and scan services. It then runs the default cards and license data through
 * NavigationCardHelper and binds to whatever collection comes back. Clicks resolve a card name to
 * a page type and navigate, and Dispose releases only the two child view models.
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

namespace TeldeVia.WPF.ViewModels.Pages.Database;

public partial class DatabaseViewModel : ObservableObject, IDisposable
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
    /// The Link values "SQL" and "OracleAWR" are keys kept separate from the longer display names.
    /// </summary>
    [ObservableProperty]
    private ICollection<NavigationCard> _navigationCards = new ObservableCollection<NavigationCard>
    {
        new NavigationCard { Name = "Microsoft SQL Server", Icon = SymbolRegular.WindowDevTools32, Description = "Microsoft SQL Server Assessment", Link = "SQL" },
        new NavigationCard { Name = "Oracle AWR", Icon = SymbolRegular.WindowDevTools32, Description = "Oracle AWR Assessment", Link = "OracleAWR" },
    };

    public DatabaseViewModel(INavigationService navigationService, 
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
        // Ownership of both children stays with this view model; they are built here rather than
        // injected and must be disposed through this class.
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        var licenseFiledata = _licenseFileDataRepository.GetLicenseFileData();
        // Reassigning through the generated property raises change notification, so bindings see
        // the helper's result rather than the initializer's list.
        NavigationCards = NavigationCardHelper.UpdateNavigationCards(NavigationCards, licenseFiledata);
        _logger.LogInformation("DatabaseViewModel Accessed");
    }

    [RelayCommand]
    private void OnCardClick(string parameter)
    {
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        // A null page type means the name has no mapping, and the command then does nothing.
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
