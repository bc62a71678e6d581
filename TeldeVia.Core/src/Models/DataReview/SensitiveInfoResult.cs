/*
 * A bindable sensitive value with its replacement, its match details and its dependent values;
 * setting the replacement notifies listeners and then rewrites every dependent's replacement.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TeldeVia.Core.Models.DataReview;

/// <summary>
/// Stores information about sensitive information and its details.
/// </summary>
public class SensitiveInfoResult : INotifyPropertyChanged
{
    public string SensitiveInfo { get; set; } = string.Empty;

    private string _replacementValue = string.Empty;

    public string ReplacementValue
    {
        get => _replacementValue;
        set
        {
            // Assigning the same value returns early, so no notification or dependent update
            // fires.
            if (_replacementValue != value)
            {
                _replacementValue = value;
                OnPropertyChanged(nameof(ReplacementValue));

                UpdateDependencies();
            }
        }
    }

    public ObservableCollection<SensitiveInfoDetail> Details { get; set; } = [];

    public ObservableCollection<SensitiveInfoResult> DependentResults { get; set; } = [];

    public bool Locked { get; set; }

    public bool IsDependent { get; set; }


    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    public void UpdateDependencies()
    {
        foreach (var dependent in DependentResults)
        {
            // Each dependent gets its own text with this value swapped in; for example,
            // SensitiveInfo acme with replacement X turns dependent acme.local into X.local. An
            // empty replacement clears the dependents, and because their setters also cascade, the
            // change spreads down nested levels.
            dependent.ReplacementValue = string.IsNullOrEmpty(ReplacementValue) ? string.Empty : dependent.SensitiveInfo.Replace(SensitiveInfo, ReplacementValue);
        }
    }


}
