/*
 * Mirrors the scan manager's scan collection as a parallel list of per-scan card view models for
 * the Task Manager page. The constructor subscribes to the manager's collection and property
 * events and fills the list from the current scans. The handlers then keep the list in step, case
 * by case for collection changes and by a full rebuild when the Scans property changes. Dispose
 * unsubscribes and disposes every card view model and both child control view models. Leaving the
 * page calls Dispose, so one instance serves one visit, and a card click turns a page name into a
 * page type to navigate to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.WPF.Helpers.Converters;
using TeldeVia.WPF.ViewModels.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.ViewModels.Pages
{
    /// <summary>
    /// Task Manager overview that shows all assessment runs as cards.
    /// </summary>
    public partial class TaskManagerViewModel : ObservableObject, INavigationAware, IDisposable
    {
        private readonly Wpf.Ui.INavigationService _navigationService;
        private readonly IMessenger _messenger;
        private readonly IScanManager _scanManager;
        /// <summary>
        /// Each entry wraps one ScanTask from the manager and is found again through its ScanTask
        /// property; removing an entry from this list is paired with disposing it.
        /// </summary>
        private readonly ObservableCollection<ScanTaskViewModel> _scanListViewModels;
        private readonly CardActionsControlViewModel _cardActionsControlViewModel;
        private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

        private bool _isInitialized = false;

        /// <summary>
        /// Exposes the manager's read-only collection directly; the cards bound to the page come
        /// from ScanListViewModels instead.
        /// </summary>
        public ReadOnlyObservableCollection<ScanTask> ScanList => _scanManager.Scans;

        /// <summary>
        /// The task list showing all assessment runs.
        /// </summary>
        public ObservableCollection<ScanTaskViewModel> ScanListViewModels => _scanListViewModels;

        /// <summary>
        /// Gets the card actions view model that manages the state and command for the main card action.
        /// </summary>
        public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;

        /// <summary>
        /// Gets the ongoing scans control view model that manages running scan counters display and shutdown warning.
        /// </summary>
        public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

        public TaskManagerViewModel(
            Wpf.Ui.INavigationService navigationService,
            IMessenger messenger,
            IScanManager scanManager,
            IScanCountService scanCountService)
        {
            _navigationService = navigationService;
            _messenger = messenger;
            _scanManager = scanManager;

            // Both child view models are created and owned here, and this instance's Dispose
            // disposes them.
            _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
            _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);
            _scanListViewModels = new ObservableCollection<ScanTaskViewModel>();

            // These handlers stay attached until Dispose removes them; while attached, the manager
            // holds a reference to this instance and keeps driving changes into its list.
            _scanManager.ScansChanged += OnScanListChanged;
            _scanManager.PropertyChanged += OnScanManagerPropertyChanged;

            // Initial population
            foreach (var scan in _scanManager.Scans)
            {
                _scanListViewModels.Add(new ScanTaskViewModel(scan));
            }
        }

        /// <summary>
        /// Collection changes are mirrored by item rather than by index: new view models are always
        /// appended, and existing ones are found by comparing their ScanTask with ==, so the card
        /// order can drift from the source order.
        /// </summary>
        private void OnScanListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        foreach (ScanTask newScan in e.NewItems)
                        {
                            _scanListViewModels.Add(new ScanTaskViewModel(newScan));
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        foreach (ScanTask removedScan in e.OldItems)
                        {
                            // Linear search; a removed scan with no matching card is ignored, and
                            // only the first match is removed and disposed.
                            var vm = _scanListViewModels.FirstOrDefault(vm => vm.ScanTask == removedScan);
                            if (vm != null)
                            {
                                _scanListViewModels.Remove(vm);
                                vm.Dispose();
                            }
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Reset:
                    // Reset carries no item lists, so every card is disposed and the list is
                    // rebuilt from the manager's current Scans, the same steps as
                    // RebuildViewModels.
                    foreach (var vm in _scanListViewModels)
                    {
                        vm.Dispose();
                    }
                    _scanListViewModels.Clear();
                    foreach (var scan in _scanManager.Scans)
                    {
                        _scanListViewModels.Add(new ScanTaskViewModel(scan));
                    }
                    break;

                // Replace removes the old cards and appends the new ones, so a replaced scan's
                // card ends up last rather than in the replaced position.
                case NotifyCollectionChangedAction.Replace:
                    if (e.OldItems != null)
                    {
                        foreach (ScanTask removedScan in e.OldItems)
                        {
                            var vm = _scanListViewModels.FirstOrDefault(vm => vm.ScanTask == removedScan);
                            if (vm != null)
                            {
                                _scanListViewModels.Remove(vm);
                                vm.Dispose();
                            }
                        }
                    }
                    if (e.NewItems != null)
                    {
                        foreach (ScanTask newScan in e.NewItems)
                        {
                            _scanListViewModels.Add(new ScanTaskViewModel(newScan));
                        }
                    }
                    break;

                // Each moved card is taken out and appended at the end rather than placed at
                // e.NewStartingIndex, and it is kept alive, not disposed; moving the first of
                // three scans to second place therefore leaves its card last.
                case NotifyCollectionChangedAction.Move:
                    // Rarely used, but handle it by re-ordering the ViewModels
                    if (e.OldItems != null)
                    {
                        foreach (ScanTask removedScan in e.OldItems)
                        {
                            var vm = _scanListViewModels.FirstOrDefault(vm => vm.ScanTask == removedScan);
                            if (vm != null)
                            {
                                _scanListViewModels.Remove(vm);
                                _scanListViewModels.Add(vm);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// A Scans property change means the whole collection may be a different instance, so the
        /// item-level handling above cannot apply.
        /// </summary>
        private void OnScanManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Handle property changes that might occur outside of collection events
            if (e.PropertyName == nameof(IScanManager.Scans))
            {
                RebuildViewModels();
            }
        }

        /// <summary>
        /// Every card is disposed and recreated, so any state held in a ScanTaskViewModel is lost
        /// on a rebuild.
        /// </summary>
        private void RebuildViewModels()
        {
            // Dispose existing view models
            foreach (var vm in _scanListViewModels)
            {
                vm.Dispose();
            }
            _scanListViewModels.Clear();

            // Rebuild from current scans
            foreach (var scan in _scanManager.Scans)
            {
                _scanListViewModels.Add(new ScanTaskViewModel(scan));
            }
        }

        /// <summary>
        /// Handles card click navigation.
        /// </summary>
        [RelayCommand]
        private void OnCardClick(string parameter)
        {
            if (string.IsNullOrWhiteSpace(parameter))
            {
                return;
            }

            var pageType = NameToPageTypeConverter.Convert(parameter);
            if (pageType == null)
            {
                return;
            }

            _navigationService.Navigate(pageType);
        }

        #region INavigationAware implementation
        /// <summary>
        /// _isInitialized is only a flag; all set-up work already happened in the constructor.
        /// </summary>
        public Task OnNavigatedToAsync()
        {
            if (!_isInitialized)
                InitializeViewModel();

            return Task.CompletedTask;
        }

        public Task OnNavigatedFromAsync()
        {
            // The page and this view model are made anew on each visit (both are transient), so
            // leaving the page lets go of the manager's events; the next visit's constructor
            // subscribes again.
            Dispose();
            return Task.CompletedTask;
        }

        private void InitializeViewModel()
        {
            _isInitialized = true;
        }

        /// <summary>
        /// Unsubscribing first means later manager events can no longer add cards to the list that
        /// is cleared below.
        /// </summary>
        public void Dispose()
        {
            _scanManager.ScansChanged -= OnScanListChanged;
            _scanManager.PropertyChanged -= OnScanManagerPropertyChanged;

            foreach (var vm in _scanListViewModels)
            {
                vm.Dispose();
            }
            _scanListViewModels.Clear();

            CardActionsControlViewModel?.Dispose();
            OngoingScansControlViewModel?.Dispose();
        }
        #endregion
    }
}
