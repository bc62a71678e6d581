using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage;

/// <summary>
/// The members the first commit's CollectApiFamilyAsync (NetAppCluster.ScanAndAuditHistory.cs) calls, written for
/// it and following its calls. Nothing calls CollectApiFamilyAsync: the collector pages through
/// CollectRestPagesAsync (NetAppCluster.RestPagesAndEnums.cs), the fuller copy.
/// </summary>
public partial class NetAppCluster
{
    /// <summary>
    /// The address with the default paging parameters added, max_records and return_timeout.
    /// </summary>
    private static string WithPaging(string url) =>
        RestPaging.AppendPagingParams(url, MaxRecordsPerPage, ReturnTimeoutSeconds);

    /// <summary>
    /// The file of the page after <paramref name="pagesRead"/> pages, numbered as
    /// CollectRestPagesAsync numbers them ("vols.json", "vols_2.json", ...).
    /// </summary>
    private static string GetPageFilePath(string baseFilePath, int pagesRead) =>
        NumberedPagePath(baseFilePath, pagesRead + 1);

    private static bool TryGetNextHref(JsonElement root, out string nextHref)
    {
        var found = RestPaging.TryGetNextHref(root, out var href);
        nextHref = href ?? string.Empty;
        return found;
    }

    /// <summary>
    /// One page with its own timeout and attempt count; the body is returned as well as written.
    /// </summary>
    private Task<string?> MakeApiCallWithRetryAsync(HttpClient client, string apiUrl, string filePath,
        ScanConfig scanConfig, TimeSpan? timeout, int? maxAttempts = null) =>
        MakeApiCallWithRetryAsync(client, apiUrl, filePath, scanConfig, maxRetries: maxAttempts ?? 3,
            perRequestTimeout: timeout, alsoReturnBody: true);

    /// <summary>
    /// Classifies a failed request: its category as ClassifyErrorCategory gives it, and a capability
    /// gap when a skip note says the cluster does not serve the route (never for a canary call,
    /// which decides whether the API answers at all).
    /// </summary>
    private NetAppErrorClassification ClassifyError(Exception ex, NetAppRequestEndpoint endpoint, bool isZapi,
        bool isCanaryCall)
    {
        var benign = ex as BenignApiException;
        int? status = benign is not null ? (int)benign.StatusCode
            : ex is HttpRequestException { StatusCode: { } code } ? (int)code
            : null;
        var context = new NetAppErrorContext(endpoint.Key, $"{_clusterVersion.Major}.{_clusterVersion.Minor}", status,
            endpoint.Method, isZapi ? "ZAPI" : "REST");
        var gap = !isCanaryCall && benign is not null
            && NetAppVolumeCoverage.IsExpectedUnavailableCategory(benign.Category);
        return new NetAppErrorClassification(ClassifyErrorCategory(ex, ex.Message), gap, context);
    }
}
