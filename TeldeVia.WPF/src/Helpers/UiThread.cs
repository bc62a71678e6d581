using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TeldeVia.WPF.Helpers;

internal static class UiThread
{
    /// <summary>
    /// Execute an action on the UI thread and return a Task that completes when the action finishes.
    /// Works from any thread; will dispatch if not already on UI thread.
    /// </summary>
    public static Task RunAsync(Action action, DispatcherPriority priority = DispatcherPriority.Background, CancellationToken ct = default)
    {
        // Throws rather than queuing when no Application exists.
        if (Application.Current == null)
        {
            throw new InvalidOperationException("UiThread.RunAsync can only be called when Application.Current is available.");
        }

        var dispatcher = Application.Current.Dispatcher;
        // On the UI thread the action runs at once, ignoring priority and the token.
        if (dispatcher.CheckAccess())
        {
            // already on UI thread — run synchronously
            action();
            return Task.CompletedTask;
        }

        // Default Background priority runs after input and rendering; a cancelled token before
        // execution cancels the Task.
        return dispatcher.InvokeAsync(action, priority, ct).Task;
    }
}
