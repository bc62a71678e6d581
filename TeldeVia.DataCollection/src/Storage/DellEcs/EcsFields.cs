using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// The exact spellings ECS uses, one place, so a renamed field is a one-line
/// change. Where a spelling had to be guessed, the constant names its source; nothing
/// here invents a name to make an empty field look like an answer.
/// </summary>
internal static class EcsFields
{
    /// <summary>
    /// Every spelling below was observed on ObjectScale CE 4.4 on 26th May 2026
    /// (the installed version string behind its 4.4 OVF; <c>/dashboard/version</c>
    /// was absent there). Field names are part of the public artifact contract.
    /// </summary>
    internal const string Source = "confirmed-on-objectscale-ce-4.4";

    // whoami
    internal const string CommonName = "common_name";
    internal const string Roles = "roles";
    internal const string WhoamiNamespace = "namespace";
    internal const string IsSystemAdmin = "isSystemAdmin";
    internal const string IsSystemMonitor = "isSystemMonitor";
    internal const string IsSecurityAdmin = "isSecurityAdmin";
    internal const string IsLocked = "is_locked";
    internal const string IsExternalGroup = "is_external_group";

    // licensing
    internal const string LicenseFeatures = "license_feature";

    // dashboard/version
    internal const string Model = "model";
    /// <summary>
    /// Used for the dashboard/version capacity figures; TotalSize below is the bytes-based figure
    /// used for buckets.
    /// </summary>
    internal const string TotalProvisionedGb = "totalProvisioned_gb";
    internal const string TotalFreeGb = "totalFree_gb";

    // management/version
    internal const string Nodes = "node";
    internal const string NodeVersion = "version";
    internal const string Vdcs = "vdc";
    internal const string StoragePools = "varray";
    internal const string Namespaces = "namespace";
    /// <summary>
    /// Paging marker for management listings; billing uses the lower-case next_marker below, so the
    /// two are not interchangeable.
    /// </summary>
    internal const string NextMarker = "NextMarker";

    internal const string Name = "name";
    internal const string Id = "id";
    internal const string Link = "link";
    internal const string QuotaBlockSize = "blockSize";
    internal const string ReplicationGroups = "data_service_vpool";
    internal const string ManagementUsers = "mgmt_user_info";
    internal const string Buckets = "object_bucket";
    internal const string ObjectUsers = "blobuser";
    internal const string UserId = "userid";

    // billing/buckets
    internal const string BillingBuckets = "bucket_billing_info";
    // billing/buckets/bulk/sample: one dated total per bucket, in the 15-minute
    // "zone" the time was sent as.
    internal const string BillingSampleBuckets = "bucket_billing_sample";
    /// <summary>
    /// Differs in case from NextMarker; swapping them would stop paging after the first billing
    /// page.
    /// </summary>
    internal const string BillingNextMarker = "next_marker";

    /// <summary>Bytes; <c>*_gb</c> is a Dell provenance trap and is not used here.</summary>
    internal const string TotalSize = "total_size";

    /// <summary>Present on some buckets, where it says the same; it is not what Dell Storage Monitor draws, so it is not what is summed.</summary>
    internal const string TotalSizeInGb = "total_size_in_gb";
    internal const string TotalObjects = "total_objects";
    internal const string BytesDelta = "bytes_delta";
    internal const string Ingress = "ingress";
    internal const string Egress = "egress";

    // dashboard instances detail. GARBAGE_COLLECTION is absent from a 4.4 CE
    // build: absence is recorded, never presented as zero. Its spelling is
    // GARBAGE_COLLECTION, not the documented garbage_collection.
    internal const string DashboardNodes = "numNodes";
    /// <summary>
    /// These dashboard counts are read as absent when missing, never defaulted to zero.
    /// </summary>
    internal const string DashboardGoodNodes = "numGoodNodes";
    internal const string DashboardBadNodes = "numBadNodes";
    internal const string DashboardDisks = "numDisks";
    internal const string DashboardGoodDisks = "numGoodDisks";
    internal const string DashboardBadDisks = "numBadDisks";
    internal const string DashboardUnackCritical = "alertsNumUnackCritical";
    internal const string DashboardUnackError = "alertsNumUnackError";
    internal const string DashboardUnackWarning = "alertsNumUnackWarning";
    internal const string DashboardSpaceTotal = "diskSpaceTotalCurrent";
    internal const string DashboardSpaceFree = "diskSpaceFreeCurrent";

    // alerts and events
    internal const string DashboardCount = "Count";
    internal const string DashboardSpace = "Space";

    // Hypermedia nesting: on 4.4 the collections the endpoints document at the
    // top level come back inside _embedded. The observed shape leads; the
    // documented one stays as the fallback the older releases used.
    internal const string DashboardEmbedded = "_embedded";
    internal const string Alerts = "alert";
    internal const string Acknowledged = "acknowledged";
    internal const string AuditEvents = "auditevent";

    /// <summary>
    /// The top-level list of per-service instance blocks. Hypermedia output
    /// nests it inside <see cref="DashboardEmbedded"/>; the reader probes both.
    /// </summary>
    internal const string DashboardInstances = "_instances";

    // Every spelling below was observed on ObjectScale CE 4.4 on 26th May 2026.
    // They are part of the public artifact contract once written; they are not
    // freely renameable.

    /// <summary>
    /// VDC working set on 4.4: a JSON object of id to object
    /// (<c>{ "vdc-abc" : { "local": true, "vdcId": "vdc-abc", "vdcName":
    /// "…", "managementEndPoints": [...] } }</c>), not the documented array.
    /// </summary>
    internal const string VdcId = "vdcId";
    /// <summary>
    /// On 4.4 the VDC set is keyed by id, so these are read from each value object, not from array
    /// items.
    /// </summary>
    internal const string VdcName = "vdcName";
    internal const string VdcLocal = "local";
    internal const string ManagementEndpoints = "managementEndPoints";

