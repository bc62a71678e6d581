using System.IO;

namespace TeldeVia.Core.Services;

public partial class ScanManager
{
    /// <summary>
    /// Runs a file replace, retrying sharing violations and access denials (another process
    /// briefly holding the file) with a doubling delay; the last failure is rethrown.
    /// </summary>
    private static async Task ReplaceFileWithRetryAsync(Action replace, CancellationToken cancellationToken, int firstDelayMilliseconds)
    {
        int delay = firstDelayMilliseconds;
        for (int attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                replace();
                return;
            }
            catch (Exception ex) when (attempt < ReplaceFileAttempts && ex is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                delay *= 2;
            }
        }
    }
}
