using System.Text.Json;

namespace TeldeVia.Core.Networking;

public static partial class RestPaging
{
    /// <summary>
    /// Hands each record of the page that <paramref name="fetchPage"/> returns to
    /// <paramref name="perRecordAsync"/>. The fetch takes no URL, so a next link in the page cannot
    /// be followed: the page is then reported to <paramref name="onPaginationIncomplete"/> as the
    /// only one collected. A null page ends the walk with nothing collected.
    /// </summary>
    public static async Task<(int Records, int Pages)> EnumerateAsync(
        Func<Task<JsonDocument?>> fetchPage,
        Func<JsonElement, Task> perRecordAsync,
        CancellationToken ct = default,
        Func<int, string, Task>? onPaginationIncomplete = null)
    {
        ct.ThrowIfCancellationRequested();
        using var page = await fetchPage().ConfigureAwait(false);
        if (page is null)
        {
            return (0, 0);
        }

        int records = 0;
        if (page.RootElement.ValueKind == JsonValueKind.Object
            && page.RootElement.TryGetProperty("records", out var items)
            && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var record in items.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                await perRecordAsync(record).ConfigureAwait(false);
                records++;
            }
        }

        if (TryGetNextHref(page.RootElement, out _) && onPaginationIncomplete is not null)
        {
            await onPaginationIncomplete(1, "next page not followed").ConfigureAwait(false);
        }

        return (records, 1);
    }
}
