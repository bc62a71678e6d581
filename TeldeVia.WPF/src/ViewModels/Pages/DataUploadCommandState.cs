/*
 * Tracks whether an upload batch is running and how many folders exist and are ready, and derives
 * from these whether the upload and local-save commands are enabled. Every field is read and
 * written under one lock. Changed fires after that lock is released, and only when a call actually
 * alters state. Callers pair a successful TryBeginBatch with EndBatch.
 */
using System;

namespace TeldeVia.WPF.ViewModels.Pages;

/// <summary>
/// Coordinates Data Upload commands for one batch at a time.
/// </summary>
public sealed class DataUploadCommandState
{
    /// <summary>
    /// Guards all three fields, so a property read never sees a half-updated pair of counts.
    /// </summary>
    private readonly object _gate = new();
    private bool _isBatchRunning;
    private int _folderCount;
    private int _readyFolderCount;

    /// <summary>
    /// Raised after any externally visible state change.
    /// </summary>
    public event EventHandler? Changed;

    public bool IsBatchRunning
    {
        get
        {
            lock (_gate)
            {
                return _isBatchRunning;
            }
        }
    }

    /// <summary>
    /// True while idle with at least one upload-ready folder.
    /// </summary>
    public bool UploadEnabled
    {
        get
        {
            lock (_gate)
            {
                return !_isBatchRunning && _readyFolderCount > 0;
            }
        }
    }

    public bool SaveLocallyEnabled => UploadEnabled;

    public int FolderCount
    {
        get
        {
            lock (_gate)
            {
                return _folderCount;
            }
        }
    }

    /// <summary>
    /// Only one caller wins while a batch runs, and a false return raises no event.
    /// </summary>
    public bool TryBeginBatch()
    {
        lock (_gate)
        {
            if (_isBatchRunning)
            {
                return false;
            }

            _isBatchRunning = true;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Calling this while idle does nothing and raises no event.
    /// </summary>
    public void EndBatch()
    {
        lock (_gate)
        {
            if (!_isBatchRunning)
            {
                return;
            }

            _isBatchRunning = false;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetFolders(int folderCount, int readyFolderCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(folderCount);
        ArgumentOutOfRangeException.ThrowIfNegative(readyFolderCount);

        lock (_gate)
        {
            if (_folderCount == folderCount && _readyFolderCount == readyFolderCount)
            {
                return;
            }

            _folderCount = folderCount;
            // The ready count is clamped to the total, so SetFolders(3, 5) stores 3 ready folders.
            _readyFolderCount = Math.Min(readyFolderCount, folderCount);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
