/*
 * Exposes the scan manager's uncompleted scans and whether any exist. Both properties are
 * re-announced whenever the manager's scan collection reports a change, and Dispose removes that
 * handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using TeldeVia.Core.Services;
using TeldeVia.Core.Models;

namespace TeldeVia.WPF.ViewModels.Controls;

public class OngoingScansControlViewModel : ObservableObject, IDisposable
{
    private readonly IScanManager _scanManager;
    private readonly NotifyCollectionChangedEventHandler _scansHandler;

    /// <summary>
    /// The filter is re-evaluated on every read, with nothing cached; HasOngoingScans runs it again
    /// too, so both reflect the manager's current scans.
    /// </summary>
    public IEnumerable<ScanTask> OngoingScansList => _scanManager.Scans.Where(scan => !scan.Completed);
    public bool HasOngoingScans => OngoingScansList.Any();

    public OngoingScansControlViewModel(IScanManager scanManager)
    {
        _scanManager = scanManager;

        _scansHandler = (_, _) =>
        {
            OnPropertyChanged(nameof(OngoingScansList));
            OnPropertyChanged(nameof(HasOngoingScans));
        };
        _scanManager.ScansChanged += _scansHandler;
    }

    public void Dispose()
    {
        _scanManager.ScansChanged -= _scansHandler;
    }
}
