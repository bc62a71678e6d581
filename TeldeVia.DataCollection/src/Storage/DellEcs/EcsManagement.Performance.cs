using System.Globalization;
using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.DellEcs;

internal sealed partial class EcsManagement
{
    /// <summary>
    /// Gathers one day of one database's performance history. A day already in the checkpoint
    /// from an earlier attempt is not asked for again; points are averaged over the configured
    /// window when one is set.
    /// </summary>
    private async Task<(PerformanceChunk Chunk, EcsCoverage.Row? Row)> ReadPerformanceDayAsync(EcsClient client, string database, DateTimeOffset start,
        DateTimeOffset now, string dbFolder, EcsManifest manifest, IReadOnlyList<PerformanceChunk> checkpoint, CancellationToken ct)
    {
        var day = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        PerformanceChunk? existing;
        lock (_coverageGate)
        {
            // The checkpoint is shared with other readers, so it is searched under the coverage
            // lock; matching is exact on database and day. A failed day, or one read before the
            // day was over, is read again.
            existing = checkpoint.FirstOrDefault(c => string.Equals(c.Database, database, StringComparison.Ordinal)
                                                      && string.Equals(c.Day, day, StringComparison.Ordinal)
                                                      && c.Status != "failed" && c.CoveredUntil >= start.AddDays(1));
        }
        if (existing is not null)
        {
            // A null row tells the caller no request was made for this day.
            return (existing, null);
        }

        // The last day is cut at now, so a start at 09:00 yesterday with now at 15:00 today stops
        // at 09:00 today, while a start at 09:00 today stops at 15:00.
        var stop = start.AddDays(1) < now ? start.AddDays(1) : now;
        // Backslashes are escaped before quotes, so the backslashes added for quotes are not
        // escaped again inside the Flux string literal.
        var bucket = database.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var query = string.Create(CultureInfo.InvariantCulture,
            $"from(bucket: \"{bucket}\") |> range(start: {start:yyyy-MM-ddTHH:mm:ssZ}, stop: {stop:yyyy-MM-ddTHH:mm:ssZ})");
        if (Limits.Performance.Every is { } every)
        {
            // The window is whole minutes; 90 seconds becomes 1m. Empty windows are not filled.
            query += string.Create(CultureInfo.InvariantCulture,
                $" |> aggregateWindow(every: {(long)every.TotalMinutes}m, fn: mean, createEmpty: false)");
        }

        var (response, row) = await QueryAsync(client, "performance " + database, query, Limits.PerformanceChunkTimeout, ct).ConfigureAwait(false);
        if (response is null || !response.IsSuccess)
        {
            return (new PerformanceChunk(database, day, "failed", 0L, 0L, stop), row);
        }

        var (points, measurements, written) = await WriteFluxAsync(dbFolder, day + ".json", response, manifest, ct).ConfigureAwait(false);
        if (!written)
        {
            // The query succeeded but the file was not saved, so the coverage row is marked failed
            // as well.
            return (new PerformanceChunk(database, day, "failed", 0L, 0L, stop), row with { Outcome = "failed" });
        }

        lock (_coverageGate)
        {
            // Measurements are merged into the last manifest entry with this name, under the lock,
            // because days may finish concurrently.
            manifest.Performance?.Databases
                .LastOrDefault(d => string.Equals(d.Name, database, StringComparison.Ordinal))
                ?.Measurements.UnionWith(measurements);
        }
        return (new PerformanceChunk(database, day, points > 0 ? "done" : "empty", response.Bytes, points, stop), row);
    }
}
