using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using TeldeVia.Core.Models.Storage;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// Collects one Dell ECS appliance read-only over its management REST API.
///
/// A failed read never stops the scan: the rest of the material is still worth having, and the
/// read is recorded as a gap with its reason and a fix. A stop (for example a refused sign-in)
/// ends the scan; everything saved before it stays on disk.
/// </summary>
internal sealed partial class EcsManagement
{
    public EcsManagement(
        ILogger<EcsManagement> logger,
        Func<string, int, CancellationToken, Task<bool>>? s3Probe = null)
    {
        _logger = logger;
        _s3Probe = s3Probe ?? TcpAnswersAsync;
        _coverage = [];
        Limits = EcsLimits.Default;
        OtherSites = EcsConstants.OtherSitesFromEnvironment();
        ProgressInterval = EcsConstants.ProgressInterval;
        AccountAccess = EcsAccountAccess.EnabledFromEnvironment();
        UtcNow = () => DateTimeOffset.UtcNow;
    }

    /// <summary>Thresholds and caps; <see cref="EcsLimits.Default"/> unless set.</summary>
    internal EcsLimits Limits { get; init; }

    /// <summary>
    /// Whether to collect the other sites.
    /// </summary>
    internal bool OtherSites { get; init; }

    /// <summary>
    /// Opens an EcsClient against another site's management API. Null means no other site is
    /// collected, even when OtherSites is true.
    /// </summary>
    internal Func<string, int, EcsRequestLog, EcsClient>? SiteClient { get; init; }

    /// <summary>
    /// Called as each area is read so the collector can show progress without depending on Serilog.
    /// </summary>
    internal Action<string, int, int>? Progress { get; init; }

    /// <summary>Interval for progress updates during a scan; EcsConstants.ProgressInterval by default.</summary>
    internal TimeSpan ProgressInterval { get; init; }

    /// <summary>Whether the signed-in account's access is read and written to its own file; taken
    /// from the environment by default.</summary>
    internal bool AccountAccess { get; init; }

