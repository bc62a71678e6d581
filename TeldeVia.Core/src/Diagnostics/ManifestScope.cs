/*
 * Scopes an ambient RestManifest: the caller passes the manifest, the value it replaces, and the
 * AsyncLocal that holds the current one. Disposing writes the manifest and puts the previous value
 * back. Dispose and DisposeAsync both run the same flush, and once that completes, further dispose
 * calls return at once.
 */
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Diagnostics;

/// <summary>
/// Flushes a <see cref="RestManifest"/> once on dispose and then restores the
/// previous ambient manifest. Flush failures are logged, not thrown.
/// </summary>
public sealed class ManifestScope : IAsyncDisposable, IDisposable
{
    private readonly RestManifest _manifest;
    private readonly RestManifest? _previous;
    private readonly ILogger _logger;
    private readonly System.Threading.AsyncLocal<RestManifest?> _currentManifest;
    private bool _flushed;

    public ManifestScope(RestManifest manifest, RestManifest? previous, ILogger logger, System.Threading.AsyncLocal<RestManifest?> currentManifest)
    {
        _manifest = manifest;
        _previous = previous;
        _logger = logger;
        _currentManifest = currentManifest;
    }

    public async ValueTask DisposeAsync()
    {
        await FlushAsync();
    }

    public void Dispose()
    {
        // Blocks the calling thread until the asynchronous flush has finished.
        FlushAsync().GetAwaiter().GetResult();
    }

    private async Task FlushAsync()
    {
        if (_flushed)
        {
            return;
        }

        try
        {
            await _manifest.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write manifest for {Type}/{Id}", _manifest.ResourceType, _manifest.ResourceId);
        }
        finally
        {
            // This runs in finally, so the previous manifest is restored and the scope is marked
            // done even when the write fails and is only logged.
            _currentManifest.Value = _previous;
            _flushed = true;
        }
    }
}
