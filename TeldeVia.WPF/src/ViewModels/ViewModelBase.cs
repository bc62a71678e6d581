using System.ComponentModel;

namespace TeldeVia.WPF.ViewModels;

/// <summary>
/// Provides property change notification infrastructure for WPF view models.
/// </summary>
public class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null or empty property name tells bindings that all properties changed.
    /// </summary>
    protected void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName)
            );
    }

    /// <summary>
    /// Releases resources that are specific to this view model.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