    /// <summary>
    /// Runs the scan; collected evidence is written under <paramref name="directory"/> as it is
    /// read, so evidence captured before a stop stays on disk.
    /// </summary>
    internal async Task<EcsManifest> RunAsync(
        EcsClient client,
        EcsRequestLog requestLog,
        string host,
        int port,
        string username,
        string password,
        string directory,
        Action? onSignedIn,
        CancellationToken ct,
        EcsScanType scanType = EcsScanType.Quick)
    {
        // Written before anything is read, so evidence captured before a stop is on disk; saved
        // data is never discarded when a read later stops the import.
        Directory.CreateDirectory(directory);

        var manifest = new EcsManifest
        {
            ScanType = scanType.ToString(),
            Host = host,
            Port = port,
            Username = username,
            StartedUtc = DateTimeOffset.UtcNow
        };
        var checks = new List<EcsAccessPreflight.Check>();
        _checks = checks;
        EcsAccountAccess.Summary? account = null;
        var clock = Stopwatch.StartNew();

        try
        {
            // Everything below uses this one client, so every read reuses the session created here
            // instead of signing in again for each read.
            try
            {
                // Must come first: every read below needs the session, and a stop here skips
                // straight to the finally block with nothing read.
                await SignInAsync(client, host, port, username, password, manifest, checks, ct).ConfigureAwait(false);
            }
            catch (EcsStopException ex)
            {
                // Names the port the session actually settled on when one exists; otherwise it
                // names the port that was requested.
                throw EcsAccessPreflight.WithBrowserStep(ex, host, client.HasSession ? client.Port : port);
            }

            _logger.LogInformation("Dell ECS: signed in to {Host}:{Port} as {Username} with {SignInMethod} after {SignInAttempts} attempts",
                host, client.Port, username, manifest.SignIn.Method, manifest.SignIn.Attempts.Count);
            onSignedIn?.Invoke();

            // Read in a fixed order: system identity, roles and capacity first, then
            // contents, replication, configuration, identity and history.
            Progress?.Invoke("Reading configuration and capacity", 0, 0);
            var namespaces = await ReadSystemAsync(client, directory, manifest, checks, ct).ConfigureAwait(false);
            _logger.LogInformation("Dell ECS: system read: version {SoftwareVersion} (node versions {NodeVersions}), licensed {LicenseModels}, roles {Roles}, {NodeCount} nodes, {VdcCount} VDCs, {StoragePoolCount} storage pools, {NamespaceCount} namespaces (list complete: {NamespaceListComplete}), {ProvisionedGb} GB provisioned, {FreeGb} GB free",
                manifest.SoftwareVersion, string.Join(',', manifest.NodeVersions), string.Join(',', manifest.LicenseModels), string.Join(',', manifest.Roles), manifest.NodeCount, manifest.VdcCount, manifest.StoragePoolCount, manifest.NamespaceCount, manifest.NamespaceListComplete, manifest.TotalProvisionedGb, manifest.TotalFreeGb);

            if (AccountAccess)
            {
                account = await ReadAccountAccessAsync(client, directory, manifest, username, ct).ConfigureAwait(false);
            }

            // manifest.Limits is set only for Standard scans, because only they apply the caps.
            // The order of reads follows the progress labels, and the other sites are read before
            // performance history.
            if (scanType == EcsScanType.Standard)
            {
                manifest.Limits = Limits;
                await ReadConfigurationAsync(client, directory, manifest, namespaces, ct).ConfigureAwait(false);
                await ReadHealthAndMeteringAsync(client, directory, manifest, ct).ConfigureAwait(false);
                Progress?.Invoke("Reading node, disk, pool and replication detail", 0, 0);
                await ReadDetailAsync(client, directory, manifest, ct).ConfigureAwait(false);
                Progress?.Invoke("Reading configuration and identity", 0, 0);
                await CollectConfigurationAndIdentityAsync(client, username, directory, manifest, ct).ConfigureAwait(false);
                await ReadItemDetailAsync(client, directory, manifest, ct).ConfigureAwait(false);
                Progress?.Invoke("Reading audit events", 0, 0);
                await ReadAuditEventsAsync(client, directory, manifest, ct).ConfigureAwait(false);
                // Everything connected with this ECS.
                Progress?.Invoke("Reading the other sites", 0, 0);
                await ReadSitesAsync(directory, manifest, username, password, ct).ConfigureAwait(false);
                // The active site's performance history.
                Progress?.Invoke("Reading performance history", 0, 0);
                await ReadPerformanceAsync(client, directory, manifest, ct).ConfigureAwait(false);
            }
            else if (manifest.NamespaceListComplete == false)
            {
                // The Quick check reads only the first page of namespaces: expected, not worth a
                // gap of its own in the import log.
                _logger.Log(EcsConstants.VerboseLevel, "Dell ECS: cap: the Quick check read the first page of namespaces ({NamespaceCount}); further pages were not read", manifest.NamespaceCount);
            }

            // The other sites are recorded as not read for every scan type except Standard, so the
            // manifest always has a Sites entry explaining their absence.
            if (scanType != EcsScanType.Standard)
            {
                NoteSites(manifest, "a Quick check reads only the site given; a Standard scan reads the other sites");
            }

            // Checks whether the object service answers, without reading or writing object data.
            await ProbeS3Async(host, manifest, ct).ConfigureAwait(false);

            // Any gap, including one added later by a failed evidence save, downgrades the
            // outcome. SaveEvidenceAsync therefore checks for "completed" again.
            manifest.Outcome = manifest.Gaps.Count == 0 ? "completed" : "completed_with_warnings";
            return manifest;
        }
        catch (EcsStopException exception)
        {
            // For example, EcsStop.WrongCredentials becomes "stopped_wrongcredentials", because
            // the enum name is lowercased without separators.
            manifest.Outcome = "stopped_" + exception.Reason.ToString().ToLowerInvariant();
            throw;
        }
        catch (OperationCanceledException)
        {
            manifest.Outcome = "canceled";
            throw;
        }
        finally
        {
            // Always try to end the session, even when the scan stopped.
            await client.LogoutAsync().ConfigureAwait(false);
            manifest.FinishedUtc = DateTimeOffset.UtcNow;
            // The tallies are read here, after every read has finished, because the counters are
            // updated with Interlocked by concurrent reads.
            manifest.RequestCount = requestLog.Entries.Count;
            manifest.SignIn.ReLogins = client.ReLogins;
            manifest.ScanFolderBytes = Interlocked.Read(ref _bytesWritten);
            manifest.OptionalReadsFailed = Volatile.Read(ref _optionalFailed);
            manifest.EndpointCoverage = EcsCoverage.Summary(_coverage);
            // Each evidence file is saved on its own, so one that cannot be written does not
            // prevent the rest and the manifest from being written; a disk or permission error
            // is recorded as a gap instead of stopping the import.
            await SaveEvidenceAsync("request log", () => requestLog.WriteAsync(directory, CancellationToken.None), manifest).ConfigureAwait(false);
            await SaveEvidenceAsync("access checks", () => EcsAccessPreflight.WriteAsync(directory, checks, manifest.Gaps, CancellationToken.None), manifest).ConfigureAwait(false);
            await SaveEvidenceAsync("endpoint coverage", () => EcsCoverage.WriteAsync(directory, _coverage, CancellationToken.None), manifest).ConfigureAwait(false);
            if (AccountAccess)
            {
                // An account file is written even when the access read never ran, with the reason
                // taken from the outcome and whether sign-in succeeded.
                await WriteAccountAccessAsync(directory, account
                    ?? EcsAccountAccess.NotRead(username, manifest.SignIn.Method != null, manifest.Outcome)).ConfigureAwait(false);
            }
            // The manifest is saved last so it includes any gap added by a failed save of the
            // other evidence files. A failed manifest save is only logged.
            await SaveEvidenceAsync("manifest", () => manifest.WriteAsync(directory, CancellationToken.None), manifest).ConfigureAwait(false);
            LogEnd(host, manifest, requestLog, clock.Elapsed);
        }
    }

