namespace TeldeVia.Core.Services;

/// <summary>A file-assessment slot; disposing the lease frees the slot, once.</summary>
public sealed class FileAssessmentConcurrencyLease : IDisposable
{
    private Action? _release;

    public FileAssessmentConcurrencyLease(Action release)
    {
        _release = release ?? throw new ArgumentNullException(nameof(release));
    }

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
