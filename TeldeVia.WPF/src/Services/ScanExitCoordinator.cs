/*
 * Manages application exit while scans may be running. A close request either proceeds, waits, or
 * returns a prompt the user must confirm, and a confirmed exit is consumed by the next close
 * request. Stopping asks each active scan to abort and saves the scan list. It then waits in
 * rounds until every stopped scan's tracked work completes or the timeout ends, and saves again. A
 * handler on the scan manager's ScansChanged event aborts scans added during exit, queues them for
 * the waiting loop and starts a short save. One lock object guards all flags and the queue of late
 * scans.
 */
using System.Collections.Specialized;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.Core.Utils;

namespace TeldeVia.WPF.Services;

/// <summary>
/// Coordinates shutdown while scans are running and awaits scan work before persisting the scan list.
/// </summary>
public sealed class ScanExitCoordinator
{
    private readonly IScanManager _scanManager;
    private readonly IDialogService _dialogService;
    private readonly ILogger<ScanExitCoordinator> _logger;
    /// <summary>
    /// Remaining(), the deadline, the polling delays and the save limit all measure time through
    /// this provider.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Taken by the close-request, stop and event-handler paths around the flags, the late-scan
    /// list and the swap of _lateAdded.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-completed scans seen by the ScansChanged handler, held until the stop loop drains them.
    /// A scan can also be in the first snapshot, so draining removes duplicates.
    /// </summary>
    private readonly List<ScanTask> _lateAddedScans = [];
    /// <summary>
    /// Completed and replaced on each addition during exit, so a waiting round wakes once per
    /// addition and the next round waits on a fresh signal.
    /// </summary>
    private TaskCompletionSource<object?> _lateAdded = CreateLateAddedSignal();
    /// <summary>
    /// Set while a close request's prompt is outstanding; other close requests get Wait until
    /// CompleteConfirmation clears it.
    /// </summary>
    private bool _confirmationPending;
    /// <summary>
    /// One-shot approval from a confirmed prompt; the next BeginCloseRequest consumes it and
    /// returns Proceed.
    /// </summary>
    private bool _exitApproved;
    /// <summary>
    /// Held for the whole of StopActiveScansAsync so close requests during the wait return Wait.
    /// </summary>
    private bool _stopPending;
    private bool _exitGuardInstalled;
    /// <summary>
    /// Newest save started by the ScansChanged handler, which StopActiveScansWithoutWaiting blocks
    /// on briefly; each addition overwrites it.
    /// </summary>
    private Task? _lateSave;

