/*
 * Runs one VMware vSphere collection. First contact tells vCenter from ESXi, then come sign-in,
 * paged inventory property reads, performance passes over chosen entities and intervals, and a
 * vSAN pass for clusters with vSAN enabled. After that come the evidence files, sign-out and the
 * move into the collected folder. Every collection request goes through
 * SendCollectionRequestAsync. It renews an expired session once, counts successes and failures in
 * CollectionOutcome, and sets a per-endpoint stop flag when renewal fails, which makes later
 * vSphere or vSAN requests skip. Session, server config, stop flags and counter sets live on the
 * instance, and ScanCluster resets the per-scan parts at its start.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.DataCollection.Compute.Metrics;
using TeldeVia.DataCollection.Models.Compute;

namespace TeldeVia.DataCollection.Compute;
using File = System.IO.File;

/// <summary>
/// The run itself: sign in, the inventory reads, the performance passes, the vSAN pass, the
/// evidence files, sign out and the hand-off of the folder to Collected/VMware.
/// </summary>
public partial class VMware
{
    /// <summary>
    /// Evidence file holding the run's counts of successful responses, failed requests and stopped
    /// batches.
    /// </summary>
    internal const string CollectionStatusFilename = "VMwareCollectionStatus.json";
    /// <summary>
    /// Appended to the scan's host and port to form the vSAN SOAP endpoint.
    /// </summary>
    private const string VsanEndpointPath = "/vsanHealth";

    /// <summary>
    /// Taken from the resolver at sign-in.
    /// </summary>
    private IAuthenticator? _authenticator;
    /// <summary>
    /// Replaced after first contact by the ESXi or vCenter form. It supplies the property
    /// collector, root folder, session manager and vSAN version that the templates and sign-in/out
    /// bodies use.
    /// </summary>
    private ServerConfig _serverConfig = new VCenterServerConfig();

    /// <summary>The session the collection runs on; replaced when an expired session is renewed.</summary>
    internal SessionConfig SessionConfig { get; private set; } = new();

    /// <summary>
    /// Set only after a successful sign-in. AuthenticateAsync returns false while it is null, and
    /// CollectVsanAsync dereferences it.
    /// </summary>
    private VmwareCollectionHttpClient? CollectionHttpClient { get; set; }

    /// <summary>The wait between the 20-second passes of a Real-Time scan (vCenter keeps one hour of 20-second samples).</summary>
    internal TimeSpan RealTimePassInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>How many hourly windows of vSAN performance are read per cluster and family.</summary>
    internal int VsanPerformanceHours { get; set; } = 168;

    /// <summary>The inventory reads of a vCenter, in order; each is saved under its template name without "request".</summary>
    private static readonly (string Name, string Template)[] InventoryRequests =
    [
        ("HostList", VMwareXMLRequests.requestHostList),
        ("VMList", VMwareXMLRequests.requestVMList),
        ("DatastoreList", VMwareXMLRequests.requestDatastoreList),
        ("DatastoreClusterList", VMwareXMLRequests.requestDatastoreClusterList),
        ("DCandFolders", VMwareXMLRequests.requestDCandFolders),
        ("ManagedEntity", VMwareXMLRequests.requestManagedEntity),
        ("ManagedEntityAll", VMwareXMLRequests.requestManagedEntityAll),
        ("Cluster", VMwareXMLRequests.requestCluster),
        ("ClusterPowercli", VMwareXMLRequests.requestClusterPowercli),
        ("ClusterVsanEnabled", VMwareXMLRequests.requestClusterVsanEnabled),
        ("HostSystem", VMwareXMLRequests.requestHostSystem),
        ("HostSystemAll", VMwareXMLRequests.requestHostSystemAll),
        ("HostStorageSystemList", VMwareXMLRequests.requestHostStorageSystemList),
        ("VirtualMachine", ""),
        ("VirtualMachineAll", VMwareXMLRequests.requestVirtualMachineAll),
        ("Datastore", VMwareXMLRequests.requestDatastore),
        ("DatastoreAll", VMwareXMLRequests.requestDatastoreAll),
        ("ResourcePool", VMwareXMLRequests.requestResourcePool),
        ("ResourcePoolPowercli", VMwareXMLRequests.requestResourcePoolPowercli),
        ("ResourcePoolAll", VMwareXMLRequests.requestResourcePoolAll),
        ("Vapp", VMwareXMLRequests.requestVapp),
        ("DistributedVirtualSwitch", VMwareXMLRequests.requestDistributedVirtualSwitch),
        ("DistributedVirtualSwitchAll", VMwareXMLRequests.requestDistributedVirtualSwitchAll),
        ("DistributedVirtualPortgroup", VMwareXMLRequests.requestDistributedVirtualPortgroup),
        ("DistributedVirtualPortgroupAll", VMwareXMLRequests.requestDistributedVirtualPortgroupAll),
        ("License", VMwareXMLRequests.requestLicense),
    ];

    /// <summary>
    /// Only objects of these four types in the inventory replies become performance entities.
    /// </summary>
    private static readonly string[] PerformanceEntityTypes = ["VirtualMachine", "HostSystem", "Datastore", "Datacenter"];

    /// <summary>One collection reply: the text, the validated document, and whether vCenter refused it for too many metrics.</summary>
    private readonly record struct SoapReply(string? Soap, XDocument? Document, bool TooManyMetrics);

    /// <summary>
    /// Runs one VMware collection as the VMware page starts it and returns the result; the folder
    /// is under Collected/VMware when the scan succeeded. A refused sign-in throws
    /// <see cref="VMwareSignInException"/>.
    /// </summary>
    public async Task<ScanResult> ScanCluster(
        ScanResult result,
        string host,
        string port,
        string user,
        string password,
        string directory,
        string timestamp,
        IProgress<ScanProgress> progress,
        int scanIndex = 1,
        int scanDurationHours = 0,
        int scanThreads = 0)
    {
        // A port that is not plain digits falls back to the default. NumberStyles.None rejects
        // signs and spaces, so " 443" and "+443" also use the default.
        var portNumber = int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedPort) ? parsedPort : VmwareVimRuntimeDataProvider.DefaultPort;
        // Scan kind 0 reads the inventory only; any other kind adds the performance and vSAN
        // passes.
        var getPerformance = scanIndex != 0;
        // A caller's thread count applies only to kinds 3 and 4; other kinds keep the current
        // MaxThreads.
        if (scanIndex is 3 or 4 && scanThreads > 0)
        {
            MaxThreads = scanThreads;
        }
        // Kind 4 selects the Essential catalog and kind 5 the Enhanced one. These flags later
        // choose the counter filter and the intervals per entity type.
        _limitedScanActive = scanIndex == 4;
        _enhancedScanActive = scanIndex == 5;
        _vmwareDiagnosticScanId = result.Id.ToString("D");
        result.ScanType ??= "VMware";
        result.Device = host;
        // Outcome counts, vSAN diagnostics, fault fingerprints, telemetry and both auth-stop flags
        // are instance state. They are cleared before any request, because a stop flag left from
        // an earlier run would make every request skip.
        CollectionOutcome.Reset();
        VsanDiagnostics.Reset();
        ResetFaultFingerprintKey();
        ResetEmptyQueryPerfCounts();
        PerformanceTelemetry.Reset(_vmwareDiagnosticScanId);
        Interlocked.Exchange(ref _performanceAuthBatchStopped, 0);
        Interlocked.Exchange(ref _vsanAuthBatchStopped, 0);
        LogScanContext(user, ScanIndexToName(scanIndex), ScanIndexToName(scanIndex), getPerformance, scanDurationHours, MaxThreads);

        // The row joins the scan list only after the scan manager has initialized. The row's token
        // is the run's token, so cancelling the row cancels every request.
        var row = new ScanTask { Name = host, Module = "VMware", Status = "Starting", Message = "0% - Connecting to " + host };
        await _scanManager.Initialization.ConfigureAwait(false);
        _scanManager.AddScan(row);
        using var work = row.TrackWork();
        var token = row.CancellationTokenSource.Token;
        // Sends each stage to the caller's progress and, on the UI thread, to the row. A row
        // already marked canceled is left untouched. Completed is set for both the Completed and
        // Failed stages.
        void Report(ScanStage stage, string status, string message)
        {
            progress?.Report(new ScanProgress("VMware", host, stage, message));
            _scanManager.InvokeOnUI(() =>
            {
                if (row.Canceled)
                {
                    return;
                }
                row.Status = status;
                row.Message = message;
                row.Completed = stage is ScanStage.Completed or ScanStage.Failed;
            });
        }

        // The session starts with an empty id and an empty cookie value, so NewSoapRequest sends
        // the first contact without a Cookie header.
        var client = _httpResolver.Get(ModuleNames.Vmware);
        var sessionConfig = new SessionConfig(string.Empty, VmwareVimRuntimeDataProvider.ResolveVcenterTarget(new AuthInput(host, portNumber, user, password)).BaseUrl, new Cookie("vmware_soap_session", string.Empty));
        SessionConfig = sessionConfig;
        try
        {
            Report(ScanStage.Connecting, "Connecting", "5% - Connecting to " + host);
            // A scan message set during contact means the address is not usable. The scan then
            // ends without signing in and names the folder only if it exists.
            var contact = await ContactEndpointBeforeSignInAsync(result, client, sessionConfig, directory, token).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(result.ScanMessage))
            {
                result.IsSuccessful = false;
                result.DirectoryPath = Directory.Exists(directory) ? directory : string.Empty;
                Report(ScanStage.Failed, "Failed", "Scan failed");
                return result;
            }

            // A first request that only worked directly keeps the direct route for the whole scan.
            using var directRoute = contact.UsedDirectRoute ? _httpResolver.UseDirectRoute(ModuleNames.Vmware) : null;
            // The client is fetched again to pick up the direct route. The using keeps that route
            // for the rest of the try block.
            if (directRoute is not null)
            {
                client = _httpResolver.Get(ModuleNames.Vmware);
            }
            // HostAgent selects the ESXi configuration; any other server type, including Unknown,
            // is treated as vCenter.
            _serverConfig = contact.ServerType == "HostAgent" ? new ESXServerConfig() : new VCenterServerConfig();
            result.DeviceModel = contact.ServerType;
            result.DeviceVersion = contact.Version?.ToString();

            Report(ScanStage.Authenticating, "Signing in", "10% - Signing in to " + host);
            _authenticator = _authResolver.Get(ModuleNames.Vmware) ?? throw new InvalidOperationException("No VMware authenticator is registered.");
            // credentialsAcceptedEarlier is false because this is the run's first sign-in.
            var (outcome, failure) = await SignInAsync(_authenticator, new AuthInput(host, portNumber, user, password), credentialsAcceptedEarlier: false, token).ConfigureAwait(false);
            if (!outcome.Success || outcome.Session is not VMwareAuthenticator.VmwareSession session)
            {
                Report(ScanStage.Failed, "Failed", "Sign-in failed");
                // The exception carries the outcome message, the failure code (sign_in_failed when
                // there is none) and whether the sign-in details should be checked. The generic
                // catch below excludes this type, so Failed is not reported twice.
                throw new VMwareSignInException(outcome.Message ?? "VMware sign-in failed.", failure?.Code ?? "sign_in_failed", outcome.UiAction == UiAction.CheckSignInDetails);
            }

            // Holding the session lets LogOffAsync sign out exactly once. The session is applied
            // to sessionConfig, and the account is kept for renewing an expired session.
            _authSession = session;
            VMwareAuthenticator.ApplyToWoolTalkerConfig(sessionConfig, session);
            ConfigureReauthenticationContext(host, portNumber, user, password, sessionConfig);
            // Created only after sign-in, because renewal and the vSAN version refresh go through
            // it.
            CollectionHttpClient = new VmwareCollectionHttpClient(this, client);
            Report(ScanStage.Authenticated, "Collecting", "15% - Signed in; collecting inventory");

            _scanDirectoryManager.EnsureCollectionDirectoryExists(directory);
            // Both probes get the collection folder or session, so the folder is ensured first;
            // they run before any inventory read.
            await RunScanStartDiagnosticProbesAsync(client, sessionConfig, token).ConfigureAwait(false);
            await RunAccountAccessProbeAsync(client, sessionConfig, user, token, directory).ConfigureAwait(false);

            Report(ScanStage.CollectingMetadata, "Collecting", "20% - Collecting inventory");
            var inventory = await CollectInventoryAsync(client, sessionConfig, directory, contact, token).ConfigureAwait(false);

            if (getPerformance)
            {
                ResetFailedSessionRefreshForNextPhase();
                Report(ScanStage.CollectingPerformance, "Collecting", "40% - Collecting performance data");
                await CollectPerformanceAsync(client, sessionConfig, directory, inventory, scanIndex, scanDurationHours, result, token).ConfigureAwait(false);
                ResetFailedSessionRefreshForNextPhase();
                await CollectVsanAsync(client, host, portNumber, directory, inventory, token).ConfigureAwait(false);
            }

            Report(ScanStage.Finalizing, "Finalizing", "95% - Finalizing scan data");
            // Signs out before the evidence is written. The finally calls LogOffAsync again, which
            // sends nothing once _authSession is null.
            await LogOffAsync(client, CancellationToken.None).ConfigureAwait(false);
            await TryWriteEvidenceAsync(directory, CollectionStatusFilename, new
            {
                Schema = 1,
                ScanId = result.Id,
                CollectionOutcome.SuccessfulResponses,
                FailedRequests = CollectionOutcome.FailedRequests,
                StoppedBatches = CollectionOutcome.StoppedBatches,
                StoppedBatchSummary = CollectionOutcome.DescribeStoppedBatches(),
            }, result).ConfigureAwait(false);
            await WriteCollectionEvidenceAsync(directory, result).ConfigureAwait(false);
            // The outcome is applied before IsSuccessful is read below.
            CollectionOutcome.ApplyTo(result);

            result.DirectoryPath = directory;
            if (result.IsSuccessful)
            {
                // The destination keeps the working folder's last name.
                // TrimEndingDirectorySeparator means a trailing slash still yields that name
                // instead of an empty one.
                var destination = Path.Combine(ScanPathHelper.GetCollectedPath("VMware"), Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)));
                // The move is passed in as a callback, and the returned path becomes the result's
                // folder. A failed scan keeps its working folder.
                result.DirectoryPath = await ScanPathHelper.FinalizeVmwareDirectoryAsync(directory, destination, result, _logger,
                    (source, target) =>
                    {
                        _scanDirectoryManager.MoveDirectory(source, target);
                        return Task.FromResult(target);
                    }, token).ConfigureAwait(false);
            }

            // Three outcomes: failed, completed with warnings, or completed.
            Report(result.IsSuccessful ? ScanStage.Completed : ScanStage.Failed,
                !result.IsSuccessful ? "Failed" : result.HasNonFatalWarnings ? "Completed with warnings" : "Completed",
                !result.IsSuccessful ? "Scan failed" : result.HasNonFatalWarnings ? "100% - Scan completed with warnings; see scan details" : "100% - Scan completed successfully");
            return result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Handles only a cancellation of this run's own token. The row is marked canceled
            // directly, and from then on Report leaves it alone.
            _scanManager.InvokeOnUI(() =>
            {
                row.Status = "Canceled";
                row.Message = "Scan Canceled by User";
                row.Canceled = true;
                row.Completed = true;
            });
            throw;
        }
        catch (Exception exception) when (exception is not VMwareSignInException)
        {
            // Sign-in failures already reported Failed and are excluded. Any other exception
            // reports Failed once and is rethrown.
            Report(ScanStage.Failed, "Failed", "Scan failed");
            throw;
        }
        finally
        {
            // Runs on every exit. CancellationToken.None lets a canceled scan still sign out. The
            // context holding the password is disposed and the scan list is saved.
            await LogOffAsync(client, CancellationToken.None).ConfigureAwait(false);
            _reauthenticationContext?.Dispose();
            ClearReauthenticationContext();
            await _scanManager.SaveScanListAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The message the VMware page shows for a finished scan.</summary>
    public static string BuildCustomerScanMessage(ScanResult result)
    {
        // A failure shows its own message, or a generic one when the message is blank.
        var message = result.ScanMessage ?? string.Empty;
        if (!result.IsSuccessful)
        {
            return string.IsNullOrWhiteSpace(message) ? "VMware scan failed." : message;
        }

        // A success that mentions a partial hand-off or unwritten evidence is shown as results not
        // saved, which takes precedence over the session-expired note.
        if (message.Contains(ScanPathHelper.VmwarePartialHandoffWarningPrefix, StringComparison.Ordinal)
            || message.Contains("diagnostic evidence could not be written", StringComparison.Ordinal))
        {
            return CustomerResultsNotSavedMessage;
        }

        // A run stopped by an expired session still shows the completion text, with the note
        // appended.
        return message.Contains(SessionExpiredStopFragment, StringComparison.Ordinal)
            ? CustomerScanCompleteMessage + " " + CustomerSessionExpiredNote
            : CustomerScanCompleteMessage;
    }

    /// <summary>
    /// Accepts 1, true, on or yes in any case, with surrounding spaces. Null and any other text
    /// give false.
    /// </summary>
    internal static bool IsDatastoreFileInventoryEnabled(string? value) =>
        value?.Trim().ToLowerInvariant() is "1" or "true" or "on" or "yes";

    /// <summary>Bounds a reason text to <see cref="MaxReasonLength"/> characters.</summary>
    private static string Truncate(string value) =>
        value.Length <= MaxReasonLength ? value : value[..MaxReasonLength];

    /// <summary>
    /// The ref conditional picks the vSAN or vSphere flag, so one method serves both.
    /// SendCollectionRequestAsync sets the flag when a renewal fails.
    /// </summary>
    internal bool IsAuthenticationFailedBatchStopped(bool vsan) =>
        Volatile.Read(ref vsan ? ref _vsanAuthBatchStopped : ref _performanceAuthBatchStopped) != 0;

    /// <summary>
    /// Fills a request template: {0} session id, {1} property collector, {2} root folder, {3} the
    /// entity, {4} the interval, {5} the metric ids, {7} the vSAN version, {8} the cluster, {9} the
    /// vSAN entity family, {10} and {11} the window. No template reads {6}.
    /// </summary>
    internal static string returnXMLrequest(
        string template,
        SessionConfig sessionConfig,
        ServerConfig serverConfig,
        string entityXml = "",
        int interval = 0,
        string? metrics = null,
        string? cluster = null,
        string? family = null,
        string? start = null,
        string? end = null) =>
        string.Format(CultureInfo.InvariantCulture, template,
            sessionConfig.SessionId, serverConfig.PropertyCollector, serverConfig.Location, entityXml,
            interval, metrics ?? string.Empty, string.Empty, serverConfig.VsanVersion,
            SecurityElement.Escape(cluster ?? string.Empty), family ?? string.Empty, start ?? string.Empty, end ?? string.Empty);

    /// <summary>
    /// Builds a SOAP POST with the action stored in the request options. The cookie comes from the
    /// given session, or else from SessionConfig, and is added only when its value is non-empty.
    /// </summary>
    private HttpRequestMessage NewSoapRequest(string url, string body, string soapAction = Namespace, SessionConfig? session = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "text/xml"),
        };
        request.Options.Set(VMwareHttpExtensions.RequestOptions.SoapAction, soapAction);
        var cookie = (session ?? SessionConfig).SessionCookie;
        if (!string.IsNullOrEmpty(cookie?.Value))
        {
            // TryAddWithoutValidation sends the cookie text exactly as built.
            request.Headers.TryAddWithoutValidation("Cookie", cookie.Name + "=" + cookie.Value);
        }
        return request;
    }

    /// <summary>One bounded diagnostic request; it never throws and never fails the scan.</summary>
    internal async Task<VmwareProbeResult> SendDiagnosticProbeAsync(HttpClient client, string url, string soap, TimeSpan timeout, CancellationToken scanToken, CancellationToken budgetToken)
    {
        // The scan token, the budget token and the timeout all cancel through one linked source.
        // The catch checks the scan token to tell a user cancel from a timeout.
        var clock = Stopwatch.StartNew();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(scanToken, budgetToken);
        limit.CancelAfter(timeout);
        try
        {
            using var request = NewSoapRequest(url, soap);
            request.Options.Set(VMwareHttpExtensions.RequestOptions.PerRequestTimeout, timeout);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            // The body is read only up to DiagnosticProbeMaxResponseBytes. A null text is reported
            // as too-large, together with the byte total.
            var (text, total) = await ReadBoundedProbeResponseAsync(response.Content, DiagnosticProbeMaxResponseBytes, limit.Token).ConfigureAwait(false);
            if (text is null)
            {
                return new VmwareProbeResult("too-large", (int)response.StatusCode, "none", clock.Elapsed.TotalMilliseconds, total, false, null);
            }
            var fault = TryReadSoapFaultDetails(text);
            // A SOAP fault takes precedence over the HTTP status, so a fault inside a 500 reply
            // reports "fault", not "http-error".
            var outcome = fault is not null ? "fault" : response.IsSuccessStatusCode ? "ok" : "http-error";
            return new VmwareProbeResult(outcome, (int)response.StatusCode, fault?.Type ?? "none", clock.Elapsed.TotalMilliseconds, total,
                text.Contains(WsuNamespaceUri, StringComparison.Ordinal), text);
        }
        catch (OperationCanceledException)
        {
            // A scan-token cancel reports "cancelled"; a budget or timeout cancel reports
            // "timeout".
            return new VmwareProbeResult(scanToken.IsCancellationRequested ? "cancelled" : "timeout", null, "none", clock.Elapsed.TotalMilliseconds, 0, false, null);
        }
        catch (Exception exception)
        {
            // The exception type name passes through SafeVmwareDiagnosticToken before it becomes
            // part of the outcome label.
            return new VmwareProbeResult("error-" + SafeVmwareDiagnosticToken(exception.GetType().Name), null, "none", clock.Elapsed.TotalMilliseconds, 0, false, null);
        }
    }

    /// <summary>
    /// The first request: the service content, which tells a vCenter (VirtualCenter) from an ESXi
    /// host (HostAgent) and gives the version. A failed request is handed back in
    /// <paramref name="failure"/>; an answer that is not the vSphere API sets the scan message.
    /// </summary>
    internal async Task<(ScanResult ScanResult, string ServerType, Version? Version)> RetrieveServiceInstance(
        ScanResult scanResult, HttpClient client, SessionConfig sessionConfig, string directoryPath, bool silent,
        CancellationToken cancellationToken, bool viaProxy, StrongBox<Exception?> failure)
    {
        try
        {
            // The service-content probe goes to the session URL with a 30-second per-request
            // limit.
            using var request = NewSoapRequest(sessionConfig.Url, ServiceContentProbeRequest(false), Namespace, sessionConfig);
            request.Options.Set(VMwareHttpExtensions.RequestOptions.PerRequestTimeout, TimeSpan.FromSeconds(30));
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var soap = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Only an ApiType of VirtualCenter or HostAgent counts as the vSphere API. Anything
            // else, such as another web server answering, sets the not-vCenter message and the
            // server type Unknown.
            if (!TryReadServiceReferences(soap, out var references) || references.ApiType is not ("VirtualCenter" or "HostAgent"))
            {
                if (!silent)
                {
                    _logger.LogWarning("VMware: The endpoint answered, but not as the vSphere API. HttpStatus={HttpStatus} ViaProxy={ViaProxy}", (int)response.StatusCode, viaProxy);
                }
                scanResult.ScanMessage = Core.UI.UiMessages.VcenterNotVcenterApi;
                return (scanResult, "Unknown", null);
            }

            // The version is found by local names about and version, so the namespace does not
            // matter. A missing or unparsable version leaves it null and does not fail.
            var versionText = LoadProbeXml(soap)?.Descendants().FirstOrDefault(element => element.Name.LocalName == "about")
                ?.Elements().FirstOrDefault(element => element.Name.LocalName == "version")?.Value.Trim();
            Version.TryParse(versionText, out var version);
            if (!silent)
            {
                _logger.LogInformation("VMware: Service content read. ApiType={ApiType} Version={Version} ViaProxy={ViaProxy}", references.ApiType, version, viaProxy);
            }
            return (scanResult, references.ApiType, version);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The exception is handed back through the StrongBox instead of being thrown, so the
            // caller can inspect it. A cancel of this token is not caught.
            failure.Value = exception;
            if (!silent)
            {
                _logger.LogWarning("VMware: The first request failed. ExceptionType={ExceptionType} ViaProxy={ViaProxy}", exception.GetType().Name, viaProxy);
            }
            return (scanResult, "Unknown", null);
        }
    }

    /// <summary>
    /// Sends one collection request. An expired session is renewed once and the request sent
    /// again; a reply that is not the expected answer counts as a failed request.
    /// </summary>
    private async Task<SoapReply> SendCollectionRequestAsync(
        HttpClient client, SessionConfig sessionConfig, string request, string filename, bool vsan,
        PerformanceFaultScope? scope, int metricCount, CancellationToken cancellationToken)
    {
        // The scope is stored before the send so the performance helpers called below see it.
        _performanceFaultScope.Value = scope;
        var requestName = ExtractRequestNameFromXml(request);
        var shape = DescribePerformanceRequest(requestName, request, metricCount, requestName is "QueryPerf" or "QueryAvailablePerfMetric", vsan);
        var soapAction = vsan ? "urn:vsan" : Namespace;
        // In practice the loop runs at most twice, because only attempt 1 can renew and continue.
        for (var attempt = 1; ; attempt++)
        {
            // The id and cookie are captured before sending. A renewal is then matched against the
            // session this request used, and the old id is swapped out of the envelope.
            var sessionId = sessionConfig.SessionId;
            var cookieValue = sessionConfig.SessionCookie.Value;
            var perfAttempt = BeginPerformanceAttempt(shape, metricCount, attempt, attempt > 1);
            HttpResponseMessage response;
            string soap;
            try
            {
                using var message = NewSoapRequest(sessionConfig.Url, request, soapAction, sessionConfig);
                response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
                soap = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (ObservePerformanceAttemptFailure(perfAttempt, exception, cancellationToken, false))
            {
                // The first filter records the failure, and its result decides whether the
                // exception is rethrown here or falls through to the next catch.
                throw;
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Any other send or read failure, except a cancel of this token, counts as a
                // failed request. It returns an empty reply, so callers see a null Document.
                _logger.LogWarning("VMware: Request {Request} failed. ExceptionType={ExceptionType} ScanId={ScanId}", requestName, exception.GetType().Name, _vmwareDiagnosticScanId);
                CollectionOutcome.Failed(filename);
                return default;
            }

            using (response)
            {
                // Expiry is checked first. vSAN diagnostics and fault details are read only for
                // replies that are not an expired session.
                var expired = IsVmwareSessionExpiredResponse(response.StatusCode, soap);
                var vsanFailure = vsan && !expired ? VsanDiagnostics.Observe(request, soapAction, response.StatusCode, soap) : null;
                CompletePerformanceAttempt(perfAttempt, response, expired, vsanFailure, expired ? null : TryReadSoapFaultDetails(soap));
                if (scope is not null)
                {
                    ObservePerformanceBatchResponse(scope, response.StatusCode, soap);
                }

                // Renewal is tried only on the first attempt, only while this endpoint is not
                // stopped, and never again for an id and cookie pair whose renewal already failed.
                if (expired && attempt == 1 && !IsAuthenticationFailedBatchStopped(vsan)
                    && !(sessionId == _lastFailedRefreshSessionId && cookieValue == _lastFailedRefreshCookieValue)
                    && await TryRefreshAuthenticationAfterExpiredSessionAsync(sessionConfig, sessionId, cookieValue, cancellationToken).ConfigureAwait(false))
                {
                    // A renewal updates SessionConfig. A separate session object, such as the vSAN
                    // one, gets the new credentials copied in before the envelope is rewritten and
                    // resent.
                    if (!ReferenceEquals(SessionConfig, sessionConfig))
                    {
                        CopySessionAuthentication(SessionConfig, sessionConfig);
                    }
                    request = RewriteSessionIdInSoapEnvelope(request, sessionId, sessionConfig.SessionId);
                    continue;
                }

                if (expired)
                {
                    // Only the first request to find an unrenewable session logs the warning and
                    // records the stop reason. Every such request counts a failure and returns an
                    // empty reply.
                    if (Interlocked.Exchange(ref vsan ? ref _vsanAuthBatchStopped : ref _performanceAuthBatchStopped, 1) == 0)
                    {
                        _logger.LogWarning("VMware: The session expired and could not be renewed; the remaining {Endpoint} requests are skipped. ScanId={ScanId}", vsan ? "vSAN" : "vSphere", _vmwareDiagnosticScanId);
                        CollectionOutcome.SetStopReason($"VMware {(vsan ? "vSAN" : "vSphere")} collection {SessionExpiredStopFragment}; the data read before then was saved.");
                    }
                    CollectionOutcome.Failed(filename);
                    return default;
                }

                // A vSAN reply recorded as an expected gap returns its text without a document, so
                // it is neither saved nor counted as a success.
                if (vsanFailure is not null && TryRecordExpectedVsanGap(request, soap, response))
                {
                    return new SoapReply(soap, null, false);
                }

                // A non-success reply carrying the max-query-metrics fault is flagged for
                // QueryPerformanceAsync to split. It is not counted as a success or a failure
                // here.
                if (!response.IsSuccessStatusCode && IsMaxQueryMetricsFault(soap))
                {
                    return new SoapReply(soap, null, true);
                }

                try
                {
                    // Only a reply that validates counts as a success and carries a document.
                    var document = ValidateCollectionResponse(response, soap, request);
                    CollectionOutcome.Succeeded();
                    return new SoapReply(soap, document, false);
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or XmlException)
                {
                    // The fault reason is classified before logging instead of being logged as raw
                    // text.
                    var fault = TryReadSoapFaultDetails(soap);
                    _logger.LogWarning("VMware: Request {Request} was not answered as expected. HttpStatus={HttpStatus} FaultType={FaultType} Reason={Reason} ScanId={ScanId}",
                        requestName, (int)response.StatusCode, fault?.Type ?? "none", fault is { } f ? ClassifySoapFaultReason(f.Reason) : exception.GetType().Name, _vmwareDiagnosticScanId);
                    CollectionOutcome.Failed(filename);
                    return new SoapReply(soap, null, false);
                }
            }
        }
    }

    /// <summary>Saves a reply with licence keys masked and secret options redacted.</summary>
    private static async Task SaveReplyAsync(string directory, string filename, string soap, CancellationToken cancellationToken)
    {
        // Licence keys are masked first and secret options redacted after. The file is written as
        // UTF-8 without a byte order mark.
        Directory.CreateDirectory(directory);
        var safe = VMwareSecretOptionRedactor.Redact(VMwareLicenseKeyMasker.Mask(soap), out _);
        await File.WriteAllTextAsync(Path.Combine(directory, filename), safe, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one property request and every further page while the reply carries a token. The
    /// first page is saved as name.xml, the next ones as name_2.xml, name_3.xml and so on.
    /// </summary>
    private async Task<List<XDocument>> CollectPagedAsync(HttpClient client, SessionConfig sessionConfig, string directory, string name, string? request, CancellationToken cancellationToken)
    {
        var pages = new List<XDocument>();
        for (var page = 1; request is not null; page++)
        {
            // For example, page 3 of HostList is saved as HostList_3.xml.
            var filename = page == 1 ? name + ".xml" : $"{name}_{page}.xml";
            var reply = await SendCollectionRequestAsync(client, sessionConfig, request, filename, false, null, 0, cancellationToken).ConfigureAwait(false);
            // A reply without a document stops paging, and the pages read so far are kept.
            if (reply.Document is null)
            {
                break;
            }
            await SaveReplyAsync(directory, filename, reply.Soap!, cancellationToken).ConfigureAwait(false);
            pages.Add(reply.Document);
            // A non-empty token builds a continue request with the current session id; an empty or
            // missing token ends the loop.
            var nextToken = reply.Document.Descendants(XName.Get("token", Namespace)).FirstOrDefault()?.Value.Trim();
            request = string.IsNullOrEmpty(nextToken)
                ? null
                : string.Format(CultureInfo.InvariantCulture, VMwareXMLRequests.requestContinueRetrievePropertiesEx,
                    sessionConfig.SessionId, _serverConfig.PropertyCollector, SecurityElement.Escape(nextToken));
        }
        return pages;
    }

    private async Task<Dictionary<string, List<XDocument>>> CollectInventoryAsync(HttpClient client, SessionConfig sessionConfig, string directory, FirstContactResult contact, CancellationToken cancellationToken)
    {
        // The 6.5 form leaves out config.createDate, which older servers reject.
        var older = contact.Version is { } version && version < new Version(6, 7);
        // Picks one of four virtual machine reads by server type and age. A null version counts as
        // not older.
        var virtualMachine = contact.ServerType == "HostAgent"
            ? older ? VMwareXMLRequests.requestVirtualMachineESX_65 : VMwareXMLRequests.requestVirtualMachineESX
            : older ? VMwareXMLRequests.requestVirtualMachineVcenter_65 : VMwareXMLRequests.requestVirtualMachineVcenter;
        var inventory = new Dictionary<string, List<XDocument>>(StringComparer.Ordinal);
        foreach (var (name, template) in InventoryRequests)
        {
            // The VirtualMachine entry has an empty template and takes the read chosen above.
            var request = returnXMLrequest(template.Length == 0 ? virtualMachine : template, sessionConfig, _serverConfig);
            // Reads run one after another in list order. A failed read leaves an empty or short
            // page list and does not stop the others.
            inventory[name] = await CollectPagedAsync(client, sessionConfig, directory, name, request, cancellationToken).ConfigureAwait(false);
        }

        // Counts objects of each type across all pages. The last argument is true only when both
        // the host and VM reads returned at least one page.
        int Count(string name, string type) => ObjectsOf(inventory, name, type).Count();
        LogInventoryVisibility(Count("HostList", "HostSystem"), Count("DatastoreList", "Datastore"), Count("DatastoreClusterList", "StoragePod"),
            Count("VMList", "VirtualMachine"), Count("ManagedEntity", "Datacenter"), Count("ClusterVsanEnabled", "ClusterComputeResource"),
            inventory["HostList"].Count > 0 && inventory["VMList"].Count > 0);
        return inventory;
    }

    /// <summary>The objects of one type in the pages of one inventory read.</summary>
    private static IEnumerable<XElement> ObjectsOf(Dictionary<string, List<XDocument>> inventory, string name, string type) =>
        inventory.TryGetValue(name, out var pages)
            ? pages.SelectMany(page => page.Descendants(XName.Get("objects", Namespace)))
                .Where(objects => (string?)objects.Element(XName.Get("obj", Namespace))?.Attribute("type") == type)
            : [];

    private async Task CollectPerformanceAsync(HttpClient client, SessionConfig sessionConfig, string directory, Dictionary<string, List<XDocument>> inventory,
        int scanIndex, int scanDurationHours, ScanResult result, CancellationToken cancellationToken)
    {
        // The performance manager reply gives the intervals with their levels, the counter levels
        // and the counter definitions. Without it no performance request is sent.
        var managerRequest = returnXMLrequest(VMwareXMLRequests.requestHistoricalInterval, sessionConfig, _serverConfig);
        var manager = await SendCollectionRequestAsync(client, sessionConfig, managerRequest, "HistoricalInterval.xml", false, null, 0, cancellationToken).ConfigureAwait(false);
        if (manager.Document is null)
        {
            return;
        }
        await SaveReplyAsync(directory, "HistoricalInterval.xml", manager.Soap!, cancellationToken).ConfigureAwait(false);
        var intervalLevels = GetIntervalAndLevelPairs(manager.Soap!);
        var counterLevels = ParseMetricsLevel(manager.Soap!);
        var counters = PerfCounterResolver.ParseCounters(manager.Soap!);
        // The Essential and Enhanced catalog metrics are resolved to this server's counter ids and
        // kept for IsWantedCounter.
        _limitedCounterIds = PerfCounterResolver.BuildMetricIdMap(counters, MetricCatalog.Limited.Metrics).Values.ToHashSet();
        _enhancedCounterIds = PerfCounterResolver.BuildMetricIdMap(counters, MetricCatalog.Enhanced.Metrics).Values.ToHashSet();
        _logger.LogInformation("VMware: Performance counters. Counters={Counters} Essential={Essential} Enhanced={Enhanced} Intervals={Intervals}",
            counters.Count, PerfCounterResolver.SummarizeByGroup(counters, _limitedCounterIds), PerfCounterResolver.SummarizeByGroup(counters, _enhancedCounterIds),
            string.Join(",", intervalLevels.Keys.Order()));
        // When the active profile is unresolved, this is recorded on the result under the
        // Essential or Enhanced name and no performance request is sent.
        if (ActivePerformanceProfileUnresolved)
        {
            RecordUnresolvedPerformanceProfile(_limitedScanActive ? "Essential" : "Enhanced", result);
            return;
        }

        var profile = _limitedScanActive ? MetricCatalog.Limited : _enhancedScanActive ? MetricCatalog.Enhanced : null;
        // Entities are the obj elements directly under objects in any inventory page, for the four
        // types. Distinct drops a type and id pair that appears in several reads.
        var entities = PerformanceEntityTypes
            .SelectMany(type => inventory.Values.SelectMany(pages => pages)
                .SelectMany(page => page.Descendants(XName.Get("obj", Namespace)))
                .Where(obj => (string?)obj.Attribute("type") == type && obj.Parent?.Name == XName.Get("objects", Namespace))
                .Select(obj => (Type: type, Id: obj.Value.Trim())))
            .Distinct()
            .ToList();
        var performanceDirectory = Path.Combine(directory, PERFORMANCE_DIRECTORY);
        var samples = new ConcurrentBag<Dictionary<string, object>>();
        // Only scan kind 2 repeats. Its hours are clamped to 1..950 and give that many extra
        // passes after the first, so 0 hours gives 2 passes and 24 hours gives 25. Other kinds run
        // a single pass.
        var passes = scanIndex == 2 ? Math.Clamp(scanDurationHours, 1, 950) : 0;
        // A failed vSphere renewal also ends the passes.
        for (var counter = 0; counter <= passes && !IsAuthenticationFailedBatchStopped(false); counter++)
        {
            if (counter > 0)
            {
                // Each pass after the first waits RealTimePassInterval before it starts.
                await Task.Delay(RealTimePassInterval, cancellationToken).ConfigureAwait(false);
            }
            var requests = new List<PerformanceRequestData>();
            foreach (var (type, id) in entities)
            {
                // A profile gives each entity type its own intervals, and none for a type it
                // lacks. Otherwise VMs and hosts get 20 seconds plus every historical interval in
                // ascending order, and datastores and datacenters only the historical ones.
                int[] intervals = profile is not null
                    ? profile.IntervalsByEntity.GetValueOrDefault(type) ?? []
                    : type is "VirtualMachine" or "HostSystem" ? [20, .. intervalLevels.Keys.Order()] : [.. intervalLevels.Keys.Order()];
                // After the first pass only the 20-second interval is read again.
                foreach (var interval in intervals.Where(interval => counter == 0 || interval == 20))
                {
                    var entityXml = $"<entity type=\"{type}\">{SecurityElement.Escape(id)}</entity>";
                    // File names carry type, id, interval and, after the first pass, the pass
                    // number, e.g. VirtualMachine_<id>_20_i3.xml. The 20-second read and any
                    // interval missing from the level map use level 4.
                    requests.Add(new PerformanceRequestData
                    {
                        XmlString = returnXMLrequest(VMwareXMLRequests.requestMetricsByInterval, sessionConfig, _serverConfig, entityXml, interval),
                        DirectoryPath = performanceDirectory,
                        Filename = $"{type}_{SafeFileName(id)}_{interval}{(counter > 0 ? "_i" + counter : "")}.xml",
                        GetPerformance = true,
                        Interval = interval,
                        EntityType = type,
                        EntityId = id,
                        Level = interval == 20 ? 4 : intervalLevels.GetValueOrDefault(interval, 4),
                        MetricsLevel = counterLevels,
                    });
                }
            }

            ReorderRequestsTwentyFirst(requests);
            var batch = new PerformanceFaultBatch("vSphere", BuildVspherePerformanceBatchName(scanIndex, counter));
            // The gate bounds the running requests to MaxThreads. It is awaited before Task.Run,
            // so scheduling pauses while every slot is busy, and each task releases it in its
            // finally.
            using var gate = new SemaphoreSlim(MaxThreads, MaxThreads);
            var running = new List<Task>();
            for (var index = 0; index < requests.Count; index++)
            {
                if (AuthStoppedScheduling(requests, index))
                {
                    break;
                }
                var requestData = requests[index];
                var scheduled = SchedulePerformanceRequest("QueryAvailablePerfMetric");
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                running.Add(Task.Run(async () =>
                {
                    try
                    {
                        MarkPerformanceRequestScheduled(scheduled);
                        await CollectPerformanceRequestAsync(client, sessionConfig, requestData, batch, samples, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }, cancellationToken));
            }
            // Every task of the pass finishes before its batch is completed; a faulted task
            // rethrows here.
            await Task.WhenAll(running).ConfigureAwait(false);
            CompletePerformanceFaultBatch(batch);
        }

        LogEmptyQueryPerfSummary();
        // The samples from all passes are written once, after the last pass.
        await WritePerformanceDataToFile(directory, samples).ConfigureAwait(false);
    }

    /// <summary>Lists the metrics of one entity at one interval, then reads them in chunks of at most 100 series.</summary>
    private async Task CollectPerformanceRequestAsync(HttpClient client, SessionConfig sessionConfig, PerformanceRequestData requestData, PerformanceFaultBatch batch,
        ConcurrentBag<Dictionary<string, object>> samples, CancellationToken cancellationToken)
    {
        // A stopped batch skips the request and counts it as skipped.
        if (batch.IsStopped)
        {
            batch.AddSkipped(1);
            return;
        }

        var scope = new PerformanceFaultScope(batch, requestData.EntityId!);
        // After a failed vSphere renewal the discovery request is not sent at all.
        var available = IsAuthenticationFailedBatchStopped(false)
            ? default
            : await SendCollectionRequestAsync(client, sessionConfig, requestData.XmlString, "Metric discovery: " + requestData.Filename, false, scope, 0, cancellationToken).ConfigureAwait(false);
        // A missing document ends this request. When the auth stop is the cause,
        // AuthStoppedDiscovery records it.
        if (available is not { Document: { } document })
        {
            if (IsAuthenticationFailedBatchStopped(false))
            {
                AuthStoppedDiscovery(requestData);
            }
            return;
        }

        XNamespace vim = Namespace;
        // Series with a zero or missing counter id are dropped, and the rest are filtered by
        // IsWantedCounter.
        var series = document.Descendants(vim + "returnval")
            .Select(metric => (counterId: (int?)metric.Element(vim + "counterId") ?? 0, instance: metric.Element(vim + "instance")?.Value ?? string.Empty))
            .Where(metric => metric.counterId > 0 && IsWantedCounter(metric.counterId, requestData))
            .ToList();
        // With no wanted series, no QueryPerf is sent for this entity and interval.
        if (series.Count == 0)
        {
            return;
        }

        var entityXml = $"<entity type=\"{requestData.EntityType}\">{SecurityElement.Escape(requestData.EntityId)}</entity>";
        var chunkIndex = 0;
        foreach (var chunk in ChunkSeries(series, MAX_PERF_SERIES_PER_QUERY))
        {
            // The first chunk keeps the request's file name and later chunks add _2, _3 and so on,
            // so three chunks give name.xml, name_2.xml and name_3.xml.
            var filename = chunkIndex++ == 0 ? requestData.Filename! : Path.GetFileNameWithoutExtension(requestData.Filename) + "_" + chunkIndex + ".xml";
            await QueryPerformanceAsync(client, sessionConfig, requestData, entityXml, chunk, filename, scope, samples, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>One QueryPerf; a reply refused for too many metrics is split in two halves (.p1/.p2).</summary>
    private async Task QueryPerformanceAsync(HttpClient client, SessionConfig sessionConfig, PerformanceRequestData requestData, string entityXml,
        List<(int counterId, string instance)> chunk, string filename, PerformanceFaultScope scope,
        ConcurrentBag<Dictionary<string, object>> samples, CancellationToken cancellationToken)
    {
        if (scope.Batch.IsStopped)
        {
            scope.Batch.AddSkipped(1);
            return;
        }

        // Each series becomes one metricId element, with its instance XML-escaped.
        var metrics = string.Concat(chunk.Select(metric => $"<metricId><counterId>{metric.counterId}</counterId><instance>{SecurityElement.Escape(metric.instance)}</instance></metricId>"));
        var request = returnXMLrequest(VMwareXMLRequests.requestPerformanceByEntity, sessionConfig, _serverConfig, entityXml, requestData.Interval, metrics);
        var reply = await SendCollectionRequestAsync(client, sessionConfig, request, filename, false, scope, chunk.Count, cancellationToken).ConfigureAwait(false);
        // A refused chunk is split in half, and the first half is queried first, recursively. For
        // example, 7 series split into 3 and 4. A single series that is still refused counts as a
        // failed request.
        if (reply.TooManyMetrics && chunk.Count > 1)
        {
            var (first, second) = ComputeSplitFileNames(filename);
            var half = chunk.Count / 2;
            await QueryPerformanceAsync(client, sessionConfig, requestData, entityXml, chunk[..half], first, scope, samples, cancellationToken).ConfigureAwait(false);
            await QueryPerformanceAsync(client, sessionConfig, requestData, entityXml, chunk[half..], second, scope, samples, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (reply.TooManyMetrics)
        {
            CollectionOutcome.Failed(filename);
        }
        if (reply.Document is null)
        {
            return;
        }
        await SaveReplyAsync(requestData.DirectoryPath, filename, reply.Soap!, cancellationToken).ConfigureAwait(false);
        // The interval is passed as invariant text, so the sample key does not depend on culture.
        UpdatePerformanceDataJson(reply.Soap!, samples, requestData.EntityId, requestData.Interval.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The counters a request keeps: the profile's for an Essential or Enhanced scan; at 20
    /// seconds the essential ones while that filter is on; otherwise those the interval's level
    /// stores.
    /// </summary>
    private bool IsWantedCounter(int counterId, PerformanceRequestData requestData)
    {
        // The profile flags take precedence over the interval, so Essential and Enhanced scans
        // keep only their catalog's ids, even at 20 seconds.
        if (_limitedScanActive)
        {
            return _limitedCounterIds.Contains(counterId);
        }
        if (_enhancedScanActive)
        {
            return _enhancedCounterIds.Contains(counterId);
        }
        if (requestData.Interval == 20)
        {
            // At 20 seconds every counter is kept, unless the filter constant and setting are both
            // on and essential ids were resolved; then only the essential ids are kept.
            return !(REALTIME_FILTER_TO_ESSENTIAL && RealtimeEssentialFilterEnabled && _limitedCounterIds.Count > 0) || _limitedCounterIds.Contains(counterId);
        }
        // A counter with no known level is kept. A known level is kept only at or below the
        // interval's level, so a level-3 counter is kept at level 4 but not at level 1.
        return !requestData.MetricsLevel.TryGetValue(counterId, out var level) || level <= requestData.Level;
    }

    /// <summary>
    /// Each invalid file name character becomes an underscore, so entity ids can be part of file
    /// names.
    /// </summary>
    private static string SafeFileName(string value) =>
        string.Concat(value.Select(character => InvalidFileNameChars.Contains(character) ? '_' : character));

    /// <summary>
    /// The vSAN pass for the clusters with vSAN on: health, space, configuration, witnesses and
    /// hourly performance windows per entity family, then the window probe and coverage diagnostics.
    /// </summary>
    private async Task CollectVsanAsync(HttpClient client, string host, int port, string directory, Dictionary<string, List<XDocument>> inventory, CancellationToken cancellationToken)
    {
        XNamespace vim = Namespace;
        // Each cluster's name and vSAN state come from its propSet entries. A cluster has vSAN
        // when any enabled element under configurationEx's vsanConfigInfo reads true.
        var clusters = ObjectsOf(inventory, "ClusterVsanEnabled", "ClusterComputeResource")
            .Select(objects => (
                Id: objects.Element(vim + "obj")!.Value.Trim(),
                Name: objects.Elements(vim + "propSet").FirstOrDefault(set => set.Element(vim + "name")?.Value == "name")?.Element(vim + "val")?.Value ?? string.Empty,
                HasVsan: objects.Elements(vim + "propSet").FirstOrDefault(set => set.Element(vim + "name")?.Value == "configurationEx")
                    ?.Descendants(vim + "vsanConfigInfo").Elements(vim + "enabled").Any(enabled => enabled.Value.Trim() == "true") == true))
            .ToList();
        var vsanClusters = clusters.Where(cluster => cluster.HasVsan).ToList();
        // With no vSAN cluster nothing is sent, not even the version refresh.
        if (vsanClusters.Count == 0)
        {
            return;
        }

        // The vSAN version is re-read through the collection client. An empty version ends the
        // pass, since the templates take it as their vSAN version argument.
        await CollectionHttpClient!.InitializeComponents(ComponentInitializationOptions.RefreshVsanVersion).ConfigureAwait(false);
        RecordVsanVersionOutcome(true, _serverConfig.VsanVersion);
        if (string.IsNullOrWhiteSpace(_serverConfig.VsanVersion))
        {
            return;
        }

        // The vSAN endpoint is built as HTTPS on the scan's host and port.
        var vsanUrl = new UriBuilder(Uri.UriSchemeHttps, host, port, VsanEndpointPath).Uri.ToString();
        // A separate session object with a copied cookie. A renewal copies the new credentials
        // into it.
        var vsanSession = new SessionConfig(SessionConfig.SessionId, vsanUrl, new Cookie(SessionConfig.SessionCookie.Name, SessionConfig.SessionCookie.Value)) { VsanVersion = _serverConfig.VsanVersion };
        var vsanDirectory = Path.Combine(directory, VSAN_PERFORMANCE_DIRECTORY);
        var windowEnd = DateTime.UtcNow;
        // The window end is truncated to the whole UTC hour, so 14:37 becomes 14:00 and every
        // family's windows line up.
        windowEnd = new DateTime(windowEnd.Year, windowEnd.Month, windowEnd.Day, windowEnd.Hour, 0, 0, DateTimeKind.Utc);

        var supported = await SendCollectionRequestAsync(client, vsanSession, returnXMLrequest(VMwareXMLRequests.requestVsanPerformanceManager, vsanSession, _serverConfig),
            "VsanPerformanceManager.xml", true, null, 0, cancellationToken).ConfigureAwait(false);
        if (supported.Document is not null)
        {
            await SaveReplyAsync(directory, "VsanPerformanceManager.xml", supported.Soap!, cancellationToken).ConfigureAwait(false);
        }
        // Families are the name elements of the manager reply that appear in
        // ValidVsanEntityPrefixes, with duplicates removed. No reply means no families.
        var families = supported.Document?.Descendants().Where(element => element.Name.LocalName == "name").Select(element => element.Value.Trim())
            .Where(ValidVsanEntityPrefixes.Contains).Distinct(StringComparer.Ordinal).ToList() ?? [];

        // The active flag is cleared in the finally even when a cluster's requests throw.
        Interlocked.Exchange(ref _vsanPerformanceCollectionActive, 1);
        try
        {
            foreach (var cluster in vsanClusters)
            {
                foreach (var (name, template) in new[]
                {
                    ("VsanVcClusterHealthSystem", VMwareXMLRequests.requestVsanVcClusterHealthSystem),
                    ("VsanSpaceReportSystem", VMwareXMLRequests.requestVsanSpaceReportSystem),
                    ("VsanVcClusterConfigSystem", VMwareXMLRequests.requestVsanVcClusterConfigSystem),
                    ("VimClusterVsanVcStretchedClusterSystem", VMwareXMLRequests.requestVimClusterVsanVcStretchedClusterSystem),
                })
                {
                    // The per-cluster reads are sent one after another, and each file carries the
                    // cluster id and the suffix _1.
                    var filename = $"{name}_{SafeFileName(cluster.Id)}_1.xml";
                    var reply = await SendCollectionRequestAsync(client, vsanSession, returnXMLrequest(template, vsanSession, _serverConfig, cluster: cluster.Id),
                        filename, true, null, 0, cancellationToken).ConfigureAwait(false);
                    if (reply.Document is not null)
                    {
                        await SaveReplyAsync(directory, filename, reply.Soap!, cancellationToken).ConfigureAwait(false);
                    }
                }

                // The families of one cluster run in parallel up to MaxThreads, while clusters run
                // one after another.
                using var gate = new SemaphoreSlim(MaxThreads, MaxThreads);
                var running = families.Select(async family =>
                {
                    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await CollectVsanFamilyAsync(client, vsanSession, vsanDirectory, cluster.Id, family, windowEnd, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }).ToList();
                await Task.WhenAll(running).ConfigureAwait(false);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _vsanPerformanceCollectionActive, 0);
        }

        // The window probes and the coverage check get every cluster, including those without
        // vSAN.
        var clusterList = clusters.Select(cluster => (cluster.Id, cluster.Name, cluster.HasVsan)).ToList();
        await RunVsanWindowProbesAsync(client, vsanSession, _serverConfig, clusterList.Select(cluster => (cluster.Id, cluster.Name, cluster.HasVsan)), vsanDirectory, windowEnd, cancellationToken).ConfigureAwait(false);
        ObserveVsanHealthAndCoverage(directory, vsanDirectory, clusterList, cancellationToken);
    }

    /// <summary>The hourly windows of one vSAN entity family on one cluster, newest first.</summary>
    private async Task CollectVsanFamilyAsync(HttpClient client, SessionConfig vsanSession, string vsanDirectory, string clusterId, string family, DateTime windowEnd, CancellationToken cancellationToken)
    {
        // Window 1 ends at windowEnd and each later window ends an hour earlier, so with 168 hours
        // the oldest window starts a week before windowEnd.
        var batch = CreateVsanFaultBatch(clusterId, family + ":*");
        for (var window = 1; window <= VsanPerformanceHours; window++)
        {
            // The count includes this window, so a stop at window 5 of 168 skips 164.
            var remaining = VsanPerformanceHours - window + 1;
            if (batch.IsStopped || IsAuthenticationFailedBatchStopped(true))
            {
                batch.AddSkipped(remaining);
                break;
            }

            // Each window covers the hour before its end, e.g. window 2 covers windowEnd-2h to
            // windowEnd-1h.
            var end = windowEnd.AddHours(1 - window);
            var request = returnXMLrequest(VMwareXMLRequests.requestVsanPerformanceEntity, vsanSession, _serverConfig, string.Empty, 0, null, clusterId, family,
                end.AddHours(-1).ToString("o", CultureInfo.InvariantCulture), end.ToString("o", CultureInfo.InvariantCulture));
            var filename = $"{family}_{SafeFileName(clusterId)}_{window}_1.xml";
            MarkPerformanceRequestScheduled(SchedulePerformanceRequest("VsanPerfQueryPerf"));
            var reply = await SendCollectionRequestAsync(client, vsanSession, request, filename, true, new PerformanceFaultScope(batch, clusterId), 0, cancellationToken).ConfigureAwait(false);
            if (reply.Document is not null)
            {
                await SaveReplyAsync(vsanDirectory, filename, reply.Soap!, cancellationToken).ConfigureAwait(false);
                VsanDiagnostics.RecordWindowSaved(clusterId, family);
                continue;
            }

            // A known gap or an unmonitored PMem family answers the same for every window.
            if (VsanDiagnostics.SkipRemainingExpectedGapWindows(clusterId, family, remaining - 1)
                || VsanDiagnostics.SkipRemainingPmemWindows(clusterId, family, remaining - 1))
            {
                // The helpers get the number of windows left after this one and end the loop when
                // the rest would answer the same.
                break;
            }
        }
        // The batch is completed whether the loop ran every window, stopped or broke early.
        CompletePerformanceFaultBatch(batch);
    }

    /// <summary>Reads the vSAN API version from the service version document; null when there is none.</summary>
    private async Task<string?> GetVsanVersion(HttpClient? client, string sdkUrl, CancellationToken cancellationToken)
    {
        if (client is null)
        {
            return null;
        }
        try
        {
            // The version document sits beside the SDK URL, which has any trailing slash trimmed
            // first.
            using var request = new HttpRequestMessage(HttpMethod.Get, sdkUrl.TrimEnd('/') + "/vsanServiceVersions.xml");
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A SOAP fault is checked before the status code.
            ThrowIfVsanDetectionSoapFault(response, text);
            response.EnsureSuccessStatusCode();
            var namespaces = XDocument.Parse(text).Descendants().Where(element => element.Name.LocalName == "namespace").ToList();
            // Prefers the namespace named urn:vsan and otherwise takes the first one listed. A
            // missing namespace or version gives null.
            var vsan = namespaces.FirstOrDefault(element => element.Elements().Any(child => child.Name.LocalName == "name" && child.Value.Trim() == "urn:vsan"))
                ?? namespaces.FirstOrDefault();
            return vsan?.Elements().FirstOrDefault(child => child.Name.LocalName == "version")?.Value.Trim();
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any failure other than a cancel of this token is logged and reported as no version.
            _logger.LogWarning("VMware: The vSAN version could not be read. ExceptionType={ExceptionType} ScanId={ScanId}", exception.GetType().Name, _vmwareDiagnosticScanId);
            return null;
        }
    }

    /// <summary>Signs in again through the plain Login request with the held account, without the authenticator.</summary>
    private async Task<bool> AuthenticateAsync(ComponentInitializationOptions options)
    {
        // Renewal needs both the held account and the collection client; without either it returns
        // false.
        if (_reauthenticationContext is not { } context || CollectionHttpClient is null)
        {
            return false;
        }
        // The session manager, user name and password are XML-escaped into the Login body. The
        // password leaves the SecureString only for this string.
        var body = string.Format(CultureInfo.InvariantCulture, VMwareXMLRequests.requestAuthenticate, Namespace,
            SecurityElement.Escape(_serverConfig.SessionManager), SecurityElement.Escape(context.Username),
            SecurityElement.Escape(SecureStringHelper.ConvertToString(context.Password)));
        using var request = NewSoapRequest(context.SessionConfig.Url, body, Namespace, SessionConfig);
        request.Options.Set(ModuleHttpRegistrationExtensions.SendOnceRequestOption, true);
        using var response = await CollectionHttpClient.Client.SendAsync(request).ConfigureAwait(false);
        var soap = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var key = LoadProbeXml(soap)?.Descendants(XName.Get("key", Namespace)).FirstOrDefault()?.Value.Trim();
        // Takes the vmware_soap_session Set-Cookie header, cut at the first semicolon, so only
        // name=value is kept.
        var cookie = response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.FirstOrDefault(value => value.StartsWith("vmware_soap_session", StringComparison.OrdinalIgnoreCase))?.Split(';')[0]
            : null;
        // Success needs a 2xx status, a session key and a cookie with text before the '='.
        if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(key) || cookie?.IndexOf('=') is not > 0)
        {
            return false;
        }
        // The shared SessionConfig is updated in place, then the components are re-read with the
        // given options.
        SessionConfig.Url = context.SessionConfig.Url;
        SessionConfig.SessionId = key;
        // The cookie splits at the first '=', so "a=b=c" gives name a and value b=c.
        SessionConfig.SessionCookie = new Cookie(cookie[..cookie.IndexOf('=')], cookie[(cookie.IndexOf('=') + 1)..]);
        await CollectionHttpClient.InitializeComponents(options).ConfigureAwait(false);
        return true;
    }

    /// <summary>Ends the vCenter session the collection runs on, once.</summary>
    private async Task LogOffAsync(HttpClient client, CancellationToken cancellationToken)
    {
        // The held session is swapped to null atomically, so of the sign-out calls in a run only
        // the first sends anything.
        if (Interlocked.Exchange(ref _authSession, null) is null)
        {
            return;
        }
        try
        {
            var body = string.Format(CultureInfo.InvariantCulture, VMwareXMLRequests.requestLogOff, Namespace, SecurityElement.Escape(_serverConfig.SessionManager));
            // Falls back to the held account's URL when SessionConfig has none.
            using var request = NewSoapRequest(SessionConfig.Url.Length > 0 ? SessionConfig.Url : _reauthenticationContext?.SessionConfig.Url ?? string.Empty, body);
            request.Options.Set(ModuleHttpRegistrationExtensions.SendOnceRequestOption, true);
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Sign-out is capped by ExpiredSessionLogoutTimeout even when no caller token is
            // given.
            bounded.CancelAfter(ExpiredSessionLogoutTimeout);
            using var response = await client.SendAsync(request, bounded.Token).ConfigureAwait(false);
            _logger.LogInformation("VMware: Signed out. HttpStatus={HttpStatus} ScanId={ScanId}", (int)response.StatusCode, _vmwareDiagnosticScanId);
        }
        catch (Exception exception)
        {
            // Failures are logged at debug level and swallowed, so sign-out never changes the
            // scan's result or replaces an exception from the scan.
            _logger.LogDebug("VMware: Sign-out failed (ignored). ExceptionType={ExceptionType}", exception.GetType().Name);
        }
    }

    public void Dispose()
    {
        // The disposed flag makes a second Dispose do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _reauthenticationContext?.Dispose();
        _performanceTelemetry?.Dispose();
        _authGate.Dispose();
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        // Signs out first, but only while the collection client exists and the object is not yet
        // disposed.
        if (CollectionHttpClient is { } collection && Volatile.Read(ref _disposed) == 0)
        {
            await LogOffAsync(collection.Client, CancellationToken.None).ConfigureAwait(false);
        }
        Dispose();
    }

    /// <summary>The account held for renewing an expired session; the password stays in a SecureString.</summary>
    internal sealed class VmwareReauthenticationContext : IDisposable
    {
        /// <summary>
        /// The password is copied character by character into a read-only SecureString, which
        /// Dispose releases.
        /// </summary>
        internal VmwareReauthenticationContext(string host, int port, string username, string password, SessionConfig sessionConfig)
        {
            Host = host;
            Port = port;
            Username = username;
            SessionConfig = sessionConfig;
            Password = new SecureString();
            foreach (var character in password)
            {
                Password.AppendChar(character);
            }
            Password.MakeReadOnly();
        }

        internal string Host { get; }
        internal int Port { get; }
        internal string Username { get; }
        internal SecureString Password { get; }
        /// <summary>
        /// The scan's session, whose URL the renewal signs in to.
        /// </summary>
        internal SessionConfig SessionConfig { get; }

        public void Dispose() => Password.Dispose();
    }

    /// <summary>The module client of one collection and what it re-reads when the session is renewed.</summary>
    private sealed class VmwareCollectionHttpClient(VMware owner, HttpClient client)
    {
        internal HttpClient Client => client;

        internal async Task InitializeComponents(ComponentInitializationOptions options)
        {
            // Only the vSAN version refresh is handled, and only while an account is held. The new
            // version, or empty when there is none, goes to both the server config and the shared
            // session.
            if (options.HasFlag(ComponentInitializationOptions.RefreshVsanVersion) && owner._reauthenticationContext is { } context)
            {
                var version = await owner.GetVsanVersion(client, context.SessionConfig.Url, CancellationToken.None).ConfigureAwait(false);
                owner._serverConfig.VsanVersion = version ?? string.Empty;
                owner.SessionConfig.VsanVersion = version ?? string.Empty;
            }
        }
    }
}
