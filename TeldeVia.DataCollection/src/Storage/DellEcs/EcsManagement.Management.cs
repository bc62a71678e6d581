/*
 * Reads a single page of alerts without a time window, saves it as alerts_most_recent.json and
 * counts the alerts it contains.
 */
using System.Globalization;
using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.DellEcs;

internal sealed partial class EcsManagement
{
    /// <summary>
    /// Reads the single most recent page of alerts, for an ECS that refused a time window.
    /// </summary>
    private async Task<HistoryResult> ReadMostRecentAlertsAsync(EcsClient client, string folder, EcsManifest manifest, CancellationToken ct)
    {
        var body = await ReadAsync(client, "alerts", string.Create(CultureInfo.InvariantCulture, $"/vdc/alerts?limit={EcsConstants.AlertLimit}"), folder,
            "alerts_most_recent.json", manifest, null, ct, new[] { EcsJson.List("alert") }).ConfigureAwait(false);
        if (body is null)
        {
            // When the read fails, nothing was read and zero counts are returned.
            return new HistoryResult(0, 0, false, false);
        }

        var alerts = EcsJson.Objects(body, "alert");
        // A NextMarker value means older alerts exist past this page, so the result is incomplete
        // and the manifest records what was left out.
        bool complete = string.IsNullOrEmpty(EcsJson.String(body, "NextMarker"));
        if (!complete)
        {
            LeaveOut(manifest, "alerts", "AlertLimit", EcsConstants.AlertLimit.ToString(CultureInfo.InvariantCulture),
                "alerts older than the most recent page (this ECS refused a time window)");
        }
        return new HistoryResult(alerts.Count, alerts.Count(Unacknowledged), complete, true);
    }
}
