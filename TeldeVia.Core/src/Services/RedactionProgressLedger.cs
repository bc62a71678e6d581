using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Services;

/// <summary>
/// Which substitution rules already landed in which files, so that a later Substitute run only
/// applies what is left. A rule is its value and replacement; a file that failed keeps its rules
/// pending.
/// </summary>
public sealed class RedactionProgressLedger
{
    private readonly object _sync = new();
    private readonly Dictionary<string, HashSet<(string Value, string Replacement)>> _applied = new(StringComparer.Ordinal);

    /// <summary>What is left to apply: each file with the rules not yet applied to it; files with none left drop out.</summary>
    public RedactionPlan RemoveApplied(IReadOnlyDictionary<string, List<SensitiveInfoResult>> fileSubstitutions)
    {
        ArgumentNullException.ThrowIfNull(fileSubstitutions);
        var toApply = new Dictionary<string, List<SensitiveInfoResult>>(StringComparer.Ordinal);
        lock (_sync)
        {
            foreach (var (file, rules) in fileSubstitutions)
            {
                _applied.TryGetValue(file, out var done);
                var left = rules.Where(rule => done is null || !done.Contains(KeyOf(rule))).ToList();
                if (left.Count > 0)
                {
                    toApply[file] = left;
                }
            }
        }

        return new RedactionPlan(toApply);
    }

    /// <summary>Marks the plan's rules applied in every file but the failed ones.</summary>
    public void RecordApplied(RedactionPlan plan, IReadOnlyCollection<string> failedFilePaths)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var failed = new HashSet<string>(failedFilePaths ?? [], StringComparer.Ordinal);
        lock (_sync)
        {
            foreach (var (file, rules) in plan.ToApply)
            {
                if (failed.Contains(file))
                {
                    continue;
                }
                if (!_applied.TryGetValue(file, out var done))
                {
                    _applied[file] = done = [];
                }
                done.UnionWith(rules.Select(KeyOf));
            }
        }
    }

    /// <summary>Forgets everything, as when the substitutions are cleared.</summary>
    public void Clear()
    {
        lock (_sync)
            _applied.Clear();
    }

    private static (string, string) KeyOf(SensitiveInfoResult rule) => (rule.SensitiveInfo, rule.ReplacementValue ?? string.Empty);
}

/// <summary>The files and rules a Substitute run still has to apply.</summary>
public sealed record RedactionPlan(IReadOnlyDictionary<string, List<SensitiveInfoResult>> ToApply);