    private void LogEnd(string host, EcsManifest manifest, EcsRequestLog requestLog, TimeSpan elapsed)
    {
        // The log is capped at MaxGapsLogged lines, while the manifest keeps every gap. A
        // namespace's name is never logged, only noted as being in manifest.json.
        for (var i = 0; i < manifest.Gaps.Count && i < MaxGapsLogged; i++)
        {
            var gap = manifest.Gaps[i];
            _logger.LogWarning("Dell ECS: gap {Index} of {GapCount}: {Area}, {Reason}{Scope}. Fix: {Fix}",
                i + 1, manifest.Gaps.Count, gap.Area, gap.Reason, gap.Namespace == null ? string.Empty : " (in one namespace; its name is in manifest.json)", gap.Fix);
        }

        if (manifest.Gaps.Count > MaxGapsLogged)
        {
            _logger.LogWarning("Dell ECS: cap: {More} more gaps are listed in manifest.json, not here", manifest.Gaps.Count - MaxGapsLogged);
        }

        var skipped = manifest.EndpointCoverage.GetValueOrDefault("skipped");
        if (skipped > 0)
        {
            _logger.Log(EcsConstants.VerboseLevel, "Dell ECS: cap: ECS stopped answering after {MaxReadsWithoutAnswer} reads in a row got no answer; {Skipped} reads were not sent", EcsConstants.MaxReadsWithoutAnswer, skipped);
        }

        // The wider-collection tallies.
        if (manifest.ScanType == EcsScanType.Standard.ToString())
        {
            _logger.LogInformation("Dell ECS wider collection: {BucketDetailRead} buckets and {ObjectUserDetailRead} object users read in detail, {AuditEventCount} audit events (complete: {AuditEventCountComplete}), performance {PerformanceStatus}{PerformanceReason} ({PerformanceDays} days with data), {SiteCount} other sites ({SitesCollected} collected), {LeftOutCount} caps applied, {ScanFolderBytes} bytes written",
                manifest.BucketDetailRead, manifest.ObjectUserDetailRead, manifest.AuditEventCount, manifest.AuditEventCountComplete, manifest.Performance?.Status ?? "not_read", manifest.Performance?.Reason is { } reason ? " (" + reason + ")" : string.Empty, manifest.Performance?.Databases.Sum(db => db.DaysWithData) ?? 0, manifest.Sites.Count, manifest.Sites.Count(site => site.Status == "collected"), manifest.LeftOut.Count, manifest.ScanFolderBytes);
        }

        var requests = requestLog.Entries;
        // A request counts as failed when its outcome does not begin with '2', which covers
        // non-2xx codes and named transport outcomes.
        var failedRequests = requests.Count(entry => !entry.Outcome.StartsWith('2'));
        _logger.LogInformation("Dell ECS {ScanType} of {Host}: outcome {Outcome} in {Seconds:F1}s, signed in with {SignInMethod} on port {SignInPort} ({SignInAttempts} attempts, {ReLogins} re-logins), version {SoftwareVersion}, {NodeCount} nodes, {VdcCount} VDCs, {StoragePoolCount} storage pools, {NamespaceCount} namespaces, {ReplicationGroupCount} replication groups, {BucketCount} buckets, {ObjectUserCount} object users, metering {MeteredSizeGb} GB in {MeteredObjects} objects, {AlertCount} alerts, {GapCount} gaps, {RequestCount} requests ({FailedRequests} failed), endpoints: {Collected} collected, " +
                "{NotInThisVersion} not in this version, {NotPermitted} not permitted for this role, {FailedEndpoints} failed, {SkippedEndpoints} skipped, {SecretValuesRemoved} secret values removed",
            manifest.ScanType, host, manifest.Outcome, elapsed.TotalSeconds, manifest.SignIn.Method ?? "nothing", manifest.SignIn.Port, manifest.SignIn.Attempts.Count, manifest.SignIn.ReLogins, manifest.SoftwareVersion, manifest.NodeCount, manifest.VdcCount, manifest.StoragePoolCount, manifest.NamespaceCount, manifest.ReplicationGroupCount, manifest.BucketCount, manifest.ObjectUserCount, manifest.MeteredSizeGb, manifest.MeteredObjects, manifest.AlertCount, manifest.Gaps.Count, requests.Count, failedRequests, manifest.EndpointCoverage.GetValueOrDefault("collected"), manifest.EndpointCoverage.GetValueOrDefault("not_in_this_version"), manifest.EndpointCoverage.GetValueOrDefault("not_permitted_for_this_role"), manifest.EndpointCoverage.GetValueOrDefault("failed"), skipped, manifest.SecretValuesRemoved);
    }

