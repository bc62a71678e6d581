namespace TeldeVia.Core.Interfaces;

/// <summary>
/// Progress information for substitution operations.
/// </summary>
public sealed record SubstitutionProgress
{
    /// <summary>
    /// Total number of files to process.
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Number of files that have been processed.
    /// </summary>
    public int ProcessedFiles { get; init; }

    /// <summary>
    /// Number of files that were modified.
    /// </summary>
    public int ModifiedFiles { get; init; }

    /// <summary>
    /// Number of files skipped (binary, too large, etc.).
    /// </summary>
    public int SkippedFiles { get; init; }

    /// <summary>
    /// Percentage complete (0-100).
    /// </summary>
    public double PercentComplete { get; init; }

    /// <summary>
    /// Time elapsed since the operation started.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Estimated time remaining.
    /// </summary>
    public TimeSpan EstimatedRemaining { get; init; }
}

/// <summary>
/// Result of a substitution batch operation.
/// </summary>
public sealed record SubstitutionBatchResult
{
    /// <summary>
    /// Total number of files processed.
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Number of files that had variables substituted.
    /// </summary>
    public int ModifiedFiles { get; init; }

    /// <summary>
    /// Number of files skipped (binary, too large, no variables).
    /// </summary>
    public int SkippedFiles { get; init; }

    /// <summary>
    /// Number of files that had errors during processing.
    /// </summary>
    public int ErrorFiles { get; init; }

    /// <summary>
    /// Total number of variable replacements made.
    /// </summary>
    public int TotalReplacements { get; init; }

    /// <summary>
    /// Duration of the entire batch operation.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Whether this was a dry run (no changes written).
    /// </summary>
    public bool WasDryRun { get; init; }

    /// <summary>
    /// Files that were skipped due to potential conflicts.
    /// </summary>
    public IReadOnlyList<SubstitutionConflict> Conflicts { get; init; } = Array.Empty<SubstitutionConflict>();

    /// <summary>
    /// Warnings generated during processing.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Paths of files that had errors.
    /// </summary>
    public IReadOnlyList<string> ErrorFilePaths { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Represents a potential conflict during substitution.
/// </summary>
/// <param name="FilePath">Path to the conflicting file.</param>
/// <param name="LineNumber">Line number where conflict was detected.</param>
/// <param name="PatternLength">Length of the detected pattern.</param>
/// <param name="Reason">Reason for the conflict.</param>
public sealed record SubstitutionConflict(
    string FilePath,
    int LineNumber,
    int PatternLength,
    string Reason);
