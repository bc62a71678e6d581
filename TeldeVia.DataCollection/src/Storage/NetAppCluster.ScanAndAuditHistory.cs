/*
 * Runs one full NetApp cluster scan and two paging helpers that follow the API's next links. The
 * scan holds an exclusive lease, resets the per-scan shared fields, authenticates, then hands the
 * REST and ZAPI collectors to CollectApiFamiliesAsync, finishing as success or with warnings; its
 * finally block clears that shared state for the next scan. Both helpers give each page its own
 * file path and stop on a repeated link. The audit helper also caps bytes and pages through a
 * scoped budget and writes a JSON marker recording why it stopped.
 */
using System.IO.Compression;
using System.Text.Json;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using Renci.SshNet;
using TeldeVia.Core.Utils;
using TeldeVia.Core.Interfaces;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Diagnostics;
using Polly;
using TeldeVia.DataCollection.Storage.Netapp;
using TeldeVia.Core.Utils.Collections;
using static TeldeVia.DataCollection.Storage.Netapp.NetAppConstants;
using static TeldeVia.DataCollection.Storage.Netapp.NetAppErrorCategory;
using static TeldeVia.DataCollection.Storage.Netapp.NetAppRequestClassifier;

namespace TeldeVia.DataCollection.Storage
{
    public partial class NetAppCluster : IDisposable
    {
        /// <summary>
        /// Fills and returns the caller's scanResult. Exceptions from the scan body go to
        /// HandleScanExceptionAsync rather than to the caller.
        /// </summary>
        public async Task<ScanResult> ScanNetAppAsync(ScanResult scanResult, ScanConfig scanConfig, CancellationToken ct, IProgress<ScanProgress>? progress = null)
        {
            // The lease serializes scans on this instance because every field reset below is
            // shared instance state. It is released only after the finally block, so cleanup also
            // runs under the lease.
            await using var scanLease = await _scanLock.LeaseAsync(ct).ConfigureAwait(false);

            using CancellationTokenSource storageLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source lets storage code cancel the scan independently of the caller's
            // token. A failure it records in _storageFailure is picked up later by
            // ThrowIfStorageFailed and the catch block.
            _storageCancellation = storageLinkedCts;
            _storageFailure = null;
            _scanCancellation = storageLinkedCts.Token;
            progress?.Report(new ScanProgress("NetApp", scanConfig?.Hostname ?? string.Empty, ScanStage.Starting, null));
            ScanTask scanStatus = new ScanTask
            {
                Name = scanConfig?.Hostname ?? string.Empty,
                Module = "NetApp",
                Status = "Starting",
                Message = $"0% - Initializing scan for {scanConfig?.Hostname ?? string.Empty}",
                Completed = false
            };
            // Registers the task with the scan manager before any step can fail, so even failed
            // scans show a status entry.
            _scanManager.AddScan(scanStatus);

            // UI status updates go through this throttle, which takes
            // UiProgressMinIntervalMsDefault as its interval.
            using var ui = new ThrottledScanStatus(_dispatcher, scanStatus, UiProgressMinIntervalMsDefault);

            try
            {
                _activeScanConfig = scanConfig;
                ResetFailures();

                // Capabilities start as all false and are only set once detection during
                // collection confirms them.
                _caps = new ClusterCapabilities(false, false, false, false);
                // Taken under the same gate that other code uses to record unsupported families.
                lock (_unsupportedSubresourceGate)
                {
                    _unsupportedSubresourceFamilies.Clear();
                }
                // These counters are later read with Volatile.Read, so concurrent collectors may
                // raise them; a nonzero value after collection produces a warning.
                _incompletePagination = 0;
                _incompleteStages = 0;
                _restBootstrapSucceeded = false;
                // Per-flow gate and manifest values are cleared so nothing from a previous scan
                // carries over; the finally block clears them again.
                _apiConcurrencyGate.Value = null;
                _currentManifest.Value = null;

                ui.Now("Preparing", "5% - Setting up scan environment");

                scanResult.ScanType = "NetApp";
                scanResult.ScanVersion = "2.2.4";
                scanResult.Device = scanConfig?.Hostname ?? "";
                scanResult.HasNonFatalWarnings = false;
                _scanState = new NetAppScanState();

                if (scanConfig != null)
                {
                    EnsureCollectionSpace(scanConfig.DirectoryPath!);
                }

                var client = CreateHttpClient(scanConfig!)!;

                progress?.Report(new ScanProgress("NetApp", scanConfig?.Hostname ?? string.Empty, ScanStage.Test, null));
                if (scanConfig != null)
                {
                    await EnsureAuthenticatedAsync(scanConfig, scanStatus, ct);
                }

                progress?.Report(new ScanProgress("NetApp", scanConfig?.Hostname ?? string.Empty, ScanStage.Scan, null));
                var nodeInfoList = new List<(string Name, string Uuid)>();

                scanResult.Device = scanConfig?.Hostname ?? string.Empty;
                if (scanConfig != null)
                {
                    await InitializeScanAsync(scanResult, scanConfig!, scanStatus);
                }

                ui.Message("10% - Scan environment set up", false);
                ui.Set("Scanning via REST API", $"10% - Attempting REST API scan on {scanConfig?.Hostname ?? string.Empty}", true);

                progress?.Report(new ScanProgress("NetApp", scanConfig?.Hostname ?? string.Empty, ScanStage.Collect, null));
                if (scanConfig != null)
                {
                    // Both collectors are passed as deferred delegates, so CollectApiFamiliesAsync
                    // controls whether and when the REST and ZAPI scans run.
                    await CollectApiFamiliesAsync(() => PerformRestApiScanAsync(scanResult, scanConfig, scanStatus, client, nodeInfoList, ui), () => PerformZapiScanAsync(scanResult, scanConfig, scanStatus, ui, nodeInfoList), scanResult, scanConfig.Hostname);
                    if (Volatile.Read(ref _incompletePagination) != 0 || Volatile.Read(ref _incompleteStages) != 0)
                    {
                        // Recorded with DisplayToUser set to false: data from incomplete stages is
                        // kept and the shortfall is noted in scan state.
                        EnsureScanState().AddWarning(new NetAppCollectorWarning { Category = NetAppErrorCategory.Parsing, Message = "Some NetApp collection stages were incomplete. Retained data is available; see scan logs and pagination markers.", DisplayToUser = false });
                    }

                    // Runs before completion so a storage failure recorded during collection ends
                    // in the catch block instead of a success report.
                    ThrowIfStorageFailed();
                    if (_scanState?.HasUserVisibleWarnings == true)
                    {
                        await CompleteScanWithWarningsAsync(scanResult, scanStatus, scanConfig, progress, ui);
                    }
                    else
                    {
                        await CompleteScanSuccessfully(scanResult, scanStatus, scanConfig, progress, ui);
                    }
                }
            }
            catch (Exception ex)
            {
                // Prefers the recorded storage failure over the exception actually caught. For
                // example, a cancellation raised through the linked token is reported as its root
                // cause.
                Exception propagatedStorageFailure = _storageFailure ?? ex;
                if (_storageFailure is not null)
                {
                    // Drops the linked token, which may already be cancelled, so the handling and
                    // warning-completion steps below can still run.
                    _scanCancellation = CancellationToken.None;
                }
                bool completeWithWarnings = await HandleScanExceptionAsync(scanResult, scanStatus, propagatedStorageFailure, progress, ui);
                // A true result from the handler means the data gathered so far is finalized as a
                // scan with warnings.
                if (completeWithWarnings && scanConfig is not null)
                {
                    await CompleteScanWithWarningsAsync(scanResult, scanStatus, scanConfig, progress, ui);
                }
            }
            finally
            {
                // Every per-scan field is reset here, on success or failure, so the next scan on
                // this instance starts clean.
                _apiConcurrencyGate.Value = null;
                _currentManifest.Value = null;
                _scanCancellation = CancellationToken.None;
                _storageCancellation = null;
                _svmCacheByProtocol.Clear();
                _restBootstrapSucceeded = false;
                _scanState = null;
                _activeScanConfig = null;
                if (_authSession is not null)
                {
                    // Disposal errors are swallowed so cleanup finishes, and the session is always
                    // nulled.
                    try { await _authSession.DisposeAsync(); } catch { }
                    finally { _authSession = null; }
                }
            }

            return scanResult;
        }

