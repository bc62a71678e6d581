/*
 * Substitution run settings; Default is one shared instance with atomic writes on, parallelism 1
 * and progress every 100 items.
 */
namespace TeldeVia.Core.Models.DataReview;


public sealed class SubstitutionOptions
{
    public bool DryRun { get; init; }
    public bool AtomicWrites { get; init; } = true;    
    public int MaxDegreeOfParallelism { get; init; } = 1;
    public int ProgressLogInterval { get; init; } = 100;
    public static SubstitutionOptions Default { get; } = new();
}
