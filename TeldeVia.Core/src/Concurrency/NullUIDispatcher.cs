using TeldeVia.Core.Interfaces;

namespace TeldeVia.Core.Concurrency;

/// <summary>The dispatcher of a process with no UI thread: every action runs on the caller's thread.</summary>
public sealed class NullUIDispatcher : IUIDispatcher, IDispatcher
{
    public void Invoke(Action action) => action();

    public Task InvokeAsync(Func<Task> action) => action();

    public void PostToUI(Action action) => action();

    public Task RunAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}