    /// <summary>Saves one evidence file, logging and recording a gap when the disk is full or
    /// the folder cannot be written instead of stopping the import over evidence it could
    /// write later.</summary>
    private async Task SaveEvidenceAsync(string name, Func<Task> write, EcsManifest manifest)
    {
        try
        {
            // Only disk and permission errors are absorbed. Any other exception still propagates
            // out of the finally block and replaces the original one.
            await write().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Dell ECS: the {Evidence} file could not be saved: {ErrorType}", name, ex.GetType().Name);
            manifest.Gaps.Add(new EcsAccessPreflight.Gap(name, "file_save",
                "TeldeVia could not save the " + name + " file in the scan folder. Check that the disk has free space and that no other program holds the folder open, then run the scan again.", null, null));
            if (manifest.Outcome == "completed")
            {
                manifest.Outcome = "completed_with_warnings";
            }
        }
    }

    // ----- Sign-in -----

    /// <summary>
    /// Tries the sign-in on the chosen port first, then on the fallback ports. A refused user name
    /// or password, or a refusal after a session exists, is never retried somewhere else: another
    /// port gives the same answer.
    /// </summary>
    private async Task SignInAsync(EcsClient client, string host, int port, string username, string password, EcsManifest manifest, List<EcsAccessPreflight.Check> checks, CancellationToken ct)
    {
        if (username.Contains('\\', StringComparison.Ordinal))
        {
            // ECS's login API expects the plain user name, so the DOMAIN\ form is never sent.
            // Nothing is sent, and the message carries no password.
            _logger.LogWarning("Dell ECS: the user name is in the DOMAIN\\user form, which ECS refuses; nothing was sent");
            throw EcsAccessPreflight.DomainUserForm();
        }

        // The chosen port always comes first and is never repeated, because it is filtered out of
        // the fallbacks. With port 4443 and fallbacks {443, 4443} the order is 4443, 443.
        var ports = new List<int> { port };
        ports.AddRange(EcsConstants.FallbackPorts.Where(other => other != port));

        EcsStopException? first = null;
        var notFound = new List<int>();
        var otherAnswer = false;

        foreach (var candidate in ports)
        {
            var (stop, outcome) = await TrySignInAsync(client, host, candidate, username, password, manifest, checks, ct).ConfigureAwait(false);
            if (stop == null)
            {
                manifest.SignIn.Method = EcsClient.Describe(EcsSignInMethod.Login);
                manifest.SignIn.Port = candidate;
                _signInMethod = EcsSignInMethod.Login;
                return;
            }

            // A refusal of the name or the password is never repeated on another port: the appliance
            // refused it. A refusal after a session exists is the second case.
            if (stop.Reason is EcsStop.WrongCredentials || client.HasSession
                || (candidate == port && stop.Reason == EcsStop.Certificate))
            {
                // Names the port when the refusal came from another port than the chosen one.
                throw candidate == port ? stop : FromPort(stop, candidate);
            }

            if (outcome == "not_found")
            {
                notFound.Add(candidate);
            }
            else if (outcome.StartsWith("http_", StringComparison.Ordinal) || outcome is "no_token" or "permission_denied")
            {
                otherAnswer = true;
            }

            // Keeps the first stop, which is the answer from the chosen port, as the one reported;
            // later ports only add the port list.
            first ??= stop;
        }

        // Only a 404 on every port that answered points to another API layout. Any other HTTP
        // answer, a missing token or a refused permission means the standard path exists, so the
        // 1.x paths are not tried.
        if (notFound.Count > 0 && !otherAnswer)
        {
            // The appliance answered 404 at every sign-in path, so it may serve its management API
            // at the ObjectScale 1.x paths instead.
            var listeningPort = notFound[0];
            // Both 1.x methods go only to the first port that answered 404, since that port was
            // listening; a port that gave no answer is not worth a second pass.
            foreach (var method in new[] { EcsSignInMethod.MgmtLogin, EcsSignInMethod.MgmtAuthLogin })
            {
                var (stop, _) = await TrySignInAsync(client, host, listeningPort, username, password, manifest, checks, ct, method).ConfigureAwait(false);
                if (stop == null)
                {
                    manifest.SignIn.Method = EcsClient.Describe(method);
                    manifest.SignIn.Port = listeningPort;
                    _signInMethod = method;
                    return;
                }

                if (stop.Reason is EcsStop.WrongCredentials || client.HasSession)
                {
                    throw listeningPort == port ? stop : FromPort(stop, listeningPort);
                }
            }

            // Keeps the original reason but appends the 1.x paths to the message, so the stop
            // shows that both sign-in families were refused on that port.
            first = new EcsStopException(first!.Reason, $"{first.Message} The ObjectScale 1.x sign-ins (GET /mgmt/login, POST /mgmt/auth/login) were tried on port {listeningPort} too.", first.InnerException);
        }

        // Reports the first failure, naming the fallback ports also tried; the chosen port is left
        // out because the message already names it. first is set here because every port either
        // returned or stopped.
        throw EcsAccessPreflight.AlsoTried(first!, ports.ToArray()[1..]);
    }

