using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Polly.Timeout;
using TeldeVia.Core.Models;
using TeldeVia.DataCollection.Networking;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Connection, sign-in steps, API version selection and discovery entry points of a scan.
/// </summary>
public partial class PowerScaleCluster
{
    /// <summary>The cluster and session a scan has signed in to; read by the resource resolver.</summary>
    internal sealed record ScanTarget(string Host, SessionInfo Session, int? Port);

    internal ScanTarget? CurrentTarget { get; private set; }

    /// <summary>Which FSA jobs the last FSA collection could choose from and how many it kept.</summary>
    internal sealed class FsaSelectionInfo
    {
        public bool HasEligibleJobs { get; init; }
        public bool LimitApplied { get; init; }
        public int Allowed { get; init; }
        public int ConsideredCount { get; init; }
    }

    internal FsaSelectionInfo? LastFsaSelection { get; set; }

    /// <summary>"_zone" or "_etc" by where the FSA job's content lives, "" otherwise.</summary>
    internal string CurrentFsaFilePrefix { get; set; } = string.Empty;

    /// <summary>The versions the compatibility report settled on.</summary>
    internal sealed record ApiCompatibilityReport(int EffectiveCollectionVersion, IReadOnlyList<int> OfferedVersions, ApiDiscoveryDecision Decision);

