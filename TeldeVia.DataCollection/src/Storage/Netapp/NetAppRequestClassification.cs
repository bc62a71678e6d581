using System;

// The types below are what the first commit's CollectApiFamilyAsync (NetAppCluster.ScanAndAuditHistory.cs) names;
// they were written for it and follow its calls.

namespace TeldeVia.Core.Utils.Collections
{
    // Named by a using of NetAppCluster.ScanAndAuditHistory.cs; nothing of it is called.
}

namespace TeldeVia.DataCollection.Storage.Netapp
{
    /// <summary>
    /// Named by a using static of NetAppCluster.ScanAndAuditHistory.cs; the constants it reads are NetAppCluster's own.
    /// </summary>
    internal static class NetAppConstants
    {
    }

    /// <summary>
    /// Named by a using static of NetAppCluster.ScanAndAuditHistory.cs; the classification it calls is
    /// NetAppCluster.ClassifyError, which reads the cluster's private exceptions.
    /// </summary>
    internal static class NetAppRequestClassifier
    {
    }

    /// <summary>
    /// One request as the error classification sees it: its method and address.
    /// </summary>
    internal sealed record NetAppRequestEndpoint(string Method, Uri Uri)
    {
        /// <summary>
        /// The method and the path without its query, for example "GET /api/storage/volumes".
        /// </summary>
        public string Key => Method + " " + Uri.AbsolutePath;
    }

    /// <summary>
    /// Where a failure happened: the request, the cluster's ONTAP version, the HTTP status (null
    /// when none came back), the method and the API layer ("REST" or "ZAPI").
    /// </summary>
    internal sealed record NetAppErrorContext(
        string EndpointKey,
        string Version,
        int? HttpStatusCode,
        string Operation,
        string ApiLayer);

    /// <summary>
    /// A classified failure: its category, whether it only shows that the cluster does not serve
    /// the route (a capability gap), and where it happened.
    /// </summary>
    internal sealed record NetAppErrorClassification(
        NetAppErrorCategory Category,
        bool IsCapabilityGap,
        NetAppErrorContext Context);

    /// <summary>
    /// A REST route family, named as the sub-resource families are, for example
    /// "storage/volumes/{uuid}/snapshots".
    /// </summary>
    internal sealed record NetAppRestManifestEntry(string Family);

    internal static class NetAppRouteContract
    {
        /// <summary>
        /// Matches a REST address under /api/ to its route family: the path after /api/ with each
        /// UUID segment written {uuid}. Any other address matches nothing.
        /// </summary>
        public static bool TryMatchManifest(string url, out NetAppRestManifestEntry entry)
        {
            entry = null!;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || !uri.AbsolutePath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var segments = uri.AbsolutePath["/api/".Length..].Trim('/').Split('/');
            if (segments[0].Length == 0)
            {
                return false;
            }

            for (var i = 0; i < segments.Length; i++)
            {
                if (Guid.TryParse(segments[i], out _))
                {
                    segments[i] = "{uuid}";
                }
            }

            entry = new NetAppRestManifestEntry(string.Join('/', segments));
            return true;
        }
    }
}
