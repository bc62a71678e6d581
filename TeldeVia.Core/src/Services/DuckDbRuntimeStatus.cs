/*
 * Holds the outcome of the latest DuckDB runtime probe. RecordSuccess and RecordFailure each
 * overwrite every property together under the _sync lock and stamp LastCheckedUtc with the current
 * UTC time. Until one of them is called, IsProbeComplete and IsAvailable are false and the
 * nullable properties are null.
 */
using TeldeVia.Core.Interfaces;

namespace TeldeVia.Core.Services;

public sealed class DuckDbRuntimeStatus : IDuckDbRuntimeStatus
{
	private readonly object _sync = new();

	public bool IsProbeComplete { get; private set; }

	public bool IsAvailable { get; private set; }

	public DateTimeOffset? LastCheckedUtc { get; private set; }

	public string? FailureMessage { get; private set; }

	public string? ExpectedNativeDllPath { get; private set; }

	public bool ExpectedNativeDllPathExists { get; private set; }

	public void RecordSuccess(string expectedNativeDllPath, bool expectedNativeDllPathExists)
	{
		lock (_sync)
		{
			IsProbeComplete = true;
			IsAvailable = true;
			LastCheckedUtc = DateTimeOffset.UtcNow;
			// A success clears any message left by an earlier failure.
			FailureMessage = null;
			ExpectedNativeDllPath = expectedNativeDllPath;
			ExpectedNativeDllPathExists = expectedNativeDllPathExists;
		}
	}

	public void RecordFailure(string failureMessage, string expectedNativeDllPath, bool expectedNativeDllPathExists)
	{
		lock (_sync)
		{
			IsProbeComplete = true;
			IsAvailable = false;
			LastCheckedUtc = DateTimeOffset.UtcNow;
			FailureMessage = failureMessage;
			ExpectedNativeDllPath = expectedNativeDllPath;
			ExpectedNativeDllPathExists = expectedNativeDllPathExists;
		}
	}
}
