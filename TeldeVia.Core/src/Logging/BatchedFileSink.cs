using System.Collections.Concurrent;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Custom Serilog sink that writes log events into per-scan directories on demand.
///
/// This sink routes each event to a per-scan log file based on the "ScanDirectory"
/// property of the log event. Events without that property are dropped.
///
/// File output:
///   Each scan directory receives a single log file named "scan.log".
///   The directory is created automatically at the moment the first log event arrives.
///
/// Thread safety:
///   Uses a ConcurrentDictionary of lazily-initialised StreamWriters with a shared lock
///   per file. Multiple threads writing concurrently to the same scan directory is safe.
///
/// Disposal:
///   Closes all open file writers on dispose.
/// </summary>
public sealed class BatchedFileSink : ILogEventSink, IDisposable
{
    /// <summary>
    /// A writer plus the lock that serialises formatting, flushing and closing on that one file.
    /// </summary>
    private sealed class WriterInfo
    {
        public StreamWriter Writer { get; }
        public object Lock { get; } = new();

        public WriterInfo(StreamWriter writer)
        {
            Writer = writer;
        }

        public void Dispose()
        {
            Writer.Dispose();
        }
    }

    internal const string ScanDirectoryPropertyName = "ScanDirectory";

    /// <summary>
    /// Lazy makes sure that when GetOrAdd races, only one value factory runs, so the file is opened
    /// once per directory.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<WriterInfo>> _writers = new();
    /// <summary>
    /// Entries are only ever added, so a finalised directory stays closed for the life of the sink.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _finalisedDirs = new();
    private readonly MessageTemplateTextFormatter _formatter;

    public BatchedFileSink(string outputTemplate)
    {
        // A null template falls back to the same layout the registration code passes in.
        _formatter = new MessageTemplateTextFormatter(
            outputTemplate ??
            "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] [{ScanId}] {Message:lj}{NewLine}{Exception}");
    }

    public void Emit(LogEvent logEvent)
    {
        // 1. Extract "ScanDirectory" property from the log event.
        if (!logEvent.Properties.TryGetValue(ScanDirectoryPropertyName, out var propValue))
            return;

        // Only a non-empty string scalar counts; any other value type drops the event.
        if (propValue is not ScalarValue { Value: string scanDir } || string.IsNullOrEmpty(scanDir))
            return;

        if (_finalisedDirs.ContainsKey(scanDir))
            return; // Silently drop — scan was finalised, stray event from background service.

        // 2. Route to the per-scan file writer.
        var lazyWriter = _writers.GetOrAdd(scanDir,
            dir => new Lazy<WriterInfo>(() => {
                // Append mode means a reopened directory keeps adding to the same scan.log; the
                // share flags let other processes read, write or delete the file while it is held
                // open.
                Directory.CreateDirectory(dir);     // Creates on demand when the first event for this scan arrives
                var stream = new FileStream(Path.Combine(dir, "scan.log"),
                    FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                return new WriterInfo(new StreamWriter(stream));
            }));

        // Double-check: CloseFile() could have added scanDir while we were
        // creating the Lazy (TryAdd succeeded after ContainsKey check).
        if (_finalisedDirs.ContainsKey(scanDir))
            return;

        // The first access to Value creates the directory and opens the file, outside any per-file
        // lock.
        var writerInfo = lazyWriter.Value;
        lock (writerInfo.Lock)
        {
            _formatter.Format(logEvent, writerInfo.Writer);

            // Immediately flush high-importance events to the file so real-time tailing tools
            // (e.g. PowerShell Get-Content -Wait) see them without delay.
            // Errors and Fatal events surface in near-real-time; lower levels buffer normally.
            if (logEvent.Level >= LogEventLevel.Error)
            {
                writerInfo.Writer.Flush();
            }
        }
    }

    /// <summary>
    /// Marks a source directory as finalised, flushing and closing any open log file writer
    /// for that directory. Any subsequent log events emitted for this directory are silently
    /// dropped rather than creating a duplicate log file.
    /// </summary>
    /// <param name="key">
    /// The value of the ScanDirectory log property (equal to the source directory path).
    /// Case-sensitive; must match the path exactly as it appears in log events.
    /// </param>
    public void CloseFile(string key)
    {
        // Marked before the writer is removed, so an Emit that runs after this line sees the flag
        // and drops the event.
        _finalisedDirs.TryAdd(key, true);

        if (!_writers.TryRemove(key, out var lazyWriter))
        {
            Serilog.Debugging.SelfLog.WriteLine(
                $"[BatchedFileSink] CloseFile called for '{key}', but no writer was found (already disposed?).");
            return;
        }

        // Only flush/close if the Lazy was actually instantiated.
        // If no log event ever arrived for this scan directory, there is no writer to close.
        if (lazyWriter.IsValueCreated)
        {
            var writerInfo = lazyWriter.Value;
            // Taking the writer lock waits for any Format in progress, so the close never cuts a
            // line in half.
            lock (writerInfo.Lock)
            {
                writerInfo.Writer.Flush();
                writerInfo.Writer.Close();
                writerInfo.Dispose();
            }
        }
    }

    public void Dispose()
    {
        // Only writers still in the dictionary are disposed; ones already closed by CloseFile were
        // removed.
        foreach (var kvp in _writers.Values)
        {
            if (kvp.IsValueCreated)
                kvp.Value.Dispose();
        }
    }
}
