/*
 * Backs a card-actions control by exposing live ongoing, review and upload scan counts. It
 * re-raises property-change notifications when the scan manager or the scan count service signals
 * a change. A card click's string parameter is turned into a page type to navigate to. Dispose
 * detaches both handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Text;
using System.ComponentModel;
using Wpf.Ui;
using TeldeVia.Core.Services;
using TeldeVia.WPF.Helpers.Converters;

namespace TeldeVia.WPF.ViewModels.Controls;

public class CardActionsControlViewModel : ObservableObject, IDisposable
{
    private readonly INavigationService _navigationService;
    private readonly IScanManager _scanManager;
    private readonly IScanCountService _scanCountService;
    /// <summary>
    /// The handlers are kept in fields so Dispose can unsubscribe the same delegate instances; a
    /// new lambda there would not match, and removal would do nothing.
    /// </summary>
    private readonly EventHandler _ongoingCountHandler;
    private readonly PropertyChangedEventHandler _scanCountPropHandler;

    public int OngoingScansCount => _scanManager.OngoingScansCount;
    public int ScanCountReview => _scanCountService.ScanCountReview;
    public int ScanCountUpload => _scanCountService.ScanCountUpload;

    public IRelayCommand<string> CardClickCommand { get; }

    public CardActionsControlViewModel(INavigationService navigationService, IScanManager scanManager, IScanCountService scanCountService)
    {
        _navigationService = navigationService;
        _scanManager = scanManager;
        _scanCountService = scanCountService;

        _ongoingCountHandler = (_, _) => OnPropertyChanged(nameof(OngoingScansCount));
        _scanManager.OngoingScansCountChanged += _ongoingCountHandler;

        // Relays the service's property name unchanged, so a binding here refreshes only when that
        // name matches one of this class's properties, such as ScanCountReview.
        _scanCountPropHandler = (_, e) => OnPropertyChanged(e.PropertyName);
        _scanCountService.PropertyChanged += _scanCountPropHandler;

        CardClickCommand = new RelayCommand<string>(OnCardClick);
    }

    /// <summary>
    /// Null, empty or whitespace parameters, and names the converter maps to no page type, are
    /// ignored without navigating.
    /// </summary>
    private void OnCardClick(string? parameter)
    {
        if (string.IsNullOrWhiteSpace(parameter))
            return;

        var pageType = NameToPageTypeConverter.Convert(parameter);
        if (pageType == null)
            return;

        _navigationService.Navigate(pageType);
    }

    public void Dispose()
    {
        _scanManager.OngoingScansCountChanged -= _ongoingCountHandler;
        _scanCountService.PropertyChanged -= _scanCountPropHandler;
    }
}
