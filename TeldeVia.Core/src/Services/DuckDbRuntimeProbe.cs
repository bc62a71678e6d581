/*
 * Checks at startup whether the DuckDB native runtime loaded, records the outcome in the shared
 * runtime status object and logs diagnostics. ProbeOnStartup runs a probe delegate, which by
 * default is ProbeDuckDbRuntime reading DuckDbRuntimeAvailability.LoadFailure. It turns a
 * non-fatal exception from that delegate into a failure result, then calls RecordSuccess or
 * RecordFailure and writes log entries. The expected native library path comes from the embedded
 * loader's report when one exists; otherwise it is built from the base directory, a runtime
 * identifier and an OS-specific file name.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;

namespace TeldeVia.Core.Services;

public sealed class DuckDbRuntimeProbe
{
	private readonly ILogger<DuckDbRuntimeProbe> _logger;
	private readonly IDuckDbRuntimeStatus _status;
	/// <summary>
	/// The probe to run; the public constructor binds it to ProbeDuckDbRuntime.
	/// </summary>
	private readonly Func<DuckDbProbeResult> _probe;

	public DuckDbRuntimeProbe(ILogger<DuckDbRuntimeProbe> logger, IDuckDbRuntimeStatus status)
		: this(logger, status, ProbeDuckDbRuntime)
	{
	}

	/// <summary>
	/// Accepts any probe function, for example one that returns a fixed result or throws, in place
	/// of the default.
	/// </summary>
	internal DuckDbRuntimeProbe(
		ILogger<DuckDbRuntimeProbe> logger,
		IDuckDbRuntimeStatus status,
		Func<DuckDbProbeResult> probe)
	{
		_logger = logger;
		_status = status;
		_probe = probe;
	}

	public void ProbeOnStartup()
	{
		DuckDbProbeResult result;
		// Separates an exception thrown by the probe from a failure result it returned; it only
		// selects which error message is logged.
		var probeFaulted = false;

		// Exceptions for which IsNonFatalException is false leave ProbeOnStartup without any
		// status being recorded.
		try
		{
			result = _probe();
		}
		catch (Exception exception) when (IsNonFatalException(exception))
		{
			result = CreateFailureResult(exception);
			probeFaulted = true;
		}

		if (result.IsAvailable)
		{
			_status.RecordSuccess(result.ExpectedNativeDllPath, result.ExpectedNativeDllPathExists);
			_logger.LogInformation(
				"DuckDB runtime startup probe succeeded. BaseDirectory={BaseDirectory} ExpectedNativeDllPath={ExpectedNativeDllPath} ExpectedNativeDllPathExists={ExpectedNativeDllPathExists} ProcessArchitecture={ProcessArchitecture}",
				result.BaseDirectory,
				NativeLibraryLoadReport.MaskUserProfile(result.ExpectedNativeDllPath),
				result.ExpectedNativeDllPathExists,
				result.ProcessArchitecture);
			LogNativeLoadReport(isAvailable: true);

			return;
		}

		// The fallback text applies only to a failure result whose FailureMessage is null; the
		// Failure factory fills it from the exception's message.
		_status.RecordFailure(result.FailureMessage ?? "DuckDB runtime startup probe failed.", result.ExpectedNativeDllPath, result.ExpectedNativeDllPathExists);

		if (probeFaulted)
		{
			_logger.LogError(
				result.Exception,
				"DuckDB runtime startup probe threw unexpectedly. DuckDB-backed modules may fail until this runtime issue is fixed. BaseDirectory={BaseDirectory} ExpectedNativeDllPath={ExpectedNativeDllPath} ExpectedNativeDllPathExists={ExpectedNativeDllPathExists} Is64BitProcess={Is64BitProcess} ProcessArchitecture={ProcessArchitecture}",
				result.BaseDirectory,
				NativeLibraryLoadReport.MaskUserProfile(result.ExpectedNativeDllPath),
				result.ExpectedNativeDllPathExists,
				result.Is64BitProcess,
				result.ProcessArchitecture);
		}
		else
		{
			_logger.LogError(
				result.Exception,
				"DuckDB runtime startup probe failed. DuckDB-backed modules may fail until this runtime issue is fixed. BaseDirectory={BaseDirectory} ExpectedNativeDllPath={ExpectedNativeDllPath} ExpectedNativeDllPathExists={ExpectedNativeDllPathExists} Is64BitProcess={Is64BitProcess} ProcessArchitecture={ProcessArchitecture}",
				result.BaseDirectory,
				NativeLibraryLoadReport.MaskUserProfile(result.ExpectedNativeDllPath),
				result.ExpectedNativeDllPathExists,
				result.Is64BitProcess,
				result.ProcessArchitecture);
		}

		// The load report is logged here at Error level, before the closing warning.
		LogNativeLoadReport(isAvailable: false);
		_logger.LogWarning("DuckDB runtime is unavailable for this app session. File Assessment, Network File Assessment, and other DuckDB-backed workflows may fail until the native runtime issue is corrected.");
	}

	/// <summary>
	/// Logs the embedded loader's DuckDB report at Information level when the runtime is available
	/// and at Error level otherwise; with no report, it logs only in a single-file bundle that has
	/// a skip reason.
	/// </summary>
	private void LogNativeLoadReport(bool isAvailable)
	{
		var report = EmbeddedNativeLibraryLoader.ReportFor(EmbeddedNativeLibrary.DuckDb);
		if (report is null)
		{
			var skippedReason = EmbeddedNativeLibraryLoader.SkippedReasonFor(EmbeddedNativeLibrary.DuckDb);
			if (EmbeddedNativeLibraryLoader.IsSingleFileBundle && skippedReason is not null)
			{
				_logger.LogError(
					"DuckDB native loader is not registered in this single-file build: {NativeLoaderSkippedReason}",
					skippedReason);
			}

			return;
		}

		var logLevel = isAvailable ? LogLevel.Information : LogLevel.Error;

		_logger.Log(
			logLevel,
			"DuckDB native library load: Loaded={NativeLibraryLoaded} LoadedFrom={NativeLibraryLoadedFrom} ExpectedSha256={NativeLibraryExpectedSha256} Attempts={NativeLibraryAttempts} TempPath={TempPath} IsPrivilegedProcess={IsPrivilegedProcess} DuckDbNetVersion={DuckDbNetVersion}",
			report.IsLoaded,
			report.LoadedFrom,
			report.ExpectedSha256,
			report.AttemptsSummary,
			NativeLibraryLoadReport.MaskUserProfile(Path.GetTempPath()),
			Environment.IsPrivilegedProcess,
			typeof(DuckDB.NET.Data.DuckDBConnection).Assembly.GetName().Version?.ToString());
	}


	/// <summary>
	/// Returns a failure when DuckDbRuntimeAvailability.LoadFailure holds an exception and a
	/// success otherwise; the expected path and whether it exists are gathered in both cases.
	/// </summary>
	private static DuckDbProbeResult ProbeDuckDbRuntime()
	{
		var baseDirectory = AppContext.BaseDirectory;
		var loadFailure = DuckDbRuntimeAvailability.LoadFailure;
		var expectedNativeDllPath = ResolveExpectedNativeLibraryPath(baseDirectory);

		if (loadFailure is not null)
		{
			return DuckDbProbeResult.Failure(
				baseDirectory,
				expectedNativeDllPath,
				File.Exists(expectedNativeDllPath),
				RuntimeInformation.ProcessArchitecture.ToString(),
				Environment.Is64BitProcess,
				loadFailure);
		}

		return DuckDbProbeResult.Success(
			baseDirectory,
			expectedNativeDllPath,
			File.Exists(expectedNativeDllPath),
			RuntimeInformation.ProcessArchitecture.ToString(),
			Environment.Is64BitProcess);
	}

	/// <summary>
	/// Builds a failure result for an exception thrown by the probe, gathering the same environment
	/// details again.
	/// </summary>
	private static DuckDbProbeResult CreateFailureResult(Exception exception)
	{
		var baseDirectory = AppContext.BaseDirectory;
		var expectedNativeDllPath = ResolveExpectedNativeLibraryPath(baseDirectory);

		return DuckDbProbeResult.Failure(
			baseDirectory,
			expectedNativeDllPath,
			File.Exists(expectedNativeDllPath),
			RuntimeInformation.ProcessArchitecture.ToString(),
			Environment.Is64BitProcess,
			exception);
	}

	/// <summary>
	/// Example: on Windows x64 it checks &lt;base&gt;/runtimes/win-x64/native/duckdb.dll and, if
	/// that is missing, returns &lt;base&gt;/duckdb.dll whether or not that file exists.
	/// </summary>
	private static string ResolveExpectedNativeLibraryPath(string baseDirectory)
	{
		var embeddedReport = EmbeddedNativeLibraryLoader.ReportFor(EmbeddedNativeLibrary.DuckDb);
		if (embeddedReport is not null)
		{
			// When the embedded native loader is the active path, the report carries
			// the absolute temp path used at runtime; surface that here instead of the
			// installer-style "runtimes/<rid>/native/<name>" path.
			return embeddedReport.LoadedPath
				?? "n/a (see DuckDB native library load)";
		}

		// Each name must be a single non-empty relative segment, so that it adds exactly one level
		// under baseDirectory; otherwise InvalidOperationException is thrown.
		string libraryFileName = EnsureRelativePathSegment(GetNativeLibraryFileName(), nameof(libraryFileName));
		string runtimeIdentifier = EnsureRelativePathSegment(GetCurrentRuntimeIdentifier(), nameof(runtimeIdentifier));

		var ridSpecificPath = Path.Join(
			baseDirectory,
			"runtimes",
			runtimeIdentifier,
			"native",
			libraryFileName);

		var fallbackPath = Path.Join(baseDirectory, libraryFileName);
		// Neither path is guaranteed to exist; callers check the returned path again with
		// File.Exists.
		return File.Exists(ridSpecificPath) ? ridSpecificPath : fallbackPath;
	}

	/// <summary>
	/// Any OS that is neither Windows nor macOS gets the .so name.
	/// </summary>
	private static string GetNativeLibraryFileName()
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			return "duckdb.dll";
		}

		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			return "libduckdb.dylib";
		}

		return "libduckdb.so";
	}

	private static string GetCurrentRuntimeIdentifier()
	{
		// An architecture without its own case uses its lowercased enum name, so S390x on Linux
		// gives "linux-s390x".
		var architecture = RuntimeInformation.ProcessArchitecture switch
		{
			Architecture.Arm64 => "arm64",
			Architecture.X64 => "x64",
			Architecture.X86 => "x86",
			Architecture.Arm => "arm",
			_ => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()
		};

		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			return $"win-{architecture}";
		}

		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			return $"osx-{architecture}";
		}

		// Every OS other than Windows and macOS gets the "linux-" prefix; for example, Arm64 on
		// macOS returns "osx-arm64".
		return $"linux-{architecture}";
	}

	/// <summary>
	/// Used as the catch filter; these four exception types are not converted into a failure
	/// result.
	/// </summary>
	private static bool IsNonFatalException(Exception exception)
	{
		return exception is not OutOfMemoryException
			and not StackOverflowException
			and not ThreadAbortException
			and not ThreadInterruptedException;
	}

	private static string EnsureRelativePathSegment(string value, string parameterName)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new InvalidOperationException($"{parameterName} must not be empty.");
		}

		if (Path.IsPathRooted(value))
		{
			throw new InvalidOperationException($"{parameterName} must be a relative path segment.");
		}

		if (value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar))
		{
			throw new InvalidOperationException($"{parameterName} must not contain path separators.");
		}

		return value;
	}

	/// <summary>
	/// The outcome of one probe; Success sets IsAvailable with a null message and exception, while
	/// Failure clears it and copies the exception and its message.
	/// </summary>
	internal sealed record DuckDbProbeResult(
		bool IsAvailable,
		string BaseDirectory,
		string ExpectedNativeDllPath,
		bool ExpectedNativeDllPathExists,
		string ProcessArchitecture,
		bool Is64BitProcess,
		string? FailureMessage,
		Exception? Exception)
	{
		public static DuckDbProbeResult Success(
			string baseDirectory,
			string expectedNativeDllPath,
			bool expectedNativeDllPathExists,
			string processArchitecture,
			bool is64BitProcess)
		{
			return new DuckDbProbeResult(
				true,
				baseDirectory,
				expectedNativeDllPath,
				expectedNativeDllPathExists,
				processArchitecture,
				is64BitProcess,
				null,
				null);
		}

		public static DuckDbProbeResult Failure(
			string baseDirectory,
			string expectedNativeDllPath,
			bool expectedNativeDllPathExists,
			string processArchitecture,
			bool is64BitProcess,
			Exception exception)
		{
			return new DuckDbProbeResult(
				false,
				baseDirectory,
				expectedNativeDllPath,
				expectedNativeDllPathExists,
				processArchitecture,
				is64BitProcess,
				exception.Message,
				exception);
		}
	}
}