    private static EcsStopException FromPort(EcsStopException stop, int port)
    {
        var naming = stop.Reason == EcsStop.WrongCredentials ? "The refusal" : "This answer";
        return new EcsStopException(stop.Reason, $"{stop.Message} {naming} came from port {port}.", stop.InnerException);
    }

    /// <summary>Returns the stop (null when signed in) and the outcome as recorded.</summary>
    private async Task<(EcsStopException? Stop, string Outcome)> TrySignInAsync(
        EcsClient client, string host, int port, string username, string password,
        EcsManifest manifest, List<EcsAccessPreflight.Check> checks, CancellationToken ct, EcsSignInMethod method = EcsSignInMethod.Login)
    {
        var signInMethod = EcsClient.Describe(method);
        var clock = Stopwatch.StartNew();
        EcsStopException? stop;
        string outcome;
        try
        {
            var response = await client.LoginAsync(username, password, ct, port, method).ConfigureAwait(false);
            checks.Add(new EcsAccessPreflight.Check("Sign-in", response.Method, response.Path, EcsAccessPreflight.Status(response.Status)));
            // A session, not the HTTP status, decides success: a 2xx answer without a token is
            // recorded as "no_token" and still stops.
            stop = client.HasSession ? null : EcsAccessPreflight.StopForLoginAnswer(response, host, port);
            outcome = client.HasSession ? "ok" : response.IsSuccess ? "no_token" : EcsAccessPreflight.Status(response.Status);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            stop = EcsAccessPreflight.StopForTransport(ex, host, port);
            outcome = stop.Reason.ToString().ToLowerInvariant();
        }

        // Every attempt is recorded, including failed ones, so the manifest shows the whole port
        // and method sequence tried.
        manifest.SignIn.Attempts.Add(new EcsManifest.SignInAttempt(signInMethod, port, outcome));
        _logger.Log(EcsConstants.VerboseLevel, "Dell ECS: sign-in attempt {SignInAttempt}: {SignInMethod} on port {Port}: {SignInOutcome} in {Milliseconds} ms",
            manifest.SignIn.Attempts.Count, signInMethod, port, outcome, clock.ElapsedMilliseconds);
        return (stop, outcome);
    }