    // Flux (dashboard/data): the answer wraps an InfluxDB series; it is not the
    // documented flat array. Samples are columns plus value rows;
    // monitoring_last holds one point per metric with series tags.
    internal const string FluxSeries = "Series";
    /// <summary>
    /// Capitalised as the answer spells them; case-sensitive lookups will miss lower-case
    /// spellings.
    /// </summary>
    internal const string FluxColumns = "Columns";
    internal const string FluxValues = "Values";
    internal const string FluxMeasurement = "_measurement";
    /// <summary>
    /// Same spelling as Name but kept separate so a Flux tag rename does not touch the management
    /// listings.
    /// </summary>
    internal const string FluxBucketName = "name";
    internal const string FluxLastValues = "monitoring_last";

    /// <summary>
    /// The query data source (<c>queryDataSource</c>). The quoted
    /// <c>s_data_service_vpool</c> form is what 4.4 accepts; the unquoted
    /// pre-4.4 form has no serieDesc and 400s on a "_" in the vpool name.
    /// </summary>
    internal static readonly string[] FluxDatabases =
        ["monitoring_main", "monitoring_op", "monitoring_vdc", "monitoring_last"];

    // bucket/{name}/info and /acl: the acl answer is "acl", not "access_control_list".
    internal const string BucketEncryption = "is_encryption_enabled";
    /// <summary>
    /// Each of these is read by IsTrue, which only accepts the string "true" in any case.
    /// </summary>
    internal const string BucketFileAccess = "fs_access_enabled";
    internal const string BucketObjectLock = "is_object_lock_enabled";
    internal const string BucketRetention = "retention";
    internal const string BucketDefaultRetention = "default_retention";
    internal const string VersioningStatus = "Status";

    // Quotas as ECS names them. KiB through PiB, no decimal multiples.
    internal const string BucketHardQuota = "block_size";
    /// <summary>
    /// Quota presence is taken as a value greater than zero; absent, zero or negative means no
    /// quota.
    /// </summary>
    internal const string BucketSoftQuota = "notification_size";

    // The stale-read, administrative-lock and outage-read-only controls are
    // separate knobs, not one field with three values.
    internal const string BucketStaleAllowed = "is_stale_allowed";
    internal const string BucketLocked = "locked";
    internal const string BucketTsoReadOnly = "is_tso_read_only";

    // S3 search is bucket/{name}/metadata_search and it is split in two:
    // "search_metadata" is the configured-keys collection and "isEnabled" the
    // switch, so a populated key list with the switch off searches nothing.
    internal const string BucketSearchMetadata = "search_metadata";
    /// <summary>
    /// Read inside the search_metadata object, so an enabled switch elsewhere on the bucket is not
    /// seen.
    /// </summary>
    internal const string BucketSearchEnabled = "isEnabled";

    /// <summary>The <c>{"TagSet": {"Tag": [{Key,Value}]}}</c> wrapping.</summary>
    internal const string BucketTags = "TagSet";

    // Error bodies: some paths fail despite their own documentation.
    internal const string ErrorCode = "code";
    internal const string ErrorDetails = "details";
    internal const string ErrorDescription = "description";

    /// <summary>The answer-backed reading, first use wins per site.</summary>
    internal static IEnumerable<(string Site, bool Enabled)> BucketFeatures(JsonElement bucket)
    {
        // The site names are the ledger's spelling and differ from the ECS field names, except for
        // default_retention.
        yield return ("encryption", IsTrue(bucket, BucketEncryption));
        yield return ("file_access", IsTrue(bucket, BucketFileAccess));
        yield return ("object_lock", IsTrue(bucket, BucketObjectLock));
        // retention is the floor an admin sets; default_retention, the value
        // ECS applies to objects that do not bring one, stands in only where
        // retention is absent.
        yield return (BucketDefaultRetention, (EcsJson.Number(bucket, BucketRetention)
            ?? EcsJson.Number(bucket, BucketDefaultRetention)) is > 0);
        yield return ("hard_quota", EcsJson.Number(bucket, BucketHardQuota) is > 0);
        yield return ("soft_quota", EcsJson.Number(bucket, BucketSoftQuota) is > 0);
        yield return ("stale_reads_allowed", IsTrue(bucket, BucketStaleAllowed));
        yield return ("administratively_locked", IsTrue(bucket, BucketLocked));
        yield return ("read_only_during_outage", IsTrue(bucket, BucketTsoReadOnly));
        // IsTrue takes a possibly-absent element, so a bucket without search_metadata reads as not
        // enabled.
        yield return ("metadata_search", IsTrue(EcsJson.Property(bucket, BucketSearchMetadata), BucketSearchEnabled));
        // Enabled only when at least one tag object is present; an empty TagSet reads as untagged.
        yield return ("tagged", EcsJson.Objects(bucket, BucketTags).Count > 0);
    }

    /// <summary>
    /// Only a string "true" in any case counts; absent fields, or values that are not that string,
    /// are false.
    /// </summary>
    private static bool IsTrue(JsonElement? element, string name) =>
        string.Equals(EcsJson.String(element, name), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Secret-shaped configuration names, matched on the tail of the name.</summary>
    internal static readonly string[] SecretNames =
    [
        "license_text", "licenseText", "token", "access_token", "refresh_token",
        "community", "authentication", "privacy", "private_key", "privateKey",
    ];

    /// <summary>
    /// Matched anywhere in a name, unlike SecretNames which match on the name's tail.
    /// </summary>
    internal static readonly string[] SecretNameParts = ["secret", "password"];
}
