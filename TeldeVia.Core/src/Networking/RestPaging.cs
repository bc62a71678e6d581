using System.Text;
using System.Text.Json;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Shared REST API pagination utilities.
/// </summary>
public static class RestPaging
{
    /// <summary>
    /// Appends max_records and return_timeout query parameters to a URL if not already present.
    /// 
    /// - max_records: Controls page size for REST dataset pagination
    /// - return_timeout: Server-side timeout for long-running queries
    /// </summary>
    /// <param name="url">Base URL to append parameters to</param>
    /// <param name="maxRecords">Maximum records per page</param>
    /// <param name="returnTimeoutSec">Server-side return timeout in seconds</param>
    /// <returns>URL with query parameters appended</returns>
    public static string AppendPagingParams(string url, int maxRecords, int returnTimeoutSec)
    {
        // The separator depends on whether the URL already has a query string.
        var separator = url.Contains('?') ? "&" : "?";
        var queryBuilder = new StringBuilder(url);
        
        // A parameter the caller already supplied is left alone; its value wins over the argument.
        if (!url.Contains("max_records=", StringComparison.OrdinalIgnoreCase))
        {
            queryBuilder.Append($"{separator}max_records={maxRecords}");
        }
        
        var urlWithMaxRecords = queryBuilder.ToString();
        // The separator is worked out again because max_records may have just started the query
        // string. Example: "a" becomes "a?max_records=50&return_timeout=30".
        separator = urlWithMaxRecords.Contains('?') ? "&" : "?";
        
        if (!urlWithMaxRecords.Contains("return_timeout=", StringComparison.OrdinalIgnoreCase))
        {
            queryBuilder.Append($"{separator}return_timeout={returnTimeoutSec}");
        }
        
        return queryBuilder.ToString();
    }

    /// <summary>
    /// Attempts to extract the "next" href link from a JSON pagination response.
    /// Follows the HATEOAS pattern where servers provide navigation links in _links.next.
    /// </summary>
    /// <param name="root">JSON root element containing _links</param>
    /// <param name="href">Output: the next href if found, null otherwise</param>
    /// <returns>True if a valid next href was found, false otherwise</returns>
    public static bool TryGetNextHref(JsonElement root, out string? href)
    {
        href = null;
        
        // Any missing or wrongly typed step in _links.next.href yields false, never an exception.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        
        if (!root.TryGetProperty("_links", out var links) || links.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        
        if (!links.TryGetProperty("next", out var next) || next.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        
        if (!next.TryGetProperty("href", out var hrefProp) || hrefProp.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        
        href = hrefProp.GetString();
        // An empty href counts as no next page, so a caller that loops until false stops.
        return !string.IsNullOrEmpty(href);
    }

    /// <summary>
    /// Writes a TRUNCATED marker file when pagination hits the safety limit.
    /// This tells users their data export is incomplete.
    /// </summary>
    /// <param name="baseFilePath">Base path for the data file (marker appended to this)</param>
    /// <param name="reachedPage">The page count when limit was reached</param>
    /// <param name="maxPages">The configured maximum pages allowed</param>
    /// <param name="endpointUrl">The endpoint being paginated</param>
    public static async Task WritePaginationLimitMarkerAsync(
        string baseFilePath, 
        int reachedPage, 
        int maxPages, 
        string endpointUrl)
    {
        try
        {
            // The page counts are part of the file name, so runs that stop at different pages
            // leave separate markers.
            string markerFile = $"{baseFilePath}.TRUNCATED_{reachedPage}_of_{maxPages}.txt";
            var content = $"Pagination limit reached.\n" +
                         $"Retrieved pages: {reachedPage}\n" +
                         $"Max pages allowed: {maxPages}\n" +
                         $"Endpoint: {endpointUrl}\n" +
                         $"Timestamp: {DateTime.UtcNow:o}\n\n" +
                         $"This is a safety limit to prevent infinite loops or excessive API calls.\n" +
                         $"If you need more data, consider adjusting the max pages configuration.";
            // The write replaces any marker already at the same path.
            await File.WriteAllTextAsync(markerFile, content);
        }
        catch
        {
            // Swallow errors - this is an informational marker, not critical
        }
    }

    /// <summary>
    /// Writes a PARTIAL marker file when pagination fails after collecting some pages.
    /// </summary>
    /// <param name="baseFilePath">Base path for the data file</param>
    /// <param name="pagesCollected">Number of pages successfully collected before failure</param>
    /// <param name="apiUrl">The API endpoint that failed</param>
    /// <param name="reason">Technical failure reason</param>
    public static async Task WritePartialMarkerAsync(
        string baseFilePath, 
        int pagesCollected, 
        string apiUrl, 
        string reason)
    {
        try
        {
            // Unlike the truncation marker, this name has no counts, so a later failure on the
            // same base path replaces the earlier marker.
            string markerFile = baseFilePath + "_partial.json";
            var json = JsonSerializer.Serialize(new { 
                reason, 
                pagesCollected, 
                apiUrl, 
                timestampUtc = DateTime.UtcNow.ToString("o") 
            }, new JsonSerializerOptions { WriteIndented = true });
            // Written as UTF-8 without a byte order mark, so JSON readers that reject a BOM can
            // parse it.
            await File.WriteAllTextAsync(markerFile, json, new UTF8Encoding(false));
        }
        catch
        {
            // Swallow errors - partial marker is informational only
        }
    }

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
