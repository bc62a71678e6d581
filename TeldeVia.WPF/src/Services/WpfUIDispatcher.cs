using System.Windows.Threading;
using TeldeVia.Core.Interfaces;

namespace TeldeVia.WPF.Services;

/// <summary>
/// WPF UI dispatcher implementation.
/// Provides both sync and async dispatch methods for different use cases.
/// </summary>
public sealed class WpfUIDispatcher : IUIDispatcher, IDispatcher
{
    /// <summary>
    /// Cached after the first successful lookup; later calls never consult Application.Current
    /// again.
    /// </summary>
    private System.Windows.Threading.Dispatcher? _dispatcher;

    public WpfUIDispatcher()
    {
        // Don't capture dispatcher in constructor - Application.Current may not exist yet
        // We'll look it up lazily when needed
    }

    private System.Windows.Threading.Dispatcher GetDispatcher()
    {
        if (_dispatcher == null)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                // Both branches throw; only the message differs, pointing headless hosts to
                // NullUIDispatcher.
                if (!System.Environment.UserInteractive)
                {
                    throw new InvalidOperationException("Headless process: register NullUIDispatcher instead of WpfUIDispatcher.");
                }
                throw new InvalidOperationException("WPF dispatcher not available. This process appears to be interactive but Application.Current is null. Ensure you register NullUIDispatcher in headless/test hosts and only register WpfUIDispatcher after Application.Startup.");
            }
            _dispatcher = dispatcher;
        }
        return _dispatcher;
    }

    /// <summary>
    /// Synchronously executes an action on the UI thread, blocking until completion.
    /// </summary>
    public void Invoke(Action action)
    {
        var dispatcher = GetDispatcher();
        // Runs inline on the UI thread, so a caller already there never waits on the queue.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// Asynchronously executes a task on the UI thread, waiting for completion.
    /// </summary>
    public Task InvokeAsync(Func<Task> action)
    {
        // Unwrap makes the returned Task complete when the inner async work finishes, not when the
        // delegate merely returns its Task.
        var dispatcher = GetDispatcher();
        if (dispatcher.CheckAccess())
        {
            // Already on UI thread, just call directly
            return action();
        }
        else
        {
            // Use DispatcherPriority.Normal
            return dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task.Unwrap();
        }
    }

    /// <summary>
    /// Asynchronously executes a synchronous action on the UI thread.
    /// Convenience method combining action dispatch with Task.
    /// </summary>
    public Task RunAsync(Action action)
    {
        // Unlike Invoke, the calling thread is not blocked; exceptions from the action surface
        // through the returned Task off-thread, but throw directly when already on the UI thread.
        var dispatcher = GetDispatcher();
        if (dispatcher.CheckAccess())
        {
            // Already on UI thread
            action();
            return Task.CompletedTask;
        }
        else
        {
            // Dispatch to UI thread and await completion
            return dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task;
        }
    }

    /// <summary>
    /// Posts an action to be executed asynchronously on the UI thread.
    /// Swallows exceptions during shutdown or if the UI is no longer available.
    /// Use for fire-and-forget UI updates (e.g., progress notifications).
    /// </summary>
    public void PostToUI(Action action)
    {
        // Lookup failure other than the filtered exceptions below still propagates, such as when
        // no Application exists.
        try
        {
            var dispatcher = GetDispatcher();

            // Check if shutdown is in progress
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return; // Don't post to UI if shutdown in progress
            }

            // Use DispatcherPriority.ContextIdle for non-critical updates
            // This ensures UI updates don't block more important UI work
            dispatcher.BeginInvoke(() =>
            {
                // The action's exceptions are discarded so nothing reaches the dispatcher's
                // unhandled-exception path.
                try
                {
                    action();
                }
                catch (Exception)
                {
                    // Prevent exceptions from propagating back to background threads
                    // Failures in action delegate must not cascade
                }
            }, DispatcherPriority.ContextIdle);
        }
        catch (TaskCanceledException)
        {
            // Expected during shutdown - the dispatcher was cancelled
            // Swallow to prevent log spam and background thread crashes
        }
        catch (InvalidOperationException ex) when (ex.HResult == -2146233079) // NotCurrentlyExecuting
        {
            // Dispatcher is not currently executing (happens during shutdown or if app is exiting)
            // Swallow to prevent cascading failures
        }
    }
}
