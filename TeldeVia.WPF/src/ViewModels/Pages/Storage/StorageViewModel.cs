/*
 * Backs the storage landing page with the same flow as the hyper-converged page. A fixed list of
 * twelve storage-platform cards is passed, together with license data read once in the
 * constructor, to a helper whose result becomes the displayed list. A clicked card's parameter is
 * mapped to a page type and navigated to. The class also builds two child control view models
 * around one shared scan manager, exposes them for binding, and disposes both when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Serilog.Core;
using Wpf.Ui;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.WPF.Models;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using TeldeVia.WPF.Helpers;
using TeldeVia.Core.Services;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.Storage
{
    public partial class StorageViewModel : ObservableObject, IDisposable
    {
        private readonly INavigationService _navigationService;
        private readonly IMessenger _messenger;
		private readonly ILicenseFileDataRepository _licenseFileDataRepository;
        private readonly ILogger<DataCollectViewModel> _logger;
        private readonly CardActionsControlViewModel _cardActionsControlViewModel;
        private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

        /// <summary>
        /// Read-only pass-throughs so the view can bind to the child view models built in the
        /// constructor.
        /// </summary>
        public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
        public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

        public StorageViewModel(INavigationService navigationService,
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
            // Both children share the one scanManager instance. Because this class constructs
            // them, it must also dispose them.
            _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
            _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

            // The license data is read only here. Nothing in this class re-reads it or rebuilds
            // the card list afterwards.
            LicenseFileData licenseFileData = _licenseFileDataRepository.GetLicenseFileData();

            // Field initializers run before the constructor body, so the helper receives the full
            // twelve-card default list. Its return value then replaces that list through the
            // generated setter, which raises PropertyChanged.
            NavigationCards = NavigationCardHelper.UpdateNavigationCards(NavigationCards, licenseFileData);

            _logger.LogInformation("StorageViewModel Accessed");
        }

        /// <summary>
        /// In every card, Name and Link hold the same string. "Dell Power Protect" keeps its
        /// spaces, so anything that maps this Link to a page must accept that exact text. Only the
        /// DellPowerMaxLive card sets EntitlementCode, and the helper receives that value along
        /// with the license data.
        /// </summary>
        [ObservableProperty]
        private ICollection<NavigationCard> _navigationCards = new ObservableCollection<NavigationCard>()
        {
            new NavigationCard() { Name = "Cohesity", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Cohesity Assessment", Link = "Cohesity" },
            new NavigationCard() { Name = "DellECS", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Dell ECS Assessment", Link = "DellECS" },
            new NavigationCard() { Name = "DellPowerScale", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Dell PowerScale Assessment", Link = "DellPowerScale" },
            new NavigationCard() { Name = "DellPowerMax", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "PowerMax from SYMCLI files", Link = "DellPowerMax" },
            new NavigationCard() { Name = "DellPowerMaxLive", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "PowerMax via Unisphere REST", Link = "DellPowerMaxLive", EntitlementCode = "DellPowerMaxLive" },
            new NavigationCard() { Name = "Dell Power Protect", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Dell Power Protect Assessment", Link = "Dell Power Protect" },
            new NavigationCard() { Name = "DellUnity", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Dell Unity Assessment", Link = "DellUnity" },
            new NavigationCard() { Name = "DellVNX", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Dell VNX Assessment", Link = "DellVNX" },
            new NavigationCard() { Name = "DellXtremIO", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Dell XtremIO Assessment", Link = "DellXtremIO" },
            new NavigationCard() { Name = "NetApp", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "NetApp Assessment", Link = "NetApp" },
            new NavigationCard() { Name = "Nimble", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Nimble Assessment", Link = "Nimble" },
            new NavigationCard() { Name = "Pure", Icon = Wpf.Ui.Controls.SymbolRegular.HardDrive32, Description = "Pure Assessment", Link = "Pure" }
        };

        [ObservablePropertyAttribute]
        private bool _isEntitled;

        /// <summary>
        /// Generates CardClickCommand. A parameter such as "   " stops at the whitespace check
        /// before the converter is called. A non-blank name the converter maps to null is also
        /// dropped, so only a resolved page type reaches Navigate.
        /// </summary>
        [RelayCommand]
        private void OnCardClick(string parameter)
        {
            if (string.IsNullOrWhiteSpace(parameter)) return;
                
            Type? pageType = Helpers.Converters.NameToPageTypeConverter.Convert(parameter);
            if (pageType == null) return;
                
            _navigationService.Navigate(pageType);
        }

        /// <summary>
        /// Releases the two child view models this instance created.
        /// </summary>
        public void Dispose()
        {
            _cardActionsControlViewModel?.Dispose();
            _ongoingScansControlViewModel?.Dispose();
        }
    }
}
