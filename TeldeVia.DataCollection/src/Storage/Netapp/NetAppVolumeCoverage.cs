namespace TeldeVia.DataCollection.Storage.Netapp;

/// <summary>The status words of the NetApp coverage files.</summary>
internal static class Coverage
{
    internal const string Completed = "completed";
    internal const string Partial = "partial";
    internal const string Failed = "failed";
    internal const string Unavailable = "unavailable";
    internal const string Skipped = "skipped";
    internal const string Cancelled = "cancelled";
    internal const string Denied = "denied";
}

/// <summary>
/// Counts the calls made for one volume, by stage: which failed and which the cluster does not
/// serve.
/// </summary>
internal sealed class NetAppVolumeCoverage
{
    private readonly object _gate = new();
    private string _stage = string.Empty;

    public int Calls { get; private set; }
    public int FailedCalls { get; private set; }
    public List<string> Failures { get; } = [];
    public List<string> Unavailable { get; } = [];

    /// <summary>
    /// True for the skip categories that mean the cluster does not serve the route (its version or
    /// a feature gate), as opposed to a request the cluster refused.
    /// </summary>
    public static bool IsExpectedUnavailableCategory(string? category) =>
        category is "unsupported" or "feature_gate" or "legacy_interface_unavailable";

    public void SetStage(string stage)
    {
        lock (_gate) _stage = stage;
    }

    public void RecordFailure(string reason)
    {
        lock (_gate)
        {
            FailedCalls++;
            Failures.Add($"{_stage}:{reason}");
        }
    }

    public void RecordUnavailable(string reason)
    {
        lock (_gate) Unavailable.Add($"{_stage}:{reason}");
    }

    public void RecordCall(string url, bool success, bool benign, int? statusCode, string? category)
    {
        lock (_gate) Calls++;
        if (success)
        {
            return;
        }
        if (benign && IsExpectedUnavailableCategory(category))
        {
            RecordUnavailable(category!);
        }
        else
        {
            RecordFailure(statusCode is int status ? $"http_{status}" : category ?? "no_response");
        }
    }
}
