/*
 * Collects ONTAP protocol data and writes the raw REST responses as JSON files under the scan
 * directory. It finds SVMs with an enabled protocol service, checks the cluster release, and
 * fetches per-SVM protocol metrics for each long interval. The same partial class also sums metric
 * records into aggregate samples, picks one failure to report when REST and XML/ZAPI both fail,
 * and turns a disk-space failure into a scan-wide stop through the shared _storageFailure field.
 * It also enforces a byte budget on audit responses and runs the directory-analytics stage. That
 * stage reads the volumes gathered by CaptureAnalyticsVolume under _analyticsVolumesGate, so
 * inventory capture must happen before CollectDirectoryAnalyticsAsync.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Diagnostics;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage
{
    using File = System.IO.File;
    public partial class NetAppCluster : IDisposable
    {
        // Protocol services discovery.
        // ONTAP exposes per-protocol "services" collections that carry SVM
        // membership. When the services endpoint cannot be read, an empty list is
        // returned so the caller can fall back to SVM-based discovery.
        private async Task<List<(string svmUuid, string svmName)>> TryGetSvmsWithProtocolServiceAsync(HttpClient client, ScanConfig cfg, string protocol)
        {
            // Map the caller-facing protocol names to the ONTAP services endpoint.
            var serviceName = protocol switch
            {
                "nfs"   => "protocols/nfs/services",
                "cifs"  => "protocols/cifs/services",
                "iscsi" => "protocols/san/iscsi/services",
                "fcp"   => "protocols/san/fcp/services",
                "nvme"  => "protocols/nvme/services",
                "s3"    => "protocols/s3/services",
                _       => throw new ArgumentOutOfRangeException(nameof(protocol))
            };

            // Accumulate into a thread-safe bag; read out via ToList() at the end.
            var found = new ConcurrentBag<(string svmUuid, string svmName)>();

            // Only the SVM identity and the enabled flag are requested, which keeps each page
            // small.
            var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/{serviceName}?fields=svm.uuid,svm.name,enabled";
            try
            {
                // Each record on every page is handed to the callback, and pages can be handled
                // concurrently, so results go into a ConcurrentBag rather than a List.
                await ProcessCollectionPagesAsync(
                    client, cfg,
                    protocol + "_services",
                    url,
                    svcElement =>
                    {
                        // A record counts only when "enabled" is the JSON literal true; a missing
                        // flag, false, or a string "true" all skip the record.
                        if (!svcElement.TryGetProperty("enabled", out var enabledElem)
                            || enabledElem.ValueKind != JsonValueKind.True)
                        {
                            return Task.CompletedTask;
                        }

                        // The uuid is taken only when svm.uuid exists and is a JSON string;
                        // otherwise it is null and the record is dropped below.
                        string? svmUuid = svcElement.TryGetProperty("svm", out var svmEl)
                            && svmEl.TryGetProperty("uuid", out var uuidEl)
                            && uuidEl.ValueKind == JsonValueKind.String
                                ? uuidEl.GetString()
                                : null;
                        // The name is read the same way and stays null when it is absent or not a
                        // string; it is stored exactly as read.
                        string? svmName = svcElement.TryGetProperty("svm", out svmEl)
                            && svmEl.TryGetProperty("name", out var nameEl)
                            && nameEl.ValueKind == JsonValueKind.String
                                ? nameEl.GetString()
                                : null;

                        // A record without a usable uuid cannot identify an SVM for the metrics
                        // URL, so it is skipped.
                        if (!string.IsNullOrEmpty(svmUuid))
                        {
                            found.Add((svmUuid, svmName!));
                        }

                        return Task.CompletedTask;
                    }
                );
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message. Cancellation is rethrown
                // above so that a cancelled scan is not mistaken for a discovery failure and sent
                // to the fallback.
                _logger.LogWarning("NetApp: {Protocol} services discovery failed ({Failure}); falling back to SVM-based discovery", protocol, ex.GetType().Name);
                // An empty list is also what a successful call returns when no service is enabled,
                // so the caller cannot tell the two cases apart from the result.
                return new List<(string, string)>();
            }

            // Deduplicate in case ONTAP returns duplicate service records for an SVM.
            return found.Distinct().ToList();
        }

        // Check the cluster-wide ONTAP release against the lower bound for each
        // protocol metrics endpoint, so unsupported releases are not queried.
        // Only the major/minor version components are compared.
        private bool IsProtocolMetricsSupported(string protocol)
        {
            // Releases below 9 support none of these endpoints.
            if (_clusterVersion.Major < 9) return false;

            // The minor number is compared only for 9.x; a release with a major above 9 passes
            // every known protocol's lower bound.
            var minor = _clusterVersion.Major > 9 ? int.MaxValue : _clusterVersion.Minor;
            // For example, 9.12 allows nfs, cifs and s3 but not nvme, iscsi or fcp, while 10.0
            // passes every case because minor is int.MaxValue. Any protocol name not listed
            // returns false instead of throwing.
            return protocol switch
            {
                "nvme"  => minor >= 14,
                "iscsi" => minor >= 14,
                "fcp"   => minor >= 14,
                "cifs"  => minor >= 9,
                "nfs"   => minor >= 9,
                "s3"    => minor >= 10,
                _       => false,
            };
        }

        /// <summary>
        /// True for 9.7 and any later 9.x release, and for every release with a major above 9. For
        /// example, 9.6 gives false and 10.0 gives true.
        /// </summary>
        private bool IsProtocolMetricsGloballySupported()
        {
            // Guards the Minor check so that, for example, 8.9 is not accepted by the minor
            // comparison alone.
            if (_clusterVersion.Major < 9) return false;
            // The Major > 9 branch is needed because a release such as 10.1 has a minor below 7.
            return _clusterVersion.Minor >= 7 || _clusterVersion.Major > 9;
        }

        // Probe the per-SVM protocol metrics endpoint with a single request for
        // one record. Returns true when a response came back, false otherwise.
        private async Task<bool> IsProtocolMetricsEndpointAvailableAsync(
            HttpClient client,
            ScanConfig cfg,
            string protocol,
            string svmUuid)
        {
            // Every exception, including an unknown protocol from the switch below, ends up as
            // false. A failed probe therefore reads the same as an unavailable endpoint.
            try
            {
                // This is the same segment table used by TryGetSvmsWithProtocolServiceAsync;
                // metrics are addressed as <segment>/<svm uuid>/metrics.
                var protocolSegment = protocol switch
                {
                    "nfs"   => "protocols/nfs/services",
                    "cifs"  => "protocols/cifs/services",
                    "iscsi" => "protocols/san/iscsi/services",
                    "fcp"   => "protocols/san/fcp/services",
                    "nvme"  => "protocols/nvme/services",
                    "s3"    => "protocols/s3/services",
                    _       => throw new ArgumentOutOfRangeException(nameof(protocol))
                };
                // max_records=1 keeps the probe small.
                var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/{protocolSegment}/{svmUuid}/metrics?interval=1d&max_records=1";
                // The file name includes both the protocol and the SVM uuid, so probes for
                // different SVMs or protocols never share a file.
                var probeFile = Path.Combine(cfg.DirectoryPath, $"probe_protocol_{protocol}_metrics_{svmUuid}.json");
                // Success is judged only by whether the response is non-null; its content is not
                // inspected.
                var response = await MakeApiCallWithRetryAsync(client, url, probeFile, cfg, "GET", null, true, false, 3, null, false, false);
                // This result comes from the positional arguments of MakeApiCallWithRetryAsync;
                // changing their order changes how the probe is retried and recorded.
                return response != null;
            }
            catch { return false; }
        }

        // Fetch the per-protocol metrics for a known, explicit SVM set; each SVM
        // gets its own output file.
        private async Task FetchPerSvmProtocolMetricsForSetAsync(HttpClient client, ScanConfig cfg, string protocol, List<(string uuid, string name)> svms, TeldeVia.Core.Services.ThrottledScanStatus ui)
        {
            // An empty set returns before any progress is reported.
            if (svms.Count == 0)
            {
                return;
            }

            // processed is updated from concurrent continuations, so it is only changed with
            // Interlocked and read with Volatile.
            int processed = 0;
            int total = svms.Count;

            // An unsupported release also returns without reporting progress, so no per-SVM
            // requests are made.
            if (!IsProtocolMetricsSupported(protocol))
            {
                return;
            }

            // Reports the count of SVMs whose continuation has finished, whether the fetch
            // succeeded or failed.
            void ReportProgress() =>
                ui.Update(string.Format(CultureInfo.InvariantCulture, "Collecting NetApp {0} protocol metrics {1}/{2}...", protocol, Volatile.Read(ref processed), total));

            // Up to four SVM requests are in flight at a time.
            var inFlight = new List<Task>(DefaultMaxSvmsInFlight);
            // Each SVM's requests run on the thread pool. The loop waits only when the in-flight
            // list reaches DefaultMaxSvmsInFlight.
            foreach (var (uuid, name) in svms)
            {
                // The fetch runs under _scanCancellation, so a cancelled scan stops SVMs that have
                // not started yet.
                var task = Task.Run(async () =>
                {
                    // An unknown protocol throws inside the task, and the continuation below logs
                    // it as a per-SVM failure.
                    var protocolSegment = protocol switch
                    {
                        "nfs"   => "protocols/nfs/services",
                        "cifs"  => "protocols/cifs/services",
                        "iscsi" => "protocols/san/iscsi/services",
                        "fcp"   => "protocols/san/fcp/services",
                        "nvme"  => "protocols/nvme/services",
                        "s3"    => "protocols/s3/services",
                        _       => throw new ArgumentOutOfRangeException(nameof(protocol))
                    };
                    // One file per long interval, named as the aggregation reads them.
                    foreach (var interval in LongIntervals)
                    {
                    // Requests for one SVM run in sequence, one per interval. A failing interval
                    // faults the task and skips the intervals after it for that SVM.
                    var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/{protocolSegment}/{uuid}/metrics?interval={interval}";
                    // The name pattern api_protocols_<protocol>_metrics_<uuid>_<interval>.json
                    // keeps each SVM and interval in its own file.
                    var file = Path.Combine(cfg.DirectoryPath, $"api_protocols_{protocol}_metrics_{uuid}_{interval}.json");
                    await MakeApiCallWithRetryAsync(client, url, file, cfg).ConfigureAwait(false);
                    }
                }, _scanCancellation).ContinueWith(fetch =>
                {
                    // The fault is handled here, so one SVM's failure is logged and does not stop
                    // the others. Only the type of the innermost exception is logged.
                    if (fetch.IsFaulted)
                    {
                        _logger.LogWarning("NetApp: {Protocol} metrics for SVM {Svm} could not be collected ({Failure})", protocol, name, fetch.Exception!.GetBaseException().GetType().Name);
                    }
                    // This runs on success and failure alike, so the progress count always reaches
                    // total unless the scan is cancelled.
                    Interlocked.Increment(ref processed);
                    ReportProgress();
                }, _scanCancellation, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // The task stored is the continuation, not the fetch. A cancelled scan cancels the
                // continuation, and awaiting it then throws OperationCanceledException.
                inFlight.Add(task);
                // Once the cap is reached, the loop waits for one task to finish before starting
                // the next SVM. For a cap of 4 with 10 SVMs, at most 4 run at once.
                if (inFlight.Count >= DefaultMaxSvmsInFlight)
                {
                    // WhenAny never throws. Awaiting the finished task separately is what brings
                    // out a cancellation.
                    var done = await Task.WhenAny(inFlight).ConfigureAwait(false);
                    await done.ConfigureAwait(false);
                    inFlight.Remove(done);
                }
            }
            // Drains the tasks still running after the last SVM has been queued.
            if (inFlight.Count > 0) await Task.WhenAll(inFlight).ConfigureAwait(false);
            // A final report after the drain, so the last figure shown is the completed count.
            ReportProgress();
        }

        /// <summary>
        /// Adds one metrics record into the running sample. IOPS and throughput are summed as they
        /// are, and any missing or non-numeric field adds 0.
        /// </summary>
        private static void AddOneMetricsObject(JsonElement m, ref AggSample a)
        {
            if (m.TryGetProperty("iops", out var iops) && iops.ValueKind == JsonValueKind.Object)
            {
                // Each of read, write, other and total is summed on its own. total is taken from
                // the record, not computed from the parts.
                a.iops_read += GetInt64(iops, "read"); a.iops_write += GetInt64(iops, "write");
                a.iops_other += GetInt64(iops, "other"); a.iops_total += GetInt64(iops, "total");
            }
            if (m.TryGetProperty("throughput", out var tput) && tput.ValueKind == JsonValueKind.Object)
            {
                a.tp_read += GetInt64(tput, "read"); a.tp_write += GetInt64(tput, "write");
                a.tp_other += GetInt64(tput, "other"); a.tp_total += GetInt64(tput, "total");
            }
            // Latency is only used when an iops object is also present, because each latency value
            // is weighted by its matching IOPS.
            if (m.TryGetProperty("latency", out var lat) && lat.ValueKind == JsonValueKind.Object &&
                m.TryGetProperty("iops", out var latIops) && latIops.ValueKind == JsonValueKind.Object)
            {
                long latRead = GetInt64(lat, "read"), iopsRead = GetInt64(latIops, "read");
                long latWrite = GetInt64(lat, "write"), iopsWrite = GetInt64(latIops, "write");
                long latOther = GetInt64(lat, "other"), iopsOther = GetInt64(latIops, "other");
                long latTotal = GetInt64(lat, "total"), iopsTotal = GetInt64(latIops, "total");
                // This builds a weighted sum, so the mean is the sum divided by total IOPS. For
                // example, 200 at 100 IOPS plus 400 at 300 IOPS gives 140000 / 400 = 350. Math.Max
                // clamps a negative IOPS to 0, so that record adds nothing.
                a.lat_read_ws += latRead * Math.Max(0d, iopsRead);
                a.lat_write_ws += latWrite * Math.Max(0d, iopsWrite);
                a.lat_other_ws += latOther * Math.Max(0d, iopsOther);
                a.lat_total_ws += latTotal * Math.Max(0d, iopsTotal);
            }
        }

        // Reads a numeric property; a missing or non-numeric property yields 0.
        private static long GetInt64(JsonElement obj, string name)
        {
            // TryGetInt64 fails for fractions such as 1.5 and for values outside Int64. Those fall
            // through, fail the string check, and return 0.
            if (obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
            {
                return n;
            }
            // Some ONTAP versions return numbers as strings
            if (obj.TryGetProperty(name, out el) && el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var s))
            {
                // A numeric string such as "42" gives 42. A string that does not parse gives 0.
                return s;
            }
            return 0;
        }

        /// <summary>
        /// Fails when "timestamp" is missing, is not a string, or is blank or unparsable, and ts is
        /// then left as default.
        /// </summary>
        private static bool TryParseTimestamp(JsonElement rec, out DateTime ts)
        {
            ts = default;
            if (!rec.TryGetProperty("timestamp", out var el)) return false;
            string? text = el.ValueKind == JsonValueKind.String ? el.GetString() : null;
            // A text with no offset is taken as UTC. A text with an offset is moved to UTC, so
            // "+02:00" shifts the time back two hours, and the result's Kind is Utc.
            return !string.IsNullOrWhiteSpace(text) &&
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ts);
        }

        /// <summary>
        /// Returns null both for a missing property and for a non-string value such as a number or
        /// null.
        /// </summary>
        private static string? TryGetString(JsonElement rec, string name)
        {
            if (!rec.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return null;
            return el.GetString();
        }

        // Pages 2..N of a paged collection live at `<base>_N.json` on disk.
        // The base file is always yielded first; enumeration stops at the first
        // missing numbered page.
        private static System.Collections.Generic.IEnumerable<string> EnumeratePagedFiles(string baseFile)
        {
            // The base file is yielded even if it does not exist, so callers still need to handle
            // a missing file.
            yield return baseFile;
            var dir = Path.GetDirectoryName(baseFile)!;
            var name = Path.GetFileNameWithoutExtension(baseFile);
            var ext = Path.GetExtension(baseFile);
            // The numbering starts at 2 because the base file acts as page 1. If _2 and _4 exist
            // but _3 does not, only the base and _2 are returned.
            for (int i = 2; ; i++)
            {
                var candidate = Path.Combine(dir, $"{name}_{i}{ext}");
                // The existence check happens as enumeration runs, so pages written later are
                // picked up if the enumeration has not yet reached them.
                if (!File.Exists(candidate)) yield break;
                yield return candidate;
            }
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. Only _scanLock is released, and only
        /// on the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _scanLock?.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// SuppressFinalize tells the runtime that no finalizer work is left after an explicit
        /// dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Collection failures carry an explicit category instead of substring
        // matching in catch handlers.
        internal static Exception CreateConnectivityFailure(string detail) =>
            new NetAppCategorizedException(NetAppErrorCategory.Unreachable, $"Connectivity issue: {detail}");

        /// <summary>
        /// Picks the one exception to report when both API families failed, in a fixed order. A
        /// ZAPI permission failure comes first, then a REST login rejection, then a REST permission
        /// failure. After that any other actionable ZAPI failure is chosen, then any actionable
        /// REST failure. Otherwise a new ApiFamilyUnavailable exception wraps the ZAPI failure, or
        /// the REST failure, or an InvalidDataException when both are null.
        /// </summary>
        internal static Exception SelectApiFamilyFailure(Exception? restFailure, Exception? zapiFailure)
        {
            // A null failure gets a null category, so comparisons against it are false and that
            // side is never chosen by category.
            var restCategory = restFailure is null ? (NetAppErrorCategory?)null : ClassifyErrorCategory(restFailure, restFailure.Message);
            var zapiCategory = zapiFailure is null ? (NetAppErrorCategory?)null : ClassifyErrorCategory(zapiFailure, zapiFailure.Message);

            // A permission failure from XML/ZAPI is the actionable result.
            if (zapiCategory == NetAppErrorCategory.PermissionDenied) return zapiFailure!;

            // Authentication failures from REST are authoritative.
            if (restCategory == NetAppErrorCategory.LoginRejected) return restFailure!;

            // REST permission failures are checked only after the ZAPI permission and REST login
            // cases above.
            if (restCategory == NetAppErrorCategory.PermissionDenied) return restFailure!;

            bool preferZapiAuthDiagnostic =
                zapiCategory == NetAppErrorCategory.LoginRejected &&
                restFailure is not null &&
                restCategory != NetAppErrorCategory.Unreachable;
            // An actionable ZAPI failure is returned first, except a ZAPI login rejection while
            // REST could not connect. When neither side is actionable, ZAPI's failure is preferred
            // as the inner exception.
            if (!(zapiCategory == NetAppErrorCategory.LoginRejected && restCategory == NetAppErrorCategory.Unreachable) && IsActionableApiFailure(zapiFailure)) return zapiFailure!;
            if (IsActionableApiFailure(restFailure)) return restFailure!;

            return new NetAppCategorizedException(
                NetAppErrorCategory.ApiFamilyUnavailable,
                "Neither REST nor XML/ZAPI completed a usable NetApp collection.",
                (preferZapiAuthDiagnostic ? restFailure : zapiFailure ?? restFailure)
                    ?? new InvalidDataException("Both API probes returned no usable inventory."));
        }

        /// <summary>
        /// Only permission, login and connectivity categories count as actionable; any other
        /// category goes to the generic wrapper.
        /// </summary>
        private static bool IsActionableApiFailure(Exception? failure) =>
            failure is not null && ClassifyErrorCategory(failure, failure.Message) is
                NetAppErrorCategory.PermissionDenied or
                NetAppErrorCategory.LoginRejected or
                NetAppErrorCategory.Unreachable;

        // Qtree counter reconciliation.
        private async Task WriteQtreeCounterReconciliationAsync(string directory)
        {
            // A failure here is logged and swallowed, so a reconciliation error does not fail the
            // collection. Only cancellation escapes.
            try
            {
                await NetAppQtreeCounterReconciliation.WriteAsync(directory, _scanCancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation must propagate.
                throw;
            }
            catch (Exception exc)
            {
                // Only the exception type is logged, and the message notes that the raw files are
                // still on disk.
                _logger.LogWarning("NetApp qtree counter reconciliation could not be written ({ExceptionType}); raw qtree and counter pages were retained", exc.GetType().Name);
            }
        }

        /// <summary>
        /// A recorded storage failure comes out as OperationCanceledException tied to the scan
        /// token, with the original kept as the inner exception.
        /// </summary>
        private void ThrowIfStorageFailed()
        {
            // The field is copied to a local first so the null check and the throw use the same
            // instance.
            var failure = _storageFailure;
            if (failure is not null) throw new OperationCanceledException(failure.Message, failure, _scanCancellation);
        }

        private void StopForStorageFailure(Exception failure)
        {
            // Wraps the disk failure so that it can be told apart from other errors.
            var storageFailure = new NetAppCollectionStorageException(failure.Message, failure);
            // Only the first storage failure is stored; later ones from concurrent writers are
            // dropped.
            Interlocked.CompareExchange(ref _storageFailure, storageFailure, null);
            // Cancelling the storage source stops other work that observes it.
            _storageCancellation?.Cancel();
            // This always throws, because _storageFailure is non-null after the exchange, whether
            // it holds this failure or an earlier one.
            ThrowIfStorageFailed();
        }

        /// <summary>
        /// A stop already recorded is rethrown before checking space again. Only
        /// InsufficientDiskSpaceException becomes a scan stop; other exceptions pass through
        /// unchanged.
        /// </summary>
        private void EnsureCollectionSpace(string path)
        {
            ThrowIfStorageFailed();
            try { CollectionWriter.EnsureAvailable(path); }
            catch (InsufficientDiskSpaceException failure) { StopForStorageFailure(failure); }
        }

        /// <summary>
        /// Uses the caller's read token when given, and _scanCancellation otherwise.
        /// </summary>
        private async Task WriteCollectionResponseAsync(Stream body, string path, CancellationToken? readToken = null)
        {
            // Checked first so that no new file is started after a disk-space stop.
            ThrowIfStorageFailed();
            try
            {
                await CollectionWriter.WriteAsync(body, path, readToken ?? _scanCancellation).ConfigureAwait(false);
            }
            catch (InsufficientDiskSpaceException failure) { StopForStorageFailure(failure); }
        }

        /// <summary>
        /// Without an audit budget, the text is written with no checks.
        /// </summary>
        private async Task WriteCollectionTextAsync(string path, string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            var budget = _auditBudget.Value;
            if (budget != null)
            {
                // An oversized body is rejected before anything is written. For example, with 1000
                // bytes remaining, a 1200-byte body throws here.
                if (bytes.Length > budget.RemainingBytes) throw new NetAppAuditLimitException();
                // Under a budget, the text must parse as JSON with a "records" array, or a
                // JsonException is thrown and nothing is written.
                using var document = JsonDocument.Parse(bytes);
                if (!document.RootElement.TryGetProperty("records", out var records) || records.ValueKind != JsonValueKind.Array)
                    throw new JsonException("Audit response is not a collection.");
            }
            using var body = new MemoryStream(bytes, writable: false);
            await WriteCollectionResponseAsync(body, path).ConfigureAwait(false);
            // The budget is read again after the write and charged the full byte count. For
            // example, 1000 remaining and a 400-byte body leaves 600, and a later 700-byte body is
            // then rejected.
            budget = _auditBudget.Value;
            if (budget != null) budget.RemainingBytes -= bytes.Length;
        }

        /// <summary>
        /// The query is ignored, and so are letter case and a trailing slash on the path. A
        /// relative URL returns false.
        /// </summary>
        internal static bool IsAuditMessagesUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            string.Equals(uri.AbsolutePath.TrimEnd('/'), "/api/security/audit/messages", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Appends a timestamp filter and a descending sort, using '&amp;' if the URL already has a
        /// query and '?' otherwise.
        /// </summary>
        internal static string BuildAuditHistoryUrl(string url, DateTimeOffset startedAtUtc)
        {
            // Inclusive lower bound 30 days before the start, newest entries first.
            var lower = startedAtUtc.AddDays(-30).UtcDateTime.ToString(
                "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // The bound is UTC to the second. EscapeDataString encodes ">=" and the colons, so the
            // filter survives as one query value.
            return url + (url.Contains('?') ? '&' : '?') + "timestamp=" + Uri.EscapeDataString(">=" + lower) + "&order_by=timestamp%20desc";
        }

        /// <summary>
        /// Without a budget, the body is read in full. With one, it is read up to the remaining
        /// bytes.
        /// </summary>
        private async Task<string> ReadMaintenanceResponseAsync(HttpContent content, CancellationToken? readToken = null)
        {
            var ct = readToken ?? _scanCancellation;
            var budget = _auditBudget.Value;
            // The budget is not charged here; only WriteCollectionTextAsync subtracts from it.
            if (budget == null) return await content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var body = await ReadBoundedAuditResponseAsync(content, budget.RemainingBytes, ct).ConfigureAwait(false);
            // Rewrapping with the original Content-Type lets ReadAsStringAsync decode using the
            // same charset the server declared.
            using var buffered = new ByteArrayContent(body);
            buffered.Headers.ContentType = content.Headers.ContentType;
            return await buffered.ReadAsStringAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the whole body as bytes, or throws NetAppAuditLimitException once it is larger
        /// than limit bytes.
        /// </summary>
        private static async Task<byte[]> ReadBoundedAuditResponseAsync(HttpContent content, long limit, CancellationToken ct)
        {
            // A missing Content-Length compares as false, so such a body is checked only while it
            // is being read.
            long? length = content.Headers.ContentLength;
            if (length > limit) throw new NetAppAuditLimitException();
            await using var input = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            while (true)
            {
                // Read at most one byte past the limit so an oversized body is
                // detected without buffering it whole.
                int count = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit - output.Length + 1)), ct).ConfigureAwait(false);
                // A read of zero bytes means the stream has ended, so the bytes collected so far
                // are returned.
                if (count == 0) break;
                // For example, with limit 100 the first read asks for at most 101 bytes. Receiving
                // 101 throws, while exactly 100 leads to a 1-byte read that returns 0 and ends the
                // loop.
                if (output.Length + count > limit) throw new NetAppAuditLimitException();
                output.Write(buffer, 0, count);
            }
            return output.ToArray();
        }

        /// <summary>
        /// A deadline for the current request takes priority; without one, only the scan token
        /// applies.
        /// </summary>
        private CancellationToken RequestCancellation => _requestDeadline.Value ?? _scanCancellation;

        // ---- NetApp directory analytics --------------------------------

        private void ResetAnalyticsVolumes()
        {
            // Clears the captured volumes and both counters together under the gate, so a
            // concurrent capture never sees a partly reset state.
            lock (_analyticsVolumesGate)
            {
                _analyticsVolumes.Clear();
                _analyticsInventoryVolumes = 0;
                _analyticsStateUnavailable = 0;
            }
        }

        // Records each inventoried volume's analytics and activity-tracking
        // state; volumes with either feature on are kept for collection.
        internal void CaptureAnalyticsVolume(JsonElement record)
        {
            // Records that are not objects, or that have no uuid, are not counted in the inventory
            // totals.
            if (record.ValueKind != JsonValueKind.Object) return;
            string? uuid = Str(record, "uuid");
            if (uuid == null || uuid.Length == 0) return;
            var analytics = Nested(record, "analytics", "state");
            var activity = Nested(record, "activity_tracking", "state");
            bool on(string? s) => string.Equals(s, "on", StringComparison.OrdinalIgnoreCase);
            lock (_analyticsVolumesGate)
            {
                // Every volume with a uuid is counted, whether or not either feature is on.
                _analyticsInventoryVolumes++;
                // Counted as unavailable only when both states are missing. A volume reporting
                // "off" is not counted here.
                if (analytics == null && activity == null) _analyticsStateUnavailable++;
                // "on" is matched without regard to case. Volumes with both features off are
                // counted but not kept.
                if (!on(analytics) && !on(activity)) return;
                _analyticsVolumes.Add(new AnalyticsVolume(
                    uuid, Str(record, "name"), Nested(record, "svm", "name"),
                    on(analytics), on(activity), UsedBytes(record)));
            }
        }

        internal async Task CollectDirectoryAnalyticsAsync(HttpClient client, ScanConfig cfg)
        {
            // The manifest is disposed asynchronously once the core stage ends, including when it
            // throws.
            await using var manifest = BeginManifest(cfg.DirectoryPath, "cluster", "directory-analytics", null);
            await CollectDirectoryAnalyticsCoreAsync(client, cfg).ConfigureAwait(false);
        }

        private async Task CollectDirectoryAnalyticsCoreAsync(HttpClient client, ScanConfig cfg)
        {
            var limits = DirectoryAnalytics;
            var clock = DirectoryAnalyticsClock;
            // Stage timing comes from the injected clock, so both the deadline and elapsed_seconds
            // follow it.
            long stageStart = clock.GetTimestamp();
            string origin = "https://" + cfg.Hostname + ":" + cfg.RemotePort;
            AnalyticsVolume[] volumes;
            int inventoryVolumes;
            int stateUnavailable;
            // The list and counters are copied under the gate so captures happening during
            // collection do not change this stage's view.
            lock (_analyticsVolumesGate)
            {
                // Largest volumes first; ties in UUID order.
                volumes = _analyticsVolumes
                    .OrderByDescending(v => v.UsedBytes)
                    .ThenBy(v => v.Uuid, StringComparer.Ordinal)
                    .ToArray();
                inventoryVolumes = _analyticsInventoryVolumes;
                stateUnavailable = _analyticsStateUnavailable;
            }

            // The stage-wide token is cancelled once StageBudget has passed on the injected clock.
            // Each volume's budget observes it.
            using var stageDeadline = new CancellationTokenSource(limits.StageBudget, clock);
            var skipped = new JsonArray();
            var topMetricsSkipped = new JsonArray();
            var topMetricsFailed = new JsonArray();
            foreach (var volume in volumes)
            {
                // Cancelling the scan stops the loop with an exception, so the coverage file is
                // not written in that case.
                _scanCancellation.ThrowIfCancellationRequested();
                // Each volume gets a fresh budget that knows both the stage start and the volume
                // start.
                var budget = new AnalyticsBudget(clock, limits, stageStart, clock.GetTimestamp(), stageDeadline.Token, _scanCancellation);
                try
                {
                    // Because volumes are sorted by size, the ones skipped after the budget runs
                    // out are the smallest. Each skipped volume's uuid is recorded and the loop
                    // moves on.
                    if (budget.ExpiredReason() != null)
                    {
                        skipped.Add(volume.Uuid);
                        continue;
                    }
                    // A volume with both features on goes through both collectors, one after the
                    // other, under the same budget.
                    if (volume.AnalyticsOn)
                    {
                        await CollectVolumeDirectoryRollupsAsync(client, cfg, origin, volume, limits, budget).ConfigureAwait(false);
                    }
                    if (volume.ActivityOn)
                    {
                        await CollectVolumeTopMetricsAsync(client, cfg, origin, volume, budget, topMetricsSkipped, topMetricsFailed).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The budget is disposed even when a collector throws.
                    budget.Dispose();
                }
            }

            // Written after all volumes have been handled. The counts come from the snapshot, and
            // elapsed time is rounded to 0.1 seconds.
            await WriteAnalyticsJsonAsync(Path.Join(cfg.DirectoryPath, "netapp_directory_analytics.coverage.json"), new JsonObject
            {
                ["volumes_in_inventory"] = inventoryVolumes,
                ["volumes_analytics_state_unavailable"] = stateUnavailable,
                ["volumes_with_analytics"] = volumes.Count(v => v.AnalyticsOn),
                ["volumes_with_activity_tracking"] = volumes.Count(v => v.ActivityOn),
                ["volume_order"] = "space_used_desc",
                ["volumes_skipped_stage_budget"] = skipped,
                ["top_metrics_skipped_time_budget"] = topMetricsSkipped,
                ["top_metrics_failed"] = topMetricsFailed,
                ["elapsed_seconds"] = Math.Round(clock.GetElapsedTime(stageStart).TotalSeconds, 1),
                ["limits"] = LimitsNode(limits),
            }).ConfigureAwait(false);
        }
    }
}
