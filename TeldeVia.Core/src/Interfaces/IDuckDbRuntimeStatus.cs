namespace TeldeVia.Core.Interfaces;

/// <summary>
/// Records whether the DuckDB native runtime could be loaded.
/// </summary>
public interface IDuckDbRuntimeStatus
{
    /// <summary>
    /// Until the probe completes, IsAvailable has no meaning; check this first.
    /// </summary>
    bool IsProbeComplete { get; }

    bool IsAvailable { get; }

    DateTimeOffset? LastCheckedUtc { get; }

    string? FailureMessage { get; }

    /// <summary>
    /// The path that was checked is recorded even on success, so diagnostics can show where the
    /// native library was expected.
    /// </summary>
    string? ExpectedNativeDllPath { get; }

    bool ExpectedNativeDllPathExists { get; }

    void RecordSuccess(string expectedNativeDllPath, bool expectedNativeDllPathExists);

    /// <summary>
    /// Each record call stores whether the expected path existed, so a missing file can be told
    /// apart from a load failure.
    /// </summary>
    void RecordFailure(string failureMessage, string expectedNativeDllPath, bool expectedNativeDllPathExists);
}
