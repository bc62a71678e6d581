namespace TeldeVia.Core.Interfaces;

/// <summary>
/// Runs actions on a dispatcher.
/// </summary>
public interface IDispatcher
{
    /// <summary>
    /// Returns a task so callers can await the moment the action has run on the dispatcher.
    /// </summary>
    Task RunAsync(Action action);
}
