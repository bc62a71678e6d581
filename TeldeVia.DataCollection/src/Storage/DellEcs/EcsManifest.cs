using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;


namespace TeldeVia.DataCollection.Storage.DellEcs
{
    using File = System.IO.File;
    /// <summary>
    /// The scan manifest, written as manifest.json.
    /// </summary>
    internal sealed class EcsManifest
    {
        /// <summary>
        /// Snake-case lower turns every property name into the manifest key, so renaming a property
        /// renames its key in manifest.json; for example StartedUtc is written as started_utc.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true, };

        public string Module { get; set; } = "DellECS";

        public string ScanVersion { get; set; } = "1";

        public string ScanType { get; set; } = string.Empty;

        /// <summary>
        /// Derived from ScanType on every read and serialized with the rest, so it follows whatever
        /// ScanType holds when the manifest is written.
        /// </summary>
        public string ScanDescription => EcsConstants.Describe(this.ScanType);

        /// <summary>
        /// What the field names were confirmed against.
        /// </summary>
        public string FieldNames { get; set; } = "confirmed-on-objectscale-ce-4.4";

        public string Host { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public int Port { get; set; }

        public DateTimeOffset StartedUtc { get; set; }

        public DateTimeOffset? FinishedUtc { get; set; }

        public string? Outcome { get; set; }

        public string? SoftwareVersion { get; set; }

        public IReadOnlyList<string> Roles { get; set; } = Array.Empty<string>();

        public IReadOnlyList<string> NodeVersions { get; set; } = Array.Empty<string>();

        public int? NodeCount { get; set; }

        public int? VdcCount { get; set; }

        public int? StoragePoolCount { get; set; }

        public IReadOnlyList<string> LicenseModels { get; set; } = Array.Empty<string>();

        public int? NamespaceCount { get; set; }

        /// <summary>
        /// Null means the namespace listing was not attempted; false means NamespaceCount covers
        /// only the part that was read.
        /// </summary>
        public bool? NamespaceListComplete { get; set; }

        public double? TotalProvisionedGb { get; set; }

        public double? TotalFreeGb { get; set; }

        public int? ReplicationGroupCount { get; set; }

        public int? ManagementUserCount { get; set; }

        /// <summary>
        /// Buckets the namespace users are allowed to see; null with the flag false when the sum could not be completed.
        /// </summary>
        public int? BucketCount { get; set; }

        public bool? BucketCountComplete { get; set; }

        public int? ObjectUserCount { get; set; }

        public bool? ObjectUserCountComplete { get; set; }

        public HealthEntry? Health { get; set; }

        public int? AlertCount { get; set; }

        public bool? AlertCountComplete { get; set; }

        /// <summary>
        /// How many of the collected alerts have not been acknowledged; null when their flags could not all be read.
        /// </summary>
        public int? UnacknowledgedAlertCount { get; set; }

        public List<S3Endpoint> S3Endpoints { get; set; } = new();

        public List<SiteEntry> Sites { get; set; } = new();

        public List<NamespaceEntry> Namespaces { get; set; } = new();

        public int? MeteringWindowDays { get; set; }

        public double? MeteredSizeGb { get; set; }

        public long? MeteredObjects { get; set; }

        /// <summary>
        /// Ordinal keys keep the feature counts in a stable order between runs, whatever the
        /// machine culture.
        /// </summary>
        public SortedDictionary<string, int> BucketFeatures { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Counts optional reads that failed; these do not stop the scan.
        /// </summary>
        public int OptionalReadsFailed { get; set; }

        public long ScanFolderBytes { get; set; }

        /// <summary>
        /// How many of the accounts' buckets the detail sweep read; <see cref="EcsLimits"/> has the cap that stops it.
        /// </summary>
        public int? BucketDetailRead { get; set; }

        public int? ObjectUserDetailRead { get; set; }

        /// <summary>Audit events this scan retrieved; null when the API could not say whether there were more.</summary>
        public int? AuditEventCount { get; set; }

        public bool? AuditEventCountComplete { get; set; }

        /// <summary>How many days of history the performance database was asked for (null when it was not asked to run).</summary>
        public int? HistoryDays { get; set; }

        /// <summary>What the performance database read (null when not asked for).</summary>
        public PerformanceEntry? Performance { get; set; }

        /// <summary>Values removed from raw JSON.</summary>
        public int SecretValuesRemoved { get; set; }

        /// <summary>
        /// Starts as the summary of no rows, so the key is present even when the coverage was never
        /// filled in.
        /// </summary>
        public IReadOnlyDictionary<string, int> EndpointCoverage { get; set; } = EcsCoverage.Summary(Array.Empty<EcsCoverage.Row>());

        public List<EcsAccessPreflight.Gap> Gaps { get; set; } = new();

        /// Every request that reached the API, whatever it returned.
        public int RequestCount { get; set; }

        public SignInEntry SignIn { get; set; } = new();

        /// <summary>To consider what was left out and why.</summary>
        public List<LeftOutEntry> LeftOut { get; set; } = new();

        /// <summary>
        /// Written with the manifest so that every count can be read against the caps that were in
        /// force.
        /// </summary>
        public EcsLimits Limits { get; set; } = EcsLimits.Default;

        /// <summary>
        /// Overwrites any manifest.json already in the directory; the directory must exist
        /// beforehand, since nothing here creates it.
        /// </summary>
        internal Task WriteAsync(string directory, CancellationToken ct) => File.WriteAllTextAsync(Path.Join(directory, "manifest.json"), JsonSerializer.Serialize(this, JsonOptions), ct);

        internal sealed record S3Endpoint(string Scheme, int Port, bool Reachable);

        internal sealed class NamespaceEntry
        {
            public string Name { get; set; } = string.Empty;

            public string Folder { get; set; } = string.Empty;

            /// <summary>
            /// Kept for the scan's own use and left out of the JSON; BucketCount is what the
            /// manifest records.
            /// </summary>
            [JsonIgnore] public List<string> BucketNames { get; } = new();

            public int? BucketCount { get; set; }

            /// <summary>
            /// False means BucketCount covers only the pages that were read before the listing
            /// stopped.
            /// </summary>
            public bool BucketsComplete { get; set; }

            /// <summary>
            /// Left out of the JSON like BucketNames; ObjectUserCount carries the total.
            /// </summary>
            [JsonIgnore] public List<string> ObjectUserIds { get; } = new();

            public int? ObjectUserCount { get; set; }

            public bool ObjectUsersComplete { get; set; }

            public double? MeteredSizeGb { get; set; }

            public long? MeteredObjects { get; set; }

            public double? BytesDelta { get; set; }

            public double? IngressBytes { get; set; }

            public double? EgressBytes { get; set; }

            public int BucketDetailRead { get; set; }

            public int ObjectUserDetailRead { get; set; }

            /// <summary>Ids seen so far, so a listing that stops returning them before it ends cannot start over.</summary>
            [JsonIgnore] public HashSet<string> Seen { get; } = new(StringComparer.Ordinal);
        }

        internal sealed record LeftOutEntry(string Area, string Setting, string Limit, string WhatWasLeftOut);

        internal sealed class PerformanceEntry
        {
            /// <summary>
            /// Stays "not_read" unless the performance read sets a status.
            /// </summary>
            public string Status { get; set; } = "not_read";

            public string Window { get; set; } = string.Empty;

            public string? Reason { get; set; }

            public List<PerformanceDatabase> Databases { get; set; } = new();

            public string? DatabasesFrom { get; set; }
        }

        internal sealed class PerformanceDatabase
        {
            public string Name { get; set; } = string.Empty;

            public int DaysRead { get; set; }

            public int DaysWithData { get; set; }

            /// <summary>Days that could not be read, with why each one could not.</summary>
            public List<string> FailedDays { get; set; } = new();

            public string? OldestDay { get; set; }

            public string? NewestDay { get; set; }

            public long Bytes { get; set; }

            public long Points { get; set; }

            /// <summary>Every measure carried at <see cref="Name"/>, whatever it counts.</summary>
            public SortedSet<string> Measurements { get; set; } = new(StringComparer.Ordinal);

            public string? EndedBecause { get; set; }
        }

        internal sealed class SiteEntry
        {
            /// <summary>
            /// Stays "not_tried" unless the site is attempted; Reason then says why it is in the
            /// state it is.
            /// </summary>
            public string Status { get; set; } = "not_tried";

            public string? VdcId { get; set; }

            public string Name { get; set; } = string.Empty;

            public List<string> ManagementEndpoints { get; set; } = new();

            public string? Tried { get; set; }

            public string? Reason { get; set; }

            public string? Folder { get; set; }

            public int? NodeCount { get; set; }

            public int? AlertCount { get; set; }

            public double? TotalProvisionedGb { get; set; }

            public string? HowToScan { get; set; }
        }

        internal sealed class HealthEntry
        {
            public int? Nodes { get; set; }

            public int? GoodNodes { get; set; }

            public int? BadNodes { get; set; }

            public int? Disks { get; set; }

            public int? GoodDisks { get; set; }

            public int? BadDisks { get; set; }

            public int? UnacknowledgedCriticalAlerts { get; set; }

            public int? UnacknowledgedErrorAlerts { get; set; }

            public int? UnacknowledgedWarningAlerts { get; set; }

            public double? DiskSpaceTotalBytes { get; set; }

            public double? DiskSpaceFreeBytes { get; set; }
        }

        internal sealed class SignInEntry
        {
            public List<SignInAttempt> Attempts { get; set; } = new();

            /// <summary>The one that carries the scan, or none.</summary>
            public string? Method { get; set; }

            public int? Port { get; set; }

            /// <summary>
            /// Counts sign-ins repeated during the scan, after the first one succeeded.
            /// </summary>
            public int ReLogins { get; set; }
        }

        internal sealed record SignInAttempt(string Method, int Port, string Outcome);
    }
}
