using TeldeVia.Core.Interfaces;

namespace TeldeVia.WPF.Services;

/// <summary>
/// WPF-based UI dispatcher implementation
/// </summary>
public sealed class WpfDispatcher : IUIDispatcher
{
    /// <summary>
    /// Cached after the first successful lookup, so later calls never consult Application.Current
    /// again, even if it changes.
    /// </summary>
    private System.Windows.Threading.Dispatcher? _dispatcher;

    public WpfDispatcher()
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
                // Both cases throw; the message only differs so a headless host is told to
                // register NullUIDispatcher.
                if (!System.Environment.UserInteractive)
                {
                    throw new InvalidOperationException("Headless process: register NullUIDispatcher instead of WpfDispatcher.");
                }
                throw new InvalidOperationException("WPF dispatcher not available. This process appears to be interactive but Application.Current is null. Ensure you register NullUIDispatcher in headless/test hosts and only register WpfDispatcher after Application.Startup.");
            }
            _dispatcher = dispatcher;
        }
        return _dispatcher;
    }

    public void Invoke(Action action)
    {
        var dispatcher = GetDispatcher();
        // Running inline when already on the UI thread avoids a self-dispatch that would only
        // queue behind the current work.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    public Task InvokeAsync(Func<Task> action)
    {
        var dispatcher = GetDispatcher();
        // On the UI thread the delegate runs synchronously up to its first await, and its own Task
        // is returned.
        if (dispatcher.CheckAccess())
        {
            // Already on UI thread, just call directly
            return action();
        }
        else
        {
            // Use DispatcherPriority.Normal
            return dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal).Task.Unwrap();
        }
    }

    /// <summary>
    /// Fire-and-forget: never throws for shutdown cases, and the caller cannot observe whether the
    /// action ran or failed.
    /// </summary>
    public void PostToUI(Action action)
    {
        try
        {
            var dispatcher = GetDispatcher();
            // If the UI is shutting down, BeginInvoke will throw TaskCanceledException.
            // Also, reading some Dispatcher properties (like Thread) can throw during shutdown.
            // Wrap in try-catch to swallow benign exceptions.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return; // Don't post to UI if shutdown in progress
            }
            // ContextIdle places the action behind normal-priority work such as input and
            // rendering.
            dispatcher.BeginInvoke(() =>
            {
                try 
                { 
                    action(); 
                }
                catch (Exception)
                {
                    // Swallow UI-thread exceptions during shutdown - failures in action delegate
                    // shouldn't propagate back into background threads
                }
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            // Expected during shutdown, swallow
        }
        catch (System.InvalidOperationException ex) when (ex.HResult == -2146233079) // NotCurrentlyExecuting
        {
            // Dispatcher not available or not executing, swallow
        }
    }
}
