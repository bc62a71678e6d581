/*
 * Carries a NetApp cluster scan through its collection phases and how it ends: a REST sweep and a
 * ZAPI sweep, then either successful completion or failure handling, and finally a
 * netapp_diagnosis.json summary. The progress labels put REST at 10–60% and ZAPI at 60–90%, both
 * feeding one ThrottledScanStatus. Both phases record warnings and node identity in the shared
 * scan state from EnsureScanState/_scanState. The completion and exception paths then read that
 * state to set HasNonFatalWarnings, render the final ScanMessage and build the diagnosis.
 * Exceptions are mapped to a NetAppErrorCategory by ordered type and message checks, and that
 * category drives the customer-facing message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Http;
using TeldeVia.Core;
using TeldeVia.Core.Diagnostics;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using Microsoft.Extensions.Caching.Memory;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

    public partial class NetAppCluster : IDisposable
    {
        /// <summary>
        /// Runs the REST bootstrap and, if it succeeds, the full REST collection. It returns true
        /// only when REST succeeded and nodeInfoList, as it stands after the attempt, holds at
        /// least one node.
        /// </summary>
        private async Task<bool> PerformRestApiScanAsync(
            ScanResult scanResult, ScanConfig scanConfig, ScanTask scanStatus, HttpClient client,
            List<(string Name, string Uuid)> nodeInfoList, ThrottledScanStatus ui)
        {
            _logger.LogInformation($"Attempting REST API scan for {scanConfig.Hostname}");
            ui.Now("Connecting via REST API", "10% - Establishing connection to REST API");

            // The attempt returns its own result object and a success flag; only on success does
            // that object replace the local scanResult and get marked successful.
            var (restScanResult, restSuccess) = await TryRestApiScanAsync(scanResult, scanConfig, client, nodeInfoList);

            if (restSuccess)
            {
                ResetFailures();
                _logger.LogInformation($"REST API scan successful for {scanConfig.Hostname}");
                scanResult = restScanResult;
                ui.Now("Processing REST API Data", "15% - Connected to REST API");
                await ProcessRestApiCallsAsync(client, scanConfig, scanStatus, ui);
                ui.Now("REST API Scan Completed", "60% - REST API scan completed successfully");
                scanResult.IsSuccessful = true;
            }
            else
            {
                ui.Now("REST API Scan Failed", "10% - Couldn't retrieve data via REST API");
            }

            // A successful REST bootstrap with an empty node list still returns false, so REST
            // alone does not count as a usable identity in that case.
            return restSuccess && nodeInfoList.Count > 0;
        }

        /// <summary>
        /// Runs the REST collection steps strictly one after another, each wrapped in GuardAsync
        /// with a label. A failing step is contained there, and the following steps and progress
        /// messages still run.
        /// </summary>
        private async Task ProcessRestApiCallsAsync(HttpClient client, ScanConfig scanConfig, ScanTask scanStatus, ThrottledScanStatus ui)
        {
            // Both the initial and maximum counts are DefaultMaxConcurrentRest, so up to that many
            // REST calls can hold the gate at once.
            using var gate = new SemaphoreSlim(DefaultMaxConcurrentRest, DefaultMaxConcurrentRest);
            // The gate is published through _apiConcurrencyGate only for this phase, and the
            // finally block clears it. The clear runs before the using declaration disposes the
            // semaphore, so nothing can pick up a disposed gate afterwards.
            _apiConcurrencyGate.Value = gate;

            try
            {

            // Only the capability probe and the endpoint sweep fall inside this "general" manifest
            // scope; the later passes run after it has been disposed.
            await using (BeginManifest(scanConfig.DirectoryPath, "general", "rest-general"))
            {
                // If the guarded probe yields null, the capabilities fall back to all four flags
                // false, so later steps that read _caps see a non-null value.
                _caps = await GuardAsync(() => ProbeClusterCapabilitiesAsync(client, scanConfig), "ProbeClusterCapabilities") ?? new ClusterCapabilities(false, false, false, false);
                await GuardAsync(() => MakeRestApiCalls(client, scanConfig, scanStatus, ui), "REST endpoint sweep");
            }

            ui.Message("30% - REST endpoints complete");

            var fetchedVolumes = await GuardAsync(() => HandleVolumesWithParallelismAsync(client, scanConfig, scanStatus, ui, maxVolumesInFlight: DefaultMaxVolumesInFlight), "Volumes pass");
            // The positional pattern matches only when the volumes pass returned a value. With
            // (120, 150) the message reads "40% - REST volumes complete (120/150)"; with a null
            // total it reads "(120)"; with no value at all the "skipped" message is shown.
            if (fetchedVolumes is var (volDone, volTotal))
                ui.Message(volTotal.HasValue
                    ? $"40% - REST volumes complete ({volDone}/{volTotal.Value})"
                    : $"40% - REST volumes complete ({volDone})");
            else
                ui.Message("40% - REST volumes skipped due to error");

            await GuardAsync(() => CollectDirectoryAnalyticsAsync(client, scanConfig), "Directory analytics");
            ui.Message("42% - Directory analytics complete");

            await GuardAsync(() => FetchClusterFrontEndMetricsAsync(client, scanConfig), "Cluster front-end metrics");
            ui.Message("45% - Cluster front-end metrics collected (1d/1w/1m/1y)");

            // Per-SVM protocol metrics run only when IsProtocolMetricsGloballySupported allows it;
            // otherwise the setting and the cluster's major.minor version are logged and the step
            // is skipped.
            if (IsProtocolMetricsGloballySupported())
            {
                await GuardAsync(() => FetchPerSvmProtocolMetricsFilteredAndAggregateAsync(client, scanConfig, scanStatus, ui), "Per-SVM protocol metrics");
                ui.Message("49% - Per-SVM protocol metrics + protocol aggregates saved (NFS/CIFS/iSCSI/FCP/NVMe/S3; 1d/1w/1m/1y)");
            }
            else
            {
                _logger.LogInformation(
                    "Skipping per‑SVM protocol metrics (EnableProtocolMetrics={EnableProtocolMetrics}, ClusterVersion={Version})",
                    EnableProtocolMetrics, $"{_clusterVersion.Major}.{_clusterVersion.Minor}");
            }

            // Aggregates and LUNs go through the same generic endpoint handler, each with its own
            // per-item fetch delegate.
            await GuardAsync(() => HandleRestEndpoint(client, scanConfig, "aggregates", FetchAggregateSpecificData), "Aggregates sweep");
            ui.Message("50% - Completed processing aggregates");
            await GuardAsync(() => HandleRestEndpoint(client, scanConfig, "luns", FetchLUNSpecificData), "LUNs sweep");
            ui.Message("60% - Completed processing LUNs");

            _logger.LogInformation($"Finished processing REST API calls for {scanConfig.Hostname}");

            }
            finally
            {
                _apiConcurrencyGate.Value = null;
            }
        }

        // --- ZAPI PHASE ---

        /// <summary>Runs the ZAPI sweep; returns false when ZAPI did not succeed.</summary>
        private async Task<bool> PerformZapiScanAsync(
            ScanResult scanResult, ScanConfig scanConfig, ScanTask scanStatus, ThrottledScanStatus ui,
            IReadOnlyCollection<(string Name, string Uuid)> existingRestNodes)
        {
            _logger.LogInformation($"Attempting ZAPI scan for {scanConfig.Hostname}");
            ui.Now("Connecting via ZAPI", "60% - Establishing connection via ZAPI");

            // ZAPI gets its own client built from the scan config rather than reusing the REST
            // client.
            var client = CreateHttpClient(scanConfig);
            // The last argument tells the ZAPI attempt whether REST has already produced nodes.
            // The returned nodeInfo then drives the per-node shelf calls.
            var (zapiScanResult, zapiSuccess, unavailableReason, nodeInfo) = await TryZapiScanAsync(scanResult, scanConfig, client, existingRestNodes.Count > 0);

            if (zapiSuccess)
            {
                ResetFailures();
                _logger.LogInformation($"ZAPI scan successful for {scanConfig.Hostname}");
                scanResult = zapiScanResult;
                ui.Now("Processing ZAPI Data", "65% - Connected to ZAPI");

                await ProcessZapiCallsAsync(client, scanConfig);
                await ProcessPerNodeShelfCallsAsync(client, scanConfig, nodeInfo);

                ui.Message("85% - Completed ZAPI calls");
                ui.Now("ZAPI Scan Completed", "90% - ZAPI scan completed successfully");
                scanResult.IsSuccessful = true;
            }
            else
            {
                // A failure with no reason text adds no warning. With a reason, the warning is
                // stored with DisplayToUser false, so it reaches the diagnosis file but not the
                // user-facing warning set.
                if (!string.IsNullOrWhiteSpace(unavailableReason))
                {
                    // ZAPI coverage is marked as skipped only when REST bootstrap had already
                    // succeeded.
                    if (_restBootstrapSucceeded) EnsureScanState().MarkZapiCoverageSkipped();
                    EnsureScanState().AddWarning(new NetAppCollectorWarning
                    {
                        Category = NetAppErrorCategory.Internal,
                        Message = unavailableReason!,
                        DisplayToUser = false
                    });
                }
                // On a skip, progress drops back to the 60% label where the REST phase ended.
                ui.Now("ZAPI Scan Skipped", "60% - ZAPI is unavailable on this system or account");
            }

            return zapiSuccess;
        }

        /// <summary>
        /// Both completion wrappers pass fixed labels to CompleteScanWithOutcomeAsync; only the
        /// status and message texts differ between them.
        /// </summary>
        private async Task CompleteScanSuccessfully(ScanResult scanResult, ScanTask scanStatus, ScanConfig scanConfig,
            IProgress<ScanProgress>? progress, ThrottledScanStatus ui)
        {
            await CompleteScanWithOutcomeAsync(
                scanResult,
                scanStatus,
                scanConfig,
                progress,
                ui,
                completionStatus: "Completed",
                completionMessage: "100% - Scan completed successfully",
                completedProgressMessage: "Scan completed successfully",
                logMessage: $"Scan completed successfully for {scanStatus.Name}");
        }

        // Partial outcomes complete through the same path with a distinct completion label.
        private async Task CompleteScanWithWarningsAsync(
            ScanResult scanResult,
            ScanTask scanStatus,
            ScanConfig scanConfig,
            IProgress<ScanProgress>? progress,
            ThrottledScanStatus ui)
        {
            await CompleteScanWithOutcomeAsync(
                scanResult,
                scanStatus,
                scanConfig,
                progress,
                ui,
                completionStatus: "Completed with warnings",
                completionMessage: "100% - Scan completed with warnings",
                completedProgressMessage: "Scan completed with warnings",
                logMessage: $"Scan completed with warnings for {scanStatus.Name}");
        }

        /// <summary>
        /// Finishes a scan that reached an outcome. It sets the result flags and message, moves the
        /// data into its final directory, and then updates the UI row, the saved scan list and the
        /// progress report. A failed directory move turns the outcome into a failure.
        /// </summary>
        private async Task CompleteScanWithOutcomeAsync(
            ScanResult scanResult,
            ScanTask scanStatus,
            ScanConfig scanConfig,
            IProgress<ScanProgress>? progress,
            ThrottledScanStatus ui,
            string completionStatus,
            string completionMessage,
            string completedProgressMessage,
            string logMessage)
        {
            _logger.LogInformation(logMessage);
            // The first Completed report has a null message; the second, at the end, carries the
            // completion text.
            progress?.Report(new ScanProgress("NetApp", scanConfig.Hostname ?? string.Empty, ScanStage.Completed, null));

            ui.Now("Finalizing", "100% - Finalizing scan data...");

            scanResult.IsSuccessful = true;
            // A missing scan state means no warnings, so HasNonFatalWarnings is false.
            scanResult.HasNonFatalWarnings = _scanState?.HasUserVisibleWarnings ?? false;
            // The port check leaves an empty message; the completion text leads the warnings.
            if (string.IsNullOrWhiteSpace(scanResult.ScanMessage))
            {
                scanResult.ScanMessage = completedProgressMessage;
            }
            // RenderScanMessage receives either the existing message or the completion text. If
            // the state is missing or the render returns null, the message stays as it was.
            scanResult.ScanMessage = _scanState?.RenderScanMessage(scanResult.ScanMessage) ?? scanResult.ScanMessage;

            // IsSuccessful is already true at this point; only a failed move sets it back to false
            // below.
            var directoryMoveSuccess = await FinalizeScanDirectoryAsync(scanResult, scanConfig);

            // The diagnosis file is written only after a successful move, into
            // scanResult.DirectoryPath as it stands after finalizing.
            if (directoryMoveSuccess)
            {
                await TryWriteNetAppDiagnosisAsync(scanResult, scanConfig, completionStatus).ConfigureAwait(false);

                ui.Close();
                _scanManager.InvokeOnUI(() =>
                {
                    scanStatus.Status = completionStatus;
                    scanStatus.Message = completionMessage;
                    scanStatus.Completed = true;
                });
            }
            else
            {
                // A failed move reports "Failed - file move" in the UI but still saves the scan
                // list and sends the final progress report.
                scanResult.IsSuccessful = false;
                ui.Close();
                _scanManager.InvokeOnUI(() =>
                {
                    scanStatus.Status = "Failed - file move";
                    scanStatus.Message = "Could not move data into final directory";
                    scanStatus.Completed = true;
                });
            }

            // The scan list is saved on both branches, after the UI update has been queued.
            await _scanManager.SaveScanListAsync();
            progress?.Report(new ScanProgress("NetApp", scanConfig.Hostname ?? string.Empty, ScanStage.Completed, completedProgressMessage));
        }

        // Returns true when the failure was downgraded to a warning because enough identity
        // had already been established.
        private async Task<bool> HandleScanExceptionAsync(
            ScanResult scanResult, ScanTask scanStatus, Exception ex,
            IProgress<ScanProgress>? progress, ThrottledScanStatus ui)
        {
            // The category is computed from the exception type and message first. Both the log
            // level and the text shown to the user depend on it.
            var errorCategory = ClassifyErrorCategory(ex, ex.Message);
            var errorMessage = CustomerMessage(ex, errorCategory);
            var scanStatusName = scanStatus?.Name ?? string.Empty;

            if (errorCategory == NetAppErrorCategory.Cancellation)
                _logger.LogWarning(ex, "NetApp: Scan canceled for {Name}", scanStatusName);
            else
                _logger.LogError(ex, "NetApp ScanCluster failed for {Name}. Category={Category}. RawMessage={RawMessage}", scanStatusName, errorCategory, ex.Message);

            var detail = EnsureScanState();
            // When SetFatal returns true, the error is only kept as a warning. The method then
            // returns true without closing the UI or marking the scan finished, so the caller can
            // carry on as a partial outcome.
            if (detail.SetFatal(new NetAppCollectorError
                {
                    Category = errorCategory,
                    Message = errorMessage
                }))
            {
                scanResult.HasNonFatalWarnings = detail.HasUserVisibleWarnings;
                scanResult.ScanMessage = detail.RenderScanMessage(scanResult.ScanMessage) ?? scanResult.ScanMessage;
                _logger.LogWarning("NetApp scan downgraded terminal error to warning after identity was already established: {Message}", errorMessage);
                return true;
            }

            // For a real failure, the rendered message starts from the customer-facing error text,
            // not from the earlier scan message.
            scanResult.HasNonFatalWarnings = detail.HasUserVisibleWarnings;
            scanResult.ScanMessage = detail.RenderScanMessage(errorMessage) ?? errorMessage;

            ui.Close();
            // Without a scan status there is no UI row to update; the result, progress report and
            // scan list are still handled.
            if (scanStatus != null)
            {
                _scanManager.InvokeOnUI(() =>
                {
                    // The Canceled/Failed label comes from the exception type, not from the
                    // computed category.
                    scanStatus.Status = ex is OperationCanceledException ? "Canceled" : "Failed";
                    // Long messages are cut to 50 characters with "..." added; the full
                    // text still goes into the scan result and the progress report.
                    scanStatus.Message = errorMessage.Length > 50 ? errorMessage.Substring(0, 50) + "..." : errorMessage;
                    scanStatus.Completed = true;
                });
            }

            scanResult.IsSuccessful = false;
            progress?.Report(new ScanProgress("NetApp", scanStatusName, ScanStage.Failed, errorMessage));
            await _scanManager.SaveScanListAsync();

            // Persist a diagnosis file even on failure so the scan output contains netapp_diagnosis.json.
            var failedScanConfig = _activeScanConfig;
            // The diagnosis uses _activeScanConfig, and no file is written when it is null. Its
            // outcome label is the scan status text, or "Failed" when there is no scan status.
            if (failedScanConfig is not null)
            {
                await TryWriteNetAppDiagnosisAsync(scanResult, failedScanConfig, scanStatus?.Status ?? "Failed").ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// The order of the checks decides the category. Exception types come first, so an
        /// OperationCanceledException is Cancellation even if its message contains "Timeout". Among
        /// the message checks, permission wins over unreachable: "Timeout: user not authorized"
        /// becomes PermissionDenied.
        /// </summary>
        private static NetAppErrorCategory ClassifyErrorCategory(Exception ex, string errorMessage)
        {
            // Local storage and disk-space exceptions always count as LocalIo, whatever their
            // message says.
            if (ex is NetAppCollectionStorageException) return NetAppErrorCategory.LocalIo;
            if (ex is InsufficientDiskSpaceException) return NetAppErrorCategory.LocalIo;
            if (ex is NetAppCategorizedException categorized) return categorized.Category;
            // TaskCanceledException derives from OperationCanceledException, so it also lands
            // here.
            if (ex is OperationCanceledException) return NetAppErrorCategory.Cancellation;
            if (ex is System.Security.Authentication.AuthenticationException) return NetAppErrorCategory.LoginRejected;
            // ONTAP "user is not authorized" — distinguish from generic login failure so admins see
            // "this account is fine; expand its role" instead of "wrong password."
            // ZAPI payloads carry these refusals as errno 13001 / 13003, REST as error code 13003;
            // the substring checks also catch payloads that only say "not authorized".
            if (errorMessage.Contains("not authorized", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("permission denied", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("errno=\"13001\"", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("errno=\"13003\"", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("error.code\":\"13003\"", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("error.code\": \"13003\"", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains(" 13003", StringComparison.OrdinalIgnoreCase))
                return NetAppErrorCategory.PermissionDenied;
            // ONTAP rejects unsupported field values with error 1638577 (e.g. "reclaimable_space");
            // classify these as a field incompatibility.
            if (errorMessage.Contains("1638577", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("reclaimable_space", StringComparison.OrdinalIgnoreCase))
                return NetAppErrorCategory.FieldIncompatibility;
            if (errorMessage.Contains("No node information retrieved", StringComparison.OrdinalIgnoreCase)) return NetAppErrorCategory.NoClusterNodes;
            if (errorMessage.Contains("may not be a NetApp cluster", StringComparison.OrdinalIgnoreCase)) return NetAppErrorCategory.NotOntap;
            // Example: "Connection error while reading" matches no earlier check and becomes
            // Unreachable.
            if (errorMessage.Contains("SSL certificate validation failed", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("Network connectivity issue", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("Connection error", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
                return NetAppErrorCategory.Unreachable;
            if (errorMessage.Contains("missing required", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("missing <results>", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("malformed ZAPI", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("missing version", StringComparison.OrdinalIgnoreCase))
                return NetAppErrorCategory.Parsing;
            // The suspended-interface check runs only on the message text, with a null first
            // argument. Anything unmatched up to this point is Internal.
            if (IsOntapiSuspendedFailure(null, errorMessage)) return NetAppErrorCategory.LegacyInterfaceSuspended;
            return NetAppErrorCategory.Internal;
        }

        /// <summary>
        /// Maps a category to the text shown to the user. LocalIo passes the exception's own
        /// message through only for the two local storage exception types. A LocalIo category from
        /// any other exception falls to the default text, as do Internal, Parsing and
        /// FieldIncompatibility.
        /// </summary>
        private static string GetCustomerFacingErrorMessage(Exception ex, NetAppErrorCategory category) => category switch
        {
            NetAppErrorCategory.LocalIo when ex is NetAppCollectionStorageException || ex is InsufficientDiskSpaceException => ex.Message,
            NetAppErrorCategory.Cancellation => "Scan canceled by user.",
            NetAppErrorCategory.LoginRejected => "Authentication failed. Please check your username and password.",
            // Distinct message for ONTAP "user is not authorized" - symmetric with LoginRejected.
            NetAppErrorCategory.PermissionDenied => "The provided account does not have permission to collect data from this NetApp cluster. Use an account with the required access and try again.",
            NetAppErrorCategory.Unreachable => UnreachableMessage(ex),
            NetAppErrorCategory.NotOntap => "Unable to confirm that the target is a supported ONTAP cluster. Verify you are connecting to the cluster management address and try again.",
            NetAppErrorCategory.NoClusterNodes => "Unable to retrieve cluster node information. Verify you are connecting to the cluster management address and that the account has cluster-level access.",
            NetAppErrorCategory.ApiFamilyUnavailable => "Neither REST nor XML/ZAPI completed a usable NetApp collection. Verify the cluster management address and API permissions.",
            NetAppErrorCategory.LegacyInterfaceSuspended => "Legacy ONTAPI/ZAPI access is suspended on this NetApp cluster (ONTAP errno 61253; the interface is deprecated), so the scan could not complete using ZAPI. Use a REST-capable account so collection can proceed without ZAPI, or ask your storage administrator whether legacy ONTAPI can be enabled for this ONTAP version.",
            _ => "The NetApp scan could not be completed because the cluster returned an unexpected response. Retry the scan, and if the issue continues, send the returned scan files and logs to support.",
        };

        /// <summary>
        /// Writes the scan state summary as indented UTF-8 JSON without a BOM into the scan
        /// directory. It does nothing when there is no scan state, no directory path or the
        /// directory does not exist.
        /// </summary>
        private async Task TryWriteNetAppDiagnosisAsync(
            ScanResult scanResult,
            ScanConfig scanConfig,
            string diagnosis)
        {
            try
            {
                if (_scanState == null || string.IsNullOrWhiteSpace(scanResult.DirectoryPath))
                {
                    return;
                }

                if (!Directory.Exists(scanResult.DirectoryPath))
                {
                    return;
                }

                // The collection mode is derived from the identity and coverage surfaces rather
                // than read from the state directly.
                var identitySurface = DetermineIdentitySurface(_scanState);
                var coverageSurface = DetermineCoverageSurface(_scanState);
                var collectionMode = DetermineCollectionMode(identitySurface, coverageSurface);

                // The nested Select projections are only enumerated when JsonSerializer runs. A
                // null identity surface or a null FatalError is written as a JSON null.
                var details = new
                {
                    SchemaVersion = 1,
                    RecordedUtc = DateTimeOffset.UtcNow,
                    ClusterHostname = scanConfig.Hostname,
                    ClusterPort = scanConfig.RemotePort,
                    ConfirmationOutcome = new
                    {
                        OntapIdentified = _scanState.OntapIdentified,
                        ClusterIdentityConfirmed = _scanState.ClusterIdentityConfirmed,
                        IdentitySurface = identitySurface,
                        CoverageSurface = coverageSurface,
                        CollectionMode = collectionMode,
                        RestBootstrapSucceeded = _restBootstrapSucceeded
                    },
                    ScanOutcome = diagnosis,
                    Nodes = _scanState.Nodes.Select(node => new
                    {
                        node.Name,
                        node.Uuid,
                        node.SerialNumber,
                        node.Version,
                        node.Source
                    }),
                    Warnings = _scanState.Warnings.Select(warning => new
                    {
                        Category = warning.Category.ToString(),
                        warning.Message
                    }),
                    UnsupportedSubresources = _scanState.UnsupportedSubresources.Select(note => new
                    {
                        note.Family,
                        note.Message
                    }),
                    FatalError = _scanState.FatalError is null
                        ? null
                        : new
                        {
                            Category = _scanState.FatalError.Category.ToString(),
                            _scanState.FatalError.Message
                        }
                };

                var outputPath = Path.Combine(scanResult.DirectoryPath, "netapp_diagnosis.json");
                var json = JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = true });

                // The write observes _scanCancellation, so a cancelled scan can stop it part-way.
                await File.WriteAllTextAsync(outputPath, json, new UTF8Encoding(false), _scanCancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown to the caller; any other write error is only logged at
                // debug level, and the scan outcome is not affected.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to write netapp_diagnosis.json for {DirectoryPath}", scanResult.DirectoryPath);
            }
        }

        /// <summary>
        /// Reports the strongest source among the recorded nodes, compared case-insensitively, in
        /// the order Both, Rest, Zapi. For example, nodes with sources "zapi" and "REST" give
        /// "Rest".
        /// </summary>
        private static string? DetermineIdentitySurface(NetAppScanState detail)
        {
            if (detail.Nodes.Any(node => string.Equals(node.Source, "Both", StringComparison.OrdinalIgnoreCase)))
            {
                return "Both";
            }

            if (detail.Nodes.Any(node => string.Equals(node.Source, "Rest", StringComparison.OrdinalIgnoreCase)))
            {
                return "Rest";
            }

            if (detail.Nodes.Any(node => string.Equals(node.Source, "Zapi", StringComparison.OrdinalIgnoreCase)))
            {
                return "Zapi";
            }

            // With no node carrying a known source, "WeakIdentity" means ONTAP was recognised
            // without any node identity; otherwise the result is null.
            return detail.OntapIdentified ? "WeakIdentity" : null;
        }
    }
