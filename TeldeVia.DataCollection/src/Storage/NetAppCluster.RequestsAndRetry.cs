/*
 * Sends ONTAP REST and ZAPI requests for a cluster scan and records the outcome of each call.
 * MakeApiCallWithRetryAsync forwards to the core retry loop. The loop can wait on a shared
 * concurrency gate, builds an authenticated request with BuildNetappRequest, and passes it to
 * MakeApiCallAndWriteToFile. That method writes successful bodies to disk and turns failures into
 * benign, throttle or HTTP exceptions, which the loop maps to backoff, null or rethrow. Every call
 * through the core loop ends in RecordManifestCall. The other methods use this path to probe
 * cluster capabilities and to list SVMs, fetch metrics and cache SVMs per protocol, and
 * BuildNetappRequest needs the auth session to exist before any call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.Core.Utils;
using TeldeVia.DataCollection.Storage.Netapp;
using TeldeVia.Core.Diagnostics;
using TeldeVia.Core.Networking;
namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

public partial class NetAppCluster : IDisposable
{
    /// <summary>
    /// Reads one property as text, whatever its JSON scalar kind. Strings come back unquoted and
    /// numbers as their raw JSON text, for example 42 or 1.5e3. true and false come back as "True"
    /// and "False". A missing property, a JSON null, an object or an array gives null.
    /// </summary>
    private static string? GetJsonScalarString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
            return null;

        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.ToString(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => null
        };
    }

    // Size of a persisted response body; 0 when it can't be stat'ed.

    private static long TryGetFileLengthBytes(string? filePath)
    {
        // This runs from the retry loop's finally block, where an exception would replace the
        // call's result, so every stat failure, such as a file removed after the call, collapses
        // to 0.
        try
        {
            // A null or empty path, as the ephemeral probes pass, reports 0 without touching the
            // file system.
            return string.IsNullOrEmpty(filePath) ? 0 : new FileInfo(filePath).Length;
        }
        catch (Exception)
        {
            // ignored
            return 0;
        }
    }

    /// <summary>
    /// Matches ZAPI endpoints by a path fragment found anywhere in the URL, ignoring case. The
    /// result decides both whether the gate is bypassed and whether the legacy-unavailable
    /// classification applies.
    /// </summary>
    private static bool IsZapiUrl(string url) =>
        url.Contains("XMLrequest_filer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a category only for ZAPI URLs. A 404 always counts as the legacy interface being
    /// absent. A 401 or 403 counts only after the REST bootstrap has succeeded, so that the refusal
    /// is read as an unavailable interface and not as a sign-in failure. Example: a 403 on a ZAPI
    /// URL gives legacy_interface_unavailable when restBootstrapSucceeded is true, and null when it
    /// is false.
    /// </summary>
    internal static string? ClassifyLegacyZapiUnavailableResponse(
        HttpStatusCode statusCode,
        string url,
        bool restBootstrapSucceeded = false)
    {
        var isZapi = IsZapiUrl(url);
        if (!isZapi)
            return null;

        var interfaceUnavailable =
            statusCode == HttpStatusCode.NotFound
            || (restBootstrapSucceeded
                && (statusCode == HttpStatusCode.Unauthorized
                    || statusCode == HttpStatusCode.Forbidden));

        return interfaceUnavailable ? "legacy_interface_unavailable" : null;
    }

    /// <summary>
    /// Records one finished call in two places: the volume-coverage tracker if one is active, and
    /// the current manifest if one is open. With neither set it does nothing. The manifest fields
    /// mirror the arguments one to one, except that the path is reduced to a file name.
    /// </summary>
    private void RecordManifestCall(
        string apiUrl, string method, string? filePath, int attempts,
        long elapsedMs, bool success, int? statusCode, long? bytes, bool benign, string? error,
        string? category = null,
        string? errorCode = null,
        string? errorTarget = null,
        string? errorMessage = null,
        int? timeoutMs = null,
        long? gateQueueMs = null)
    {
        _volumeCoverage.Value?.RecordCall(apiUrl, success, benign, statusCode, category);

        // Coverage is recorded before this check, so calls made outside a manifest scope still
        // count toward coverage.
        var manifest = _currentManifest.Value;
        if (manifest is null)
            return;

        manifest.Add(new ManifestEntry
        {
            method = method,
            url = apiUrl,
            file = PathHelpers.ToFileName(filePath),
            attempts = attempts,
            elapsed_ms = elapsedMs,
            status = statusCode,
            success = success,
            benign = benign,
            bytes = bytes,
            error = error,
            category = category,
            error_code = errorCode,
            error_target = errorTarget,
            error_message = errorMessage,
            timeout_ms = timeoutMs,
            gate_queue_ms = gateQueueMs
        });
    }

    /// <summary>
    /// Runs up to four probe requests in order and returns the capability flags. The per-volume
    /// probes need a volume UUID taken from a one-record listing. When the listing fails or finds
    /// no volumes, those probes are skipped and their flags stay false. The flags are also written
    /// to cluster_capabilities.json and logged.
    /// </summary>
    private async Task<ClusterCapabilities> ProbeClusterCapabilitiesAsync(HttpClient client, ScanConfig cfg)
    {
        // 1) Per-volume snapshot field survival: GET /volumes?fields=snapshots. A non-null
        //    result is sufficient to flip the capability flag.
        var snapshotsField = false;
        var snapshotsEndpoint = false;
        var capacityAnalytics = false;
        var filesAnalytics = false;
        try
        {
            // max_records=1 keeps each probe to a single record. Every probe here is a canary
            // call, so the core loop makes one attempt regardless of maxRetries: 3, and exceptions
            // reach the catch clauses of that probe.
            var probeUrl = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes?fields=snapshots&max_records=1";
            // The call is ephemeral and alsoReturnBody is false, so nothing is written and success
            // comes back as an empty string. Only null, from a null or benign response, leaves the
            // flag false.
            var body = await MakeApiCallWithRetryAsync(
                client, probeUrl, null!, cfg, method: "GET",
                content: null, isCanaryCall: true, isEphemeralProbe: true,
                maxRetries: 3, perRequestTimeout: null, disablePerRequestTimeout: false, alsoReturnBody: false);
            snapshotsField = body != null;
        }
        catch (AuthenticationException) { /* skip; capability stays false */ }
        catch (HttpRequestException) { /* skip; capability stays false */ }
        catch (TaskCanceledException) { /* per-request timeout; stays false */ }

        // 2) Per-volume snapshot endpoint accessibility: pick a representative volume UUID
        //    and hit /storage/volumes/{uuid}/snapshots.
        string? sampleVolUuid = null;
        // Any exception from the listing or from the JSON parse leaves sampleVolUuid null. That
        // skips both per-volume probes and the warning below.
        try
        {
            var listUrl = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes?fields=uuid&max_records=1";
            // Unlike the snapshot probes, this listing is persisted, so the sampled volume is kept
            // with the scan output.
            var listFile = Path.Combine(cfg.DirectoryPath, "probe_volumes_sample.json");
            var listBody = await MakeApiCallWithRetryAsync(
                client, listUrl, listFile, cfg, method: "GET",
                content: null, isCanaryCall: true, isEphemeralProbe: false,
                maxRetries: 3, perRequestTimeout: null, disablePerRequestTimeout: false, alsoReturnBody: true);
            if (listBody != null)
            {
                // The body must be an object with a non-empty records array whose first element
                // has a string uuid. Any other shape leaves the UUID unset.
                using var doc = JsonDocument.Parse(listBody);
                if (doc.RootElement.TryGetProperty("records", out var recs)
                    && recs.ValueKind == JsonValueKind.Array
                    && recs.GetArrayLength() > 0)
                {
                    if (recs[0].TryGetProperty("uuid", out var u) && u.ValueKind == JsonValueKind.String)
                        sampleVolUuid = u.GetString();
                }
            }
        }
        catch { /* best-effort */ }

        if (!string.IsNullOrEmpty(sampleVolUuid))
        {
            try
            {
                var snapshotRespUrl = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes/{sampleVolUuid}/snapshots?max_records=1";
                var body = await MakeApiCallWithRetryAsync(
                    client, snapshotRespUrl, null!, cfg, method: "GET",
                    content: null, isCanaryCall: true, isEphemeralProbe: true,
                    maxRetries: 3, perRequestTimeout: null, disablePerRequestTimeout: false, alsoReturnBody: true);
                snapshotsEndpoint = body != null;
            }
            catch (AuthenticationException) { /* skip; capability stays false */ }
            catch (HttpRequestException) { /* skip; capability stays false */ }
            catch (TaskCanceledException) { /* per-request timeout; stays false */ }

            // 3) Volume capacity-analytics endpoint accessibility: hit
            //    /storage/volumes/{uuid}/capacity-analytics and persist the body.
            try
            {
                var caRespUrl = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes/{sampleVolUuid}/capacity-analytics";
                // The capacity-analytics body is saved under a file name built from the sampled
                // UUID. Any exception, of any type, leaves the flag false.
                var caFile = Path.Combine(cfg.DirectoryPath, "probe_volume_" + sampleVolUuid + "_capacity_analytics.json");
                var body = await MakeApiCallWithRetryAsync(
                    client, caRespUrl, caFile, cfg, method: "GET",
                    content: null, isCanaryCall: true, isEphemeralProbe: false,
                    maxRetries: 3, perRequestTimeout: null, disablePerRequestTimeout: false, alsoReturnBody: true);
                capacityAnalytics = body != null;
            }
            catch { /* best-effort */ }
        }

        // The warning needs a sampled volume, so a failed listing or a cluster with no volumes
        // gets no warning even though both snapshot flags are false. Example: the field probe
        // returns null, the endpoint probe throws HttpRequestException, and a UUID was found, so
        // the warning is added with DisplayToUser off.
        if (!string.IsNullOrEmpty(sampleVolUuid) && !snapshotsField && !snapshotsEndpoint)
        {
            EnsureScanState().AddWarning(new NetAppCollectorWarning
            {
                Category = NetAppErrorCategory.Internal,
                Message = "Snapshot collection was skipped because neither the " +
                          "legacy embedded snapshots field nor the per-volume " +
                          "snapshots endpoint was available on this cluster.",
                DisplayToUser = false
            });
        }

        // The result is built before the file write, so the returned flags do not depend on
        // whether the write succeeds.
        var caps = new ClusterCapabilities(snapshotsField, snapshotsEndpoint,
                                           capacityAnalytics, filesAnalytics);
        try
        {
            // The directory is ensured first because the probes may have written nothing yet. The
            // file is UTF-8 without a byte-order mark, and a failure to write it is swallowed so
            // that detection still returns.
            _scanDirectoryManager.EnsureCollectionDirectoryExists(cfg.DirectoryPath);
            var capsFile = Path.Combine(cfg.DirectoryPath, "cluster_capabilities.json");
            var capsJson = JsonSerializer.Serialize(caps, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(capsFile, capsJson, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch { /* best-effort observability file */ }
        _logger.LogInformation(
            "Detected capabilities: snapshotsField={SnapshotsField}, snapshotsEndpoint={SnapshotsEndpoint}, capacityAnalytics={Capacity}, filesAnalytics={Fsa}",
            caps.VolumeSnapshotsField, caps.VolumeSnapshotsEndpoint, caps.VolumeCapacityAnalytics, caps.FilesAnalytics);
        return caps;
    }

    /// <summary>
    /// Build an HTTP request with the current scan's auth already applied. The
    /// underlying <see cref="IAuthSession"/> owns whatever the auth method
    /// needs; _authSession must have been created by EnsureAuthenticatedAsync.
    /// </summary>
    private HttpRequestMessage BuildNetappRequest(HttpMethod method, string url,
                                                  ScanConfig scanConfig, string? content = null)
    {
        var request = new HttpRequestMessage(method, url);
        // Every request is built here, so a call made before EnsureAuthenticatedAsync fails at
        // once with InvalidOperationException and is never sent.
        if (_authSession is null)
        {
            throw new InvalidOperationException("Auth session not initialized. Call EnsureAuthenticatedAsync() before making HTTP calls.");
        }
        _authSession.Apply(request);
        // The send-once tracker is optional. The SendOnceRequestOption flag is set only when a
        // tracker exists and its Track returns true.
        if (_cifsSendOnce.Value?.Track(request) == true)
            request.Options.Set(Core.Networking.ModuleHttpRegistrationExtensions.SendOnceRequestOption, true);

        if (content != null)
        {
            // This ZAPI check also requires POST, unlike IsZapiUrl. Requests without content get
            // no Content and no media type, so neither flag nor media type is set for them.
            var isZapi = method == HttpMethod.Post && url.Contains("XMLrequest_filer", StringComparison.OrdinalIgnoreCase);
            var mediaType = isZapi ? "text/xml" : "application/json";
            request.Content = new StringContent(content, Encoding.UTF8, mediaType);
            // Only ZAPI POST-with-content gets the typed IsZapiCall flag.
            if (isZapi)
                request.Options.Set(NetAppHttpExtensions.RequestOptions.IsZapiCall, true);
        }
        return request;
    }

    private string ToAbsoluteNextUrl(string nextHref, ScanConfig cfg)
    {
        if (nextHref.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return nextHref;
        return $"https://{cfg.Hostname}:{cfg.RemotePort}{nextHref}";
    }

    /// <summary>
    /// Overload without the benign callbacks or a log label. Every argument is forwarded unchanged,
    /// including filePath, which the probes pass as null.
    /// </summary>
    private Task<string?> MakeApiCallWithRetryAsync(HttpClient client, string apiUrl, string filePath, ScanConfig scanConfig,
                                                    string method = "GET", string? content = null, bool isCanaryCall = false,
                                                    bool isEphemeralProbe = false, int maxRetries = 3,
                                                    TimeSpan? perRequestTimeout = null, bool disablePerRequestTimeout = false,
                                                    bool alsoReturnBody = false)
        => MakeApiCallWithRetryCoreAsync(client, apiUrl, filePath, scanConfig, method, content,
            isCanaryCall, isEphemeralProbe, maxRetries, perRequestTimeout, disablePerRequestTimeout,
            alsoReturnBody, null, null, null);

    /// <summary>
    /// Retries one call for up to maxRetries attempts. A non-null result returns at once and resets
    /// the failure count. For non-canary calls, a null result, a transient HTTP error, throttling
    /// or a timeout backs off and tries again. On the last attempt a null result returns null,
    /// while these exceptions go to the outer handlers: timeouts are rethrown as cancellations and
    /// the rest become null. Canary calls make one attempt: a null result returns null and every
    /// exception except a benign one is rethrown. A BenignApiException returns null on any attempt.
    /// </summary>
    private async Task<string?> MakeApiCallWithRetryCoreAsync(HttpClient client, string apiUrl, string filePath, ScanConfig scanConfig,
                                                              string method, string? content, bool isCanaryCall,
                                                              bool isEphemeralProbe, int maxRetries,
                                                              TimeSpan? perRequestTimeout, bool disablePerRequestTimeout,
                                                              bool alsoReturnBody,
                                                              Action? onBenignResponse,
                                                              Action<BenignApiException>? onBenignFailure,
                                                              string? logLabel)
    {
        // Used for log lines below; may differ from the actual request URL.
        var logUrl = logLabel ?? apiUrl;

        // These locals are filled in as the attempts proceed and are read by the finally block, so
        // the manifest entry reflects the latest attempt whichever way the method exits.
        var sw = Stopwatch.StartNew();
        var success = false;
        var benign = false;
        int? statusCode = null;
        string? error = null;
        string? category = null;
        string? errorCode = null;
        string? errorTarget = null;
        string? errorMessage = null;
        var attempts = 0;
        // Holds the gate wait of the latest attempt only. It stays 0 when no gate is used.
        var gateQueueMs = 0L;

        try
        {
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                attempts = attempt;
                try
                {
                    var gate = _apiConcurrencyGate.Value;
                    HttpRequestMessage scanRequest;
                    string? response;

                    // ZAPI URLs bypass the shared gate and never queue behind REST calls. With no
                    // gate configured, every call goes straight through.
                    if (gate is not null && !IsZapiUrl(apiUrl))
                    {
                        var gateSw = Stopwatch.StartNew();
                        // The wait honours scan cancellation. A cancellation here throws before
                        // the inner try, so no Release is issued for a slot that was never taken.
                        await gate.WaitAsync(_scanCancellation).ConfigureAwait(false);
                        gateSw.Stop();
                        gateQueueMs = gateSw.ElapsedMilliseconds;
                        try
                        {
                            // The request is built anew on every attempt, since HttpClient refuses
                            // to send the same HttpRequestMessage twice.
                            scanRequest = BuildNetappRequest(new HttpMethod(method), apiUrl, scanConfig, content);
                            response = await MakeApiCallAndWriteToFile(
                                client, apiUrl, filePath, scanConfig, method, content,
                                isCanaryCall, isEphemeralProbe,
                                perRequestTimeout, disablePerRequestTimeout, alsoReturnBody,
                                scanRequest, logLabel).ConfigureAwait(false);
                        }
                        finally
                        {
                            // Release may throw ObjectDisposedException once the gate has been disposed.
                            try { gate.Release(); }
                            catch (ObjectDisposedException) { /* tolerated: see comment above */ }
                        }
                    }
                    else
                    {
                        scanRequest = BuildNetappRequest(new HttpMethod(method), apiUrl, scanConfig, content);
                        response = await MakeApiCallAndWriteToFile(
                            client, apiUrl, filePath, scanConfig, method, content,
                            isCanaryCall, isEphemeralProbe,
                            perRequestTimeout, disablePerRequestTimeout, alsoReturnBody,
                            scanRequest, logLabel).ConfigureAwait(false);
                    }

                    // The status is read back from the request, where MakeApiCallAndWriteToFile
                    // stored it. 200 is assumed if it was never set.
                    if (response != null)
                    {
                        success = true;
                        statusCode = (scanRequest.Options.TryGetValue(StatusKey, out var status)
                                         ? status
                                         : 200);
                        ResetFailures();
                        if (attempt > 1)
                        {
                            _logger.LogInformation(
                                "Recovered after {Attempt} attempts for {Url}", attempt, logUrl);
                        }
                        return response;
                    }

                    // Non-canary calls with attempts left count a failure and go on to the
                    // backoff. Canary calls, and any call on its last attempt, return null at
                    // once.
                    if (!isCanaryCall && attempt < maxRetries)
                    {
                        IncrementFailures();
                    }
                    else
                    {
                        return null;
                    }

                    // Null/failed response: same backoff as the transient HTTP error branch.
                    var slNullResp = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    var jitterNullResp = Random.Shared.Next(0, (int)(slNullResp.TotalMilliseconds * 0.5));
                    var delayNullResp = slNullResp + TimeSpan.FromMilliseconds(jitterNullResp);
                    _logger.LogWarning(
                        "Null/failed response on attempt {Attempt}/{Max}. Retrying in ~{Delay}s: {Url}",
                        attempt, maxRetries, delayNullResp.TotalSeconds, logUrl);
                    // The delay observes scan cancellation, so a cancelled scan leaves mid-backoff
                    // through the OperationCanceledException handler.
                    await Task.Delay(delayNullResp, _scanCancellation);
                }
                catch (BenignApiException ex)
                {
                    // Both callbacks run before any state is recorded. The failure callback
                    // receives the exception, and the response callback takes no arguments.
                    onBenignFailure?.Invoke(ex);
                    // The endpoint is not applicable here; it is neither failed nor retried.
                    onBenignResponse?.Invoke();
                    // success stays false, but the benign flag lets the manifest and the coverage
                    // tracker tell an inapplicable endpoint from a real failure. The failure
                    // counter is reset as it is after a success.
                    benign = true;
                    statusCode = (int)ex.StatusCode;
                    error = ex.Message;
                    category = ex.Category;
                    errorCode = ex.ErrorCode;
                    errorTarget = ex.ErrorTarget;
                    errorMessage = ex.ErrorMessage;
                    ResetFailures();
                    _logger.LogDebug(ex,
                        "Benign API response (no retry): {Url}", logUrl);
                    return null;
                }
                catch (HttpRequestException ex) when (!isCanaryCall && attempt < maxRetries && IsTransient(ex))
                {
                    // Only transient errors retry here. A non-transient error, or any error on the
                    // last attempt, skips this filter and reaches the outer handlers, which return
                    // null for ordinary calls and rethrow for canaries.
                    error = ex.Message;
                    IncrementFailures();
                    var sl = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    var jitter = Random.Shared.Next(0, (int)(sl.TotalMilliseconds * 0.5));
                    var delay = sl + TimeSpan.FromMilliseconds(jitter);
                    _logger.LogWarning(ex,
                        "Transient HTTP error on attempt {Attempt}/{Max}. Retrying in ~{Delay}s: {Url}",
                        attempt, maxRetries, delay.TotalSeconds, logUrl);
                    await Task.Delay(delay, _scanCancellation);
                }
                catch (ThrottleException tex) when (!isCanaryCall && attempt < maxRetries)
                {
                    // Example: a Retry-After of 10 s gives a wait of 10 s plus up to 5 s of
                    // jitter. Without a header, attempt 2 waits 4 s plus up to 2 s.
                    IncrementFailures();
                    // Honour the cluster's Retry-After; fall back to exponential+jitter
                    // when no explicit delay was sent.
                    var sl = tex.Delay ?? TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    var jitter = Random.Shared.Next(0, (int)(sl.TotalMilliseconds * 0.5));
                    var delay = sl + TimeSpan.FromMilliseconds(jitter);
                    _logger.LogWarning(
                        "Retry-After throttling on attempt {Attempt}/{Max}. Retrying in ~{Delay}s: {Url}",
                        attempt, maxRetries, delay.TotalSeconds, logUrl);
                    await Task.Delay(delay, _scanCancellation);
                }
                catch (Exception ex) when (!isCanaryCall && attempt < maxRetries && ex.GetType().FullName == "Polly.Timeout.TimeoutRejectedException")
                {
                    // The exception is matched by its type name, so the filter needs no
                    // compile-time reference to the Polly type.
                    error = "Request timed out (policy)";
                    IncrementFailures();
                    var sl = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    var jitter = Random.Shared.Next(0, (int)(sl.TotalMilliseconds * 0.5));
                    var delay = sl + TimeSpan.FromMilliseconds(jitter);
                    _logger.LogWarning(ex,
                        "TimeoutRejected on attempt {Attempt}/{Max}. Retrying in ~{Delay}s: {Url}",
                        attempt, maxRetries, delay.TotalSeconds, logUrl);
                    await Task.Delay(delay, _scanCancellation);
                }
                catch (TaskCanceledException ex) when (!isCanaryCall && attempt < maxRetries)
                {
                    // This is treated as a per-request timeout. On the last attempt the filter
                    // fails, and the outer OperationCanceledException handler rethrows the
                    // exception.
                    error = "Request timed out";
                    IncrementFailures();
                    var sl = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    var jitter = Random.Shared.Next(0, (int)(sl.TotalMilliseconds * 0.5));
                    var delay = sl + TimeSpan.FromMilliseconds(jitter);
                    _logger.LogWarning(ex,
                        "Request timed out on attempt {Attempt}/{Max}. Retrying in ~{Delay}s: {Url}",
                        attempt, maxRetries, delay.TotalSeconds, logUrl);
                    await Task.Delay(delay, _scanCancellation);
                }
            }

            // This line runs only when maxRetries is below 1 and the loop makes no attempt. Every
            // final attempt either returns or throws from inside the loop.
            return null;
        }
        catch (NetAppAuditLimitException)
        {
            // Intentional scan-budget interrupt: propagate rather than collapse into a null.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation must abort the whole batch promptly, not be logged as an
            // ordinary failed call; propagate instead of falling through to the
            // catch-all below.
            throw;
        }
        catch (Exception ex) when (isCanaryCall)
        {
            // The message is kept for the manifest before the rethrow, and the finally block still
            // records the call.
            error = ex.Message;
            _logger.LogWarning(ex, "Canary call failed after retries for {Url}", logUrl);
            throw;
        }
        catch (Exception ex)
        {
            // Ordinary calls turn any remaining exception, such as a non-transient HTTP error or a
            // failure on the last attempt, into null after logging it.
            error = ex.Message;
            _logger.LogWarning(ex, "Non-canary call failed unexpectedly for {Url}; returning null.", logUrl);
            return null;
        }
        finally
        {
            // Runs on every exit, including rethrows and cancellation. Bytes are measured from the
            // file on disk and only on success, so an ephemeral probe records 0. The per-request
            // timeout is recorded in milliseconds, truncated to int.
            sw.Stop();
            RecordManifestCall(
                apiUrl, method, filePath, attempts, sw.ElapsedMilliseconds,
                success, statusCode,
                success ? TryGetFileLengthBytes(filePath) : null,
                benign, error, category,
                errorCode, errorTarget, errorMessage,
                perRequestTimeout.HasValue ? (int)perRequestTimeout.Value.TotalMilliseconds : null,
                gateQueueMs);
        }
    }
    /// <summary>
    /// Sends one prepared request. A 2xx answer is written to filePath (not for an ephemeral probe
    /// or a null path) and returned when alsoReturnBody is set, else an empty string stands for
    /// success. The status is kept on the request under StatusKey. A refused sign-in throws from
    /// ThrowIfSignInRefused, 429 throws ThrottleException, a route the cluster does not serve
    /// leaves a _skipped.json note and throws BenignApiException, and any other failure throws
    /// HttpRequestException with the status.
    /// </summary>
    private async Task<string?> MakeApiCallAndWriteToFile(HttpClient client, string apiUrl, string? filePath, ScanConfig scanConfig,
                                                          string method, string? content, bool isCanaryCall, bool isEphemeralProbe,
                                                          TimeSpan? perRequestTimeout, bool disablePerRequestTimeout, bool alsoReturnBody,
                                                          HttpRequestMessage request, string? logLabel)
    {
        // DisablePerRequestTimeout takes precedence over an explicit timeout. With neither set,
        // the request options are left untouched.
        if (disablePerRequestTimeout)
        {
            request.Options.Set(NetAppHttpExtensions.RequestOptions.DisablePerRequestTimeout, true);
        }
        else if (perRequestTimeout is { } timeout)
        {
            request.Options.Set(NetAppHttpExtensions.RequestOptions.PerRequestTimeout, timeout);
        }

        var ct = RequestCancellation;
        // ResponseHeadersRead returns as soon as the headers arrive, and the body is read or
        // streamed below. The using disposes the response on every path, including the throws.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        var status = response.StatusCode;
        // The status is stored before the success check, so the retry loop can read it back from
        // the request.
        request.Options.Set(StatusKey, (int)status);
        // Persisting needs both a non-ephemeral call and a non-empty path. The same flag decides
        // whether a skipped note gets a path.
        var persist = !isEphemeralProbe && !string.IsNullOrEmpty(filePath);

        if (!response.IsSuccessStatusCode)
        {
            // Sign-in refusals are checked before throttling and before the body is read. If
            // ThrowIfSignInRefused returns, handling continues with the checks below.
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                ThrowIfSignInRefused(status, apiUrl, isCanaryCall);
            }
            if (status == HttpStatusCode.TooManyRequests)
            {
                // The delay comes from the Retry-After delta when one was sent, otherwise from its
                // date minus now. With no header the delay is null, and the retry loop falls back
                // to exponential backoff.
                throw new ThrottleException(response.Headers.RetryAfter?.Delta
                    ?? (response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow));
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var ontapError = TryParseOntapError(body);
            // The ZAPI classification runs first, and ClassifySkippedResponse is consulted only
            // when it returns null. Any non-null category makes the failure benign.
            var category = ClassifyLegacyZapiUnavailableResponse(status, apiUrl, _restBootstrapSucceeded)
                ?? ClassifySkippedResponse(status, apiUrl, ontapError?.Code, ontapError?.Message, body);
            if (category is not null)
            {
                // The skipped note is written before the throw so the outcome shows up in the
                // output. For probes and calls without a path, null is passed instead of a path.
                await TryWriteSkippedNoteAsync(persist ? filePath : null, apiUrl, status, category,
                    ontapError?.Code, ontapError?.Target, ontapError?.Message).ConfigureAwait(false);
                throw new BenignApiException(status, $"HTTP {(int)status} ({category}) from {logLabel ?? apiUrl}",
                    category, ontapError?.Code, ontapError?.Target, ontapError?.Message);
            }
            // The ONTAP error message is preferred over the raw body. The status is attached to
            // the exception so that IsTransient can read it.
            throw new HttpRequestException($"HTTP {(int)status} {response.ReasonPhrase} from {logLabel ?? apiUrl}: {ontapError?.Message ?? body}",
                null, status);
        }

        // With alsoReturnBody, the body is read fully into text and the file is written from that
        // same text, so the caller and the file see identical content.
        if (alsoReturnBody)
        {
            var text = await ReadMaintenanceResponseAsync(response.Content, ct).ConfigureAwait(false);
            if (persist)
            {
                await WriteCollectionTextAsync(filePath!, text).ConfigureAwait(false);
            }
            return text;
        }

        // Otherwise the body is streamed to disk without being held as a string. Success is
        // signalled by an empty string, which the retry loop treats as a non-null result.
        if (persist)
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await WriteCollectionResponseAsync(stream, filePath!, ct).ConfigureAwait(false);
        }
        return string.Empty;
    }

    /// <summary>
    /// Example: a 503 is transient. A 500 is transient only if its message matches one of the
    /// keywords. An exception without a status whose message contains "Connection reset" is
    /// transient.
    /// </summary>
    private static bool IsTransient(HttpRequestException ex)
    {
        // .NET 7+ exposes the status code on the exception directly.
        if (ex.StatusCode is HttpStatusCode.TooManyRequests
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout)
        {
            return true;
        }
        // Heuristic for connection-level failures that don't carry a status:
        // resets, timeouts, refused connections. Fine for retrying.
        var msg = ex.Message ?? string.Empty;
        return msg.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("temporarily", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("connection reset", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("refused", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Turns a look-back such as "24h" or "7d" into an ISO 8601 UTC start time, and fractional
    /// values such as "1.5h" parse with the invariant culture. The suffix match is ordinal, so
    /// "24H" throws ArgumentException, as does any other suffix. A bad number throws from
    /// double.Parse. Example: "2d" gives the current UTC time minus 48 hours, formatted with "o"
    /// and ending in Z.
    /// </summary>
    private string CalculateStartTime(string duration)
    {
        if (duration.EndsWith("h", StringComparison.Ordinal))
        {
            var hours = double.Parse(duration.TrimEnd('h'), CultureInfo.InvariantCulture);
            var start = DateTime.UtcNow.AddHours(-hours);
            return start.ToString("o"); // Convert to ISO 8601 format
        }
        else if (duration.EndsWith("d", StringComparison.Ordinal))
        {
            var days = double.Parse(duration.TrimEnd('d'), CultureInfo.InvariantCulture);
            var start = DateTime.UtcNow.AddDays(-days);
            return start.ToString("o"); // Convert to ISO 8601 format
        }
        throw new ArgumentException("Invalid duration format");
    }
    private async Task FetchClusterFrontEndMetricsAsync(HttpClient client, ScanConfig cfg)
    {
        // The manifest scope stays open across all intervals, so each paged call lands in the same
        // manifest, which closes when the scope is disposed.
        await using var scope = BeginManifest(cfg.DirectoryPath, "cluster", "front-end", null);
        // One paged collection is fetched per entry in LongIntervals, each into its own file named
        // after the interval.
        foreach (var interval in LongIntervals)
        {
            var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/cluster/metrics?interval={interval}&fields=**";
            var file = Path.Combine(cfg.DirectoryPath, "api_cluster_metrics_" + interval + ".json");
            await WritePagedCollectionAsync(client, cfg, url, file);
        }
    }
    /// <summary>
    /// Collects every SVM across all pages, skipping records without a string uuid. A ConcurrentBag
    /// does not keep insertion order, so the order of the returned list is unspecified.
    /// </summary>
    private async Task<List<(string Uuid, string Name)>> GetAllSvmsAsync(HttpClient client, ScanConfig cfg)
    {
        var svms = new ConcurrentBag<(string Uuid, string Name)>();
        var initialUrl = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/svm/svms?fields=uuid,name";
        await ProcessCollectionPagesAsync(client, cfg, "svms", initialUrl, async record =>
        {
            if (record.TryGetProperty("uuid", out var uuid) && uuid.ValueKind == JsonValueKind.String)
                svms.Add((uuid.GetString()!, TryGetName(record)));
        });
        return svms.ToList();
    }

    /// <summary>
    /// Each protocol is handled in turn. An unsupported cluster version skips it. Otherwise the
    /// SVMs with the protocol enabled are found and the metrics endpoint is probed on the first
    /// one. If the probe passes, per-SVM metrics are fetched and then aggregated by SVM UUID.
    /// </summary>
    private async Task FetchPerSvmProtocolMetricsFilteredAndAggregateAsync(HttpClient client, ScanConfig cfg, ScanTask status, ThrottledScanStatus ui)
    {
        foreach (var proto in AllProtocols)
        {
            if (!IsProtocolMetricsSupported(proto))
            {
                _logger.LogDebug("Skipping {Proto} metrics discovery (cluster version {Ver} unsupported)", proto, $"{_clusterVersion.Major}.{_clusterVersion.Minor}");
                continue;
            }

            var svms = await GetSvmsEnabledForAsync(client, cfg, proto);

            // Fast-path: if the cluster doesn't expose the per-SVM
            // /svms/{uuid}/metrics endpoint for this protocol, don't send one
            // request per SVM. One probe against the first SVM is enough: if it
            // is not available, skip the rest and log once.
            var probe = svms.FirstOrDefault();
            // With no SVMs, FirstOrDefault yields a default tuple whose Uuid is null. The probe is
            // then skipped, and the fetch and aggregation still run on the empty set.
            if (probe.Uuid is not null && !await IsProtocolMetricsEndpointAvailableAsync(client, cfg, proto, probe.Uuid))
            {
                _logger.LogInformation("Skipping {Proto} per-SVM metrics: '/metrics' not available on this cluster", proto);
                continue;
            }

            await FetchPerSvmProtocolMetricsForSetAsync(client, cfg, proto, svms, ui);
            await AggregateProtocolMetricsAsync(svms.Select(s => s.Uuid), cfg, proto);
        }
    }
    /// <summary>
    /// Results are cached per protocol, empty lists included, so later calls for the same protocol
    /// send no requests.
    /// </summary>
    private async Task<List<(string Uuid, string Name)>> GetSvmsEnabledForAsync(HttpClient client, ScanConfig cfg, string protocol)
    {
        if (_svmCacheByProtocol.TryGetValue(protocol, out var cached))
            return cached;

        // Try the per-SVM protocol service lookup first; fall through to the
        // query filter if it returns nothing.
        var perSvmEnabled = await TryGetSvmsWithProtocolServiceAsync(client, cfg, protocol);
        if (perSvmEnabled.Count > 0)
        {
            _svmCacheByProtocol[protocol] = perSvmEnabled;
            return perSvmEnabled;
        }

        // Only nfs and cifs have a query filter. Any other protocol falls back to listing all
        // SVMs, so those SVMs are not filtered by enablement.
        var filter = protocol switch
        {
            "nfs" => "nfs.enabled=true",
            "cifs" => "cifs.enabled=true",
            _ => null
        };

        List<(string Uuid, string Name)> enabled;
        if (string.IsNullOrEmpty(filter))
        {
            enabled = await GetAllSvmsAsync(client, cfg);
        }
        else
        {
            var bag = new ConcurrentBag<(string Uuid, string Name)>();
            var initialUrl = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/svm/svms?fields=uuid,name&{filter}";
            await ProcessCollectionPagesAsync(client, cfg, $"svms_{protocol}", initialUrl, async record =>
            {
                if (record.TryGetProperty("uuid", out var uuid) && uuid.ValueKind == JsonValueKind.String)
                    bag.Add((uuid.GetString()!, TryGetName(record)));
                await Task.CompletedTask;
            });
            enabled = bag.ToList();
        }

        _svmCacheByProtocol[protocol] = enabled;
        return enabled;
    }

}
