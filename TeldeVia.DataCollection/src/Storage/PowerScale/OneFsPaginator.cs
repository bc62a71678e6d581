using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Streams an OneFS paginated GET endpoint page by page, driven by the <c>total</c> and
/// <c>resume</c> fields the API exposes. Only one page is ever buffered, so memory stays
/// flat on endpoints that can return millions of items.
/// Does nothing OneFS-specific beyond the response envelope shape.
/// </summary>
internal sealed class OneFsPaginator
{
    private readonly ILogger _logger;
    private readonly JsonSerializerOptions _jsonOpts;

    /// <summary>
    /// The OneFS privilege(s) a 403'd page named, for the endpoint last streamed.
    /// Empty after transport errors, parse errors, cancellation, or a 403 whose
    /// body names none — the caller treats an empty list as "not an access gap".
    /// Like the other outcome properties, it describes only the most recent enumeration
    /// of this instance.
    /// </summary>
    internal string[] DeniedPrivileges { get; private set; } = [];

    internal OneFsPaginator(ILogger logger, JsonSerializerOptions jsonOpts)
    {
        _logger = logger;
        _jsonOpts = jsonOpts;
    }

    /// <summary>True only if the last enumeration ran to an orderly end (no resume token, or server-declared empty).</summary>
    internal bool IsComplete { get; private set; }

    /// <summary>Human-readable reason the last enumeration stopped early; null when <see cref="IsComplete"/> is true.</summary>
    internal string PartialReason { get; private set; }

    /// <summary>Pages successfully fetched by the last enumeration.</summary>
    internal int PagesCollected { get; private set; }

    /// <summary>
    /// The OneFS envelope's <c>total</c> field from the last enumeration (the count the
    /// server itself says exists), or null if OneFS didn't supply one.
    /// Operational detail only (never used to change enumeration behaviour).
    /// </summary>
    internal int? ServerReportedTotal { get; private set; }

    /// <summary>
    /// HTTP status code of the response that stopped enumeration early, or null when
    /// no page's response was non-success. Transport errors (exception thrown before a
    /// response arrived) leave this null — there's no status to report.
    /// </summary>
    internal bool PartialTimedOut { get; private set; }

    /// <summary>
    /// HTTP status code of the non-success response that stopped enumeration early, or null
    /// when the last enumeration saw none.
    /// </summary>
    internal int? PartialStatusCode { get; private set; }

