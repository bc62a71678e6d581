using System.Collections.ObjectModel;

namespace TeldeVia.Core.Models.DataReview;

/// <summary>
/// Between the review rows and the saved substitution map: a saved rule keeps the value, its
/// replacement and its dependents; rules read back from the map come back locked.
/// </summary>
public static class SensitiveInfoConversions
{
    public static IEnumerable<SensitiveInfoRecord> ToRecords(this IEnumerable<SensitiveInfoResult> results) =>
        results.Select(ToRecord);

    public static IEnumerable<SensitiveInfoResult> ToResults(this IEnumerable<SensitiveInfoRecord> records) =>
        records.Select(record => ToResult(record, isDependent: false));

    private static SensitiveInfoRecord ToRecord(SensitiveInfoResult result) =>
        new(result.SensitiveInfo, result.ReplacementValue, result.DependentResults?.Select(ToRecord).ToList() ?? []);

    private static SensitiveInfoResult ToResult(SensitiveInfoRecord record, bool isDependent)
    {
        var result = new SensitiveInfoResult
        {
            SensitiveInfo = record.SensitiveInfo,
            Locked = true,
            IsDependent = isDependent,
            DependentResults = new ObservableCollection<SensitiveInfoResult>(
                (record.DependentResults ?? []).Select(dependent => ToResult(dependent, isDependent: true))),
        };
        // Set after the dependents, so their saved replacements are not recomputed from this one.
        result.ReplacementValue = record.ReplacementValue;
        foreach (var (dependent, saved) in result.DependentResults.Zip(record.DependentResults ?? []))
        {
            dependent.ReplacementValue = saved.ReplacementValue;
        }
        return result;
    }
}
