using System;
using System.Threading.Tasks;

namespace TeldeVia.Core.Interfaces;

/// <summary>
/// Abstraction for UI thread dispatching operations.
/// </summary>
public interface IUIDispatcher
{
    /// <summary>
    /// Executes an action synchronously on the UI thread.
    /// </summary>
    /// <param name="action">The action to execute.</param>
    void Invoke(Action action);

    /// <summary>
    /// Executes an async action asynchronously on the UI thread.
    /// </summary>
    /// <param name="action">The async action to execute.</param>
    Task InvokeAsync(Func<Task> action);

    /// <summary>
    /// Posts an action to be executed on the UI thread without waiting for completion.
    /// </summary>
    /// <param name="action">The action to post.</param>
    void PostToUI(Action action);
}
