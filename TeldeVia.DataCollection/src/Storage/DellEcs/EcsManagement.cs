/*
 * Collects what a sign-in account can see on an ECS cluster and writes it into the scan folder and
 * the shared EcsManifest. ReadAccountAccessAsync builds an account summary from the whoami answer
 * (_whoami) and the manifest's roles, then reads the user's own record under a time budget.
 * WriteAccountAccessAsync rebuilds the summary's inferred access from _coverage before saving it.
 * ReadConfigurationAsync reads the replication groups and management users, then the namespace
 * list. It starts from a first page the caller already holds, and for each namespace it reads the
 * detail, quota, buckets and object users. Each namespace read runs inside ForNamespaceAsync,
 * which sets _inNamespace and _namespaceIndex for that read and tags any new manifest gaps with
 * the namespace name.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.DellEcs;
using File = System.IO.File;

/// <summary>
/// Reads an ECS cluster through its management API: where the cluster is as a
/// whole (the storage pools, the sites, the data stores, the VDCs, the
/// replication groups, the management users) and what is in it (the
/// namespaces, their buckets, their object users). The failures are kept as
/// the gaps that say what the account could not see.
/// </summary>
internal sealed partial class EcsManagement
{
    private ILogger<EcsManagement> _logger;
    private readonly Func<string, int, CancellationToken, Task<bool>>? _s3Probe;
    private List<EcsAccessPreflight.Check> _checks = [];
    /// <summary>
    /// Coverage rows for the reads. ReadUserDetailAsync adds to it, and EcsAccountAccess.Inferred
    /// derives the allowed and refused areas from it, so rows added later change the inferred
    /// access.
    /// </summary>
    private readonly List<EcsCoverage.Row> _coverage;
    /// <summary>
    /// Only true while ForNamespaceAsync is running a read; it is cleared in its finally block.
    /// </summary>
    private bool _inNamespace;
    private int? _namespaceIndex;
    /// <summary>
    /// When null, the account questions stop at once with the outcome "whoami_not_read".
    /// </summary>
    private JsonElement? _whoami;
    private string? _site;
    private bool _quiet;
    private long _bytesWritten;
    private int _optionalFailed;

    /// <summary>The same reads, quieted: a call that needs more access is
    /// expected to be refused, so its 401 or 403 carries no warning and no line
    /// of its own.</summary>
    internal static readonly ReadOptions OptionalRead = new()
    {
        Quiet = true,
        GapLevel = LogLevel.Debug,
    };
    private const int MaxGapsLogged = 100;
    private readonly Lock _coverageGate = new();
    private readonly Dictionary<string, JsonElement?> _dashboardViews = [];

    private JsonElement? _storagePools, _localVdc, _vdcs;

    private static readonly (string, string, string)[] ConfigurationReads;
    private static readonly (string, string, string)[] IdentityReads;
    private static readonly string[] IamActions;
    private static readonly (string, string, string, bool)[] BucketReads;
    private const string CheckpointFile = "checkpoint.json";
    private static readonly JsonSerializerOptions CheckpointJson;
    private EcsSignInMethod _signInMethod;
    private static readonly (string, string, string, EcsJson.Required?)[] SiteReads;

    // The values of the static tables declared above.
    static EcsManagement()
    {
        // The system settings read into system/config (area, path, file; a .txt file is kept as
        // text).
        ConfigurationReads =
        [
            ("SNMP targets", "/vdc/snmp-config", "snmp_targets.json"),
            ("syslog servers", "/vdc/syslog-config", "syslog_servers.json"),
            ("management certificate", "/vdc/keystore", "keystore.txt"),
        ];
        // The identity settings read into system/identity.
        IdentityReads =
        [
            ("authentication providers", "/vdc/admin/authnproviders", "authentication_providers.json"),
        ];
        IamActions = ["ListUsers", "ListGroups", "ListRoles", "ListPolicies"];
        // A bucket's own settings (area, path suffix, file, whether every bucket has one): policy
        // and object lock exist only where they were set.
        BucketReads =
        [
            ("bucket ACL", "/acl", "acl.json", true),
            ("bucket policy", "/policy", "policy.json", false),
            ("bucket versioning", "/versioning", "versioning.json", true),
            ("bucket object lock", "/object-lock", "object_lock.json", false),
            ("bucket info", "/info", "info.json", true),
        ];
        // Web defaults give camel-case property names and case-insensitive matching on read; the
        // output is indented.
        CheckpointJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };
        // What is read from another site of a federation: nodes, capacity and alerts.
        SiteReads =
        [
            ("nodes", "/vdc/nodes", "nodes.json", EcsJson.List("node")),
            ("capacity", "/object/capacity", "capacity.json", EcsJson.Numeric("totalProvisioned_gb")),
            ("alerts", "/vdc/alerts?limit=1000", "alerts.json", EcsJson.List("alert")),
        ];
    }

    private async Task<EcsAccountAccess.Summary> ReadAccountAccessAsync(
        EcsClient client,
        string directory,
        EcsManifest manifest,
        string username,
        CancellationToken ct)
    {
        // StepReached moves forward as each step starts, so if one throws the summary still shows
        // where it stopped. An '@' in the name marks a domain account, so "ops@corp" is "domain"
        // and "ops" is "local".
        var summary = new EcsAccountAccess.Summary
        {
            Username = username,
            UsernameForm = EcsAccountAccess.UserNameForm(username),
            AccountType = username.Contains('@', StringComparison.Ordinal) ? "domain" : "local",
            StepReached = "whoami",
        };

        try
        {
            if (_whoami is null)
            {
                summary.Outcome = "whoami_not_read";
            }
            else
            {
                summary.WhoamiCommonName = EcsJson.String(_whoami, "common_name");
                // Left null rather than false when ECS sent no common name, so "unknown" stays
                // apart from "different user".
                summary.MatchesUsername = string.IsNullOrEmpty(summary.WhoamiCommonName)
                    ? null
                    : EcsAccountAccess.SameUser(username, summary.WhoamiCommonName);
                summary.Roles = manifest.Roles;
                summary.Namespace = EcsJson.String(_whoami, "namespace") is { Length: > 0 } name ? name : null;
                // Any role that starts with SYSTEM_, or SECURITY_ADMIN, makes the scope "system".
                // Otherwise a whoami namespace or any role containing NAMESPACE gives "namespace".
                // Roles ["NAMESPACE_ADMIN"] give "namespace"; no roles and no namespace give
                // "unknown".
                var system = summary.Roles.Any(role => role.StartsWith("SYSTEM_", StringComparison.OrdinalIgnoreCase)
                    || role.Equals("SECURITY_ADMIN", StringComparison.OrdinalIgnoreCase));
                summary.Scope = system
                    ? "system"
                    : summary.Namespace is not null || summary.Roles.Any(role => role.Contains("NAMESPACE", StringComparison.OrdinalIgnoreCase))
                        ? "namespace"
                        : "unknown";
                // Only SYSTEM_MONITOR or SYSTEM_ADMIN clears this. An account holding just
                // SECURITY_ADMIN has scope "system" yet is still flagged as narrower.
                summary.NarrowerThanSystemMonitor = !summary.Roles.Any(role =>
                    role.Equals("SYSTEM_MONITOR", StringComparison.OrdinalIgnoreCase)
                    || role.Equals("SYSTEM_ADMIN", StringComparison.OrdinalIgnoreCase));
                summary.StepReached = "user_detail";
                summary.UserDetail = await ReadUserDetailAsync(client, directory, manifest, username, ct)
                    .ConfigureAwait(false);
                summary.StepReached = "done";
                // "partial" covers every user detail outcome other than "ok", including a refusal
                // and "timeout".
                summary.Outcome = summary.UserDetail.Outcome == "ok" ? "completed" : "partial";
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A cancellation the caller asked for goes up unchanged. Any other failure, including
            // a cancellation from an inner timeout while ct is still live, becomes the outcome
            // "error-" plus the exception type name.
            summary.Outcome = "error-" + exception.GetType().Name;
        }

        // Computed on every path, so a failed summary still reports what the earlier reads showed.
        summary.InferredAccess = EcsAccountAccess.Inferred(_coverage);
        LogAccountAccess(summary);
        return summary;
    }

    private async Task<EcsAccountAccess.UserDetail> ReadUserDetailAsync(
        EcsClient client,
        string directory,
        EcsManifest manifest,
        string username,
        CancellationToken ct)
    {
        // The linked source cancels after EcsAccountAccess.Budget or when the caller cancels. The
        // catch below tells the two apart by checking the caller's token.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(EcsAccountAccess.Budget);

        try
        {
            // The username is escaped so that characters such as '@' or '/' stay inside one path
            // segment.
            var (body, row) = await ReadOnceAsync(
                    client,
                    "account detail",
                    "/vdc/users/" + Uri.EscapeDataString(username),
                    Path.Join(directory, "system"),
                    "account_user.json",
                    manifest,
                    null,
                    false,
                    null,
                    budget.Token,
                    [])
                .ConfigureAwait(false);
            // The row goes into _coverage, so this read is counted in the inferred access as well.
            _coverage.Add(row);
            // When there is no body, the outcome and status come from the coverage row and every
            // flag stays null.
            return body is null
                ? new EcsAccountAccess.UserDetail(row.Outcome, row.HttpStatus, null, null, null, null, null)
                : new EcsAccountAccess.UserDetail(
                    "ok",
                    row.HttpStatus,
                    Flag(body, "isSystemAdmin"),
                    Flag(body, "isSystemMonitor"),
                    Flag(body, "isSecurityAdmin"),
                    Flag(body, "is_locked"),
                    Flag(body, "is_external_group"));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the budget ran out and the caller did not cancel. The status is
            // null because no answer came.
            return new EcsAccountAccess.UserDetail("timeout", null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Accepts JSON true and false, or a string that bool.TryParse reads, such as "True" or
    /// "false". A number, another string or a missing property gives null.
    /// </summary>
    private static bool? Flag(JsonElement? body, string name) => EcsJson.Property(body, name) is { } value
        ? value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null,
        }
        : null;

    private void LogAccountAccess(EcsAccountAccess.Summary summary)
    {
        // The user detail is null when whoami was not read; such values are logged as "not read"
        // or left empty.
        var user = summary.UserDetail;
        _logger.LogInformation(
            "Dell ECS: account access: outcome {AccountOutcome}, user {Username} ({UsernameForm}, {AccountType}), ECS reports {CommonName} (matches: {MatchesUsername}), roles {Roles}, scope {Scope}; user detail {UserDetailOutcome}: system admin {IsSystemAdmin}, system monitor {IsSystemMonitor}, security admin {IsSecurityAdmin}, locked {IsLocked}, external group {IsExternalGroup}; inferred from the reads so far, allowed: {Allowed}; refused: {Refused}",
            summary.Outcome,
            summary.Username,
            summary.UsernameForm,
            summary.AccountType,
            summary.WhoamiCommonName ?? "(not read)",
            summary.MatchesUsername,
            summary.Roles.Count == 0 ? "none" : string.Join(",", summary.Roles),
            summary.Scope,
            user?.Outcome ?? "not read",
            user?.IsSystemAdmin,
            user?.IsSystemMonitor,
            user?.IsSecurityAdmin,
            user?.IsLocked,
            user?.IsExternalGroup,
            Areas(summary, "allowed"),
            Areas(summary, "refused"));

        // Compared with true because the flag is nullable; it is left null when whoami was not
        // read, so no warning is logged then.
        if (summary.NarrowerThanSystemMonitor == true)
        {
            _logger.LogWarning(
                "Dell ECS: the account {Username} is narrower than System Monitor (roles {Roles}, scope {Scope}), so system-wide areas are refused or partial. The usual cause is a namespace administrator or an account without a system role; give the account the System Monitor role",
                summary.Username,
                summary.Roles.Count == 0 ? "none" : string.Join(",", summary.Roles),
                summary.Scope);
        }
    }

    private static string Areas(EcsAccountAccess.Summary summary, string inferred)
    {
        // Picks the inferred entries whose label matches, such as "allowed" or "refused", and
        // joins their area names, or gives "none".
        var areas = summary.InferredAccess.Where(access => access.Inferred == inferred).Select(access => access.Area).ToArray();
        return areas.Length == 0 ? "none" : string.Join(", ", areas);
    }

    private async Task WriteAccountAccessAsync(string directory, EcsAccountAccess.Summary summary)
    {
        // The summary is written next to its final name and moved over it, so the final name is
        // never left holding a half-written file.
        string temporary = Path.Join(directory, "account_access_summary.json.tmp");
        try
        {
            // Rebuilt at the end so the reads that ran after the account questions
            // count. Skipped when the account was not signed in: its summary
            // keeps the reason it was skipped for.
            if (summary.Outcome != "not_signed_in")
            {
                // The summary is rebuilt here because reads that ran after ReadAccountAccessAsync
                // have added to _coverage.
                summary.InferredAccess = EcsAccountAccess.Inferred(_coverage);
            }

            // CancellationToken.None lets the summary be saved even when the scan itself was
            // canceled.
            await File.WriteAllTextAsync(
                    temporary,
                    System.Text.Json.JsonSerializer.Serialize(summary, EcsAccountAccess.JsonOptions),
                    CancellationToken.None)
                .ConfigureAwait(false);
            File.Move(temporary, Path.Join(directory, "account_access_summary.json"), overwrite: true);
        }
        catch (Exception exception)
        {
            // Any failure is only logged at debug level, so a summary that cannot be saved does
            // not stop the scan.
            _logger.LogDebug(
                "Dell ECS: the account access summary was not saved: {ErrorType}",
                exception.GetType().Name);
            try
            {
                // The leftover temporary file is removed; a failed delete is swallowed because the
                // save already failed.
                File.Delete(temporary);
            }
            catch (Exception ignored)
            {
                _ = ignored;
            }
        }
    }

    private async Task ReadConfigurationAsync(
        EcsClient client,
        string directory,
        EcsManifest manifest,
        JsonElement? firstNamespacePage,
        CancellationToken ct)
    {
        string system = Path.Join(directory, "system");

        // Each count below is set only when its read returned a body, so a null count means "not
        // read" and 0 means "read and empty".
        var groups = await ReadAsync(
                client,
                "replication groups",
                "/vdc/data-service/vpools",
                system,
                "replication_groups.json",
                manifest,
                null,
                ct,
                EcsJson.List("data_service_vpool"))
            .ConfigureAwait(false);
        if (groups is not null)
        {
            manifest.ReplicationGroupCount = EcsJson.Objects(groups, "data_service_vpool").Count;
        }

        var users = await ReadAsync(
                client,
                "management users",
                "/vdc/users",
                system,
                "management_users.json",
                manifest,
                null,
                ct,
                EcsJson.List("mgmt_user_info"))
            .ConfigureAwait(false);
        if (users is not null)
        {
            manifest.ManagementUserCount = EcsJson.Objects(users, "mgmt_user_info").Count;
        }

        // Null when the first namespace page is null; the loop below then runs zero times and the
        // totals stay null.
        var names = await ReadNamespaceNamesAsync(client, system, manifest, firstNamespacePage, ct)
            .ConfigureAwait(false);
        _logger.LogInformation("Dell ECS: {ReplicationGroupCount} replication groups, {ManagementUserCount} management users, {NamespaceCount} namespaces to read", manifest.ReplicationGroupCount, manifest.ManagementUserCount, names?.Count);

        int index = 0;
        int total = names?.Count ?? 0;
        var progressLog = new EcsProgressLog(_logger, ProgressInterval);
        var areaClock = Stopwatch.StartNew();
        foreach (string name in names ?? [])
        {
            ct.ThrowIfCancellationRequested();
            // Progress gets the index before it is increased, so the first call reports 0 of
            // total. From here on, index is the 1-based number used in ForNamespaceAsync and the
            // logs.
            Progress?.Invoke("Reading namespaces, buckets and users", index++, total);
            // Gaps added from this point on belong to this namespace, so their count is logged per
            // namespace.
            int gapsBefore = manifest.Gaps.Count;
            var namespaceClock = Stopwatch.StartNew();
            // The folder is chosen before the entry is added, so the new entry is not compared
            // with itself in UniqueFolder.
            var entry = new EcsManifest.NamespaceEntry
            {
                Name = name,
                Folder = UniqueFolder(EcsRawFiles.SafeName(name), manifest),
            };
            manifest.Namespaces.Add(entry);
            string folder = Path.Join(directory, "namespaces", entry.Folder);
            string escaped = Uri.EscapeDataString(name);

            // The detail, quota, bucket and object user reads for a namespace each run through
            // ForNamespaceAsync. A refusal on one is recorded as a gap and does not stop the
            // others.
            await ForNamespaceAsync(index, name, manifest, () => ReadAsync(
                    client,
                    "namespace detail",
                    "/object/namespaces/namespace/" + escaped,
                    folder,
                    "namespace.json",
                    manifest,
                    null,
                    ct,
                    EcsJson.Object("link"))).ConfigureAwait(false);
            await ForNamespaceAsync(index, name, manifest, () => ReadAsync(
                    client,
                    "namespace quota",
                    "/object/namespaces/namespace/" + escaped + "/quota",
                    folder,
                    "quota.json",
                    manifest,
                    null,
                    ct,
                    EcsJson.Numeric("blockSize"))).ConfigureAwait(false);

            (entry.BucketCount, entry.BucketsComplete) = await ForNamespaceAsync(index, name, manifest, () => ReadAllPagesAsync(
                    client,
                    "buckets",
                    Paged("/object/bucket?namespace=" + escaped),
                    folder,
                    "buckets",
                    manifest,
                    ct,
                    "object_bucket",
                    "name",
                    page => CollectBuckets(page, entry, manifest)))
                .ConfigureAwait(false);

            (entry.ObjectUserCount, entry.ObjectUsersComplete) = await ForNamespaceAsync(index, name, manifest, () => ReadAllPagesAsync(
                    client,
                    "object users",
                    Paged("/object/users/" + escaped),
                    folder,
                    "object_users",
                    manifest,
                    ct,
                    "blobuser",
                    "userid",
                    page => CollectUsers(page, entry)))
                .ConfigureAwait(false);

            // The message is passed as a callback so EcsProgressLog can decide, for this step,
            // whether to write it at all.
            progressLog.Step(index, total, () => _logger.LogInformation(
                "Dell ECS: namespace {Index} of {Total} read: {BucketCount} buckets (complete: {BucketsComplete}), {ObjectUserCount} object users (complete: {ObjectUsersComplete}), {GapCount} gaps, {Milliseconds} ms",
                index,
                total,
                entry.BucketCount,
                entry.BucketsComplete,
                entry.ObjectUserCount,
                entry.ObjectUsersComplete,
                manifest.Gaps.Count - gapsBefore,
                namespaceClock.ElapsedMilliseconds));
        }

        // A namespace counts as having gaps when any gap carries its name; ForNamespaceAsync
        // stamped those names.
        _logger.Log(EcsConstants.VerboseLevel,
            "Dell ECS: namespaces: {Listed} listed, {Read} read with no gap, {WithGaps} with gaps, in {Milliseconds} ms",
            total,
            manifest.Namespaces.Count(n => !manifest.Gaps.Any(g => string.Equals(g.Namespace, n.Name, StringComparison.Ordinal))),
            manifest.Namespaces.Count(n => manifest.Gaps.Any(g => string.Equals(g.Namespace, n.Name, StringComparison.Ordinal))),
            areaClock.ElapsedMilliseconds);

        // Null when the namespace list was never read. Otherwise Total sums the counts that came
        // back.
        manifest.BucketCount = names is null
            ? null
            : Total(manifest.Namespaces.Select(n => n.BucketCount), names.Count);
        manifest.ObjectUserCount = names is null
            ? null
            : Total(manifest.Namespaces.Select(n => n.ObjectUserCount), names.Count);

        // The totals are only complete when the namespace list was not cut
        // short and every namespace's own listing carried on to an empty marker.
        bool listComplete = manifest.NamespaceListComplete != false;
        // NamespaceListComplete is set only when further pages were read or a namespace had no
        // name. Null, as for a single page with no marker, counts as complete.
        manifest.BucketCountComplete = manifest.BucketCount is null
            ? null
            : listComplete && manifest.Namespaces.All(n => n.BucketsComplete);
        manifest.ObjectUserCountComplete = manifest.ObjectUserCount is null
            ? null
            : listComplete && manifest.Namespaces.All(n => n.ObjectUsersComplete);

        _logger.Log(EcsConstants.VerboseLevel, "Dell ECS: buckets: {BucketCount} read (complete: {BucketCountComplete}); object users: {ObjectUserCount} read (complete: {ObjectUserCountComplete})", manifest.BucketCount, manifest.BucketCountComplete, manifest.ObjectUserCount, manifest.ObjectUserCountComplete);
    }

    /// <summary>
    /// The configured namespaces, all pages. Returns null when the first page
    /// was not read.
    /// </summary>
    private async Task<IReadOnlyList<string>?> ReadNamespaceNamesAsync(
        EcsClient client,
        string system,
        EcsManifest manifest,
        JsonElement? firstPage,
        CancellationToken ct)
    {
        // The caller reads the first page; null means it was refused or not read.
        if (firstPage is null)
        {
            return null;
        }

        var names = new List<string>();
        int unnamed = AddNames(firstPage, names);
        // A missing NextMarker is treated as empty, meaning the first page was the only one.
        string marker = EcsJson.String(firstPage, "NextMarker") ?? string.Empty;

        if (!string.IsNullOrEmpty(marker))
        {
            // Reads the remaining pages, starting at the marker. Each page adds its names, and its
            // unnamed count adds to the first page's.
            var (_, complete) = await ReadAllPagesAsync(
                    client,
                    "namespaces",
                    "/object/namespaces",
                    system,
                    "namespaces_more",
                    manifest,
                    ct,
                    "namespace",
                    null,
                    page => unnamed += AddNames(page, names),
                    startMarker: marker)
                .ConfigureAwait(false);
            manifest.NamespaceListComplete = complete;
        }

        // Checked after all pages, so an unnamed namespace on any page marks the list incomplete,
        // even when paging itself ended normally.
        if (unnamed > 0)
        {
            // The ones left out had no name to read by and no id to stand for
            // one, so the list is not complete.
            manifest.NamespaceListComplete = false;
            manifest.Gaps.Add(new EcsAccessPreflight.Gap(
                "namespaces",
                "unreadable_answer",
                "ECS listed a namespace without a name, so it was not read; the answer is kept in the scan folder."));
        }

        // The same name on two pages is kept once, and NamespaceCount counts only distinct names.
        string[] all = names.Distinct(StringComparer.Ordinal).ToArray();
        manifest.NamespaceCount = all.Length;
        return all;
    }

    /// <summary>
    /// Seen is shared with CollectUsers. The "b:" and "u:" prefixes keep a bucket and a user with
    /// the same string apart, and a bucket repeated across pages is counted once.
    /// </summary>
    private static void CollectBuckets(JsonElement? page, EcsManifest.NamespaceEntry entry, EcsManifest manifest)
    {
        foreach (var bucket in EcsJson.Objects(page, "object_bucket"))
        {
            string? name = EcsJson.String(bucket, "name");
            if (name is not { Length: > 0 } || !entry.Seen.Add("b:" + name))
            {
                continue;
            }

            // Feature counts are tallied across the whole manifest, so they add up over all
            // namespaces and count each bucket only once.
            entry.BucketNames.Add(name);
            foreach (var (feature, present) in EcsFields.BucketFeatures(bucket))
            {
                if (present)
                {
                    manifest.BucketFeatures[feature] = manifest.BucketFeatures.GetValueOrDefault(feature) + 1;
                }
            }
        }
    }

    private static void CollectUsers(JsonElement? page, EcsManifest.NamespaceEntry entry)
    {
        foreach (var user in EcsJson.Objects(page, "blobuser"))
        {
            // Users without an id, or already seen with the same id, are skipped.
            string? id = EcsJson.String(user, "userid");
            if (id is { Length: > 0 } && entry.Seen.Add("u:" + id))
            {
                entry.ObjectUserIds.Add(id);
            }
        }
    }

    private static int AddNames(JsonElement? page, List<string> names)
    {
        int unnamed = 0;
        foreach (var element in EcsJson.Objects(page, "namespace"))
        {
            // A namespace with no name falls back to its id, so {"id":"ns1"} adds "ns1". One with
            // neither adds nothing and is counted as unnamed.
            string? name = EcsJson.String(element, "name") ?? EcsJson.String(element, "id");
            if (name is { Length: > 0 })
            {
                names.Add(name);
            }
            else
            {
                unnamed++;
            }
        }

        return unnamed;
    }

    /// <summary>
    /// A namespace-scoped read knows which namespace it ran for, so any gap
    /// carries it without each call having to repeat the name.
    /// </summary>
    private async Task<T> ForNamespaceAsync<T>(
        int index,
        string name,
        EcsManifest manifest,
        Func<Task<T>> read)
    {
        // The shared fields hold one namespace at a time, so reads for different namespaces must
        // not overlap.
        int before = manifest.Gaps.Count;
        _inNamespace = true;
        _namespaceIndex = index;
        try
        {
            return await read().ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally, so a later read outside a namespace never sees a stale index,
            // even after an exception.
            _inNamespace = false;
            _namespaceIndex = null;
            // Gaps are tagged in finally, so gaps recorded before a read threw still carry the
            // namespace. Records are immutable, so each one is replaced with a copy.
            for (int i = before; i < manifest.Gaps.Count; i++)
            {
                manifest.Gaps[i] = manifest.Gaps[i] with { Namespace = name };
            }
        }
    }

    private static string UniqueFolder(string safeName, EcsManifest manifest)
    {
        // "con" becomes "_con". The test runs on the safe name, so a name that matches only after
        // cleaning is caught too.
        if (ReservedDeviceName().IsMatch(safeName))
        {
            // Windows reserves these device names.
            safeName = "_" + safeName;
        }

        string folder = safeName;
        int suffix = 2;
        // The comparison ignores case, so "Logs" after "logs" becomes "Logs_2", then "Logs_3".
        // This keeps two namespaces from sharing a folder on a file system that ignores case.
        while (manifest.Namespaces.Any(entry => string.Equals(entry.Folder, folder, StringComparison.OrdinalIgnoreCase)))
        {
            folder = string.Create(CultureInfo.InvariantCulture, $"{safeName}_{suffix}");
            suffix++;
        }

        return folder;
    }

    /// <summary>
    /// Matches "con", "COM1" and "nul.txt", but not "console" or "com10".
    /// </summary>
    [GeneratedRegex(@"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\..*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedDeviceName();

    /// <summary>The sum of the counts that came back, or null when namespaces
    /// were listed and none of them sent a count.</summary>
    private static int? Total(IEnumerable<int?> counts, int namespaces)
    {
        // Counts [3, null, 5] give 8. Two namespaces with no counts give null. No namespaces give
        // 0, because nothing was expected.
        int?[] answered = counts.Where(count => count.HasValue).ToArray();
        return namespaces > 0 && answered.Length == 0 ? null : answered.Sum();
    }

    private static string Paged(string path)
    {
        // "/object/bucket?namespace=a" gets "&limit=", while "/object/users/a" gets "?limit=",
        // followed by EcsConstants.PageSize.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{path}{(path.Contains('?', StringComparison.Ordinal) ? "&" : "?")}limit={EcsConstants.PageSize}");
    }
}
