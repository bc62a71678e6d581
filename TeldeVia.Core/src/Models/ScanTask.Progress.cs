namespace TeldeVia.Core.Models;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class ScanTask
{
    /// <summary>
    /// Fraction of the scan done, from 0 to 1, for collectors that report it.
    /// </summary>
    [ObservableProperty]
    private double _currentProgress;
}
