/*
 * Checks what a vCenter login account can see and do, and prepares login names for diagnostics.
 * RunAccountAccessProbeAsync sends three SOAP requests in a fixed order, and each request is built
 * from the previous reply: the parsed service references feed the session request, and the session
 * key feeds the privilege request. Each reply is parsed by a TryRead method through LoadProbeXml.
 * Every path ends in RecordAccountAccessAsync or in the catch block, and both log the outcome and
 * write the summary file through a temporary file. SameAccount compares the login name with the
 * session's user name so that the summary can flag an account mismatch.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Models.Compute;
#pragma warning disable DBGEN008

namespace TeldeVia.DataCollection.Compute;
using File = System.IO.File;

/// <summary>
/// Collects inventory and performance data from VMware vSphere over its SOAP API.
/// </summary>
public partial class VMware : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Cap used by LoggableUserName; a 200-character name is logged as its first 128 characters.
    /// </summary>
    private const int MaximumLoggedUserNameLength = 128;
    /// <summary>
    /// TryWriteAccountAccessSummaryAsync writes this name, first staging it as this name plus
    /// ".evidence.tmp" in the same directory.
    /// </summary>
    internal const string AccountAccessSummaryFilename = "account_access_summary.json";
    internal const string InventoryFilename = "VMwareCollectionInventory.json";
    internal const string VsanDiagnosticsFilename = "VMwareVsanDiagnostics.json";

    private readonly ILogger<VMware> _logger;
    private readonly IScanManager _scanManager;
    private readonly IUIDispatcher _dispatcher;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    private readonly IModuleHttpClientResolver _httpResolver;
    private readonly IAuthenticatorResolver _authResolver;
    private IAuthSession? _authSession;
    private int _disposed;

    /// <summary>
    /// Default XML namespace placed on the request elements built by CurrentSessionProbeRequest and
    /// HasPrivilegeProbeRequest.
    /// </summary>
    private const string Namespace = "urn:vim25";
    private const string PERFORMANCE_DIRECTORY = "P";
    private const string VSAN_PERFORMANCE_DIRECTORY = "vSAN_P";
    private const bool DEBUG = false;
    private const bool PRIORITIZE_20S_FIRST_DEFAULT = true;

    // Realtime (20s) filtering controls
    private const bool REALTIME_FILTER_TO_ESSENTIAL = true; // true = filter 20s to essential counters; false = collect all
    private const int MAX_PERF_SERIES_PER_QUERY = 100;
    private bool _limitedScanActive;
    private bool _enhancedScanActive;

    public const string FinalizationFailedMessage = "VMware collection finished but its output could not be moved to Collected; the collected data remains in the Collect folder.";
    public const string FinalizationOutputUnavailableMessage = "VMware collection finished but its output directory is no longer available; nothing could be handed off.";

    public const string CustomerScanCompleteMessage = "Scan complete. Your results are ready to upload.";

    public const string CustomerResultsNotSavedMessage = "Scan finished, but the results could not be saved completely. Check free disk space and write access to the results location, then run the scan again.";

    internal const string CustomerSessionExpiredNote = "The vCenter session expired during the scan and could not be renewed, so some performance history was not collected. Check the account and run the scan again if you need the full history.";

    private const string SessionExpiredStopFragment = "stopped after authentication expired";

    internal const string DatastoreFileInventoryEnvironmentVariable = "TELDEVIA_VMWARE_DATASTORE_FILE_INVENTORY";
    internal const string DatastoreBrowserSummaryFilename = "DatastoreBrowser_summary.json";
    private const string DatastoreBrowserSuccess = "success";
    private const string DatastoreBrowserPermissionDenied = "permission-denied";
    private const string DatastoreBrowserFailed = "failed";
    private const string DatastoreBrowserTimedOut = "timed-out";
    private const string DatastoreBrowserSkipped = "skipped";
    private const int MaxReasonLength = 300;
    private int _datastoreTotalBudgetReached;

    private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

    // OASIS WS-Security Utility namespace.
    private const string WsuNamespaceUri = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    // Bounds for the WS-Security namespace observation: a character cap on the
    // scanned body and a cap on the number of distinct namespace URIs.
    private const int WsSecurityObservationPrefixChars = 65536;
    private const int MaximumWsSecurityObservationKeys = 64;

    // vSAN diagnostic window probe bounds.
    internal const int MaximumVsanWindowProbeClusters = 2;
    internal const int VsanWindowProbeHours = 4;
    /// <summary>
    /// 1048576 bytes is 1 MiB.
    /// </summary>
    internal const long VsanWindowProbeHostFamilyMaxBytes = 1048576;
    private int _queryPerfReplies;
    private int _emptyQueryPerfReplies;
    internal const int RepeatedPerformanceFaultThreshold = 20;
    internal const int RepeatedPerformanceFaultTargetThreshold = 5;
    internal const string RepeatedPerformanceFaultStopReason =
        "Some VMware performance requests were stopped after repeated server faults; see VMwareCollectionStatus.json.";
    private int _performanceFaultParses;
    internal const string PerformanceTelemetryFilename = "VMwarePerformanceTelemetry.json";
    private VmwarePerformanceTelemetry? _performanceTelemetry;
    internal const string ConnectivitySummaryFileName = "vmware_connectivity.json";
    internal const string UnresolvedPerformanceProfileStopReason = "The selected performance profile matched no counters on this vCenter, so no vSphere performance data was collected.";
    private VmwareReauthenticationContext? _reauthenticationContext;
    private string? _lastFailedRefreshSessionId;
    private string? _lastFailedRefreshCookieValue;
    private int _performanceAuthBatchStopped;
    private int _vsanAuthBatchStopped;
    private int _vsanPerformanceCollectionActive;
    private string? _vmwareDiagnosticScanId;
    private const string SessionNotAuthenticatedFaultString = "The session is not authenticated.";
    internal const string VsanPerfServiceHealthGroup = "com.vmware.vsan.health.test.perfsvc";
    /// <summary>
    /// The L suffix makes the product a long, so 64 × 1048576 = 67108864 bytes (64 MiB) is computed
    /// without int arithmetic.
    /// </summary>
    internal const long MaximumVsanHealthFileBytes = 64L * 1048576;
    internal const long MaximumVsanCoverageBytesPerCluster = 64L * 1048576;

    /// <summary>Truncates an account name for diagnostics (logs and the account access summary).</summary>
    internal static string LoggableUserName(string userName)
    {
        // Null, empty and whitespace-only names map to a fixed marker, so logs and the summary
        // never carry a blank value.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return "(empty)";
        }

        // Trims the outer whitespace, then drops every control character, including interior ones,
        // so the name stays on one log line; for example "  admin\r\n" becomes "admin".
        var single_line = new string(userName.Trim().Where(static character => !char.IsControl(character)).ToArray());
        return single_line.Length <= MaximumLoggedUserNameLength
            ? single_line
            : single_line[..MaximumLoggedUserNameLength];
    }

    /// <summary>Structural shape of a login name, for diagnostics.</summary>
    internal static string LoginUserKind(string userName)
    {
        // Whitespace-only input counts as empty, in the same way as in LoggableUserName.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return "empty";
        }

        if (userName.Contains('@'))
        {
            return "upn";
        }

        return userName.Contains('\\') ? "domain" : "local";
    }

    /// <summary>
    /// Whether the login name designates the same account as the session, compared case-insensitively.
    /// The name part must be equal. The domain part must be consistent: exactly equal, or one side is
    /// the NetBIOS name (the first DNS label) and the other its DNS name.
    /// </summary>
    internal static bool SameAccount(string loginUser, string? sessionUser)
    {
        // With no session user there is nothing to compare, so the method answers false rather
        // than claiming a match.
        if (string.IsNullOrWhiteSpace(loginUser) || string.IsNullOrWhiteSpace(sessionUser))
        {
            return false;
        }

        var (login_name, login_domain) = SplitAccountName(loginUser);
        var (session_name, session_domain) = SplitAccountName(sessionUser!);
        // An empty name part, as in "CORP\", never matches. Name parts are compared without regard
        // to case.
        if (login_name.Length == 0 || !string.Equals(login_name, session_name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Name matched. When both carry a domain, accept an exact match or a NetBIOS/DNS alias.
        return login_domain is null || session_domain is null || SameDomain(login_domain, session_domain);
    }

    /// <summary>
    /// Accepts an exact case-insensitive match, or a NetBIOS alias checked in either direction.
    /// </summary>
    private static bool SameDomain(string first, string second)
    {
        if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Both orders are tried, so "CORP" against "corp.example.com" and "corp.example.com"
        // against "CORP" both match.
        return IsNetBiosNameOf(first, second) || IsNetBiosNameOf(second, first);
    }

    /// <summary>True when <paramref name="netBios"/> is the first DNS label of <paramref name="dns"/>.</summary>
    private static bool IsNetBiosNameOf(string netBios, string dns)
    {
        // first_dot > 0 requires a label before the dot. The NetBIOS side must contain no dot, so
        // two DNS names such as "a.x" and "a.y" are never treated as aliases.
        var first_dot = dns.IndexOf('.');
        return first_dot > 0
            && netBios.IndexOf('.') < 0
            && string.Equals(netBios, dns[..first_dot], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits a login into its name and optional domain. The backslash form wins over '@', and a
    /// blank domain becomes null, which SameAccount treats as compatible with any domain.
    /// </summary>
    private static (string Name, string? Domain) SplitAccountName(string userName)
    {
        var trimmed_user = userName.Trim();
        var backslash = trimmed_user.LastIndexOf('\\');
        if (backslash >= 0)
        {
            var domain_part = trimmed_user[..backslash].Trim();
            return (trimmed_user[(backslash + 1)..].Trim(), domain_part.Length == 0 ? null : domain_part);
        }

        // at > 0 keeps a leading '@' (as in "@host") as part of a plain name. LastIndexOf splits
        // "a@b@corp" into name "a@b" and domain "corp".
        var at = trimmed_user.LastIndexOf('@');
        if (at > 0)
        {
            var domain_part = trimmed_user[(at + 1)..].Trim();
            return (trimmed_user[..at].Trim(), domain_part.Length == 0 ? null : domain_part);
        }

        // No separator means no domain part, so any session domain is accepted for this name.
        return (trimmed_user, null);
    }

    /// <summary>
    /// Scan-level context logged before collection, including the login name and its structural kind.
    /// </summary>
    internal void LogScanContext(string userName, string requestedScanType, string effectiveScanType, bool getPerformance, int durationHours, int threads)
    {
        // The raw name is logged only through LoggableUserName; its kind comes from the
        // untruncated input.
        _logger.LogInformationSafe(
            "VMware: Scan context. LoginUser={LoginUser} LoginUserKind={LoginUserKind} ScanType={ScanType} RequestedScanType={RequestedScanType} GetPerformance={GetPerformance} DurationHours={DurationHours} Threads={Threads} ScanId={ScanId}",
            LoggableUserName(userName), LoginUserKind(userName), effectiveScanType, requestedScanType, getPerformance, durationHours, threads, _vmwareDiagnosticScanId);
    }

    /// <summary>
    /// Logs what the account can see in the collected inventory, and warns when it sees no hosts
    /// and no virtual machines although the host and virtual machine queries succeeded.
    /// </summary>
    internal void LogInventoryVisibility(int hosts, int datastores, int datastoreClusters, int virtualMachines, int datacenters, int clusters, bool hostAndVirtualMachineQueriesSucceeded = true)
    {
        _logger.LogInformationSafe(
            "VMware: Inventory visible to the account. Hosts={Hosts} Datastores={Datastores} DatastoreClusters={DatastoreClusters} VirtualMachines={VirtualMachines} Datacenters={Datacenters} Clusters={Clusters} ScanId={ScanId}",
            hosts, datastores, datastoreClusters, virtualMachines, datacenters, clusters, _vmwareDiagnosticScanId);

        // Warns only when both counts are zero and the queries behind them succeeded; datastore,
        // datacenter and cluster counts do not affect the warning.
        if (hosts == 0 && virtualMachines == 0 && hostAndVirtualMachineQueriesSucceeded)
        {
            _logger.LogWarningSafe(
                "VMware: The account sees no hosts and no virtual machines, so this scan will hold no inventory. The usual cause is an account with no read permission at the vCenter root; see the Account access line. ScanId={ScanId}",
                _vmwareDiagnosticScanId);
        }
    }

    /// <summary>
    /// Requests SessionManager.currentSession through the property collector. The reference values
    /// are escaped with SecurityElement.Escape so that characters such as '&lt;' or '&amp;' cannot
    /// break the envelope.
    /// </summary>
    internal static string CurrentSessionProbeRequest(VmwareServiceReferences references) =>
        $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><RetrievePropertiesEx xmlns=\"{Namespace}\"><_this type=\"PropertyCollector\">{SecurityElement.Escape(references.PropertyCollector)}</_this><specSet><propSet><type>SessionManager</type><pathSet>currentSession</pathSet></propSet><objectSet><obj type=\"SessionManager\">{SecurityElement.Escape(references.SessionManager)}</obj></objectSet></specSet><options /></RetrievePropertiesEx></s:Body></s:Envelope>";

    /// <summary>
    /// Builds a HasPrivilegeOnEntities request against the root folder, using its type as the
    /// entity type attribute. The session key comes from TryReadCurrentSession.
    /// </summary>
    internal static string HasPrivilegeProbeRequest(VmwareServiceReferences references, string sessionKey)
    {
        // Each entry in AccountAccessPrivileges becomes one privId element, in list order.
        var privileges = string.Concat(AccountAccessPrivileges.Select(privilege => "<privId>" + privilege + "</privId>"));
        return $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><HasPrivilegeOnEntities xmlns=\"{Namespace}\"><_this type=\"AuthorizationManager\">{SecurityElement.Escape(references.AuthorizationManager)}</_this><entity type=\"{SecurityElement.Escape(references.RootFolderType)}\">{SecurityElement.Escape(references.RootFolder)}</entity><sessionId>{SecurityElement.Escape(sessionKey)}</sessionId>{privileges}</HasPrivilegeOnEntities></s:Body></s:Envelope>";
    }

    /// <summary>
    /// Read-only account access probe: reads the service content references, the current
    /// session identity and the granted answers for a fixed privilege list, all under one
    /// linked time budget. The outcome is logged and the summary file is written once.
    /// </summary>
    internal async Task RunAccountAccessProbeAsync(
        HttpClient client,
        SessionConfig sessionConfig,
        string loginUser,
        CancellationToken cancellationToken,
        string? outputDirectory = null)
    {
        // Declared outside the try block so that the catch block can report which step was last
        // recorded.
        var steps = new List<VmwareAccountAccessStep>(3);
        try
        {
            // When the probe is turned off, no request is sent and no summary file is written.
            if (!DiagnosticProbes.AccountAccess)
            {
                return;
            }

            // The linked source cancels when the caller cancels or when DiagnosticProbeTimeout
            // elapses. Because all three steps share it, the timeout limits the whole probe, not
            // each request.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(DiagnosticProbeTimeout);

            // Step 1: the service content references.
            var service_probe = await SendDiagnosticProbeAsync(
                client, sessionConfig.Url, ServiceContentProbeRequest(false),
                DiagnosticProbeTimeout, cancellationToken, budget.Token).ConfigureAwait(false);
            // The body is parsed even when the outcome is not "ok"; AccountAccessStep then reports
            // an "ok" reply that could not be parsed as "unreadable".
            var service_read = TryReadServiceReferences(service_probe.Body, out var probe_references);
            steps.Add(AccountAccessStep("service-content", service_probe, service_read));
            // Without references the next request cannot be built, so the probe stops here. A null
            // references value makes ApiType and RootEntityType read "Unknown".
            if (service_probe.Outcome != "ok" || probe_references is null)
            {
                await RecordAccountAccessAsync(
                    steps, service_probe, null, loginUser, null, null, null,
                    outputDirectory).ConfigureAwait(false);
                return;
            }

            // Step 2 (authenticated read): the session identity.
            var session_probe = await SendDiagnosticProbeAsync(
                client, sessionConfig.Url, CurrentSessionProbeRequest(probe_references),
                DiagnosticProbeTimeout, cancellationToken, budget.Token).ConfigureAwait(false);
            var session_read = TryReadCurrentSession(session_probe.Body, out var identity);
            steps.Add(AccountAccessStep("current-session", session_probe, session_read));
            // The identity's Key is required for step 3, so a missing or unreadable session ends
            // the probe with the references kept.
            if (session_probe.Outcome != "ok" || identity is null)
            {
                await RecordAccountAccessAsync(
                    steps, session_probe, probe_references, loginUser, null, null, null,
                    outputDirectory).ConfigureAwait(false);
                return;
            }

            // Step 3 (authenticated): the granted answers for the bounded list.
            var privilege_probe = await SendDiagnosticProbeAsync(
                client, sessionConfig.Url, HasPrivilegeProbeRequest(probe_references, identity.Key),
                DiagnosticProbeTimeout, cancellationToken, budget.Token).ConfigureAwait(false);
            var privileges_read = TryReadPrivileges(
                privilege_probe.Body, out var granted, out var denied);
            steps.Add(AccountAccessStep("privileges", privilege_probe, privileges_read));
            // Passing null for granted and denied makes the log show "(unknown)" rather than
            // "none", which keeps an unreadable reply apart from an empty one.
            if (privilege_probe.Outcome != "ok" || !privileges_read)
            {
                await RecordAccountAccessAsync(
                    steps, privilege_probe, probe_references, loginUser, identity, null, null,
                    outputDirectory).ConfigureAwait(false);
                return;
            }

            await RecordAccountAccessAsync(
                steps, privilege_probe, probe_references, loginUser, identity, granted, denied,
                outputDirectory).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Log exception type names only.
            _logger.LogDebug(
                "VMware: Account access probe skipped. ExceptionType={ExceptionType} ScanId={ScanId}",
                exception.GetType().Name, _vmwareDiagnosticScanId);
            // The Outcome is "error-" plus the exception type name, for example
            // "error-IOException". Step is the last recorded step, so a throw while sending the
            // session request reports "service-content". The write helper catches its own
            // failures, so this block does not throw from it.
            await TryWriteAccountAccessSummaryAsync(outputDirectory,
                new VmwareAccountAccessSummary(
                    SummaryVersion: 1, UtcGeneratedAt: DateTime.UtcNow,
                    Outcome: "error-" + exception.GetType().Name,
                    Step: steps.Count > 0 ? steps[^1].Step : "service-content",
                    LoginUser: LoggableUserName(loginUser), SessionUser: null,
                    LoginUserMatchesSession: "unknown", ApiType: "Unknown", RootEntityType: "Unknown",
                    Granted: null, Denied: null, Steps: steps.ToArray())).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Maps a step name to the SOAP method it used; any name other than the first two maps to
    /// HasPrivilegeOnEntities. An "ok" reply that was not read becomes "unreadable", and any other
    /// outcome passes through unchanged.
    /// </summary>
    private static VmwareAccountAccessStep AccountAccessStep(
        string step,
        VmwareProbeResult result,
        bool read) =>
        new(
            step,
            step switch
            {
                "service-content" => "RetrieveServiceContent",
                "current-session" => "RetrievePropertiesEx",
                _ => "HasPrivilegeOnEntities"
            },
            result.Outcome == "ok" && !read ? "unreadable" : result.Outcome,
            result.HttpStatus,
            result.FaultType);

    /// <summary>
    /// Logs and saves one summary for the probe. Outcome and Step come from the last recorded step,
    /// so an "unreadable" step is reported as such, even though the raw probe result in last said
    /// "ok".
    /// </summary>
    private async Task RecordAccountAccessAsync(
        List<VmwareAccountAccessStep> steps,
        VmwareProbeResult last,
        VmwareServiceReferences? references,
        string loginUser,
        VmwareSessionIdentity? identity,
        string[]? granted,
        string[]? denied,
        string? outputDirectory)
    {
        // steps[^1] needs a non-empty list; every caller adds a step before calling.
        var record = steps[^1];
        LogAccountAccess(record.Outcome, record.Step, last, references,
            loginUser, identity, granted, denied);
        // LoginUserMatchesSession is "unknown" without an identity, and otherwise the result of
        // SameAccount as "true" or "false".
        await TryWriteAccountAccessSummaryAsync(outputDirectory,
            new VmwareAccountAccessSummary(
                SummaryVersion: 1, UtcGeneratedAt: DateTime.UtcNow,
                Outcome: record.Outcome, Step: record.Step,
                LoginUser: LoggableUserName(loginUser),
                SessionUser: identity is null ? null : LoggableUserName(identity.UserName),
                LoginUserMatchesSession: identity is null
                    ? "unknown"
                    : SameAccount(loginUser, identity.UserName) ? "true" : "false",
                ApiType: references?.ApiType ?? "Unknown",
                RootEntityType: references?.RootFolderType ?? "Unknown",
                Granted: granted, Denied: denied, Steps: steps.ToArray())).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort write: serializes to a temporary file, then moves it over the summary.
    /// Failures are logged and the temporary file is removed.
    /// </summary>
    private async Task TryWriteAccountAccessSummaryAsync(
        string? directory,
        VmwareAccountAccessSummary summary)
    {
        // A null or empty directory, which is the probe's default, skips the write entirely.
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        // The temporary file sits next to the target, so the summary is replaced only after
        // serialization has finished.
        var temp_path = Path.Combine(
            directory,
            AccountAccessSummaryFilename + ".evidence.tmp");
        try
        {
            // A missing directory is not created; the write is skipped.
            if (!Directory.Exists(directory))
            {
                return;
            }

            // FileMode.Create truncates a temporary file left by an earlier failed attempt. The
            // await using block closes the handle before File.Move runs.
            await using (var stream = new FileStream(
                temp_path,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    summary,
                    new JsonSerializerOptions { WriteIndented = true }).ConfigureAwait(false);
            }

            // overwrite: true replaces a summary written earlier.
            File.Move(
                temp_path,
                Path.Combine(directory, AccountAccessSummaryFilename),
                overwrite: true);
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, at debug level.
            _logger.LogDebug(
                "VMware: Account access summary not saved. ExceptionType={ExceptionType} ScanId={ScanId}",
                exception.GetType().Name, _vmwareDiagnosticScanId);
            try
            {
                // File.Delete does not throw for a missing file. The empty catch keeps any other
                // cleanup error from escaping this best-effort method.
                File.Delete(temp_path);
            }
            catch (Exception)
            {
            }
        }
    }

    private void LogAccountAccess(
        string outcome,
        string step,
        VmwareProbeResult result,
        VmwareServiceReferences? references,
        string loginUser,
        VmwareSessionIdentity? identity,
        string[]? granted,
        string[]? denied)
    {
        // For granted and denied, null logs "(unknown)", an empty array logs "none", and otherwise
        // the names are comma-joined.
        _logger.LogInformationSafe(
            "VMware: Account access. Outcome={Outcome} Step={Step} FaultType={FaultType} HttpStatus={HttpStatus} SessionUser={SessionUser} LoginUserMatchesSession={LoginUserMatchesSession} ApiType={ApiType} RootEntityType={RootEntityType} Granted={Granted} Denied={Denied} ScanId={ScanId}",
            outcome,
            step,
            result.FaultType,
            result.HttpStatus,
            identity is null ? "(unknown)" : LoggableUserName(identity.UserName),
            identity is null
                ? "unknown"
                : SameAccount(loginUser, identity.UserName) ? "true" : "false",
            references?.ApiType ?? "Unknown",
            references?.RootFolderType ?? "Unknown",
            granted is null ? "(unknown)" : granted.Length == 0 ? "none" : string.Join(',', granted),
            denied is null ? "(unknown)" : denied.Length == 0 ? "none" : string.Join(',', denied),
            _vmwareDiagnosticScanId);
    }

    /// <summary>
    /// Returns null for empty input or for XML that cannot be parsed; every TryRead method treats
    /// null as failure.
    /// </summary>
    private static XDocument? LoadProbeXml(string? soap)
    {
        if (string.IsNullOrEmpty(soap))
        {
            return null;
        }

        try
        {
            var stripped = XmlHelper.StripWsuHeaders(soap);
            // DtdProcessing.Prohibit with no resolver makes a DOCTYPE raise XmlException, which
            // the catch below turns into null.
            using var reader = XmlReader.Create(
                new StringReader(stripped),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return XDocument.Load(reader);
        }
        catch (XmlException)
        {
            // Only XmlException is caught; other exception types propagate to the caller.
            return null;
        }
    }

    /// <summary>
    /// Accepts 1 to 80 characters drawn from ASCII letters, digits, '-', '.', ':' and '_'. A value
    /// with a space or '&lt;' fails, and so does null or an empty string. NotNullWhen lets callers
    /// use '!' after a true result.
    /// </summary>
    private static bool IsReferenceToken([NotNullWhen(true)] string? value) =>
        value is
        {
            Length: > 0 and <= 80
        } &&
        value.All(
            character => char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or ':' or '_');

    /// <summary>
    /// Reads the service content references (root folder, session manager, authorization
    /// manager, property collector) and the API type from the returnval element.
    /// </summary>
    internal static bool TryReadServiceReferences(string? soap, [NotNullWhen(true)] out VmwareServiceReferences? references)
    {
        // references stays null on every false path.
        references = null;
        var document = LoadProbeXml(soap);
        // Takes the first returnval in document order, matched by local name so that namespace
        // prefixes do not matter.
        var content = document?.Descendants().FirstOrDefault(
            element => element.Name.LocalName == "returnval");
        if (content is null)
        {
            return false;
        }

        // Child matches direct children of returnval by local name and takes the first match.
        XElement? Child(string name) => content.Elements().FirstOrDefault(element => element.Name.LocalName == name);
        var root_folder = Child("rootFolder");
        var root_folder_type = root_folder?.Attribute("type")?.Value;
        var root_folder_value = root_folder?.Value.Trim();
        var session_manager = Child("sessionManager")?.Value.Trim();
        var authorization_manager = Child("authorizationManager")?.Value.Trim();
        var property_collector = Child("propertyCollector")?.Value.Trim();
        // All five values must pass; a missing element yields null, which fails IsReferenceToken.
        if (!IsReferenceToken(root_folder_type) || !IsReferenceToken(root_folder_value) ||
            !IsReferenceToken(session_manager) || !IsReferenceToken(authorization_manager) ||
            !IsReferenceToken(property_collector))
        {
            return false;
        }

        // The about/apiType element is optional: without it the method still succeeds, with the
        // api type taken from SafeVmwareDiagnosticToken at a 40-character limit.
        var about = Child("about");
        var api_type = about?.Elements().FirstOrDefault(
            element => element.Name.LocalName == "apiType")?.Value.Trim();
        var safe_api_type = SafeVmwareDiagnosticToken(api_type, 40);
        references = new VmwareServiceReferences(
            root_folder_type!,
            root_folder_value!,
            session_manager!,
            authorization_manager!,
            property_collector!,
            safe_api_type);
        return true;
    }

    /// <summary>
    /// RetrievePropertiesResult.returnval is an occurrence list: one
    /// ObjectContent per queried object, each with typed PropertySet children,
    /// whose val carries typed UserSession fields.
    /// </summary>
    internal static bool TryReadCurrentSession(
        string? soap,
        [NotNullWhen(true)] out VmwareSessionIdentity? identity)
    {
        identity = null;
        var document = LoadProbeXml(soap);
        // Selects the propSet whose name child is "currentSession", not simply the first propSet
        // in the reply.
        var property_set = document?.Descendants()
            .Where(element => element.Name.LocalName == "propSet")
            .FirstOrDefault(element => element.Elements().Any(
                child => child.Name.LocalName == "name" &&
                    child.Value.Trim() == "currentSession"));
        // The first val under that propSet holds the session fields.
        var occurrence = property_set?.Elements().FirstOrDefault(
            element => element.Name.LocalName == "val");
        var key = occurrence?.Elements().FirstOrDefault(
            element => element.Name.LocalName == "key")?.Value.Trim();
        var user_name = occurrence?.Elements().FirstOrDefault(
            element => element.Name.LocalName == "userName")?.Value.Trim();
        // Requires a key of at most 256 characters and a non-empty user name. The key is later
        // sent as the sessionId of the privilege request.
        if (string.IsNullOrEmpty(key) || key.Length > 256 ||
            string.IsNullOrEmpty(user_name))
        {
            return false;
        }

        identity = new VmwareSessionIdentity(key, user_name);
        return true;
    }

    /// <summary>
    /// XSD boolean: "1" or "true" in any case gives true, and "0" or "false" gives false. Anything
    /// else, including null, gives null. Callers trim the value before calling.
    /// </summary>
    private static bool? ReadXsdBoolean(string? value) => value switch
    {
        null => null,
        "1" => true,
        _
            when string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) => true,
        "0" => false,
        _
            when string.Equals(value,
                "false",
                StringComparison.OrdinalIgnoreCase) => false,
        _ => null
    };

    /// <summary>
    /// Reads the PrivilegeAvailability entries for the probed privileges.
    /// XSD booleans can be numeric or textual: 1/0 and true/false.
    /// </summary>
    internal static bool TryReadPrivileges(
        string? soap,
        out string[] granted,
        out string[] denied)
    {
        // The outs are empty arrays on every failure path.
        granted = [];
        denied = [];
        var document = LoadProbeXml(soap);
        if (document is null)
        {
            return false;
        }

        var grants = new List<string>();
        var denials = new List<string>();
        foreach (var availability in document.Descendants()
            .Where(element => element.Name.LocalName == "privAvailability"))
        {
            var privilege = availability.Elements().FirstOrDefault(
                element => element.Name.LocalName == "privId")?.Value.Trim();
            var grant_text = availability.Elements().FirstOrDefault(
                element => element.Name.LocalName == "isGranted")?.Value.Trim();
            // Entries without a privId, or for privileges outside AccountAccessPrivileges, are
            // skipped and do not count toward the result.
            if (privilege is null ||
                !AccountAccessPrivileges.Contains(privilege, StringComparer.Ordinal))
            {
                continue;
            }

            // A probed privilege whose isGranted value is missing or not an XSD boolean, such as
            // "yes", fails the whole read rather than being guessed.
            if (ReadXsdBoolean(grant_text) is not { } allowed)
            {
                return false;
            }

            if (allowed)
            {
                grants.Add(privilege);
            }
            else
            {
                denials.Add(privilege);
            }
        }

        // A reply with no entries for the probed privileges is treated as unreadable.
        if (grants.Count == 0 && denials.Count == 0)
        {
            return false;
        }

        // Duplicates are removed within each list. A privilege reported twice with different
        // answers appears in both lists.
        granted = grants.Distinct(StringComparer.Ordinal).ToArray();
        denied = denials.Distinct(StringComparer.Ordinal).ToArray();
        return true;
    }
}
