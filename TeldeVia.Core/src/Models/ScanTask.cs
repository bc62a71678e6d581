namespace TeldeVia.Core.Models;

using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// Defines a scan task with progress and status
/// Inherits from ObservableObject for MVVM support
/// </summary>
public partial class ScanTask : ObservableObject, IDisposable
{
    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private bool _completed;

    [ObservableProperty]
    private bool _canceled;

    [ObservableProperty]
    private DateTime _dateCreated;

    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _module = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    // Abort handling / coordination
    private int _abortFlag; // Interlocked RequestAbort
    // Latches to 1 at the first TrackWork() and to 2 when the last open scope disposes.
    private int _workState;        // 0=none tracked, 1=established, 2=finished
    private int _openWorkScopes;   // Interlocked count of open WorkScopes
    private readonly TaskCompletionSource<object?> _workCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Fired when RequestAbort wins the race (may be invoked on any thread).
    public event Action? AbortRequested;

    [JsonIgnore]
    public CancellationTokenSource CancellationTokenSource { get; } = new();

    /// <summary>
    /// True once TrackWork() has been called (work tracking established).
    /// </summary>
    [JsonIgnore]
    public bool IsWorkTracked => Volatile.Read(ref _workState) != 0;

    /// <summary>
    /// Completes when all open WorkScope instances are disposed.
    /// </summary>
    [JsonIgnore]
    public Task WorkCompletion => _workCompletion.Task;    public ScanTask()
    {
        Status = "Starting";
        DateCreated = DateTime.UtcNow;
        Name = string.Empty;
        Id = Guid.NewGuid().ToString();
        Module = string.Empty;
        Message = string.Empty;
        Completed = false;
        Canceled = false;
    }

    /// <summary>
    /// Interlocked centralized abortion initiation
    /// </summary>
    public void RequestAbort()
    {
        // Once the task has finished or been canceled an abort request is ignored, and neither
        // AbortRequested nor the token fires.
        if (Completed || Canceled) return;
        // Only the first caller to swap the flag from 0 to 1 proceeds, so subscribers and
        // cancellation run at most once per task.
        if (Interlocked.Exchange(ref _abortFlag, 1) == 1) return; // already requested/abort Executed

        // Subscribers run before the status changes and before the token is canceled, on the
        // thread that called RequestAbort.
        AbortRequested?.Invoke();
        ExecuteAbortScan();
    }

    private void ExecuteAbortScan()
    {
        // Guards a task that completed normally between the check in RequestAbort and this point.
        if (Completed) return;

        Status = "Canceled";
        Message = "Scan Canceled by User";
        Canceled = true;
        Completed = true;

        // The token is canceled last, so code reacting to cancellation already sees Canceled and
        // Completed set to true.
        CancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Establish a work scope under this ScanTask so completion can await outstanding work
    /// </summary>
    /// <returns>Work scope whose disposal closes the scope</returns>
    public IDisposable TrackWork()
    {
        // The count is raised before the state latches, so EndWorkScope can never see zero while
        // this scope is still open.
        Interlocked.Increment(ref _openWorkScopes);
        // Moves the state only from 0 to 1; later calls leave it at 1, and a finished task stays
        // at 2.
        Interlocked.CompareExchange(ref _workState, 1, 0);
        return new WorkScope(this);
    }

    /// <summary>
    /// When the last open scope closes, latches the work state to 2 and completes WorkCompletion
    /// </summary>
    private void EndWorkScope()
    {
        // Each scope that closes lowers the count by one, e.g. two scopes open: the first close
        // leaves 1, the second leaves 0 and finishes the work.
        if (Interlocked.Decrement(ref _openWorkScopes) == 0)
        {
            Volatile.Write(ref _workState, 2);
            // TrySetResult makes a second return to zero after a new TrackWork a no-op;
            // WorkCompletion stays completed.
            _workCompletion.TrySetResult(null);
        }
    }

    public void Dispose()
    {
        CancellationTokenSource?.Dispose();
    }

    private sealed class WorkScope : IDisposable
    {
        private readonly ScanTask _owner;
        private int _disposed;
        public WorkScope(ScanTask owner) => _owner = owner;

        public void Dispose()
        {
            // Repeated Dispose calls on the same scope decrement the shared count only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.EndWorkScope();
        }
    }
}
