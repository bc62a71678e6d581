using TeldeVia.Core.Interfaces;

namespace TeldeVia.WPF.Services;

/// <summary>
/// Tracks the outcome of the background startup-tasks initialization. Holds a
/// TaskCompletionSource that callers can await before using services that those
/// tasks populate. Awaiting callers see either the original exception or the
/// normal result.
/// </summary>
public sealed class AppInitState : IAppInitState
{
    // Continuations run asynchronously so they never execute on the signaling thread.
    private readonly TaskCompletionSource<object?> _initializationTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task InitializationComplete => _initializationTcs.Task;

    /// <summary>
    /// The Try variants make a second signal a no-op, so the first outcome wins.
    /// </summary>
    public void SignalSuccess() => _initializationTcs.TrySetResult(null);

    public void SignalFailure(Exception ex) => _initializationTcs.TrySetException(ex);
}
