/*
 * Writes workbook output to a randomly named temporary file beside its destination, then publishes
 * one or more such files as a group. Callers create each file, write through Stream, and pass all
 * of them to CommitTogether, which flushes and closes every stream before renaming them under a
 * process-wide lock. DisposeAsync must still be called on each file, and it deletes the temporary
 * file of any output that was not published.
 */
namespace TeldeVia.DataCollection.Workbooks;
using File = System.IO.File;

sealed class XlsxAtomicFile : IAsyncDisposable
{
    /// <summary>
    /// Serializes publishing within this process only.
    /// </summary>
    static readonly Lock PublishLock = new();

    public const string TemporarySuffix = ".tmp";

    readonly string _finalPath;
    readonly string _temporaryPath;
    bool _committed;
    bool _closed;

    XlsxAtomicFile(string finalPath)
    {
        _finalPath = finalPath;
        // The random twelve-hex-character segment keeps concurrent writers to the same destination
        // apart, and CreateNew makes a name collision throw rather than overwrite.
        _temporaryPath = finalPath
            + "."
            + Guid.NewGuid().ToString("N")[..12]
            + TemporarySuffix;
        Stream = new(
            _temporaryPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 1 << 20,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
    }

    public FileStream Stream { get; }

    public static XlsxAtomicFile Create(string finalPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(finalPath);
        return new(finalPath);
    }

    public static void CommitTogether(params XlsxAtomicFile[] files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Windows and macOS file systems ignore case by default, so two outputs that differ only
        // in case are rejected before anything is moved.
        HashSet<string> finalPaths = new(
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        foreach (XlsxAtomicFile file in files)
        {
            if (!finalPaths.Add(Path.GetFullPath(file._finalPath)))
            {
                throw new ArgumentException(
                    "Each output must have its own final path.",
                    nameof(files));
            }
        }

        // Every stream is flushed to disk and closed before any rename, so no destination receives
        // a partly written file; if a flush throws, the remaining streams stay open until
        // disposed.
        foreach (XlsxAtomicFile file in files)
        {
            file.Close(flushToDisk: true);
        }

        using var publishing = PublishLock.EnterScope();
        Publish(files);
    }

    /// <summary>
    /// Moves any existing destination aside to a backup, then renames the temporary file into
    /// place, one file at a time. If any step throws, already published outputs are deleted,
    /// backups are moved back as far as possible, and the exception is rethrown. Backups are
    /// deleted only once every file is in place.
    /// </summary>
    static void Publish(XlsxAtomicFile[] files)
    {
        List<XlsxAtomicFile> committed = new(files.Length);
        List<(string FinalPath, string BackupPath)> replaced = new(files.Length);

        try
        {
            foreach (XlsxAtomicFile file in files)
            {
                if (File.Exists(file._finalPath))
                {
                    string backupPath = file._finalPath + ".previous-"
                        + Guid.NewGuid().ToString("N")[..8];
                    File.Move(file._finalPath, backupPath);
                    replaced.Add((file._finalPath, backupPath));
                }

                File.Move(file._temporaryPath, file._finalPath);
                file._committed = true;
                committed.Add(file);
            }
        }
        catch
        {
            foreach (XlsxAtomicFile file in committed)
            {
                TryDelete(file._finalPath);
                file._committed = false;
            }

            foreach ((string finalPath, string backupPath) in replaced)
            {
                try
                {
                    File.Move(backupPath, finalPath, overwrite: true);
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            throw;
        }

        foreach ((_, string backupPath) in replaced)
        {
            TryDelete(backupPath);
        }
    }

    /// <summary>
    /// Closes without flushing, because uncommitted content is discarded.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            Close(flushToDisk: false);
        }
        finally
        {
            if (!_committed)
            {
                TryDelete(_temporaryPath);
            }
        }

        return ValueTask.CompletedTask;
    }

    void Close(bool flushToDisk)
    {
        if (_closed)
        {
            return;
        }

        // Set before flushing so that a flush which throws is not retried on dispose; the finally
        // block still releases the handle.
        _closed = true;
        try
        {
            if (flushToDisk)
            {
                Stream.Flush(flushToDisk: true);
            }
        }
        finally
        {
            Stream.Dispose();
        }
    }

    static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
