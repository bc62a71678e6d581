using System.Collections.ObjectModel;
using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Helper class to merge multi-level substitutions and resolve overlaps.
/// Extracted from ReviewDataPageViewModel to enable unit testing.
/// </summary>
public static class SubstitutionMergeHelper
{
    /// <summary>
    /// Finds entries not present in the existing results, that aren't dependents and that have a replacement value.
    /// </summary>
    public static ObservableCollection<SensitiveInfoResult> FindNewEntries(
        ObservableCollection<SensitiveInfoResult> existing,
        ObservableCollection<SensitiveInfoResult> fresh)
    {
        if (existing == null)
            throw new ArgumentNullException(nameof(existing));
        if (fresh == null)
            throw new ArgumentNullException(nameof(fresh));

        // Matching uses the exact ordinal SensitiveInfo text, so entries that differ only in case
        // count as new.
        var existingSet = new HashSet<string>(
            existing.Select(r => r.SensitiveInfo),
            StringComparer.Ordinal);

        return new ObservableCollection<SensitiveInfoResult>(
            fresh.Where(r => !existingSet.Contains(r.SensitiveInfo) && !r.IsDependent && !string.IsNullOrEmpty(r.ReplacementValue)));
    }

    /// <summary>
    /// Removes dependent results that already exist in the dependency graph under another result.
    /// </summary>
    public static void RemoveDuplicateDependencies(ObservableCollection<SensitiveInfoResult> results)
    {
        if (results == null)
            throw new ArgumentNullException(nameof(results));

        // Results are matched by SensitiveInfoResult equality. Any result that also appears as a
        // dependent of another result is removed. The list is materialised first because the
        // collection is changed inside the loop.
        var resultSet = results.ToHashSet();
        foreach (var r in results.SelectMany(r => r.DependentResults).Where(resultSet.Contains).Distinct().ToList())
        {
            results.Remove(r);
        }
    }

    /// <summary>
    /// Merges new substitution entries into an existing tracking collection, resolving overlaps
    /// and respecting locked JSON substitutions.
    /// </summary>
    /// <param name="newSubstitutionsTemp">The existing substitutions to merge into.</param>
    /// <param name="newEntriesResults">The new entries detected from the latest scan.</param>
    /// <param name="lockedJsonSubstitutions">JSON substitutions that take precedence over temporary ones.</param>
    /// <returns>The merged collection of substitutions.</returns>
    public static ObservableCollection<SensitiveInfoResult> MergeAndResolve(
        ObservableCollection<SensitiveInfoResult> newSubstitutionsTemp,
        ObservableCollection<SensitiveInfoResult> newEntriesResults,
        ObservableCollection<SensitiveInfoResult> lockedJsonSubstitutions)
    {
        if (newSubstitutionsTemp == null)
            throw new ArgumentNullException(nameof(newSubstitutionsTemp));
        if (newEntriesResults == null)
            throw new ArgumentNullException(nameof(newEntriesResults));
        if (lockedJsonSubstitutions == null)
            throw new ArgumentNullException(nameof(lockedJsonSubstitutions));

        // ToDictionary throws if newSubstitutionsTemp already has a repeated SensitiveInfo.
        var resultsDict = newSubstitutionsTemp.ToDictionary(r => r.SensitiveInfo, r => r);
        var lockedKeys = new HashSet<string>(lockedJsonSubstitutions.Select(r => r.SensitiveInfo));

        foreach (var newResult in newEntriesResults)
        {
            // A locked JSON substitution always wins; new entries for that key are skipped and
            // never update it.
            if (lockedKeys.Contains(newResult.SensitiveInfo))
                continue;

            SensitiveInfoResult? existingResult;
            if (resultsDict.TryGetValue(newResult.SensitiveInfo, out existingResult))
            {
                // An empty new replacement never clears a value already chosen.
                if (!string.IsNullOrEmpty(newResult.ReplacementValue))
                {
                    existingResult.ReplacementValue = newResult.ReplacementValue;
                }
            }
            else
            {
                // Recording the key here means a later duplicate in newEntriesResults updates this
                // entry instead of being added a second time. The input collection is changed in
                // place and returned.
                resultsDict[newResult.SensitiveInfo] = newResult;
                newSubstitutionsTemp.Add(newResult);
            }
        }

        return newSubstitutionsTemp;
    }
}
