/*
 * Backs the hyper-converged landing page. It builds the list of cards shown to the user, passes
 * that list with license data read once at construction to a helper, and turns a card click into
 * page navigation. It creates two child control view models that share the injected scan manager,
 * exposes them for binding, and disposes both when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Wpf.Ui;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Models.Keygen;
using Serilog;
using TeldeVia.WPF.Models;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using Serilog.Core;
using TeldeVia.WPF.Helpers;
using TeldeVia.Core.Services;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.HyperConverged
{
    public partial class HyperConvergedViewModel : ObservableObject, IDisposable
    {
        private readonly INavigationService _navigationService;
        private readonly IMessenger _messenger;
		private readonly ILicenseFileDataRepository _licenseFileDataRepository;
        private readonly ILogger<DataCollectViewModel> _logger;
        private readonly CardActionsControlViewModel _cardActionsControlViewModel;
        private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

        /// <summary>
        /// Read-only pass-throughs so the view can bind to the child view models created in the
        /// constructor.
        /// </summary>
        public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
        public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

        public HyperConvergedViewModel(INavigationService navigationService,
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
            // Both children get the same scanManager instance. This class creates them itself
            // rather than receiving them, so it is responsible for disposing them.
            _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
            _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

            LicenseFileData licenseFileData = _licenseFileDataRepository.GetLicenseFileData();

            // Field initializers run before the constructor body, so NavigationCards still holds
            // the default list at this point. The helper's return value replaces it through the
            // generated setter, which raises PropertyChanged.
            NavigationCards = NavigationCardHelper.UpdateNavigationCards(NavigationCards, licenseFileData);

            _logger.LogInformation("HyperConvergedViewModel Accessed");
        }

        /// <summary>
        /// The generated NavigationCards property wraps this field, which starts with a single
        /// card.
        /// </summary>
        [ObservableProperty]
        private ICollection<NavigationCard> _navigationCards = new ObservableCollection<NavigationCard>()
        {
            new NavigationCard() { Name = "Nutanix", Icon = Wpf.Ui.Controls.SymbolRegular.Cloud32, Description = "Nutanix Assessment", Link = "Nutanix" }
        };

        /// <summary>
        /// Generates CardClickCommand. A blank parameter, or a name the converter cannot map to a
        /// page type, is ignored without navigating.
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
        /// Releases the two child view models that this instance created and owns.
        /// </summary>
        public void Dispose()
        {
            _cardActionsControlViewModel?.Dispose();
            _ongoingScansControlViewModel?.Dispose();
        }
    }
}
