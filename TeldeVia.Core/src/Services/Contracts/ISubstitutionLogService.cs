namespace TeldeVia.Core.Services.Contracts;

using TeldeVia.Core.Models.DataReview;

/// <summary>
/// Provides persistence for redaction substitution entries used by data-review rehydration.
/// </summary>
public interface ISubstitutionLogService
{
    /// <summary>Loads persisted substitution entries.</summary>
    Task<IReadOnlyList<SensitiveInfoRecord>> LoadAsync(CancellationToken ct = default);

    /// <summary>Persists the supplied substitution entries.</summary>
    Task SaveAsync(IEnumerable<SensitiveInfoRecord> entries, CancellationToken ct = default);

    /// <summary>Removes the persisted substitution log.</summary>
    Task ClearAsync(CancellationToken ct = default);
}
