using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TeldeVia.Core.Models;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage
{
    using File = System.IO.File;
    public partial class NetAppCluster : IDisposable
    {
        #region Coverage funnel — interior file sets (CifsLocalGroupMembers)

        private async Task CollectCifsLocalGroupMembersAsync(
            ScanConfig scanConfig, HttpClient client)
        {
            string dir = scanConfig.DirectoryPath;
            string inventoryPath = Path.Join(dir, "api_protocols_cifs_local-groups.json");
            // With no inventory in any saved form there is nothing to account for, so no ledger is
            // written at all.
            if (!File.Exists(inventoryPath)
                && !File.Exists(inventoryPath + "_failed.json")
                && !File.Exists(inventoryPath + "_partial.json"))
            {
                return;
            }

            (List<JsonElement> inventory, bool inventoryComplete) = ReadSavedInventory(inventoryPath);
            var stream = new CifsPageStream(Path.Join(dir, CifsLocalGroupMembersFileName));
            string scratchDir = Path.Join(dir, CifsScratchDirectoryName);
            var budget = Stopwatch.StartNew();

            // The ledger appends outcome by index with the inventory's array-position
            // contract, so one row per inventory entry is written for EVERY entry — a
            // group's failure never translates into a mislabeled later row or a missing one.
            var outcomes = new List<CifsGroupOutcome>(inventory.Count);
            int requested = 0;
            bool groupInFlight = false;
            string groupsUnavailableReason = null;
            bool cancelled = false;

            try
            {
                foreach (JsonElement group in inventory)
                {
                    var described = DescribeCifsGroup(group);

                    // An entry already carrying embedded members was written by a format that
                    // consumed it at that depth — the cluster answered and the body's members
                    // array stands as the account's answer; it is not re-requested.
                    if (group.ValueKind == JsonValueKind.Object
                        && group.TryGetProperty("members", out var embedded)
                        && embedded.ValueKind == JsonValueKind.Array
                        && embedded.GetArrayLength() > 0)
                    {
                        outcomes.Add(described with { Status = "listed_with_members" });
                        continue;
                    }
                    // Both ids are needed to build the route; an entry lacking either is recorded
                    // instead of guessed at.
                    if (described.SvmUuid is not string svmUuid
                        || described.Sid is not string sid)
                    {
                        outcomes.Add(described with
                        {
                            Status = "unaddressable",
                            Reason = described.SvmUuid is null ? "no SVM reference" : "no SID"
                        });
                        continue;
                    }
                    // Checked after addressability, so an entry with no SID still reads
                    // "unaddressable" once the route is known to be missing.
                    if (groupsUnavailableReason is not null)
                    {
                        outcomes.Add(described with
                        {
                            Status = "unavailable",
                            Reason = groupsUnavailableReason
                        });
                        continue;
                    }
                    // The cap counts attempted groups, not successful ones; the budget is checked
                    // before each request, so one request can run past it.
                    string skip = requested >= CifsLocalGroupMembersMaxGroups ? "group cap reached"
                        : budget.Elapsed >= CifsLocalGroupMembersBudget ? "time budget spent"
                        : null;
                    if (skip is not null)
                    {
                        outcomes.Add(described with { Status = "skipped", Reason = skip });
                        continue;
                    }

                    // The value counts from here: the account asked this cluster.
                    requested++;
                    // Marks this group as in flight; if anything escapes before the reset below,
                    // the cleanup names it "stopped during this group" rather than "before".
                    groupInFlight = true;

                    int records = 0;
                    // Both ids are escaped since they become path segments; a raw slash in either
                    // would change the route.
                    string groupPath = $"/local-groups/{Uri.EscapeDataString(svmUuid)}/{Uri.EscapeDataString(sid)}/members";
                    string membersUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/protocols/cifs{groupPath}?fields=**";
                    CifsScratchResult result = await CollectIntoStreamAsync(client, scanConfig, stream, scratchDir,
                        membersUrl, p => IsManifestUrlOfKind(p, "local-group-members"),
                        NormalTimeout, null, null, 1,
                        "CIFS local group members for SVM " + (described.SvmName ?? svmUuid),
                        record => records += StampCifsGroupMember(record, groupPath)
                    );

                    bool isRouteMissing = result.Unavailable is not null
                        && NetAppVolumeCoverage.IsExpectedUnavailableCategory(result.Unavailable);
                    var outcome = described with
                    {
                        Pages = result.Pages,
                        FirstPage = result.FirstPage is null ? null : Path.GetFileName(result.FirstPage)
                    };
                    // Order matters: any page saved wins over cancellation or errors, so a group
                    // cancelled after one or more pages is "partial" or "collected", not
                    // "cancelled".
                    outcomes.Add(result.Pages > 0 && result.PartialReason is not null
                        ? outcome with { Status = "partial", Reason = PageLocalReason(result.PartialReason) }
                        : result.Pages > 0
                            ? outcome with { Status = records > 0 ? "collected" : "confirmed_empty" }
                            : result.Cancelled is not null
                                ? outcome with { Status = "cancelled", Reason = "collection cancelled" }
                                : isRouteMissing
                                    ? outcome with { Status = "unavailable", Reason = result.Unavailable }
                                    : result.LastStatus is 401 or 403
                                        ? outcome with
                                        {
                                            Status = "denied",
                                            Reason = $"HTTP {result.LastStatus}: not permitted for this account"
                                        }
                                        : outcome with
                                        {
                                            Status = "failed",
                                            Reason = PageLocalReason(result.PartialReason ?? result.Unavailable ?? "no page returned")
                                        });
                    // Reached only after this group's row is added, so the cleanup loop never
                    // relabels a group that already has an outcome.
                    groupInFlight = false;
                    // One missing-route answer marks every later addressable group "unavailable"
                    // without a request; other unavailable categories stay per group.
                    if (isRouteMissing && result.RouteMissing)
                    {
                        groupsUnavailableReason = "members route not served by this cluster";
                    }
                    if (result.Cancelled is not null)
                    {
                        // The row is already recorded as "cancelled", so rethrowing here lets the
                        // catch set the flag and leaves only the remaining entries for the cleanup
                        // loop.
                        result.Cancelled.Throw();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation sets this flag; any other exception leaves it false, so
                // remaining entries read "failed".
                cancelled = true;
                throw;
            }
            finally
            {
                // Scratch is deleted on every exit path — clean completion, the group cap,
                // the time budget, failure, or cancellation.
                TryDeleteScratch(scratchDir);

                // Whatever the loop did not resolve — a cancellation or a failure — is named,
                // never omitted.
                foreach (var unresolved in inventory.Skip(outcomes.Count))
                {
                    outcomes.Add(DescribeCifsGroup(unresolved) with
                    {
                        Status = cancelled ? "cancelled" : "failed",
                        Reason = cancelled ? "collection cancelled"
                            : groupInFlight ? "collection stopped during this group"
                            : "collection stopped before this group"
                    });
                    // Only the first unresolved entry can be the one in flight; every later entry
                    // was never started and reads "stopped before this group".
                    groupInFlight = false;
                }
                // Runs on every exit, including a rethrown cancellation, so the ledger always
                // holds one row per inventory entry.
                await WriteCifsLocalGroupMembersCoverageAsync(
                    dir, stream, outcomes, inventoryComplete, cancelled);
            }
        }

        // True when a manifest URL is a request of the given kind, so only those entries follow
        // their pages out of scratch.
        private static bool IsManifestUrlOfKind(string url, string kind) =>
            kind == "local-group-members"
            && url.Contains("/protocols/cifs/local-groups/", StringComparison.Ordinal)
            && url.Contains("/members", StringComparison.Ordinal);

        // Member records do not name their group, so each is stamped with the route it was read
        // from; returns the number of records stamped.
        private static int StampCifsGroupMember(JsonObject record, string groupPath)
        {
            record["group_path"] = groupPath;
            return 1;
        }

        // A reason as the ledger keeps it: without the scratch folder the pages passed through.
        private static string PageLocalReason(string reason) =>
            System.Text.RegularExpressions.Regex.Replace(reason, @"\S*" + System.Text.RegularExpressions.Regex.Escape(CifsScratchDirectoryName) + @"[\\/]", string.Empty);

        #endregion Coverage funnel — interior file sets (CifsLocalGroupMembers)
    }
}
