using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Interfaces;

/// <summary>
/// Substitutes detected sensitive information across a batch of files.
/// </summary>
public interface ISensitiveInfoSubstituter
{
    /// <summary>
    /// Keys are file paths and values are the findings to replace in that file. Options and
    /// progress are optional.
    /// </summary>
    Task<SubstitutionBatchResult> SubstituteBatchAsync(
        IReadOnlyDictionary<string, List<SensitiveInfoResult>> fileSubstitutions,
        SubstitutionOptions? options = null,
        IProgress<SubstitutionProgress>? progress = null,
        CancellationToken ct = default);
}
