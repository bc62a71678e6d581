using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Utils;

public static class TaskExtensions
{
    /// <summary>
    /// Observes a task nobody awaits: a fault is logged instead of going unobserved, and
    /// cancellation is ignored. The returned task never faults.
    /// </summary>
    public static async Task FireAndForgetSafeAsync(this Task task, ILogger? logger = null, string? errorMessage = null)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "{ErrorMessage}", errorMessage ?? "Background task failed.");
        }
    }
}