    /// <summary>
    /// Takes the module's HTTP client and checks that the cluster answers the unauthenticated
    /// version probe like the OneFS API. A TLS handshake refusal stops the scan with its finding;
    /// an answer that is not the OneFS API stops it as such. Returns the latest API version the
    /// probe named, if it named one.
    /// </summary>
    internal async Task<int?> ConnectAsync(ScanConfig scanConfig, CancellationToken ct)
    {
        string host = scanConfig.Hostname!;
        int port = scanConfig.Port ?? PowerScaleConstants.DefaultPort;
        UseClient(_httpResolver.Get("PowerScale"));
        _browserUrl = BaseUrl(host, port);

        var elapsed = Stopwatch.StartNew();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TlsCheckOptions.StepCap);
        try
        {
            using var request = CreateRequest(HttpMethod.Get, BaseUrl(host, port) + TlsCheckOptions.ProbePath, null, host);
            using var response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
            if (!SignInStep.IsJsonObject(body))
            {
                throw NotOneFsOnProbe(host, port, (int)response.StatusCode);
            }

            _logger.LogInformation("PowerScale: Version probe answered HTTP {StatusCode} in {ElapsedMs} ms",
                (int)response.StatusCode, elapsed.ElapsedMilliseconds);
            return response.IsSuccessStatusCode ? ReadLatest(body) : null;
        }
        catch (Exception ex) when (TlsHandshakeRefusal(ex) is { } refusal)
        {
            var report = new TlsCheckReport
            {
                Host = host,
                Port = port,
                Failure = refusal.ToString(),
                CorrelationId = TlsCorrelationId,
                ElapsedMs = elapsed.ElapsedMilliseconds
            };
            throw Stop(scanConfig, report, "stopped", ex);
        }
    }

    /// <summary>The authenticated latest API version; the fallback version when it can't be read.</summary>
    internal async Task<int> GetLatestApiVersionAsync(HttpClient client, string hostname, SessionInfo session, int? port, CancellationToken ct)
    {
        using var document = await ReadDiscoveryJsonAsync(client, hostname, session, PowerScaleConstants.LatestVersionEndpoint, port, ct).ConfigureAwait(false);
        int? latest = document is null ? null : ReadLatest(document.RootElement.GetRawText());
        if (latest is null)
        {
            _logger.LogWarning("PowerScale: Latest API version unavailable; using v{Version}", PowerScaleConstants.DefaultFallbackApiVersion);
        }
        return latest ?? PowerScaleConstants.DefaultFallbackApiVersion;
    }

    /// <summary>The API versions the cluster offers; just the latest when it does not list them.</summary>
    internal async Task<IReadOnlyList<int>> GetSupportedVersionsAsync(HttpClient client, string hostname, SessionInfo session, int latest, int? port, CancellationToken ct)
    {
        using var document = await ReadDiscoveryJsonAsync(client, hostname, session, PowerScaleConstants.VersionsEndpoint, port, ct).ConfigureAwait(false);
        var versions = new List<int>();
        try
        {
            var response = document?.RootElement.Deserialize<SupportedVersionsResponse>(JsonOpts);
            foreach (string value in response?.versions ?? [])
            {
                if (int.TryParse(value, out int version) && version > 0)
                {
                    versions.Add(version);
                }
            }
        }
        catch (JsonException)
        {
            // An unreadable list falls back to the latest version below.
        }
        return versions.Count > 0 ? versions.Distinct().Order().ToList() : [latest];
    }

    /// <summary>
    /// Selects the collection version (the authenticated latest, held at the 14/15 baseline, or
    /// the pinned one) and, when asked, writes api_version_access_report.json with a probe of
    /// /cluster/identity per offered version and one probe per API family. The performance pass
    /// (second pass) reports the performance subset of the catalogue at the latest version only.
    /// </summary>
    internal async Task<ApiCompatibilityReport> GenerateCompatibilityReportAsync(
        HttpClient client, string hostname, SessionInfo session, string outputDirectory,
        int detectedApiVersion, int? unauthenticatedLatestVersion, bool persistReport, bool secondPass,
        int? pinnedVersion, int? port, CancellationToken ct)
    {
        var decision = await DiscoverApiVersionAsync(client, hostname, session, port, detectedApiVersion, pinnedVersion, ct).ConfigureAwait(false);
        int effective = decision.CollectionVersion;
        var report = new ApiCompatibilityReport(effective, decision.OfferedVersions, decision);
        if (!persistReport)
        {
            return report;
        }

        var versionProbes = new List<ApiVersionAccessProbe>();
        foreach (int version in decision.OfferedVersions)
        {
            string endpoint = $"/platform/{version}/cluster/identity";
            var (status, detail) = await ProbeAsync(client, hostname, session, endpoint, port, ct).ConfigureAwait(false);
            versionProbes.Add(new ApiVersionAccessProbe(version, endpoint, status, status is >= 200 and < 300, detail));
        }

        var familyProbes = new List<FamilyAccessProbe>();
        foreach (var family in FamilyProbeCatalog)
        {
            string endpoint = $"/platform/{effective}{family.Path}";
            if (family.MinVersion > effective)
            {
                familyProbes.Add(new FamilyAccessProbe(family.Family, effective, family.MinVersion, endpoint, null, false, null, true));
                continue;
            }
            var (status, detail) = await ProbeAsync(client, hostname, session, endpoint, port, ct).ConfigureAwait(false);
            familyProbes.Add(new FamilyAccessProbe(family.Family, effective, family.MinVersion, endpoint, status, status is >= 200 and < 300, detail, false));
        }

        await WriteApiVersionAccessReportAsync(
            outputDirectory, unauthenticatedLatestVersion, detectedApiVersion, pinnedVersion, effective,
            decision.OfferedVersions, GetSelectedCompatibilityVersions(decision.OfferedVersions, effective, pinnedVersion, secondPass),
            secondPass, secondPass, versionProbes, familyProbes,
            GetSkippedStaticCatalogEndpointsForVersion(effective, secondPass), ct).ConfigureAwait(false);
        return report;
    }

    /// <summary>The discovered API tree for a version, read once per cluster and version.</summary>
    internal async Task<IReadOnlyList<DiscoveredEndpoint>> DiscoverApiTreeAsync(
        HttpClient client, SessionInfo session, string hostname, int apiVersion, int? port,
        ScanTask? scanStatus, IProgress<double>? progress, double baseProgress, double progressRange, CancellationToken ct)
    {
        string key = $"{hostname}:{port}:v{apiVersion}";
        if (_discoveryCache.TryGetValue(key, out var cached))
        {
            if (_lastDiscoveryMetrics != null)
            {
                _lastDiscoveryMetrics.UsedCache = true;
            }
            return cached;
        }

        var discovered = await DiscoverEndpointsAsync(scanStatus, apiVersion, progress, baseProgress, progressRange, hostname, port, session, client, ct).ConfigureAwait(false);
        _discoveryCache[key] = discovered;
        return discovered;
    }

    /// <summary>
    /// Runs one sign-in method. A timeout counts as a timed-out step; a transport failure counts
    /// as no answer once the cluster is known to answer, and otherwise reaches the caller. A step
    /// without a session returns the failure that stops the chain, if its status is one.
    /// </summary>
    internal async Task<(SignInStep? Step, PowerScaleSignInFailure? Failure)> AttemptSignInAsync(
        string method, string host, Func<Task<SignInStep>> attempt, CancellationToken ct, bool reachable = false)
    {
        try
        {
            var step = await attempt().ConfigureAwait(false);
            if (step.Session != null)
            {
                return (step, null);
            }
            _logger.LogInformation("PowerScale: Sign-in method {Method} answered HTTP {Status} without a session. Host={Host}",
                method, step.Status, TeldeVia.Core.Networking.HostLogText.Describe(host));
            return (step, StopsSignIn(method, step.Status));
        }
        catch (Exception ex) when (ex is TimeoutRejectedException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            _logger.LogWarning("PowerScale: Sign-in method {Method} timed out", method);
            return (SignInStep.Timeout(), null);
        }
        catch (HttpRequestException ex) when (reachable && TlsHandshakeRefusal(ex) is null)
        {
            _logger.LogWarning("PowerScale: Sign-in method {Method} got no answer: {Failure}", method, ex.HttpRequestError);
            return (SignInStep.NoAnswer, null);
        }
    }

    private async Task<(int? Status, string? Detail)> ProbeAsync(HttpClient client, string hostname, SessionInfo session, string endpoint, int? port, CancellationToken ct)
    {
        try
        {
            using var request = CreateRequest(HttpMethod.Get, BaseUrl(hostname, port) + endpoint, session, hostname);
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            return ((int)response.StatusCode, response.IsSuccessStatusCode ? null : response.ReasonPhrase);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (null, ex.GetType().Name);
        }
    }

    private static int? ReadLatest(string body)
    {
        try
        {
            var latest = JsonSerializer.Deserialize<LatestVersionResponse>(body, JsonOpts)?.latest;
            return int.TryParse(latest, out int version) && version > 0 ? version : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
