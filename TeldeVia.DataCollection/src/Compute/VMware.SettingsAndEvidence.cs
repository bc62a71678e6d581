/*
 * Holds the VMware collector's tunable settings, per-instance state, constructor and
 * end-of-collection evidence writer. After collection, WriteCollectionEvidenceAsync writes
 * performance telemetry and logs vSAN failure and gap summaries. It writes a vSAN diagnostics JSON
 * only when there is something diagnostic to keep, then lists every file in the scan directory
 * into an inventory JSON. Both JSON files go through TryWriteEvidenceAsync, which writes a
 * temporary file and moves it into place, and a write failure is recorded as a non-fatal warning
 * on the ScanResult instead of being thrown. The helpers pull the SOAP method name out of request
 * XML and sort performance requests so that 20-second-interval requests run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Models.Compute;

namespace TeldeVia.DataCollection.Compute
{
    using File = System.IO.File;
    public partial class VMware : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// ReorderRequestsTwentyFirst reads this; when it is false, the request list keeps its
        /// incoming order.
        /// </summary>
        public bool PrioritizeTwentySecondInterval { get; set; } = true;
        private bool _realtimeEssentialFilterEnabled = true;
        public bool RealtimeEssentialFilterEnabled { get => _realtimeEssentialFilterEnabled; set => _realtimeEssentialFilterEnabled = value; }

        /// <summary>
        /// Indexes outside 0 to 5 never throw and fall through to a generic label, so 7 gives
        /// "Unknown (7)".
        /// </summary>
        private static string ScanIndexToName(int index) => index switch
        {
            0 => "Config Only",
            1 => "Basic Performance",
            2 => "Real-Time Performance",
            3 => "Limited Threads",
            4 => "Essential Performance",
            5 => "Enhanced Performance",
            _ => $"Unknown ({index})"
        };
        private int _maxThreads = 4;
        public int MaxThreads
        {
            get => _maxThreads;
            // The setter never rejects a value: 0 or a negative number becomes 1 and 20 becomes
            // 12.
            set => _maxThreads = Math.Clamp(value, 1, 12);
        }

        internal VmwareVsanDiagnostics VsanDiagnostics { get; } = new();

        private HashSet<int> _limitedCounterIds = new();
        private HashSet<int> _enhancedCounterIds = new();
        private IReadOnlyDictionary<int, (string Group, int Rollup)> _counterMeta = new Dictionary<int, (string, int)>();

        // Opt-in datastore-file inventory, enabled through an environment override.
        public bool CollectDatastoreFileInventory { get; set; } =
            IsDatastoreFileInventoryEnabled(
                Environment.GetEnvironmentVariable("TELDEVIA_VMWARE_DATASTORE_FILE_INVENTORY"));

        internal int DatastoreInventoryConcurrency { get; set; } = 4;
        internal TimeSpan DatastoreBrowserCollectionBudget { get; set; } = TimeSpan.FromMinutes(30);
        internal TimeSpan DatastoreBrowserDatastoreBudget { get; set; } = TimeSpan.FromMinutes(10);
        internal TimeSpan DatastoreBrowserPollInterval { get; set; } = TimeSpan.FromSeconds(1);
        internal TimeSpan DatastoreBrowserCancelTaskTimeout { get; set; } = TimeSpan.FromSeconds(5);
        internal TimeProvider DatastoreBrowserTimeProvider { get; set; } = TimeProvider.System;
        private readonly object _wsSecurityObservationKeyGate = new();

        internal VmwareDiagnosticProbeOptions DiagnosticProbes { get; set; } =
            VmwareDiagnosticProbeOptions.FromEnvironment(null);
        internal TimeSpan DiagnosticProbeTimeout { get; set; } = TimeSpan.FromSeconds(15);
        internal TimeSpan VsanWindowProbeTimeout { get; set; } = TimeSpan.FromSeconds(60);
        internal long DiagnosticProbeMaxResponseBytes { get; set; } = 32L * 1024 * 1024;
        /// <summary>
        /// Keyed by a (Scope, Operation) pair; a ConcurrentDictionary lets parallel requests update
        /// it without a separate lock.
        /// </summary>
        private readonly ConcurrentDictionary<(string Scope, string Operation), WsSecurityCounts> _wsSecurityObservations = new();
        /// <summary>
        /// Each async flow sees its own value, so concurrent performance requests do not see each
        /// other's fault scope, schedule time or attempt number.
        /// </summary>
        private readonly AsyncLocal<PerformanceFaultScope?> _performanceFaultScope = new();
        private readonly AsyncLocal<StrongBox<long>?> _performanceScheduledAt = new();
        private readonly AsyncLocal<int> _performanceCallerAttempt = new();
        /// <summary>
        /// A ConditionalWeakTable does not keep a response alive; an entry disappears once its
        /// HttpResponseMessage is collected.
        /// </summary>
        private readonly ConditionalWeakTable<HttpResponseMessage, VmwarePerfAttempt> _validatedPerformanceAttempts = new();
        internal TimeSpan ConnectivityCheckBudgetForTesting { get; set; } = VMwarePreSignIn.ProbeBudget;

        internal VmwareCollectionOutcome CollectionOutcome { get; } = new();
        /// <summary>
        /// A new random 32-byte key is drawn for each collector instance.
        /// </summary>
        private byte[] _faultFingerprintKey = RandomNumberGenerator.GetBytes(32);
        internal TimeSpan ExpiredSessionLogoutTimeout { get; set; } = TimeSpan.FromSeconds(5);
        internal TimeSpan ReauthenticationRetryDelay { get; set; } = TimeSpan.FromSeconds(2);
        /// <summary>
        /// One slot, so at most one caller holds this gate at a time.
        /// </summary>
        private readonly SemaphoreSlim _authGate = new(1, 1);

        public VMware(ILogger<VMware> logger, IScanManager scanManager, IUIDispatcher dispatcher, ScanDirectoryManager scanDirectoryManager, IModuleHttpClientResolver httpResolver, IAuthenticatorResolver authResolver)
        {
            _logger = logger;
            _scanManager = scanManager;
            _dispatcher = dispatcher;
            _scanDirectoryManager = scanDirectoryManager;
            _httpResolver = httpResolver;
            _authResolver = authResolver;
        }

        internal async Task WriteCollectionEvidenceAsync(string directory, ScanResult result)
        {
            // A missing directory makes the whole method return quietly, without writing
            // telemetry, vSAN evidence or the inventory.
            if (!Directory.Exists(directory)) return;
            await WritePerformanceTelemetryAsync(directory, result);
            // Snapshot gives the recorded failure signatures and a count of signatures dropped
            // beyond the diagnostic limit, which gets its own warning below.
            var (vsanFailures, vsanOmitted) = VsanDiagnostics.Snapshot();
            foreach (var failure in vsanFailures)
            {
                _logger.LogWarning("VMware: vSAN failure summary. Endpoint=vSAN EntityFamily={EntityFamily} Operation={Operation} FaultType={FaultType} Discriminator={Discriminator} HttpStatus={HttpStatus} Category={Category} ReasonFingerprint={ReasonFingerprint} Attempts={Attempts} SkippedWindows={SkippedWindows} FirstStart={FirstStart} LastEnd={LastEnd} ScanId={ScanId}",
                    VmwareVsanSafeTelemetry.Family(failure.Entity), SafeVmwareDiagnosticToken(failure.Operation, 40), VmwareVsanSafeTelemetry.FaultType(failure.FaultType), failure.Discriminator, failure.HttpStatus, VmwareVsanSafeTelemetry.FaultCategory(failure), FingerprintSoapFaultReason(failure.Message), failure.Attempts, failure.SkippedWindows, VmwareVsanSafeTelemetry.Window(failure.FirstStartTime), VmwareVsanSafeTelemetry.Window(failure.LastEndTime), result.Id);
            }
            if (vsanOmitted > 0) _logger.LogWarning("VMware: vSAN failure signatures omitted after bounded diagnostic limit. Omitted={Omitted} ScanId={ScanId}", vsanOmitted, result.Id);
            var expectedGaps = VsanDiagnostics.ExpectedGaps();
            if (expectedGaps.Length > 0)
                _logger.LogInformation("VMware: vSAN expected gaps summary. Endpoint=vSAN ExpectedGaps={ExpectedGaps} Families={Families} SkippedWindows={SkippedWindows} ScanId={ScanId}",
                    expectedGaps.Length, string.Join(",", expectedGaps.Select(gap => gap.Family).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)), expectedGaps.Sum(gap => gap.SkippedWindows), result.Id);
            var healthFindings = VsanDiagnostics.HealthFindings();
            var coverage = VsanDiagnostics.Coverage();
            // True when any coverage item has both counts set and fewer host DOM client entities
            // than vSAN hosts, e.g. 4 hosts but 3 entities; an item with either count null never
            // counts.
            var hostDomclientLoss = coverage.Any(item => item is { VsanHosts: { } hosts, HostDomclientEntities: { } entities } && entities < hosts);
            // Health findings are valid evidence even when no performance request failed.
            // Write the evidence only when there is something diagnostic to preserve.
            if (vsanFailures.Length > 0 || vsanOmitted > 0 || expectedGaps.Length > 0 || healthFindings.Length > 0 || hostDomclientLoss)
                await TryWriteEvidenceAsync(directory, VsanDiagnosticsFilename, new
                {
                    Schema = 1,
                    CapturedAt = DateTime.UtcNow,
                    Failures = vsanFailures,
                    OmittedSignatures = vsanOmitted,
                    ExpectedGaps = expectedGaps,
                    HealthFindings = healthFindings,
                    Coverage = coverage,
                    Note = "Fault examples are sanitized and bounded. Attempts count collector responses, not underlying HTTP retries."
                }, result);

            try
            {
                // Reparse points are skipped, so linked directories are not followed. Because
                // IgnoreInaccessible is false, an unreadable entry throws, and the catch below
                // records a warning instead of writing an inventory. The inventory's own file and
                // leftover temporary files are excluded. Backslashes become forward slashes so the
                // "P/" and "vSAN_P/" prefix checks match on every platform. Ordinal sorting makes
                // the order of the listing repeatable.
                var files = Directory.EnumerateFiles(directory, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                    IgnoreInaccessible = false
                }).Where(path => Path.GetFileName(path) != InventoryFilename
                    && !path.EndsWith(".evidence.tmp", StringComparison.Ordinal))
                    .Select(path => new FileInfo(path))
                    .Select(file => new
                    {
                        RelativePath = Path.GetRelativePath(directory, file.FullName).Replace('\\', '/'),
                        Size = file.Length,
                        file.LastWriteTimeUtc
                    }).OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray();
                // Only top-level files (no '/') count here. For example,
                // "DatastoreBrowser_ds1.xml" counts as a browser artifact and not as config,
                // "Host.xml" counts as config, and "P/a.xml" counts only as performance.
                var browserArtifacts = files.Count(x => !x.RelativePath.Contains('/') && IsDatastoreBrowserArtifact(x.RelativePath));
                var topLevelXml = files.Where(x => !x.RelativePath.Contains('/') && x.RelativePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !IsDatastoreBrowserArtifact(x.RelativePath)).ToArray();
                var perf = files.Count(x => x.RelativePath.StartsWith("P/", StringComparison.Ordinal) && x.RelativePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                var vsanPerf = files.Count(x => x.RelativePath.StartsWith("vSAN_P/", StringComparison.Ordinal) && x.RelativePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                _logger.LogInformation("VMware: Collection inventory. ConfigXmls={ConfigXmls} PerformanceXmls={PerformanceXmls} VsanPerformanceXmls={VsanPerformanceXmls} DatastoreBrowserXmls={DatastoreBrowserXmls} TotalFiles={TotalFiles} ScanId={ScanId}",
                    topLevelXml.Length, perf, vsanPerf, browserArtifacts, files.Length, result.Id);
                // The vSAN diagnostics file written above is already on disk, so it shows up in
                // this listing; only the inventory file itself is left out.
                await TryWriteEvidenceAsync(directory, InventoryFilename, new
                {
                    Schema = 1,
                    CapturedAt = DateTime.UtcNow,
                    ScanId = result.Id,
                    ToolVersion = typeof(VMware).Assembly.GetName().Version?.ToString(),
                    Note = "Files present at collector finalization. Later host metadata is not included. Sizes can change during review; this is diagnostic evidence, not an upload gate.",
                    ConfigXmls = topLevelXml.Length,
                    PerformanceXmls = perf,
                    VsanPerformanceXmls = vsanPerf,
                    DatastoreBrowserXmls = browserArtifacts,
                    Files = files
                }, result);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                RecordEvidenceWarning(result, InventoryFilename, ex);
            }
        }

        /// <summary>
        /// Both the prefix and the ".xml" suffix are matched without regard to case, so
        /// "datastorebrowser_x.XML" also qualifies.
        /// </summary>
        internal static bool IsDatastoreBrowserArtifact(string fileName) =>
            fileName.StartsWith("DatastoreBrowser_", StringComparison.OrdinalIgnoreCase)
            && fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Serializing into "&lt;filename&gt;.evidence.tmp" and then moving it over the final name
        /// means a failed serialization never leaves a half-written file under that name. Only
        /// IOException and UnauthorizedAccessException are turned into warnings; any other
        /// exception propagates to the caller. The finally block deletes the temporary file; after
        /// a successful move it no longer exists, and File.Delete on a missing file does not throw.
        /// </summary>
        private async Task TryWriteEvidenceAsync(string directory, string filename, object evidence, ScanResult result)
        {
            var temporary = Path.Combine(directory, filename + ".evidence.tmp");
            try
            {
                await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await System.Text.Json.JsonSerializer.SerializeAsync(stream, evidence, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                }
                File.Move(temporary, Path.Combine(directory, filename), overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                RecordEvidenceWarning(result, filename, ex);
            }
            finally
            {
                try { File.Delete(temporary); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { _logger.LogWarning("VMware: Could not remove temporary evidence file {Filename}: {ErrorType}", filename, ex.GetType().Name); }
            }
        }

        /// <summary>
        /// Each failed file adds its own line to ScanMessage, so several failures build up instead
        /// of replacing one another, and the scan is marked as having non-fatal warnings.
        /// </summary>
        private void RecordEvidenceWarning(ScanResult result, string filename, Exception error)
        {
            _logger.LogWarning("VMware: Could not write {Filename}: {ErrorType}. Collected data is retained.",
                filename, error.GetType().Name);
            result.HasNonFatalWarnings = true;
            result.ScanMessage +=
                "VMware diagnostic evidence could not be written: " + filename +
                ". Collected data is retained." + Environment.NewLine;
        }

        #region Helpers
        /// <summary>
        /// Any exception, including one from null input, yields "Unknown" rather than propagating.
        /// </summary>
        private static string ExtractRequestNameFromXml(string xmlString)
        {
            try
            {
                // Match the SOAP body's method, including namespace-prefixed and whitespace/comment forms.
                var match = Regex.Match(xmlString,
                    @"<(?:[-\w\.]+:)?Body[^>]*>\s*(?:<!--[\s\S]*?-->\s*)*<(?:(?<prefix>[-\w\.]+):)?(?<name>[-\w\.]+)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success)
                {
                    return match.Groups["name"].Value;
                }
                // Fallback to looking for specific tags
                if (xmlString.IndexOf("<QueryPerf", StringComparison.OrdinalIgnoreCase) >= 0) return "QueryPerf";
                if (xmlString.IndexOf("<RetrievePropertiesEx", StringComparison.OrdinalIgnoreCase) >= 0) return "RetrievePropertiesEx";
                if (xmlString.IndexOf("<Login", StringComparison.OrdinalIgnoreCase) >= 0) return "Login";
                return "Unknown";
            }
            catch { return "Unknown"; }
        }

        private void ReorderRequestsTwentyFirst(List<PerformanceRequestData> list)
        {
            // A null or empty list and a disabled setting both leave the list as it is.
            if (!PrioritizeTwentySecondInterval || list == null || list.Count == 0) return;
            // Keep 20s files first, then order by entity group (VM, Host, Datastore, DC).
            list.Sort((a, b) =>
            {
                // The sort keys in order are: interval of 20 first, then the _entityOrder rank,
                // then Level, then EntityId, then Filename. A null or unknown EntityType gets rank
                // 99 and sorts after all known types. For example, a 20s Datastore request sorts
                // ahead of a 300s VM request. List.Sort is not stable, but the final Filename key
                // separates entries whose other keys tie.
                int aPri = a.Interval == 20 ? 0 : 1;
                int bPri = b.Interval == 20 ? 0 : 1;
                int cmp = aPri.CompareTo(bPri);
                if (cmp != 0) return cmp;
                int ao = _entityOrder.TryGetValue(a.EntityType ?? "", out var av) ? av : 99;
                int bo = _entityOrder.TryGetValue(b.EntityType ?? "", out var bv) ? bv : 99;
                cmp = ao.CompareTo(bo);
                if (cmp != 0) return cmp;
                cmp = a.Level.CompareTo(b.Level);
                if (cmp != 0) return cmp;
                cmp = string.CompareOrdinal(a.EntityId, b.EntityId);
                if (cmp != 0) return cmp;
                return string.Compare(a.Filename, b.Filename, StringComparison.OrdinalIgnoreCase);
            });
            // Log split definition: first 20s requests run in the 20s phase, the rest in the other phase
            try
            {
                // This count is the size of the 20s phase at the front of the sorted list. Any
                // failure while logging is swallowed, so it cannot undo or interrupt the sort that
                // has already been applied.
                int first20 = list.Count(r => r.Interval == 20);
                _logger.LogInformation("VMware: Request ordering applied: 20s-first by entity type (VM, Host, Datastore, DC). Phase sizes: 20s={Twenty}, other={Other}", first20, list.Count - first20);
            }
            catch { }
        }
        #endregion
    }
}
