/*
 * Puts the substitution-record repository behind ISubstitutionLogService. Loads pass straight
 * through, and saves are passed on after a null check and a debug log. Clearing saves an empty
 * list and then deletes damaged copies, in that order, so the copies are removed only after the
 * empty save has completed without throwing.
 */
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Models.DataReview;
using TeldeVia.Core.Services.Contracts;

namespace TeldeVia.Core.Services;

public sealed class SubstitutionLogService : ISubstitutionLogService
{
    private readonly ISubstitutionLogRepository _repository;
    private readonly ILogger<SubstitutionLogService> _logger;

    public SubstitutionLogService(ISubstitutionLogRepository repository, ILogger<SubstitutionLogService> logger)
    {
        // Both dependencies are checked here, so the methods below use them without further null
        // checks.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<IReadOnlyList<SensitiveInfoRecord>> LoadAsync(CancellationToken ct = default)
        => _repository.LoadAsync(ct);

    public Task SaveAsync(IEnumerable<SensitiveInfoRecord> entries, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        _logger.LogDebug("Persisting substitution records");
        return _repository.SaveAsync(entries, ct);
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await SaveAsync(Array.Empty<SensitiveInfoRecord>(), ct).ConfigureAwait(false);
        // Runs only if the awaited empty save did not throw or get cancelled.
        _repository.DeleteDamagedCopies();
    }
}
