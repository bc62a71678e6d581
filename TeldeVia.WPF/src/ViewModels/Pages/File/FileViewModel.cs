/*
 * Backs the File page: it shows a set of navigation cards and moves to the matching page when one
 * is clicked. The constructor creates two child control view models that share the injected scan
 * manager. It then reads the license data once and passes the card list through a helper, so the
 * cards reflect the license as it was read at that moment. Dispose releases only the two children.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.WPF.Helpers.Converters;
using TeldeVia.Core.Services;
using TeldeVia.WPF.Models;
using TeldeVia.WPF.ViewModels.Controls;
using Wpf.Ui;

namespace TeldeVia.WPF.ViewModels.Pages.File;

public partial class FileViewModel : ObservableObject, IDisposable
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
    /// The generated NavigationCards property raises change notifications. These three cards are
    /// only the starting set, because the constructor replaces the collection.
    /// </summary>
    [ObservableProperty]
    private ICollection<NavigationCard> _navigationCards = new ObservableCollection<NavigationCard>
    {
        new NavigationCard()
        {
            Name = "File Mapped Drive",
            Icon = Wpf.Ui.Controls.SymbolRegular.Fluent24,
            Description = "File Assessment",
            Link = "FileAssessment"
        },
        new NavigationCard()
        {
            Name = "File SMB Mount",
            Icon = Wpf.Ui.Controls.SymbolRegular.Fluent24,
            Description = "SMB File Assessment",
            Link = "NetworkFileAssessment"
        },
        new NavigationCard()
        {
            Name = "Compressability Analyzer",
            Icon = Wpf.Ui.Controls.SymbolRegular.Fluent24,
            Description = "Compressability Assessment",
            Link = "Compression"
        }
    };

    public FileViewModel(INavigationService navigationService, IMessenger messenger, ILicenseFileDataRepository licenseFileDataRepository, ILogger<DataCollectViewModel> logger, IScanManager scanManager, IScanCountService scanCountService)
    {
        _navigationService = navigationService;
        _messenger = messenger;
        _licenseFileDataRepository = licenseFileDataRepository;
        _logger = logger;
        
        // This instance creates both children, so it owns them and must dispose them.
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        LicenseFileData licenseFileData = _licenseFileDataRepository.GetLicenseFileData();

        // Assigning through the generated property, not the field, tells bound views that the
        // collection changed.
        NavigationCards = Helpers.NavigationCardHelper.UpdateNavigationCards(NavigationCards, licenseFileData);

        _logger.LogInformation("FileViewModel Accessed");
    }

    /// <summary>
    /// The toolkit drops the "On" prefix, so bindings use CardClickCommand.
    /// </summary>
    [RelayCommand]
    private void OnCardClick(string parameter)
    {
        // A null or blank parameter is ignored without any error.
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        Type? pageType = NameToPageTypeConverter.Convert(parameter);

        // A name that the converter cannot map gives null, and the click does nothing instead of
        // throwing.
        if (pageType is null)
        {
            return;
        }

        _navigationService.Navigate(pageType);
    }

    #region IDisposable

    /// <summary>
    /// The injected services are left alone here.
    /// </summary>
    public void Dispose()
    {
        _cardActionsControlViewModel?.Dispose();
        _ongoingScansControlViewModel?.Dispose();
    }

    #endregion
}
