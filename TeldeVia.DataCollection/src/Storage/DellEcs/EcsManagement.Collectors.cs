/*
 * Counts an area's alert history one 24-hour window at a time, stepping back from end, and pages
 * through each window by following the NextMarker value in each response. Each page is read
 * through ReadOnceAsync and saved as its own file, and its coverage row is merged into totals.Row.
 * The caller owns totals, so the page budget and running counts carry over between days and
 * between calls.
 */
using System.Globalization;
using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.DellEcs;

internal sealed partial class EcsManagement
{
    /// <summary>
    /// Reads an alert history a day at a time, newest day first, following each day's markers.
    /// Returns <c>null</c> when every day was read or the page budget ran out; the running
    /// figures are then in <paramref name="totals"/>.
    /// </summary>
    private async Task<HistoryResult?> ReadHistoryDaysAsync(EcsClient client, string area, string basePath, DateTimeOffset end, string folder,
        EcsManifest manifest, string listField, ReadOptions options, bool core, HistoryTotals totals, CancellationToken ct)
    {
        // With end at 09:30, day 0 covers the 24 hours up to 09:30 and day 1 covers the 24 hours
        // before that.
        for (int dayIndex = 0; dayIndex < Limits.HistoryDays; dayIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var dayEnd = end.AddDays(-dayIndex);
            var dayStart = dayEnd.AddDays(-1);
            // Times are formatted to the minute with invariant culture, so the query text does not
            // depend on the machine's locale.
            var firstPath = string.Create(CultureInfo.InvariantCulture,
                $"{basePath}?limit={EcsConstants.PageSize}&start_time={dayStart:yyyy-MM-ddTHH:mm}&end_time={dayEnd:yyyy-MM-ddTHH:mm}");
            var path = firstPath;
            // Seen markers are reset each day, so a repeat is only detected within the same day.
            var markers = new HashSet<string>(StringComparer.Ordinal);

            for (int page = 1; ; page++)
            {
                // The budget is checked before a request, so the page that would exceed it is
                // never fetched.
                if (totals.Pages >= Limits.HistoryPages)
                {
                    totals.Complete = false;
                    return null;
                }

                // The page number keeps files from the same day distinct.
                var fileName = string.Create(CultureInfo.InvariantCulture, $"{area.Replace(' ', '_')}_{dayStart:yyyy-MM-dd}_{page}.json");
                var (body, row) = await ReadOnceAsync(client, area, path, folder, fileName, manifest, null, true, page, ct,
                    new[] { EcsJson.List(listField) }, options).ConfigureAwait(false);
                totals.Row = totals.Row is null ? row : EcsCoverage.Merge(totals.Row, row);

                if (body is null)
                {
                    // An ECS that refuses a time window answers the very first request with 400;
                    // the most recent page is then all that can be read.
                    if (dayIndex == 0 && page == 1 && row.HttpStatus == 400 && core)
                    {
                        lock (_coverageGate)
                        {
                            // The manifest is shared, so its gap list is changed only under the
                            // coverage lock.
                            int index = manifest.Gaps.FindLastIndex(gap => string.Equals(gap.Area, area, StringComparison.Ordinal));
                            if (index >= 0) { manifest.Gaps.RemoveAt(index); }
                        }
                        // The merged row is recorded here and then cleared, so totals no longer
                        // carry it.
                        AddCoverage(totals.Row);
                        totals.Row = null;
                        return await ReadMostRecentAlertsAsync(client, folder, manifest, ct).ConfigureAwait(false);
                    }
                    // Any other failure stops the read and keeps the counts gathered so far,
                    // marked incomplete.
                    return new HistoryResult(totals.Items, totals.Unacknowledged, false, totals.AnyRead);
                }

                totals.AnyRead = true;
                var items = EcsJson.Objects(body, listField);
                // Empty pages do not use up the page budget.
                if (items.Count > 0) { totals.Pages++; }
                totals.Items += items.Count;
                totals.Unacknowledged += items.Count(Unacknowledged);

                var marker = EcsJson.String(body, "NextMarker");
                if (string.IsNullOrEmpty(marker)) { break; }
                // A marker seen earlier in the same day means the server is looping.
                if (!markers.Add(marker))
                {
                    if (core)
                    {
                        AddGap(manifest, new EcsAccessPreflight.Gap(area, "paging_stopped",
                            $"ECS repeated a page of {area}; the scan read {totals.Items} and stopped. Send the scan folder to Brightfield Labs.", null, null));
                    }
                    else
                    {
                        Interlocked.Increment(ref _optionalFailed);
                    }
                    return new HistoryResult(totals.Items, totals.Unacknowledged, false, totals.AnyRead);
                }
                // The marker is added to the day's first path rather than the last one, so markers
                // never pile up in the query.
                path = firstPath + "&marker=" + Uri.EscapeDataString(marker);
            }
        }
        return null;
    }
}
