/*
 * Turns a performance-counter XML document into CounterInfo records and maps wanted MetricSpec
 * entries to counter keys. It also renders two text reports on the outcome. Callers first run
 * ParseCounters, then pass its list to BuildMetricIdMap. The resulting map and the same counter
 * list then feed FormatResolvedTable, and chosen keys feed SummarizeByGroup. Names, groups and
 * rollups are compared only after Normalize and NormalizeRollup. These let "virtualDisk" match
 * "virtualdisk" and "avg" match "average". TryParseCanonical and GetAliasKeyFor are shared by the
 * resolver and the report, so both apply the same matching rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TeldeVia.Core.Helpers;

namespace TeldeVia.DataCollection.Compute.Metrics
{
    /// <summary>
    /// One parsed PerfCounterInfo entry; string fields are never null when built by ParseCounters,
    /// because missing elements become "" and missing numbers 0. Key is the id BuildMetricIdMap
    /// returns, and Level feeds the report's hint.
    /// </summary>
    public sealed record CounterInfo(
        int Key,
        string Group,
        string Name,
        string Rollup,
        int Level,
        int PerDeviceLevel,
        string Label);
    /// <summary>
    /// Stateless apart from the compiled regex and the alias table, so every method can be called
    /// from any order of steps once counters exist.
    /// </summary>
    public static class PerfCounterResolver
    {
            // XML namespace for VI API
            private const string VimNs = "urn:vim25";

            // Parse the PerfCounterInfo entries of a performance counter XML document
            public static List<CounterInfo> ParseCounters(string perfCounterXml)
            {
                var result = new List<CounterInfo>();
                // Null, empty or whitespace input yields an empty list rather than a parse error.
                if (string.IsNullOrWhiteSpace(perfCounterXml)) return result;

                // XDocument.Parse throws on malformed XML, so a bad document fails the whole call
                // instead of returning partial results.
                var doc = XDocument.Parse(XmlHelper.StripWsuHeaders(perfCounterXml));
                XNamespace ns = VimNs;

                // Descendants finds PerfCounterInfo at any depth, but only when it is in the
                // urn:vim25 namespace; unqualified elements are ignored.
                foreach (var e in doc.Descendants(ns + "PerfCounterInfo"))
                {
                    // Absent elements fall back to 0 or "", but an element holding non-integer
                    // text makes the explicit int? conversion throw a FormatException.
                    int key = (int?)e.Element(ns + "key") ?? 0;
                    string group = (string?)e.Element(ns + "groupInfo")?.Element(ns + "key") ?? "";
                    string name = (string?)e.Element(ns + "nameInfo")?.Element(ns + "key") ?? "";
                    string rollup = (string?)e.Element(ns + "rollupType") ?? "";
                    int level = (int?)e.Element(ns + "level") ?? 0;
                    int perdev = (int?)e.Element(ns + "perDeviceLevel") ?? 0;
                    string label = (string?)e.Element(ns + "nameInfo")?.Element(ns + "label") ?? "";

                    // Entries with a missing, zero or negative key are dropped, so no returned
                    // counter has key 0 or less.
                    if (key > 0)
                        result.Add(new CounterInfo(key, group, name, rollup, level, perdev, label));
                }
                return result;
            }

            // --- Helpers
            private static string NormalizeRollup(string r)
            {
                // Trims and lowercases first, so " Avg " becomes "average" and " LAST" becomes
                // "latest". Unknown values pass through lowercased, letting "none" still match
                // "none".
                r = r.Trim().ToLowerInvariant();
                return r switch
                {
                    "avg" => "average",
                    "average" => "average",
                    "sum" => "summation",
                    "summation" => "summation",
                    "last" => "latest",
                    "latest" => "latest",
                    "minimum" => "minimum",
                    "maximum" => "maximum",
                    _ => r,
                };
            }

            /// <summary>
            /// Keeps only letters and digits, then lowercases: "Packets dropped (rx)" becomes
            /// "packetsdroppedrx" and "virtualDisk" becomes "virtualdisk".
            /// </summary>
            internal static string Normalize(string s)
            {
                // strip non-alphanumeric, lowercase
                return new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            }

            /// <summary>
            /// Requires exactly three dot-separated parts, with letters only in group and rollup.
            /// "datastore.numberReadAveraged.average" matches, while "Read rate" or a name with an
            /// underscore does not and falls to the alias and label steps.
            /// </summary>
            private static readonly Regex CanonicalRx =
                new(@"^(?<group>[A-Za-z]+)\.(?<name>[A-Za-z0-9]+)\.(?<rollup>[A-Za-z]+)$",
                    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Optional alias map: route pretty labels to canonical keys when needed
            private static readonly (string label, string group, string key)[] LabelKeyAliases = new[]
            {
                // DATASTORE / DATASTORE-2
                ("Average read requests per second", "datastore", "numberReadAveraged"),
                ("Average write requests per second", "datastore", "numberWriteAveraged"),
                ("Read rate", "datastore", "read"),
                ("Write rate", "datastore", "write"),
                ("Read latency", "datastore", "totalReadLatency"),
                ("Write latency", "datastore", "totalWriteLatency"),
                ("Space actually used", "disk", "used"),
                ("Space potentially used", "disk", "provisioned"),

                // VIRTUAL_DISK
                ("Average read requests per second", "virtualdisk", "numberReadAveraged"),
                ("Average write requests per second", "virtualdisk", "numberWriteAveraged"),
                ("Read rate",  "virtualdisk", "read"),
                ("Write rate", "virtualdisk", "write"),

                // Shared generic keys (split by group but same native key)
                ("Capacity", "datastore", "capacity"),
                ("Highest latency", "disk", "maxTotalLatency"),
                ("Read rate", "disk", "read"),
                ("Write rate", "disk", "write"),
                ("Device latency", "disk", "deviceLatency"),
                ("Kernel latency", "disk", "kernelLatency"),
                ("Queue latency", "disk", "queueLatency"),
                ("Total read latency", "virtualdisk", "totalReadLatency"),
                ("Total write latency", "virtualdisk", "totalWriteLatency"),
                ("Outstanding read I/Os", "datastore", "datastoreReadOIO"),
                ("Outstanding write I/Os", "datastore", "datastoreWriteOIO"),

                // NET
                ("Packets received",   "net", "packetsRx"),
                ("Packets transmitted","net", "packetsTx"),
                ("Packets dropped (rx)","net","droppedRx"),
                ("Packets dropped (tx)","net","droppedTx"),
                ("Network usage","net","usage"),

                // CPU/GENERAL
                ("Usage", "cpu", "usage"),
                ("Usage", "disk", "usage"),
                ("Uptime", "sys", "uptime"),
            };

            // ---- Main resolver ----
            public static Dictionary<MetricSpec, int> BuildMetricIdMap(
                IEnumerable<CounterInfo> counters,
                IEnumerable<MetricSpec> wanted)
            {
                // index by (norm(name), norm(group), rollup)
                var byExact = counters
                    .GroupBy(c => (key: Normalize(c.Name), grp: Normalize(c.Group), roll: NormalizeRollup(c.Rollup)))
                    .ToDictionary(g => g.Key, g => g.First());

                // Steps run in order for each spec and stop at the first hit: canonical index,
                // alias key, then counter label. byExact keeps the first counter per normalized
                // (name, group, rollup), so later duplicates are never chosen. counters is
                // enumerated again for each spec in steps 2 and 3, so a lazily produced sequence
                // would be rerun each time.
                var map = new Dictionary<MetricSpec, int>();

                foreach (var spec in wanted)
                {
                    // 1) Canonical "group.name.rollup"
                    if (TryParseCanonical(spec.Label, out var group, out var name, out var roll))
                    {
                        // roll is already normalized by TryParseCanonical, so the key has the same
                        // shape as the byExact index. A canonical spec with no matching counter is
                        // not dropped here and still tries the later steps.
                        var k = (Normalize(name), Normalize(group), roll);
                        if (byExact.TryGetValue(k, out var c))
                        {
                            map[spec] = c.Key;
                            continue;
                        }
                    }

                    // 2) Pretty label + optional group + optional rollup via aliases
                    var aliasKey = GetAliasKeyFor(spec.Label, spec.Group);
                    // Empty for dotted labels, since no alias label contains dots. Also empty when
                    // the spec's group is missing or not listed for that label.
                    if (!string.IsNullOrEmpty(aliasKey))
                    {
                        // Empty spec group or rollup means "any", so the first counter in input
                        // order with the alias name wins. For example, Rollup "average" on alias
                        // key read picks the read counter whose rollup normalizes to average.
                        var candidate = counters.FirstOrDefault(c =>
                            Normalize(c.Name) == Normalize(aliasKey) &&
                            (string.IsNullOrEmpty(spec.Group) || Normalize(c.Group) == Normalize(spec.Group)) &&
                            (string.IsNullOrEmpty(spec.Rollup) || NormalizeRollup(c.Rollup) == NormalizeRollup(spec.Rollup)));

                        if (candidate != null)
                        {
                            map[spec] = candidate.Key;
                            continue;
                        }
                    }

                    // 3) Last resort: label match +/- group/rollup
                    var byLabel = counters.FirstOrDefault(c =>
                        Normalize(c.Label) == Normalize(spec.Label) &&
                        (string.IsNullOrEmpty(spec.Group) || Normalize(c.Group) == Normalize(spec.Group)) &&
                        (string.IsNullOrEmpty(spec.Rollup) || NormalizeRollup(c.Rollup) == NormalizeRollup(spec.Rollup)));

                    // Label comparison uses Normalize, so punctuation and case differences are
                    // ignored. A spec matching none of the three steps is simply absent from the
                    // returned map.
                    if (byLabel != null)
                    {
                        map[spec] = byLabel.Key;
                        continue;
                    }

                    // Unresolved -> skip silently
                }

                return map;
            }

            public static string SummarizeByGroup(IEnumerable<CounterInfo> allCounters, IEnumerable<int> selectedKeys)
            {
                if (allCounters == null) return "none";
                // A null key list is treated as empty; duplicate keys collapse in the set, but two
                // counters sharing one key are both counted.
                var set = new HashSet<int>(selectedKeys ?? Array.Empty<int>());
                if (set.Count == 0) return "none";

                // Selected counters with keys 7 and 9 in group "Datastore" and key 3 in "cpu" give
                // "cpu:1, datastore:2". An empty group is shown as "unknown".
                var grouped = allCounters
                    .Where(c => set.Contains(c.Key))
                    .GroupBy(c => (c.Group ?? string.Empty).ToLowerInvariant())
                    .OrderBy(g => g.Key)
                    .Select(g => $"{(string.IsNullOrWhiteSpace(g.Key) ? "unknown" : g.Key)}:{g.Count()}");

                var onlySummary = string.Join(", ", grouped);
                return string.IsNullOrWhiteSpace(onlySummary) ? "none" : onlySummary;
            }

            public static string FormatResolvedTable(
                IEnumerable<MetricSpec> wanted,
                IReadOnlyDictionary<MetricSpec, int> map,
                IEnumerable<CounterInfo> allCounters)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Resolved VMware Performance Counters");
                sb.AppendLine("=====================================");

                // ToDictionary throws if allCounters holds two entries with the same Key, and a
                // null allCounters leaves every spec unresolvable in the table.
                var byKey = allCounters?.ToDictionary(c => c.Key) ?? new Dictionary<int, CounterInfo>();

                foreach (var spec in wanted)
                {
                    var isCanonical = TryParseCanonical(spec.Label, out var want_grp, out var want_name, out var want_roll);

                    // A spec counts as resolved only if its mapped key also exists in allCounters;
                    // otherwise it is listed as NOT FOUND.
                    if (map.TryGetValue(spec, out var pmId) && byKey.TryGetValue(pmId, out var c))
                    {
                        if (isCanonical)
                        {
                            sb.AppendLine($"• {spec.Label}  →  {pmId} (group={c.Group}, name={c.Name}, rollup={c.Rollup})");
                        }
                        else
                        {
                            var group = string.IsNullOrWhiteSpace(spec.Group) ? "" : $" [group={spec.Group}]";
                            var rollup = string.IsNullOrWhiteSpace(spec.Rollup) ? "" : $" (rollup={spec.Rollup})";
                            sb.AppendLine($"• {spec.Label}{group}{rollup}  →  {pmId} (group={c.Group}, name={c.Name}, rollup={c.Rollup})");
                        }
                    }
                    else
                    {
                        // Try to give a hint why we failed: name exists but 'level' can be too low for this interval.
                        string desiredGroup = string.Empty, desiredName = string.Empty;

                        // Dotted labels seek the parsed group and name. Other labels seek the
                        // alias key under the spec's group, and with no alias desiredName stays
                        // empty, so no hint is given.
                        if (isCanonical && TryParseCanonical(spec.Label, out var g1, out var n1, out _))
                        {
                            desiredGroup = g1;
                            desiredName = n1;
                        }
                        else
                        {
                            // alias mapping
                            var aliasKey = GetAliasKeyFor(spec.Label, spec.Group);
                            if (!string.IsNullOrEmpty(aliasKey))
                            {
                                desiredGroup = spec.Group ?? "";
                                desiredName = aliasKey;
                            }
                        }

                        var nameExists = (allCounters ?? Enumerable.Empty<CounterInfo>())
                            .Where(c => !string.IsNullOrEmpty(desiredName) && Normalize(c.Name) == Normalize(desiredName)
                                        && (string.IsNullOrEmpty(desiredGroup) || Normalize(c.Group) == Normalize(desiredGroup)))
                            .ToList();

                        // The hint quotes the lowest Level among counters whose name (and group,
                        // if known) matches. Rollup is not checked here, so a counter existing
                        // only under another rollup still produces a hint.
                        var hint = nameExists.Any()
                            ? $" (hint: counter exists but may require statistics level ≥ {nameExists.Min(c => c.Level)})"
                            : string.Empty;

                        var lhs = isCanonical ? $"• {spec.Label}" :
                                  $"• {spec.Label}" +
                                  (string.IsNullOrWhiteSpace(spec.Group) ? "" : $" [group={spec.Group}]") +
                                  (string.IsNullOrWhiteSpace(spec.Rollup) ? "" : $" (rollup={spec.Rollup})");

                        sb.AppendLine($"{lhs}  →  NOT FOUND{hint}");
                    }
                }

                return sb.ToString();
            }

            // ---- small helpers shared by both methods ----
            private static bool TryParseCanonical(string spec, out string group, out string name, out string rollup)
            {
                // All outputs are "" on failure. On success they are lowercased, and rollup is
                // normalized: "Datastore.Read.AVG" yields datastore, read and average.
                group = name = rollup = "";
                var m = CanonicalRx.Match(spec);
                if (!m.Success) return false;
                group = m.Groups["group"].Value.ToLowerInvariant();
                name = m.Groups["name"].Value.ToLowerInvariant();
                rollup = NormalizeRollup(m.Groups["rollup"].Value);
                return true;
            }

            private static string GetAliasKeyFor(string label, string? group)
            {
                // A null or empty group matches no alias, because every table entry names a group.
                // Such specs therefore get "" and rely on label matching. The first table entry
                // matching both label and group wins.
                var g = (group ?? "").ToLowerInvariant();
                // Find the alias for label+group
                foreach (var m in LabelKeyAliases)
                {
                    if (m.label.Equals(label, StringComparison.OrdinalIgnoreCase))
                    {
                        if (m.group.Equals(g, StringComparison.OrdinalIgnoreCase))
                            return m.key;
                    }
                }
                return "";
            }
    }
}
