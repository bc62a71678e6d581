/*
 * Signs in to one site's management API by trying its endpoints in order, then runs each entry of
 * SiteReads through ReadWithAsync and records status, reason and summary counts on the site entry.
 * Every candidate client shares one request log. _site holds the site name only while the reads
 * run. The finally block clears _site, logs out and disposes the opened clients, and saves the
 * request log as evidence whether or not sign-in or the reads succeeded.
 */
namespace TeldeVia.DataCollection.Storage.DellEcs;

using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;

using static TeldeVia.DataCollection.Storage.DellEcs.EcsJson;

internal sealed partial class EcsManagement
{
    internal async Task ReadSiteAsync(
        string folder,
        EcsManifest.SiteEntry site,
        int port,
        string username,
        string password,
        EcsManifest manifest,
        CancellationToken ct)
    {
        var requestLog = new EcsRequestLog(null);
        EcsClient? signedIn = null;
        var opened = new List<EcsClient>();
        try
        {
            foreach (var endpoint in site.ManagementEndpoints)
            {
                var candidate = SiteClient(endpoint, port, requestLog);
                opened.Add(candidate);
                // Tried is overwritten on each attempt, so after the loop it names the last
                // endpoint and port that were tried.
                site.Tried = string.Create(CultureInfo.InvariantCulture, $"{endpoint}:{port}");
                try
                {
                    var response = await candidate.LoginAsync(username, password, ct, port, _signInMethod).ConfigureAwait(false);
                    // An answered sign-in without a session stops the search. Only connection
                    // failures move on to the next endpoint.
                    if (candidate.HasSession)
                    {
                        signedIn = candidate;
                        break;
                    }

                    site.Status = "not_collected";
                    site.Reason = response.Status == HttpStatusCode.Unauthorized
                        ? "it refused the sign-in (HTTP 401); management users are per site, so the account may not exist there"
                        : $"it answered the sign-in with HTTP {(int)response.Status} and no session";
                    break;
                }
                catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError && !candidate.HasSession && !ct.IsCancellationRequested)
                {
                    site.Status = "not_collected";
                    site.Reason = string.Concat("its management endpoint took no connection (", ex.GetType().Name, ")");
                }
                catch (Exception ex) when (EcsClient.IsTransport(ex) && !ct.IsCancellationRequested)
                {
                    site.Status = "not_collected";
                    site.Reason = string.Concat("its management endpoint gave no answer to the sign-in (", ex.GetType().Name, ")");
                    break;
                }
            }

            if (signedIn is not null)
            {
                // This clears the reason left by an endpoint that failed before this one
                // succeeded.
                site.Reason = null;
                _site = site.Name;
                var collected = 0;
                foreach (var (area, path, fileName, required) in SiteReads)
                {
                    ct.ThrowIfCancellationRequested();
                    var (document, coverage) = await ReadWithAsync(
                        signedIn, area, path, folder, fileName, manifest, new ReadOptions(), ct,
                        required.HasValue ? new[] { required.Value } : Array.Empty<EcsJson.Required>())
                        .ConfigureAwait(false);
                    // Only the "collected" outcome counts. The lenses below use any returned
                    // document regardless of its outcome.
                    if (coverage.Outcome == "collected")
                    {
                        collected++;
                    }

                    if (document is null)
                    {
                        // No lens to apply.
                    }
                    else if (area == "nodes")
                    {
                        site.NodeCount = Objects(document, "node").Count;
                    }
                    else if (area == "capacity")
                    {
                        site.TotalProvisionedGb = Number(document, "totalProvisioned_gb");
                    }
                    else if (area == "alerts")
                    {
                        site.AlertCount = Objects(document, "alert").Count;
                    }
                }

                // With 4 reads and 3 collected, the status is "partial" and the reason is "1 of 4
                // reads were not collected". An empty SiteReads yields "collected".
                site.Status = collected == SiteReads.Length ? "collected"
                              : collected == 0 ? "not_collected"
                              : "partial";
                if (collected < SiteReads.Length)
                {
                    site.Reason = $"{SiteReads.Length - collected} of {SiteReads.Length} reads were not collected; see endpoint_coverage.json";
                }
            }
        }
        finally
        {
            _site = null;
            foreach (var client in opened)
            {
                await client.LogoutAsync().ConfigureAwait(false);
                client.Dispose();
            }

            // CancellationToken.None lets the log be written even after cancellation. The folder
            // is created first because it may not exist yet.
            await SaveEvidenceAsync(string.Concat("request log of site ", site.Name), () =>
            {
                Directory.CreateDirectory(folder);
                return requestLog.WriteAsync(folder, CancellationToken.None);
            }, manifest).ConfigureAwait(false);
        }
    }
}
