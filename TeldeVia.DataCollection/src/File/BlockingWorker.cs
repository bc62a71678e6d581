namespace TeldeVia.DataCollection.File;

/// <summary>
/// Creates task with <see cref="TaskCreationOptions.LongRunning"/> so that it runs
/// on a dedicated thread instead of the <see cref="ThreadPool" />.
/// </summary>
internal static class BlockingWorker
{
    /// <summary>
    /// A dedicated thread keeps long blocking work from starving the thread pool. A token cancelled
    /// before start means the action never runs and the task is cancelled.
    /// </summary>
    internal static Task Start(Action action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        // TaskScheduler.Default is passed explicitly so the task never inherits an ambient
        // scheduler.
        return Task.Factory.StartNew(
            action,
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }
}
