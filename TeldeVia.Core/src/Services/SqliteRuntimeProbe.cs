/*
 * Checks at startup whether SQLite actually works in this process and logs what it finds.
 * StartInBackground runs ProbeOnStartup on a thread-pool task. That first tries to load an
 * operating-system SQLite library by name, then exercises the bundled provider: an in-memory
 * connection reads the engine version, and a temporary file database is switched to WAL, written
 * and read back. Each outcome is logged with user-profile paths masked, followed by the embedded
 * loader's report. If shutdown is signalled or the object is disposed while the task is still
 * running, one warning records how long it had run.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Utils;

namespace TeldeVia.Core.Services;

public sealed class SqliteRuntimeProbe : IDisposable
{
    /// <summary>
    /// Module base name that NativeLibraryPathOrUnknown matches to find the loaded bundled SQLite
    /// library.
    /// </summary>
    private const string NativeLibraryBaseName = "e_sqlite3";

    private readonly ILogger<SqliteRuntimeProbe> _logger;
    /// <summary>
    /// The public constructor binds these to the real static probes; the internal one lets callers
    /// substitute results or a delegate that throws.
    /// </summary>
    private readonly Func<SqliteProbeResult> _probe;
    private readonly Func<SystemSqliteResult> _systemProbe;
    /// <summary>
    /// Set only by StartInBackground; while it is null, as after a direct synchronous
    /// ProbeOnStartup call, ReportIfIncomplete does nothing.
    /// </summary>
    private Task? _backgroundProbe;
    /// <summary>
    /// Stopwatch timestamp taken before the task is queued, so the elapsed time reported at
    /// shutdown includes scheduling delay.
    /// </summary>
    private long _backgroundStartedAt;
    /// <summary>
    /// 0 until the incomplete warning is written, then 1; Interlocked.Exchange lets the
    /// cancellation callback and Dispose race while logging at most once between them.
    /// </summary>
    private int _incompleteReported;

    public SqliteRuntimeProbe(ILogger<SqliteRuntimeProbe> logger)
        : this(logger, ProbeSqliteRuntime, ProbeSystemSqlite)
    {
    }

    internal SqliteRuntimeProbe(
        ILogger<SqliteRuntimeProbe> logger,
        Func<SqliteProbeResult> probe,
        Func<SystemSqliteResult> systemProbe)
    {
        _logger = logger;
        _probe = probe;
        _systemProbe = systemProbe;
    }

    public void StartInBackground(CancellationToken stopping = default)
    {
        _backgroundStartedAt = Stopwatch.GetTimestamp();
        var probe = Task.Run(ProbeOnStartup);
        _backgroundProbe = probe;
        // The caller never awaits the probe; the task is handed to the helper with the logger and
        // a message for an unexpected failure, and is also kept for ReportIfIncomplete.
        _ = probe.FireAndForgetSafeAsync(_logger, "SQLite runtime startup probe failed unexpectedly.");
        // A default token can never be cancelled, so no callback is registered and only Dispose
        // can report an unfinished probe.
        if (stopping.CanBeCanceled)
        {
            stopping.Register(ReportIfIncomplete);
        }
    }

    internal Task? BackgroundProbe => _backgroundProbe;

    public void Dispose() => ReportIfIncomplete();

    private void ReportIfIncomplete()
    {
        var probe = _backgroundProbe;
        // Skips logging when no background run was started, when the task has completed
        // (IsCompleted is also true for faulted or cancelled tasks), or when the warning was
        // already written.
        if (probe is null || probe.IsCompleted || Interlocked.Exchange(ref _incompleteReported, 1) != 0)
        {
            return;
        }

        _logger.LogWarning(
            "SQLite runtime startup probe did not finish before shutdown. SqliteProbeIncomplete={SqliteProbeIncomplete} SqliteProbeElapsedMs={SqliteProbeElapsedMs}",
            true,
            (long)Stopwatch.GetElapsedTime(_backgroundStartedAt).TotalMilliseconds);
    }

    /// <summary>
    /// Runs both probes synchronously on the calling thread, system library first; that probe frees
    /// its handle before the bundled provider opens any connection.
    /// </summary>
    public void ProbeOnStartup()
    {
        ProbeSystemLibrary();
        ProbeBundledLibrary();
    }

    private void ProbeBundledLibrary()
    {
        SqliteProbeResult result;
        try
        {
            result = _probe();
        }
        catch (Exception ex) when (IsNonFatalException(ex))
        {
            result = SqliteProbeResult.Failure(
                SqliteProbeStage.Unexpected,
                NativeLibraryPathOrUnknown(),
                0,
                ex);
        }

        if (result.IsAvailable)
        {
            _logger.LogInformation(
                "SQLite runtime startup probe succeeded. SqliteVersion={SqliteVersion} SqliteNativeLibraryPath={SqliteNativeLibraryPath} SqliteFileDatabaseRoundTrip={SqliteFileDatabaseRoundTrip} SqliteJournalMode={SqliteJournalMode} SqliteProbeElapsedMs={SqliteProbeElapsedMs} ProcessArchitecture={ProcessArchitecture}",
                result.SqliteVersion,
                NativeLibraryLoadReport.MaskUserProfile(result.NativeLibraryPath),
                result.FileDatabaseRoundTrip,
                result.JournalMode,
                result.ElapsedMilliseconds,
                RuntimeInformation.ProcessArchitecture.ToString());
            LogNativeLoadReport(isAvailable: true);
            return;
        }

        // GetBaseException returns the innermost exception, so the logged type, HResult and
        // message describe the root cause; an HResult of -2146233088 is formatted as 0x80131500.
        var exception = result.Exception?.GetBaseException();
        _logger.LogWarning(
            "SQLite runtime startup probe failed. SqliteProbeStage={SqliteProbeStage} SqliteVersion={SqliteVersion} SqliteNativeLibraryPath={SqliteNativeLibraryPath} SqliteProbeExceptionType={SqliteProbeExceptionType} SqliteProbeHResult={SqliteProbeHResult} SqliteProbeError={SqliteProbeError} SqliteProbeElapsedMs={SqliteProbeElapsedMs} TempPath={TempPath} IsPrivilegedProcess={IsPrivilegedProcess} ProcessArchitecture={ProcessArchitecture}",
            result.Stage,
            result.SqliteVersion,
            NativeLibraryLoadReport.MaskUserProfile(result.NativeLibraryPath),
            exception?.GetType().FullName,
            exception is null ? null : $"0x{exception.HResult:X8}",
            NativeLibraryLoadReport.MaskUserProfileText(exception?.Message),
            result.ElapsedMilliseconds,
            MaskedTempPathOrUnknown(),
            Environment.IsPrivilegedProcess,
            RuntimeInformation.ProcessArchitecture.ToString());
        LogNativeLoadReport(isAvailable: false);
    }

    private void LogNativeLoadReport(bool isAvailable)
    {
        // The loader report is logged at Information after a successful probe and at Warning after
        // a failure, matching the level of the probe result above it.
        var report = EmbeddedNativeLibraryLoader.ReportFor(EmbeddedNativeLibrary.Sqlite);
        if (report is null)
        {
            // Registration is skipped entirely under single-file; make that an
            // understood state rather than only visible as a native-load error.
            var skipped = EmbeddedNativeLibraryLoader.SkippedReasonFor(EmbeddedNativeLibrary.Sqlite);
            // Outside a single-file bundle, or when no skip reason was recorded, a missing report
            // is left unlogged.
            if (EmbeddedNativeLibraryLoader.IsSingleFileBundle && skipped is not null)
            {
                _logger.LogWarning(
                    "SQLite native loader is not registered in this single-file build: {NativeLoaderSkippedReason}",
                    skipped);
            }

            return;
        }

        _logger.Log(
            isAvailable ? LogLevel.Information : LogLevel.Warning,
            "SQLite native library load: Loaded={NativeLibraryLoaded} LoadedFrom={NativeLibraryLoadedFrom} ExpectedSha256={NativeLibraryExpectedSha256} Attempts={NativeLibraryAttempts}",
            report.IsLoaded,
            report.LoadedFrom,
            report.ExpectedSha256,
            report.AttemptsSummary);
    }

    private void ProbeSystemLibrary()
    {
        // No ordinary exception escapes: a library that was not found is logged as a normal
        // result, and a throwing probe is logged as SystemSqliteLoaded=false with its masked
        // message.
        try
        {
            var result = _systemProbe();
            _logger.LogInformation(
                "SQLite system library probe: SystemSqliteLoaded={SystemSqliteLoaded} SystemSqliteLibrary={SystemSqliteLibrary} SystemSqliteVersion={SystemSqliteVersion}",
                result.IsLoaded,
                result.LibraryName,
                result.Version);
        }
        catch (Exception exception) when (IsNonFatalException(exception))
        {
            _logger.LogInformation(
                "SQLite system library probe: SystemSqliteLoaded={SystemSqliteLoaded} SystemSqliteError={SystemSqliteError}",
                false,
                NativeLibraryLoadReport.MaskUserProfileText(exception.GetBaseException().Message));
        }
    }

    private static SystemSqliteResult ProbeSystemSqlite()
    {
        // On Windows the candidate is an absolute path into the system directory. Elsewhere, bare
        // names are resolved by NativeLibrary.TryLoad through the platform search, and on Linux
        // the versioned soname is tried before the unversioned one.
        var candidates = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? new[] { Path.Join(Environment.SystemDirectory, "winsqlite3.dll") }
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? new[] { "libsqlite3.dylib" }
                : new[] { "libsqlite3.so.0", "libsqlite3.so" };

        foreach (var candidate in candidates)
        {
            // TryLoad signals a miss with false rather than throwing, so a missing candidate just
            // moves on to the next one.
            if (!NativeLibrary.TryLoad(candidate, out var handle))
            {
                continue;
            }

            try
            {
                string? version = null;
                // A library without the sqlite3_libversion export still counts as loaded, and its
                // version is reported as "unknown".
                if (NativeLibrary.TryGetExport(handle, "sqlite3_libversion", out var export))
                {
                    // sqlite3_libversion returns a pointer to a string owned by the library, so it
                    // is copied into a managed string before finally frees the handle.
                    var pointer = Marshal.GetDelegateForFunctionPointer<SqliteLibVersion>(export)();
                    version = Marshal.PtrToStringAnsi(pointer);
                }

                // Returns on the first candidate that loads; later candidates are not tried.
                return new SystemSqliteResult(true, candidate, version ?? "unknown");
            }
            finally
            {
                NativeLibrary.Free(handle);
            }
        }

        // When nothing loads, LibraryName lists every candidate joined by '|', for example
        // "libsqlite3.so.0|libsqlite3.so" on Linux.
        return new SystemSqliteResult(false, string.Join('|', candidates), null);
    }

    private static SqliteProbeResult ProbeSqliteRuntime()
    {
        var stopwatch = Stopwatch.StartNew();
        // stage records how far the probe got: a failure opening or querying the in-memory
        // connection is reported as NativeLoad, and one during the file round trip as
        // FileDatabase. A version already read is kept in the failure result.
        var stage = SqliteProbeStage.NativeLoad;
        string? sqliteVersion = null;

        try
        {
            // An in-memory database touches no files, so this step tests the provider and native
            // library apart from temp-directory access.
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "select sqlite_version()";
                    sqliteVersion = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }

            stage = SqliteProbeStage.FileDatabase;
            var journalMode = RoundTripFileDatabase();
            return SqliteProbeResult.Success(
                sqliteVersion ?? "unknown",
                NativeLibraryPathOrUnknown(),
                stopwatch.ElapsedMilliseconds,
                journalMode);
        }
        catch (Exception exception) when (IsNonFatalException(exception))
        {
            return SqliteProbeResult.Failure(
                stage,
                NativeLibraryPathOrUnknown(),
                stopwatch.ElapsedMilliseconds,
                exception,
                sqliteVersion);
        }
    }

    private static string RoundTripFileDatabase()
    {
        // The file gets a GUID-based name in the temp directory, so concurrent probes cannot share
        // a file. The returned journal mode is whatever SQLite reports after the WAL request,
        // which need not be "wal".
        var journalMode = "unknown";
        var databasePath = Path.Join(
            Path.GetTempPath(),
            $"teldevia-sqlite-probe-{Guid.NewGuid():N}.db");

        try
        {
            // Pooling is off so disposing the connection closes the file, letting the finally
            // block delete the database and its side files.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Pooling = false
            };

            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "pragma journal_mode=wal";
                    journalMode = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "unknown";
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "create table probe(id integer primary key, value text not null); insert into probe(value) values ('ok');";
                    command.ExecuteNonQuery();
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "select value from probe";
                    var value = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    // Only an exact ordinal "ok" passes; anything else, including null from an
                    // empty table, throws and makes the probe fail at stage FileDatabase.
                    if (!string.Equals(value, "ok", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("SQLite file database round trip returned an unexpected value.");
                    }
                }
            }
            return journalMode;
        }
        finally
        {
            // Runs on success and on failure. The -wal and -shm side files exist only in WAL mode,
            // and TryDelete skips files that are absent.
            TryDelete(databasePath);
            TryDelete(databasePath + "-wal");
            TryDelete(databasePath + "-shm");
        }
    }

    /// <summary>
    /// Swallows only IO and access errors, so a locked or protected leftover file does not turn a
    /// successful probe into a failure; other exceptions still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns the full path of the first loaded module matching the base name or starting with
    /// "libe_sqlite3", "not loaded" if none matches, and "unknown" if enumerating modules throws.
    /// </summary>
    private static string NativeLibraryPathOrUnknown()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            foreach (ProcessModule module in process.Modules)
            {
                if (Path.GetFileNameWithoutExtension(module.ModuleName).Equals(NativeLibraryBaseName, StringComparison.OrdinalIgnoreCase)
                    || module.ModuleName.StartsWith("libe_sqlite3", StringComparison.OrdinalIgnoreCase))
                {
                    return module.FileName;
                }
            }

            return "not loaded";
        }
        catch (Exception exception) when (IsNonFatalException(exception))
        {
            return "unknown";
        }
    }

    private static string MaskedTempPathOrUnknown()
    {
        try
        {
            return NativeLibraryLoadReport.MaskUserProfile(Path.GetTempPath());
        }
        catch (Exception exception) when (IsNonFatalException(exception))
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Every exception except these types is treated as a reportable probe failure; these are left
    /// to propagate.
    /// </summary>
    private static bool IsNonFatalException(Exception exception)
        => exception is not (OutOfMemoryException or StackOverflowException or ThreadAbortException or ThreadInterruptedException);

    /// <summary>
    /// Where a probe stopped; Success always reports FileDatabase because it has passed both
    /// stages.
    /// </summary>
    internal enum SqliteProbeStage
    {
        NativeLoad = 0,
        FileDatabase,
        Unexpected
    }

    internal sealed record SqliteProbeResult(
        bool IsAvailable,
        SqliteProbeStage Stage,
        string? SqliteVersion,
        string? NativeLibraryPath,
        bool FileDatabaseRoundTrip,
        long ElapsedMilliseconds,
        Exception? Exception,
        string? JournalMode = null)
    {
        /// <summary>
        /// Sets FileDatabaseRoundTrip to true and Exception to null; ProbeSqliteRuntime passes the
        /// reported journal mode instead of relying on the "wal" default.
        /// </summary>
        public static SqliteProbeResult Success(string sqliteVersion, string nativeLibraryPath, long elapsedMilliseconds, string journalMode = "wal")
            => new(true, SqliteProbeStage.FileDatabase, sqliteVersion, nativeLibraryPath, true, elapsedMilliseconds, null, journalMode);

        public static SqliteProbeResult Failure(SqliteProbeStage stage, string? nativeLibraryPath, long elapsedMilliseconds, Exception exception, string? sqliteVersion = null)
            => new(false, stage, sqliteVersion, nativeLibraryPath, false, elapsedMilliseconds, exception);
    }

    /// <summary>
    /// Signature of sqlite3_libversion: takes no arguments and returns a char pointer as nint.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint SqliteLibVersion();

    internal sealed record SystemSqliteResult(bool IsLoaded, string? LibraryName, string? Version);
}
