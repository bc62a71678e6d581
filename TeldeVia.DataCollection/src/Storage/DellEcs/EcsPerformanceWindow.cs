using System.Text.Json.Serialization;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// How much of a time series a performance query asks the API for.
/// </summary>
/// <param name="Days">
/// How many trailing days the query asks for; <see langword="null"/> for every sample the appliance still
/// holds.
/// </param>
/// <param name="Every">
/// The window each answer is summarised over; <see langword="null"/> for the finest resolution the database
/// stores.
/// </param>
internal sealed record EcsPerformanceWindow(int? Days, TimeSpan? Every)
{
    /// <summary>No horizon and no window: every sample, at the finest stored resolution.</summary>
    internal static readonly EcsPerformanceWindow Everything = new(null, null);

    /// <summary>
    /// For example, 7 days with a 5 minute window gives "7 days at 5 minute averages"; Everything
    /// gives "all history at the finest stored resolution".
    /// </summary>
    public override string ToString()
        => $"{(Days is { } days ? $"{days} days" : "all history")} at {(Every is { } every ? $"{every.TotalMinutes:0} minute averages" : "the finest stored resolution")}";
}