        /// <summary>
        /// Walks the audit history pages within a byte budget, capped at AuditHistoryMaxBytes, and
        /// an optional page limit. The budget is published in _auditBudget for the duration of the
        /// walk, and the previous value is restored afterward. A marker file is written unless the
        /// walk is cancelled or fails with an exception not caught here.
        /// </summary>
        private async Task CollectAuditLogHistoryAsync(
            HttpClient client,
            ScanConfig config,
            string url,
            string file,
            TimeSpan timeout,
            long byteLimit,
            int? pageLimit = null)
        {
            AuditBudget budget = new(Math.Min(byteLimit, AuditHistoryMaxBytes));
            AuditBudget? previous = _auditBudget.Value;
            _auditBudget.Value = budget;
            DateTimeOffset sampleStarted = DateTimeOffset.UtcNow;
            // The history window is computed from sampleStarted, the same instant used for
            // cutoffUtc in the marker.
            string? nextUrl = RestPaging.AppendPagingParams(BuildAuditHistoryUrl(url, sampleStarted), MaxRecordsPerPage, ReturnTimeoutSeconds);
            HashSet<string> seenLinks = new(StringComparer.Ordinal);
            int pages = 0;
            string nextLinkStatus = "window_complete";
            try
            {
                while (nextUrl is not null)
                {
                    _scanCancellation.ThrowIfCancellationRequested();
                    // A budget already spent ends the walk before another request is made.
                    if (budget.RemainingBytes == 0)
                    {
                        nextLinkStatus = "byte_limit";
                        break;
                    }
                    // A null pageLimit means no page cap. With pageLimit 5, the walk stops after
                    // five parsed pages with status page_limit.
                    if (pages >= pageLimit.GetValueOrDefault(int.MaxValue))
                    {
                        nextLinkStatus = "page_limit";
                        break;
                    }
                    // Stops if the API hands back a link it already followed, which would
                    // otherwise loop forever.
                    if (!seenLinks.Add(nextUrl))
                    {
                        nextLinkStatus = "repeated_next_link";
                        break;
                    }

                    // The first page uses file as given; later pages get a 1-based suffix, so for
                    // "audit.json" the second page is "audit_2.json" and the third "audit_3.json".
                    string pageFile = pages == 0 ? file : Path.Combine(Path.GetDirectoryName(file)!, $"{Path.GetFileNameWithoutExtension(file)}_{pages + 1}{Path.GetExtension(file)}");
                    string? response = await MakeApiCallWithRetryCoreAsync(client, nextUrl, pageFile, config, "GET", null, false, false, 3, timeout, false, true, null, null, null).ConfigureAwait(false);
                    if (response is null)
                    {
                        // A null response ends the walk and marks the window incomplete.
                        nextLinkStatus = "endpoint_unavailable";
                        break;
                    }
                    using JsonDocument document = JsonDocument.Parse(response);
                    // Counted only after the JSON parses, so a page that fails to parse is
                    // excluded from the retained-page count.
                    pages++;
                    // No next link means the whole window was read, leaving the status at
                    // window_complete.
                    nextUrl = TeldeVia.Core.Networking.RestPaging.TryGetNextHref(document.RootElement, out string? nextHref) ? ToAbsoluteNextUrl(nextHref, config) : null;
                }
            }
            catch (NetAppAuditLimitException)
            {
                nextLinkStatus = "byte_limit";
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates, so no marker is written for a cancelled walk.
                throw;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // Only JSON and I/O failures are absorbed; pages gathered before the failure are
                // kept, and other exceptions propagate without a marker.
                nextLinkStatus = "endpoint_incomplete";
                _logger.LogWarning("NetApp audit sample incomplete; retained {Pages} valid pages. FailureType={FailureType}", pages, ex.GetType().Name);
            }
            finally
            {
                _auditBudget.Value = previous;
            }

            // Bytes is the effective cap minus what remains. LimitBytes logs the raw byteLimit,
            // which can exceed the cap the marker records.
            _logger.LogInformation(
                "NetApp audit sample: WindowDays=30 Pages={Pages} Bytes={Bytes} LimitBytes={LimitBytes} StopReason={StopReason}",
                pages,
                Math.Min(byteLimit, AuditHistoryMaxBytes) - budget.RemainingBytes,
                byteLimit,
                nextLinkStatus);

            // complete is true only for window_complete; every other stop reason marks the sample
            // partial.
            string marker = JsonSerializer.Serialize(new
            {
                windowDays = 30,
                cutoffUtc = sampleStarted.AddDays(-30),
                complete = nextLinkStatus == "window_complete",
                byteLimit = Math.Min(byteLimit, AuditHistoryMaxBytes),
                bytesStored = Math.Min(byteLimit, AuditHistoryMaxBytes) - budget.RemainingBytes,
                pages,
                nextLinkStatus,
                retainedPartialData = true,
                consumerMustNotInferNormalCadence = false,
            });
            // The suffix is appended to the full file name, so "audit.json" gets a marker named
            // "audit.json_audit_sample.json".
            await WriteCollectionTextAsync($"{file}_audit_sample.json", marker).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows one REST family's next links, passing each page its own file path. Returns false
        /// only when the family proves to be an optional, unavailable resource; it returns true
        /// when paging ends on a missing link, a repeated URL or a null response.
        /// </summary>
        private async Task<bool> CollectApiFamilyAsync(
            HttpClient client,
            string baseApiUrl,
            ScanConfig scanConfig,
            string baseFilePath,
            TimeSpan? perPageTimeout = null,
            int? maxRecordsOverride = null,
            int? returnTimeoutOverride = null,
            int? maxAttemptsOverride = null,
            Action<string, bool>? onUnavailable = null)
        {
            var seenUrls = new HashSet<string>();
            int pageCount = 0;
            // The overrides rewrite the paging text that WithPaging added. An override of 50 turns
            // max_records={MaxRecordsPerPage} into max_records=50, but only if that exact default
            // text is present.
            var currentApiUrl = maxRecordsOverride is int maxRecords
                ? WithPaging(baseApiUrl).Replace($"max_records={MaxRecordsPerPage}", $"max_records={maxRecords}")
                : WithPaging(baseApiUrl);
            if (returnTimeoutOverride is int returnTimeout)
                currentApiUrl = currentApiUrl.Replace($"return_timeout={ReturnTimeoutSeconds}", $"return_timeout={returnTimeout}");

            while (currentApiUrl is not null)
            {
                var apiUrl = currentApiUrl;
                // A repeated URL ends paging quietly instead of looping.
                if (!seenUrls.Add(apiUrl))
                {
                    break;
                }
                // Page zero uses the base path; later pages get their names from GetPageFilePath.
                var pageFilePath = pageCount == 0 ? baseFilePath : GetPageFilePath(baseFilePath, pageCount);
                string? response;
                try
                {
                    response = await MakeApiCallWithRetryAsync(
                        client,
                        apiUrl,
                        pageFilePath,
                        scanConfig,
                        timeout: perPageTimeout,
                        maxAttempts: maxAttemptsOverride).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    NetAppRequestEndpoint endpoint = new("GET", new Uri(apiUrl));
                    NetAppErrorClassification classification = ClassifyError(ex, endpoint, false, false);
                    string family = NetAppRouteContract.TryMatchManifest(apiUrl, out NetAppRestManifestEntry entry) ? entry.Family : "unknown";
                    // Rethrows unless the error is a capability gap on a family the route manifest
                    // knows. Unknown families and real failures still abort the caller.
                    if (!classification.IsCapabilityGap || string.Equals(family, "unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        throw;
                    }

                    // Lets the caller record the family as unavailable. Pages already fetched
                    // before a failure on a later page remain on disk, yet the method still
                    // reports false.
                    onUnavailable?.Invoke(family, false);
                    _logger.LogWarning("Optional REST API resource '{Family}' was unavailable on endpoint {EndpointKey}. NetApp version={Version}; status={Status}; operation={Operation}; apiLayer={ApiLayer}; classification={Classification}",
                        family,
                        classification.Context.EndpointKey,
                        classification.Context.Version,
                        classification.Context.HttpStatusCode,
                        classification.Context.Operation,
                        classification.Context.ApiLayer,
                        classification.Category);
                    return false;
                }

                if (response == null)
                {
                    // A null response is treated as the end of paging, not as a failure.
                    break;
                }

                using JsonDocument doc = JsonDocument.Parse(response);
                pageCount++;
                // A relative next link is made absolute for the configured host before the next
                // request is made.
                currentApiUrl = TryGetNextHref(doc.RootElement, out string nextHref) ? ToAbsoluteNextUrl(nextHref, scanConfig) : null;
            }

            return true;
        }
    }
}