    /// <summary>
    /// Streams one page's items, then follows <c>resume</c> until the server reports no
    /// further page. The paginator owns the <see cref="HttpResponseMessage"/> for the page
    /// currently being enumerated and disposes it; <paramref name="onResponse"/> must not
    /// keep the instance. <paramref name="itemsKey"/> is matched case-sensitively.
    /// </summary>
    internal async IAsyncEnumerable<JsonElement> StreamItemsAsync(
        HttpClient client,
        Func<string?, HttpRequestMessage> requestFactory,
        string itemsKey,
        Action<HttpResponseMessage>? onResponse = null,
        Func<int, ValueTask>? onPageCompleted = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // All outcome properties are reset at the start of each enumeration. They describe only
        // the latest run, and concurrent enumerations on one instance would overwrite each other.
        IsComplete = false;
        PartialReason = null;
        PagesCollected = 0;
        ServerReportedTotal = null;
        PartialStatusCode = null;
        PartialTimedOut = false;
        DeniedPrivileges = [];

        string? token = null;
        int pageCount = 0;
        // Ordinal set of every resume token seen in this run. A server that hands back an earlier
        // token would otherwise loop forever, so a repeat stops the endpoint as partial.
        var seenTokens = new HashSet<string>(StringComparer.Ordinal);
        bool stop = false;

        while (true)
        {
            // Checked once per page, so cancellation also takes effect between pages after the
            // consumer asks for the next item.
            ct.ThrowIfCancellationRequested();

            pageCount++;
            // The first request gets a null token. The request is disposed at the end of each loop
            // pass, after that page's items have been yielded.
            using var request = requestFactory(token);
            _logger.LogDebug("OneFsPaginator: page {Page} - {Url}", pageCount, request.RequestUri);

            HttpResponseMessage? response = await SendPageAsync(client, request, pageCount, itemsKey, ct)
                .ConfigureAwait(false);
            try
            {
                if (response is null)
                {
                    // Transport error — terminates enumeration with whatever's been yielded.
                    stop = true;
                }
                else if (!response.IsSuccessStatusCode)
                {
                    // Callers keep what was already collected rather than failing, so one
                    // endpoint's failure doesn't block the whole collection.
                    await LogOneFsErrorAsync(response, pageCount, itemsKey).ConfigureAwait(false) ;
                    // Only one non-success response can occur per run because it sets stop, so
                    // this records that response's status.
                    PartialStatusCode ??= (int)response.StatusCode;
                    MarkPartial($"HTTP {(int)response.StatusCode} ({response.StatusCode}) on page {pageCount}");
                    stop = true;
                }
                else
                {
                    // Runs only for success responses, and before the body is parsed. A page that
                    // later fails to parse has still been passed to the callback.
                    onResponse?.Invoke(response);
                }

                JsonElement pageRoot = default;
                JsonElement items = default;
                if (!stop)
                {
                    try
                    {
                        string raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                        pageRoot = JsonSerializer.Deserialize<JsonElement>(raw, _jsonOpts);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation of ct propagates to the consumer. The outcome properties
                        // then keep whatever they held at that point, and IsComplete stays false.
                        throw;   // the caller's ceiling/timeout — propagate, don't swallow as a data gap
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "OneFsPaginator: failed to read or parse page {Page} for key '{Key}' - stopping this endpoint with collected items retained", pageCount, itemsKey);
                        MarkPartial($"failed to read or parse page {pageCount}: {ex.GetType().Name}");
                        stop = true;
                    }
                }

                if (!stop)
                {
                    if (pageRoot.ValueKind != JsonValueKind.Object)
                    {
                        _logger.LogWarning(
                            "OneFsPaginator: page {Page} for key '{Key}' has unexpected root kind {Kind} - stopping this endpoint with collected items retained",
                            pageCount, itemsKey, pageRoot.ValueKind);
                        MarkPartial($"unexpected JSON root kind {pageRoot.ValueKind} on page {pageCount}");
                        stop = true;
                    }
                }

                if (!stop)
                {
                    // The key must be present and must be an array. A null or object under the key
                    // counts as missing, just like an absent key.
                    if (!pageRoot.TryGetProperty(itemsKey, out items) || items.ValueKind != JsonValueKind.Array)
                    {
                        // Fail evident, not silent: a schema drift renaming the key would otherwise
                        // look like "endpoint empty" on a big estate. Names what the page DID contain.
                        string available = string.Join(", ", pageRoot.EnumerateObject().Select(p => p.Name));
                        _logger.LogWarning(
                            "OneFsPaginator: page {Page} has no '{Key}' array. Available: [{Props}]",
                            pageCount, itemsKey, available);
                        MarkPartial($"missing '{itemsKey}' array on page {pageCount}");
                        stop = true;
                    }
                }

                if (!stop)
                {
                    // Set before any item is yielded. A consumer that stops mid-page still sees
                    // this page counted.
                    PagesCollected = pageCount;
                    // Only the first page's total is kept. A total outside int range fails
                    // TryGetInt32 and leaves the value null.
                    if (ServerReportedTotal is null
                        && pageRoot.TryGetProperty("total", out JsonElement total)
                        && total.ValueKind == JsonValueKind.Number
                        && total.TryGetInt32(out int reportedTotal))
                    {
                        ServerReportedTotal = reportedTotal;
                    }

                    _logger.LogDebug(
                        "OneFsPaginator: page {Page} yielded {Count} items under '{Key}'",
                        pageCount, items.GetArrayLength(), itemsKey);

                    // Items are handed out one at a time; the page callback runs after the last one.
                    foreach (JsonElement item in items.EnumerateArray())
                    {
                        yield return item;
                    }
                    // Runs only after the consumer pulls past the page's last item. If the
                    // consumer breaks out early, the callback never fires for that page.
                    if (onPageCompleted is not null)
                    {
                        await onPageCompleted(pageCount).ConfigureAwait(false);
                    }

                    // Cleared before reading resume, so a page with no resume, or a null one, ends
                    // the run as complete.
                    token = null;
                    if (pageRoot.TryGetProperty("resume", out JsonElement resume)
                        && resume.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
                    {
                        if (resume.ValueKind != JsonValueKind.String)
                        {
                            _logger.LogWarning(
                                "OneFsPaginator: page {Page} has a non-string resume token for key '{Key}' - stopping this endpoint with collected items retained",
                                pageCount, itemsKey);
                            MarkPartial($"invalid resume token on page {pageCount}");
                            stop = true;
                        }
                        else
                        {
                            // An empty string here is treated the same as no token. It is never
                            // added to seenTokens and ends the run as complete.
                            token = resume.GetString();
                        }
                    }

                    if (!stop && !string.IsNullOrEmpty(token))
                    {
                        if (!seenTokens.Add(token))
                        {
                            _logger.LogWarning(
                                "OneFsPaginator: repeated resume token detected on page {Page} for key '{Key}' - stopping this endpoint with collected items retained",
                                pageCount, itemsKey);
                            MarkPartial($"repeated resume token on page {pageCount}");
                            stop = true;
                        }
                    }
                }
            }
            finally
            {
                // Disposed only after the page's items have been yielded and the resume token
                // read. The response therefore lives as long as the consumer takes over the page.
                response?.Dispose();
            }

            if (stop)
            {
                break;
            }

            // Reached only after a page fully succeeded. This is the sole place IsComplete becomes
            // true.
            if (string.IsNullOrEmpty(token))
            {
                IsComplete = true;
                _logger.LogDebug("OneFsPaginator: completed {Pages} page(s) for key '{Key}'", pageCount, itemsKey);
                break;
            }
        }
    }

