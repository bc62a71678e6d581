/*
 * Pairs a sensitive value with its replacement; dependents nest as a tree of the same type.
 */
using System.Collections.ObjectModel;

namespace TeldeVia.Core.Models.DataReview;

public class DependentInfo
{
    public string SensitiveInfo { get; set; } = null!;
    public string ReplacementValue { get; set; } = null!;

    public ObservableCollection<DependentInfo> DependentResults { get; set; } = null!;

}