    /// <summary>
    /// Maximum time to wait while stopping active scans before exiting.
    /// </summary>
    public static TimeSpan DefaultStopTimeout { get; } = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Time allowed for a save that is requested while the application process is ending.
    /// </summary>
    public static TimeSpan NoWaitSaveTimeout { get; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Logger and time provider are optional; without them logs are discarded and the system clock
    /// drives every delay and limit.
    /// </summary>
    public ScanExitCoordinator(
        IScanManager scanManager,
        IDialogService dialogService,
        ILogger<ScanExitCoordinator>? logger = null,
        TimeProvider? timeProvider = null)
    {
        _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _logger = logger ?? NullLogger<ScanExitCoordinator>.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Claims the only close request that can ask the user about active scans.
    /// A later close request waits for that prompt instead of showing a second dialog.
    /// </summary>
    public ScanCloseRequest BeginCloseRequest()
    {
        lock (_gate)
        {
            // A stop in progress or a prompt already shown means this request must not prompt
            // again; Wait cancels the close without a prompt.
            if (_stopPending || _confirmationPending)
            {
                return ScanCloseRequest.Wait;
            }

            // Approval is cleared as it is used, so only one close request after a confirmed
            // prompt proceeds without checking scans.
            if (_exitApproved)
            {
                _exitApproved = false;
                return ScanCloseRequest.Proceed;
            }

            // Claimed inside the lock so two concurrent requests cannot both reach the prompt; the
            // scan check below runs outside it.
            _confirmationPending = true;
        }

        IReadOnlyList<ScanTask> activeScans;
        try
        {
            activeScans = GetActiveScans();
        }
        catch
        {
            // Releases the claim so a failed scan check does not leave every later request stuck
            // on Wait.
            CompleteConfirmation(proceed: false);
            throw;
        }

        if (activeScans.Count == 0)
        {
            // With nothing running the claim is released with approval false, and the close goes
            // ahead directly.
            CompleteConfirmation(proceed: false);
            return ScanCloseRequest.Proceed;
        }

        // The claim stays held; ConfirmExitAsync must be called with this prompt to release it and
        // record the answer.
        return new ScanCloseRequest(
            ShouldCancelClose: true,
            Prompt: ScanExitPrompt.Create(activeScans.Count));
    }

    /// <summary>
    /// Shows the prompt with a single OK button, and only an OK result approves exit. A cancelled
    /// dialog counts as Cancel, and any other failure releases the claim before rethrowing. The
    /// result is false when no claim was pending, even for OK, because CompleteConfirmation ignores
    /// an unclaimed answer.
    /// </summary>
    public async ValueTask<bool> ConfirmExitAsync(
        ScanExitPrompt prompt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        MessageBoxResult result;
        try
        {
            result = await _dialogService.ShowMessageBoxAsync(
                prompt.Message,
                prompt.Title,
                MessageBoxButtons.Ok,
                MessageBoxIcon.Warning,
                cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException)
        {
            result = MessageBoxResult.Cancel;
        }
        catch
        {
            CompleteConfirmation(false);
            throw;
        }

        return CompleteConfirmation(result == MessageBoxResult.OK);
    }

    /// <summary>
    /// Stops running scans and waits until each scan's work has finished, or the timeout ends,
    /// before the scan list is saved.
    /// </summary>
    public async Task<ScanStopResult> StopActiveScansAsync(
        TimeSpan timeout,
        Action<string>? showNotice = null,
        CancellationToken cancellationToken = default)
    {
        // A zero timeout still requests aborts, but both saves are skipped as out of time and the
        // wait loop never runs.
        ArgumentOutOfRangeException.ThrowIfLessThan(timeout, TimeSpan.Zero);

        lock (_gate)
        {
            _stopPending = true;
        }

        List<ScanTask> stopped = [];
        // Linked only to the caller's token; cancelling it ends the deadline and polling delays,
        // which ends the wait loop.
        using var deadlineSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            long started = _timeProvider.GetTimestamp();
            // Example: with a 45 s timeout and a first save that takes 3 s, Remaining() gives 42 s
            // for the deadline; it turns negative once the timeout has passed.
            TimeSpan Remaining() => timeout - _timeProvider.GetElapsedTime(started);

            // Installed before the snapshot below, so a scan added between the two reaches the
            // handler and is deduplicated later rather than missed.
            InstallExitGuard();

            stopped.AddRange(GetActiveScans());
            if (stopped.Count == 0)
            {
                return ScanStopResult.None;
            }

            ShowNotice(showNotice, ScanExitPrompt.CreateStoppingMessage(stopped.Count, timeout));
            foreach (var scan in stopped)
            {
                RequestAbort(scan);
            }

            // There is no combined "work finished" signal, so each round waits for the known
            // workers, waits briefly for scans that were still initializing to add theirs, then
            // checks again.
            await SaveScanListWithinAsync(Remaining(), deadlineSource.Token).ConfigureAwait(true);
            bool workersMightStillBeInitializing;
            lock (_gate)
            {
                // Scans added during the first save sit in the late list but not yet in stopped,
                // so they also force the wait.
                workersMightStillBeInitializing = _lateAddedScans.Count > 0;
            }

            if (stopped.Any(IsStillWorking) || workersMightStillBeInitializing)
            {
                TimeSpan remaining = Remaining();
                // With no time left there is no deadline and the loop is skipped; the final drain
                // and save still run.
                Task? deadline = remaining > TimeSpan.Zero
                    ? Task.Delay(remaining, _timeProvider, deadlineSource.Token)
                    : null;

                while (deadline is not null && !deadline.IsCompleted)
                {
                    Task lateAdded;
                    Task[] workers;
                    lock (_gate)
                    {
                        // Draining and reading the current signal under one lock means any later
                        // addition completes the very signal this round waits on.
                        stopped.AddRange(TakeLateAddedScansLocked()
                            .Where(scan => !stopped.Contains(scan)));
                        lateAdded = _lateAdded.Task;
                    }

                    // Only scans whose tracked work is still pending are awaited; finished or
                    // untracked work is left out.
                    workers = stopped
                        .Where(IsStillWorking)
                        .Select(scan => scan.WorkCompletion)
                        .ToArray();
                    if (workers.Length == 0)
                    {
                        // A scan that is neither completed nor tracked may still register its
                        // work, so the round checks again shortly instead of ending the wait.
                        if (!stopped.Any(scan => !scan.Completed && !scan.IsWorkTracked))
                        {
                            // Every scan is completed or has finished tracked work, so nothing
                            // more can be waited for.
                            break;
                        }

                        // Polls: wakes on a new scan, the deadline, or after NoWaitSaveTimeout,
                        // then re-reads each scan's tracking state.
                        await Task.WhenAny(
                            lateAdded,
                            deadline,
                            Task.Delay(NoWaitSaveTimeout, _timeProvider, deadlineSource.Token)).ConfigureAwait(true);
                        continue;
                    }

                    // Any one of these ends the round; a late addition restarts it with the larger
                    // set, and a finished deadline stops the loop at its next check.
                    await Task.WhenAny(Task.WhenAll(workers), lateAdded, deadline).ConfigureAwait(true);
                }

                lock (_gate)
                {
                    // Scans added during the last round join the warning count, the final save and
                    // the result.
                    stopped.AddRange(TakeLateAddedScansLocked()
                        .Where(scan => !stopped.Contains(scan)));
                }

                // A scan whose work is not tracked counts as finished here.
                int stillRunning = stopped.Count(IsStillWorking);
                if (stillRunning > 0)
                {
                    _logger.LogWarning(
                        "{StillRunning} of {Stopped} stopped scan(s) had not finished when the {TimeoutSeconds} s exit wait ended; they are saved as canceled.",
                        stillRunning,
                        stopped.Count,
                        timeout.TotalSeconds);
                }

                // Re-save after the loop: stale records get canceled statuses.
                await SaveScanListWithinAsync(Remaining(), deadlineSource.Token).ConfigureAwait(true);
            }
            // Counts are read at this moment, so work that ends after the warning is not reported
            // as still running.
            return CreateResult(stopped);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // A failure ends the wait early; the result still reports the scans gathered so far
            // instead of throwing into the closing code.
            _logger.LogError(
                "Stopping running scans before exit failed with {ExceptionType}.",
                ex.GetType().Name);
            return CreateResult(stopped);
        }
        finally
        {
            lock (_gate)
            {
                // Cleared on every path so close requests stop returning Wait once the stop ends.
                _stopPending = false;
            }
        }
    }

    /// <summary>
    /// Requests that active scans stop without waiting for them.
    /// </summary>
    public int StopActiveScansWithoutWaiting()
    {
        try
        {
            // Runs synchronously and blocks the caller for up to NoWaitSaveTimeout in WaitForSave;
            // the guard goes first so scans added from here on are aborted by the handler.
            InstallExitGuard();

            var activeScans = GetActiveScans();
            // Read before the snapshot so a save the handler started for a just-added scan is also
            // waited on.
            Task? existingSave = Volatile.Read(ref _lateSave);
            if (activeScans.Count == 0)
            {
                // Even with nothing active, a save started for a scan aborted as it was added gets
                // up to NoWaitSaveTimeout.
                WaitForSave(existingSave, "a scan stopped as it was added");
                return 0;
            }

            foreach (var scan in activeScans)
            {
                RequestAbort(scan);
            }

            // The save gets NoWaitSaveTimeout both as its token's cancel time and as its wait
            // limit.
            using var timeout = new CancellationTokenSource(NoWaitSaveTimeout);
            Task save = SaveScanListWithinAsync(NoWaitSaveTimeout, timeout.Token);
            // Joins the handler's save so the single wait below covers both.
            Task wait = existingSave is null ? save : Task.WhenAll(save, existingSave);
            WaitForSave(wait, $"{activeScans.Count} stopped scan(s)");

            // This is how many scans were asked to abort, not how many have stopped.
            return activeScans.Count;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            _logger.LogError(
                "Stopping running scans at exit failed with {ExceptionType}.",
                ex.GetType().Name);
            // On failure the count is reported as zero.
            return 0;
        }
    }

    /// <summary>
    /// Waits synchronously up to NoWaitSaveTimeout and only logs when the save is still running;
    /// the save continues after this returns.
    /// </summary>
    private void WaitForSave(Task? save, string what)
    {
        if (save is null)
        {
            return;
        }

        if (!save.Wait(NoWaitSaveTimeout))
        {
            _logger.LogWarning(
                "Saving the scan list at exit for {What} did not finish in time.", what);
        }
    }

    private IReadOnlyList<ScanTask> GetActiveScans()
    {
        List<ScanTask> active = [];
        // A completed scan still counts as active while its tracked work is unfinished. The result
        // is a new list, so later collection changes do not reach the caller.
        active.AddRange(_scanManager.Scans.Where(scan => !scan.Completed || IsStillWorking(scan)));
        return active;
    }

    /// <summary>
    /// True while the scan's tracked work has not completed.
    /// </summary>
    private static bool IsStillWorking(ScanTask scan)
        => scan.IsWorkTracked && !scan.WorkCompletion.IsCompleted;

    /// <summary>
    /// Skips completed scans. Failures are logged and swallowed so one scan that cannot be aborted
    /// does not stop the caller's loop over the others.
    /// </summary>
    private void RequestAbort(ScanTask scan)
    {
        if (scan.Completed)
        {
            return;
        }

        try
        {
            _logger.LogInformation(
                "Stopping {Module} scan {ScanId} because the application is closing.",
                scan.Module,
                scan.Id);
            scan.RequestAbort();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            _logger.LogError(
                "Stopping scan {ScanId} at exit failed with {ExceptionType}.",
                scan.Id,
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Logs instead of throwing for timeouts and ordinary failures. WaitAsync gets
    /// CancellationToken.None, so the limit only ends the wait with TimeoutException while the save
    /// task keeps running. Only the passed token can cancel the save itself, and that cancellation
    /// is logged as an error.
    /// </summary>
    private async Task SaveScanListWithinAsync(TimeSpan limit, CancellationToken cancellationToken)
    {
        if (limit <= TimeSpan.Zero)
        {
            _logger.LogWarning("No time was left to save the scan list at exit.");
            return;
        }

        try
        {
            await _scanManager.SaveScanListAsync(cancellationToken)
                .WaitAsync(limit, _timeProvider, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(
                "Saving the scan list at exit did not finish within {LimitSeconds} s.",
                limit.TotalSeconds);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            _logger.LogError(
                "Saving the scan list at exit failed with {ExceptionType}.",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Subscribes at most once per coordinator. The flag is set before subscribing, so a failed
    /// subscription is logged and not tried again.
    /// </summary>
    private void InstallExitGuard()
    {
        lock (_gate)
        {
            if (_exitGuardInstalled)
            {
                return;
            }
            _exitGuardInstalled = true;
        }

        try
        {
            _scanManager.ScansChanged += OnScanAddedDuringExit;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            _logger.LogError(
                "Watching for scans added during exit failed with {ExceptionType}.",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Ignores events without NewItems and completed additions. Each new active scan is aborted,
    /// queued for the stop loop and its signal completed, then one save covers the whole batch.
    /// </summary>
    private void OnScanAddedDuringExit(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (args.NewItems is null)
        {
            return;
        }

        bool addedActiveScan = false;
        foreach (var scan in args.NewItems.OfType<ScanTask>().Where(scan => !scan.Completed))
        {
            RequestAbort(scan);
            addedActiveScan = true;

            TaskCompletionSource<object?> lateAdded;
            lock (_gate)
            {
                _lateAddedScans.Add(scan);
                lateAdded = _lateAdded;
                _lateAdded = CreateLateAddedSignal();
            }

            // Completed after leaving the lock, so the woken loop can take _gate for its next
            // round.
            lateAdded.TrySetResult(null);
        }

        if (addedActiveScan)
        {
            // Published with Volatile.Write to pair with the Volatile.Read in
            // StopActiveScansWithoutWaiting, then passed to FireAndForgetSafeAsync rather than
            // awaited.
            var save = SaveScanListWithinAsync(NoWaitSaveTimeout, CancellationToken.None);
            Volatile.Write(ref _lateSave, save);
            save.FireAndForgetSafeAsync(_logger, "Saving a scan stopped as it was added during exit failed");
        }
    }

    /// <summary>
    /// A missing callback is allowed, and a failing one is logged so the stop continues.
    /// </summary>
    private void ShowNotice(Action<string>? showNotice, string message)
    {
        if (showNotice is null)
        {
            return;
        }

        try
        {
            showNotice(message);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            _logger.LogError(
                "Showing the stopping-scans notice failed with {ExceptionType}.",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Scans added while exit waits must join the stopped set and the final save.
    /// </summary>
    private List<ScanTask> TakeLateAddedScansLocked()
    {
        // Caller must hold _gate. Copies, then clears, so each late scan is handed out once.
        var scans = _lateAddedScans.ToList();
        _lateAddedScans.Clear();
        return scans;
    }

    /// <summary>
    /// Uses the same test as IsStillWorking. Example: three stopped scans, one with tracked work
    /// pending, give StoppedCount 3 and StillRunningCount 1.
    /// </summary>
    private static ScanStopResult CreateResult(List<ScanTask> stopped)
    {
        if (stopped.Count == 0)
        {
            return ScanStopResult.None;
        }

        int stillWorking = stopped.Count(scan => scan.IsWorkTracked && !scan.WorkCompletion.IsCompleted);
        return new ScanStopResult(stopped.Count, stillWorking);
    }

    /// <summary>
    /// Answers only a claimed prompt. With nothing pending it returns false and leaves any approval
    /// unchanged, so completing the same prompt twice has no effect. Otherwise it releases the
    /// claim and stores the answer as a one-shot approval.
    /// </summary>
    private bool CompleteConfirmation(bool proceed)
    {
        lock (_gate)
        {
            if (!_confirmationPending)
            {
                return false;
            }

            _confirmationPending = false;
            _exitApproved = proceed;
            return _exitApproved;
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so TrySetResult in the event handler does not run the stop
    /// loop inline.
    /// </summary>
    private static TaskCompletionSource<object?> CreateLateAddedSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// The result of one application close request.
/// </summary>
public sealed record ScanCloseRequest(bool ShouldCancelClose, ScanExitPrompt? Prompt)
{
    /// <summary>
    /// No scans are running, or the user already approved this exit.
    /// </summary>
    public static ScanCloseRequest Proceed { get; } = new(ShouldCancelClose: false, Prompt: null);

    /// <summary>
    /// Another close request is already waiting for the user to confirm exit.
    /// </summary>
    public static ScanCloseRequest Wait { get; } = new(ShouldCancelClose: true, Prompt: null);
}

/// <summary>
/// The result of stopping running scans while the application closes.
/// </summary>
public sealed record ScanStopResult(int StoppedCount, int StillRunningCount)
{
    /// <summary>
    /// Returned when no scan was active, and by CreateResult for an empty set.
    /// </summary>
    public static ScanStopResult None { get; } = new(0, 0);
}
