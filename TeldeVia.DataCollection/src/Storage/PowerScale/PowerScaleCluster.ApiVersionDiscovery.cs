/*
 * Chooses the platform API version used for collection by gathering evidence from the cluster: the
 * authenticated latest version, the release and build of each node, and the list of advertised
 * versions. The three reads run one after another with the same client, session and port. The
 * version-list read has its own timeout and falls back to a single version if that timeout
 * expires. The evidence goes to SelectDiscoveredApiVersion, and its decision is logged and
 * returned. Warnings are logged when higher advertised versions are passed over or when no release
 * could be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerScale;

public partial class PowerScaleCluster
{
    private async Task<ApiDiscoveryDecision> DiscoverApiVersionAsync(
        HttpClient client,
        string hostname,
        SessionInfo session,
        int? port,
        int initialVersion,
        int? requestedVersion,
        CancellationToken cancellationToken)
    {
        // Stays null when the endpoint could not be read or gave no positive integer; later steps
        // then use initialVersion instead.
        int? reportedLatest = null;
        using (JsonDocument? latestDocument = await ReadDiscoveryJsonAsync(
            client, hostname, session, "/platform/latest", port, cancellationToken).ConfigureAwait(false))
        {
            // Parsing latestElement.ToString() accepts both a JSON number and a numeric string, so
            // 16 and "16" both give 16; zero and negative values are discarded.
            if (latestDocument != null
                && latestDocument.RootElement.ValueKind == JsonValueKind.Object
                && latestDocument.RootElement.TryGetProperty("latest", out JsonElement latestElement)
                && int.TryParse(latestElement.ToString(), out int latestVersion)
                && latestVersion > 0)
            {
                reportedLatest = latestVersion;
            }
        }

        var releases = new List<string>();
        var builds = new List<string>();
        using (JsonDocument? versionDocument = await ReadDiscoveryJsonAsync(
            client, hostname, session, "/platform/3/cluster/version", port, cancellationToken).ConfigureAwait(false))
        {
            if (versionDocument != null
                && versionDocument.RootElement.ValueKind == JsonValueKind.Object
                && versionDocument.RootElement.TryGetProperty("nodes", out JsonElement nodes)
                && nodes.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement node in nodes.EnumerateArray())
                {
                    // Each node is checked on its own, so a node with a bad release can still
                    // contribute its build.
                    if (node.ValueKind == JsonValueKind.Object
                        && node.TryGetProperty("release", out JsonElement releaseElement)
                        && releaseElement.ValueKind == JsonValueKind.String
                        && Version.TryParse(releaseElement.GetString(), out Version? release))
                    {
                        // The parsed Version is stored rather than the raw text, so that Distinct
                        // below can merge identical releases reported by several nodes.
                        releases.Add(release.ToString());
                    }

                    if (node.ValueKind == JsonValueKind.Object
                        && node.TryGetProperty("build", out JsonElement buildElement)
                        && buildElement.ValueKind == JsonValueKind.String)
                    {
                        string? build = buildElement.GetString();
                        // A build is kept only if it has 1 to 256 characters and no control
                        // characters, which limits what reaches the log line below.
                        if (build is { Length: > 0 and <= 256 } && !build.Any(char.IsControl))
                        {
                            builds.Add(build);
                        }
                    }
                }
            }
        }

        IReadOnlyList<int> offeredVersions;
        // The linked source lets the timeout cancel only this call, while cancellation by the
        // caller still reaches it.
        using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeoutSource.CancelAfter(DiscoveryRequestTimeout);
            try
            {
                offeredVersions = await GetSupportedVersionsAsync(
                    client, hostname, session, reportedLatest ?? initialVersion, port, timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter tells a timeout apart from cancellation by the caller; on a timeout,
                // a reported latest of 16 gives the list {16}.
                offeredVersions = new[] { reportedLatest ?? initialVersion };
                _logger.LogWarning("PowerScale: API version-list discovery timed out; using available version evidence");
            }
        }

        // Stops here if the caller cancelled after the last request finished, before a decision is
        // made.
        cancellationToken.ThrowIfCancellationRequested();

        // Builds are attached after selection through the with-expression, so they do not affect
        // the choice; at most 16 distinct builds are kept.
        ApiDiscoveryDecision decision = SelectDiscoveredApiVersion(
            reportedLatest, offeredVersions, releases.Distinct().ToArray(), initialVersion, requestedVersion)
            with { OneFsBuilds = builds.Distinct().Take(16).ToArray() };

        _logger.LogInformation(
            "PowerScale: API selection: OneFS={OneFsReleases}, builds={OneFsBuilds}, authenticatedLatest={ReportedLatest}, advertised={OfferedVersions}, compatibilityBaseline={CompatibilityBaseline}, selected={SelectedVersion}, reason={Reason}",
            string.Join(",", decision.OneFsReleases),
            string.Join(",", decision.OneFsBuilds),
            decision.ReportedLatest,
            string.Join(",", decision.OfferedVersions),
            decision.CompatibilityBaseline,
            decision.CollectionVersion,
            decision.Reason);

        // Warns when the selected version is lower than something the cluster advertised, e.g. 16
        // selected while 17 is offered.
        if (decision.OfferedVersions.Any(v => v > decision.CollectionVersion))
        {
            _logger.LogWarning(
                "PowerScale: Higher advertised API versions do not override selected API {Version}; reason={Reason}",
                decision.CollectionVersion,
                decision.Reason);
        }

        // Empty when the version endpoint failed or when no node reported a parsable release.
        if (decision.OneFsReleases.Count == 0)
        {
            _logger.LogWarning("PowerScale: Actual OneFS release unavailable; API selection is based on API discovery only");
        }

        return decision;
    }
}
