using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Helpers.Interfaces;

/// <summary>
/// Persistent store for the pseudonymisation substitution log. Load reads entries from
/// disk (decompress + verify checksum + decrypt); Save writes them atomically via a
/// .tmp + File.Replace swap, keeping a single .bak of the prior artifact set for one
/// generation of recovery. Both methods are whole-file: partial fallback/quarantine is
/// deliberately not supported to avoid corrupt partial rows.
/// </summary>
public interface ISubstitutionLogRepository
{
    /// <summary>
    /// Loads all persisted substitution entries from disk.
    /// Returns an empty list when no encrypted log exists.
    /// </summary>
    public Task<IReadOnlyList<SensitiveInfoRecord>> LoadAsync(CancellationToken ct = default);

    /// <summary>
    /// Persists substitution entries atomically: writes to a temporary artifact set,
    /// verifies decryption/checksum, then renames over the stable path.
    /// The prior file is preserved as a single .bak generation for one release cycle.
    /// </summary>
    public Task SaveAsync(IEnumerable<SensitiveInfoRecord> entries, CancellationToken ct = default);

    /// <summary>
    /// Deletes the current encrypted, compressed log and checksum artifacts.
    /// No-op when no artifacts exist. Never touches the plaintext snapshot.
    /// </summary>
    public void DeleteDamagedCopies() { }
}