    /// <summary>
    /// Sends one paginated-request attempt, recording <see cref="PartialTimedOut"/>
    /// when the attempt's own timeout — rather than the caller's cancellation —
    /// stops it. <paramref name="ct"/> being cancelled is always the caller's
    /// cancellation and is propagated; any other failure stops only this endpoint.
    /// </summary>
    private async Task<HttpResponseMessage?> SendPageAsync(
        HttpClient client,
        HttpRequestMessage request,
        int pageCount,
        string itemsKey,
        CancellationToken ct)
    {
        try
        {
            // ResponseContentRead buffers the whole body before returning. Slow body downloads
            // therefore fail here, where timeouts are classified, rather than in the later read.
            return await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The request's own timeout fired (ct is the caller's token and wasn't cancelled).
            _logger.LogWarning(
                ex,
                "OneFsPaginator: request timed out on page {Page} for key '{Key}' - stopping this endpoint with collected items retained",
                pageCount, itemsKey);
            // Keep the first mid-stream stop reason authoritative: a later page timeout must not
            // override an earlier stop reason.
            PartialTimedOut = PartialReason is null;
            // Follows the PartialTimedOut assignment so that PartialReason is still null when the
            // flag is computed. Reversing the two would always yield false.
            MarkPartial($"request timeout on page {pageCount}");
            return null;
        }
        catch (OperationCanceledException)
        {
            // Reached only when ct itself is cancelled. The filter above has already taken every
            // other cancellation.
            throw;   // the caller's own token fired mid-request — propagate, don't swallow (see above)
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OneFsPaginator: request failed on page {Page} for key '{Key}' - stopping this endpoint with collected items retained", pageCount, itemsKey);
            // Non-cancellation failures may still count as a timeout, as judged by
            // PowerScaleAccessGaps.IsTimeout with the caller's token.
            PartialTimedOut = PartialReason is null && PowerScaleAccessGaps.IsTimeout(ex, ct);
            MarkPartial($"request failure on page {pageCount}: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// Logs an OneFS API error body for a non-success page response, and for a 403
    /// records the privilege(s) the body names in <see cref="DeniedPrivileges"/>.
    /// Best-effort only: a read or parse failure here is swallowed so it can never mask
    /// the caller's non-success handling.
    /// </summary>
    private async Task LogOneFsErrorAsync(HttpResponseMessage rsp, int pageCount, string itemsKey)
    {
        string? oneFsCode = null;
        string? oneFsMessage = null;
        try
        {
            // Read without the caller's token, so the error body is fetched even while
            // cancellation is pending. The content was already buffered by SendAsync.
            string errorBody = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false) ;
            // OneFS names the missing privilege(s) in the message — extract them so access
            // gaps are detected from the response itself.
            if (rsp.StatusCode == HttpStatusCode.Forbidden)
            {
                // Extracted from the raw text before JSON parsing, so the privileges survive a
                // body that is not valid JSON.
                DeniedPrivileges = PowerScaleAccessPreflight.ExtractPrivileges(errorBody);
            }
            JsonElement root = JsonSerializer.Deserialize<JsonElement>(errorBody, _jsonOpts);
            if (root.TryGetProperty("errors", out JsonElement errors)
                && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
            {
                // Only the first error entry is logged. A non-string code or message makes
                // GetString throw, which the catch below turns into a trace log with "?" shown.
                JsonElement first = errors[0];
                oneFsCode = first.TryGetProperty("code", out JsonElement c) ? c.GetString() : null;
                oneFsMessage = first.TryGetProperty("message", out JsonElement m) ? m.GetString() : null;
            }
        }
        catch (Exception ex)
        {
            // Trace level, because the warning below is logged either way and carries the status
            // code.
            _logger.LogTrace(ex, "OneFsPaginator: could not parse OneFS error body for page {Page}", pageCount);
        }
        // For a 403 the message slot shows the extracted privileges instead of the OneFS message.
        // It is empty when none were named.
        _logger.LogWarning(
            "OneFsPaginator: page {Page} returned {Status} [OneFS={Code}] - stopping for key '{Key}'. {Message}",
            pageCount, rsp.StatusCode, oneFsCode ?? "?", itemsKey,
            rsp.StatusCode == HttpStatusCode.Forbidden
                ? string.Join(", ", DeniedPrivileges)
                : oneFsMessage ?? string.Empty);
    }

    private void MarkPartial(string reason)
    {
        IsComplete = false;
        // The first reason wins. Later calls within the same run only force IsComplete back to
        // false.
        PartialReason ??= reason;
    }
}