    private async Task<JsonElement?> ReadSystemAsync(EcsClient client, string directory, EcsManifest manifest, List<EcsAccessPreflight.Check> checks, CancellationToken ct)
    {
        var system = Path.Join(directory, "system");

        // Reading order: roles, licence, capacity, nodes, local VDC, VDC list, storage pools,
        // namespace list.
        _whoami = await ReadAsync(client, "account roles", "/user/whoami", system, "whoami.json", manifest, checks, ct,
            EcsJson.List("roles")).ConfigureAwait(false);
        manifest.Roles = EcsJson.Strings(_whoami, "roles");

        var license = await ReadAsync(client, "licence", "/license", system, "license.json", manifest, checks, ct,
            EcsJson.List("license_feature")).ConfigureAwait(false);
        manifest.LicenseModels = EcsJson.Objects(license, "license_feature")
            .Select(feature => EcsJson.String(feature, "model"))
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Select(model => model!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var capacity = await ReadAsync(client, "capacity", "/object/capacity", system, "capacity.json", manifest, checks, ct,
            EcsJson.Numeric("totalProvisioned_gb"), EcsJson.Numeric("totalFree_gb")).ConfigureAwait(false);
        // Gigabytes as written by ECS; the value is carried through unchanged.
        manifest.TotalProvisionedGb = EcsJson.Number(capacity, "totalProvisioned_gb");
        manifest.TotalFreeGb = EcsJson.Number(capacity, "totalFree_gb");

        var nodes = await ReadAsync(client, "nodes", "/vdc/nodes", system, "nodes.json", manifest, checks, ct,
            EcsJson.List("node")).ConfigureAwait(false);
        if (nodes.HasValue)
        {
            var nodeList = EcsJson.Objects(nodes, "node");
            manifest.NodeCount = nodeList.Count;

            // ECS runs a mixture while it updates, so every distinct version stands.
            manifest.NodeVersions = nodeList.Select(node => EcsJson.String(node, "version"))
                .Where(version => !string.IsNullOrWhiteSpace(version))
                .Select(version => version!)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
            manifest.SoftwareVersion = manifest.NodeVersions.LastOrDefault();
        }

        _localVdc = await ReadAsync(client, "local virtual data centre", "/object/vdcs/vdc/local", system, "vdc_local.json", manifest, checks, ct).ConfigureAwait(false);

        var vdcs = await ReadAsync(client, "virtual data centres", "/object/vdcs/vdc/list", system, "vdc_list.json", manifest, checks, ct,
            EcsJson.List("vdc")).ConfigureAwait(false);
        _vdcs = vdcs;
        if (vdcs.HasValue)
        {
            manifest.VdcCount = EcsJson.Objects(vdcs, "vdc").Count;
        }

        var storagePools = await ReadAsync(client, "storage pools", "/vdc/data-services/varrays", system, "storage_pools.json", manifest, checks, ct,
            EcsJson.List("varray")).ConfigureAwait(false);
        _storagePools = storagePools;
        if (storagePools.HasValue)
        {
            manifest.StoragePoolCount = EcsJson.Objects(storagePools, "varray").Count;
        }

        var namespaces = await ReadAsync(client, "namespaces", "/object/namespaces", system, "namespaces.json", manifest, checks, ct,
                EcsJson.List("namespace"))
            .ConfigureAwait(false);
        if (namespaces.HasValue)
        {
            manifest.NamespaceCount = EcsJson.Objects(namespaces, "namespace").Count;
            // ECS indicates another page with a next marker rather than a count.
            manifest.NamespaceListComplete = string.IsNullOrEmpty(EcsJson.String(namespaces, "NextMarker"));
        }

        // Null when the namespace read got no answer; later readers of the namespaces must handle
        // that case.
        return namespaces;
    }

    /// <summary>
    /// Reads one required endpoint once, recording its access check and its coverage row, and
    /// returns the response body when there was an answer.
    /// </summary>
    internal async Task<JsonElement?> ReadAsync(EcsClient client, string area, string path, string root, string fileName, EcsManifest manifest, List<EcsAccessPreflight.Check> checks, CancellationToken ct, params EcsJson.Required[] requiredFields)
    {
        // Required reads always record an access check, while ReadWithAsync records none; both add
        // exactly one coverage row per call.
        var (body, coverage) = await ReadOnceAsync(client, area, path, root, fileName, manifest, checks, true, default, ct, requiredFields, default).ConfigureAwait(false);
        AddCoverage(coverage);
        return body;
    }

    /// <summary>
    /// Reads one endpoint with the given read options. Unlike <see cref="ReadAsync"/> this records
    /// no access check; the coverage row is returned with the body.
    /// </summary>
    internal async Task<(JsonElement? Body, EcsCoverage.Row Row)> ReadWithAsync(EcsClient client, string area, string path, string root, string fileName, EcsManifest manifest, ReadOptions options, CancellationToken ct, params EcsJson.Required[] requiredFields)
    {
        var (body, coverage) = await ReadOnceAsync(client, area, path, root, fileName, manifest, null, true, default, ct, requiredFields, options).ConfigureAwait(false);
        AddCoverage(coverage);
        return (body, coverage);
    }

    private void AddCoverage(EcsCoverage.Row row)
    {
        // Coverage rows and left-out entries share _coverageGate because reads may add them
        // concurrently.
        lock (_coverageGate)
        {
            _coverage.Add(row);
        }
    }

    /// <summary>True once the scan folder has reached its size cap.</summary>
    private bool FolderFull => Interlocked.Read(ref _bytesWritten) >= Limits.ScanFolderBytes;

    /// <summary>Records bytes written to the scan folder.</summary>
    private void Written(long bytes) => Interlocked.Add(ref _bytesWritten, bytes);

    /// <summary>Records one left-out item against an explicit per-scan limit, logged in full so
    /// the line that explains it stands on its own.</summary>
    private void LeaveOut(EcsManifest manifest, string area, string setting, string limit, string whatWasLeftOut)
    {
        lock (_coverageGate)
        {
            // Only the first left-out entry is kept for each pair of area and setting, so a cap
            // that is hit repeatedly is logged once.
            if (manifest.LeftOut.Any(entry => entry.Area == area && entry.Setting == setting))
            {
                return;
            }
            manifest.LeftOut.Add(new EcsManifest.LeftOutEntry(area, setting, limit, whatWasLeftOut));
        }
        _logger.LogInformation("Dell ECS: cap: {Area}: {Setting} ({Limit}) left out {WhatWasLeftOut}", area, setting, limit, whatWasLeftOut);
    }

    /// <summary>Leaves a read out with a plain-English reason when the scan folder has reached
    /// its cap, so the limit stays visible and the scan carries on.</summary>
    private bool FolderFullFor(EcsManifest manifest, string area, string whatWasLeftOut)
    {
        if (!FolderFull)
        {
            return false;
        }
        LeaveOut(manifest, area, "ScanFolderBytes", Gb(Limits.ScanFolderBytes), whatWasLeftOut);
        return true;
    }

    /// <summary>
    /// Binary gigabytes: for example, 5_368_709_120 bytes gives "5 GB", and 1_610_612_736 bytes
    /// gives "1.5 GB".
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1_073_741_824.0).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
}
