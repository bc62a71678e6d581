/*
 * Turns the newest perf-history JSON files for one collection iteration into a single summary
 * document. Build looks for five file kinds by prefix and collects the names of those it finds. It
 * then builds cluster, disk, external-network and protocol sections, each inside TryBuildSection,
 * so a parse or IO failure blanks only that section. The cluster section is built first because
 * the external-network section is checked against its IFS throughput. WriteAsync serializes the
 * result to a timestamped file and returns that file's name, or returns null without writing when
 * no input file matched.
 */
using System.Globalization;
using System.Text.Json;
using Serilog;

namespace TeldeVia.DataCollection.Storage.PowerScale;
using File = System.IO.File;

internal static class PowerScalePerformanceRollupBuilder
{
	private const string NodeProtocolCounterPrefix = "node.protostats.count.";
	private const string ClusterProtocolCounterPrefix = "cluster.protostats.count.";
	private const string ProtocolCounterSuffix = ".total";

	internal static async Task<string?> WriteAsync(string workingDir, int iterationCounter, CancellationToken ct)
	{
		PowerScalePerformanceRollup? rollup = Build(workingDir, iterationCounter);
		if (rollup is null)
		{
			return null;
		}

		// Only positive counters add a suffix, padded to three digits, so iteration 7 gives
		// "_iter007" and iteration 0 gives none.
		string iterationSuffix = iterationCounter > 0 ? $"_iter{iterationCounter:D3}" : string.Empty;
		string fileName = $"performance_rollup_{DateTime.UtcNow:yyyyMMdd_HHmmss}{iterationSuffix}.json";
		// The returned value is the bare file name, not filePath, so callers get a name relative
		// to workingDir.
		string filePath = WritePathBuilder.SafeUnder(workingDir, fileName);
		string json = JsonSerializer.Serialize(rollup, PowerScaleCluster.JsonOpts);
		await File.WriteAllTextAsync(filePath, json, ct).ConfigureAwait(false);
		return fileName;
	}

	internal static PowerScalePerformanceRollup? Build(string workingDir, int iterationCounter)
	{
		// Each lookup is independent, so any subset of the five inputs may be present and the
		// matching sections are filled accordingly.
		string? ifsFile = FindLatestFile(workingDir, "perf_history_ifs_", iterationCounter);
		string? diskFile = FindLatestFile(workingDir, "perf_history_cluster_disk_", iterationCounter);
		string? externalNetworkFile = FindLatestFile(workingDir, "perf_history_cluster_net_ext_", iterationCounter);
		string? protocolFile = FindLatestFile(workingDir, "perf_history_node_protostats_", iterationCounter);
		string? clusterProtocolCountFile = FindLatestFile(workingDir, "perf_history_cluster_protostats_count_", iterationCounter);
		if (ifsFile is null
			&& diskFile is null
			&& externalNetworkFile is null
			&& protocolFile is null
			&& clusterProtocolCountFile is null)
		{
			return null;
		}

		// Holds file names only, without directories, in a fixed order: IFS, disk, external
		// network, node protocol, cluster protocol count.
		List<string> sourceFiles = [];
		if (ifsFile is not null)
		{
			sourceFiles.Add(Path.GetFileName(ifsFile));
		}

		if (diskFile is not null)
		{
			sourceFiles.Add(Path.GetFileName(diskFile));
		}

		if (externalNetworkFile is not null)
		{
			sourceFiles.Add(Path.GetFileName(externalNetworkFile));
		}

		if (protocolFile is not null)
		{
			sourceFiles.Add(Path.GetFileName(protocolFile));
		}

		if (clusterProtocolCountFile is not null)
		{
			sourceFiles.Add(Path.GetFileName(clusterProtocolCountFile));
		}

		// If no IFS file exists or this section fails, cluster is null, and
		// BuildExternalNetworkRollup then reports the external network as unreliable with its
		// numbers blanked.
		ClusterPerformanceRollup? cluster = TryBuildSection(() => ifsFile is not null ? BuildClusterRollup(ifsFile) : null);
		DiskPerformanceRollup? disk = TryBuildSection(() => diskFile is not null ? BuildDiskRollup(diskFile) : null);
		ExternalNetworkRollup? externalNetwork = TryBuildSection(() => externalNetworkFile is not null ? BuildExternalNetworkRollup(externalNetworkFile, cluster) : null);
		// Runs even when both protocol paths are null; with nothing accumulated,
		// BuildProtocolRollup returns null.
		ProtocolPerformanceRollup? protocols = TryBuildSection(() => BuildProtocolRollup(protocolFile, clusterProtocolCountFile));

		return new PowerScalePerformanceRollup(
			DateTimeOffset.UtcNow,
			iterationCounter,
			sourceFiles,
			cluster,
			disk,
			externalNetwork,
			protocols);
	}

	private static string? FindLatestFile(string workingDir, string prefix, int iterationCounter)
	{
		// Only the top level of workingDir is searched, and among matching files the one with the
		// newest last-write time wins, whatever its name says.
		return Directory.EnumerateFiles(workingDir, prefix + "*.json", SearchOption.TopDirectoryOnly)
			.Where(path => MatchesIteration(path, iterationCounter))
			.OrderByDescending(File.GetLastWriteTimeUtc)
			.FirstOrDefault();
	}

	private static bool MatchesIteration(string path, int iterationCounter)
	{
		string fileName = Path.GetFileName(path);
		if (iterationCounter <= 0)
		{
			// Iteration zero or below accepts only names with no "_iter" marker anywhere, so
			// per-iteration files never leak into a non-iterated run.
			return !fileName.Contains("_iter", StringComparison.OrdinalIgnoreCase);
		}

		// For iteration 5 this is "_iter005_". The trailing underscore keeps it from matching a
		// longer number such as "_iter0051_".
		string padded = $"_iter{iterationCounter:D3}_";
		if (fileName.Contains(padded, StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		// File names with an unpadded iteration number are accepted as well.
		string unpadded = $"_iter{iterationCounter}_";
		return fileName.Contains(unpadded, StringComparison.OrdinalIgnoreCase);
	}

	private static ClusterPerformanceRollup? BuildClusterRollup(string filePath)
	{
		IReadOnlyDictionary<string, NumericStatSummary> summaries = ReadNumericStatSummaries(
			filePath,
			"ifs.bytes.in.rate",
			"ifs.bytes.out.rate",
			"ifs.ops.in.rate",
			"ifs.ops.out.rate",
			"ifs.bytes.in.rate.max",
			"ifs.bytes.out.rate.max");

		// ReadNumericStatSummaries returns an entry for every requested key, so a key absent from
		// the file yields Empty and its null fields flow into the record.
		NumericStatSummary inboundBytes = GetNumericStatSummary(summaries, "ifs.bytes.in.rate");
		NumericStatSummary outboundBytes = GetNumericStatSummary(summaries, "ifs.bytes.out.rate");
		NumericStatSummary inboundOps = GetNumericStatSummary(summaries, "ifs.ops.in.rate");
		NumericStatSummary outboundOps = GetNumericStatSummary(summaries, "ifs.ops.out.rate");
		NumericStatSummary reportedPeakInboundBytes = GetNumericStatSummary(summaries, "ifs.bytes.in.rate.max");
		NumericStatSummary reportedPeakOutboundBytes = GetNumericStatSummary(summaries, "ifs.bytes.out.rate.max");

		// The in values become the read fields and the out values the write fields. Totals come
		// from Sum, which stays null only when both sides are null, so an inbound of 3 with a
		// missing outbound gives a total of 3.
		return new ClusterPerformanceRollup(
			inboundBytes.Latest,
			outboundBytes.Latest,
			Sum(inboundBytes.Latest, outboundBytes.Latest),
			inboundOps.Latest,
			outboundOps.Latest,
			Sum(inboundOps.Latest, outboundOps.Latest),
			reportedPeakInboundBytes.Peak,
			reportedPeakOutboundBytes.Peak,
			Sum(reportedPeakInboundBytes.Peak, reportedPeakOutboundBytes.Peak));
	}

	private static DiskPerformanceRollup? BuildDiskRollup(string filePath)
	{
		IReadOnlyDictionary<string, NumericStatSummary> summaries = ReadNumericStatSummaries(
			filePath,
			"cluster.disk.xfers.rate",
			"cluster.disk.bytes.in.rate",
			"cluster.disk.bytes.out.rate",
			"cluster.disk.busy");

		NumericStatSummary transfers = GetNumericStatSummary(summaries, "cluster.disk.xfers.rate");
		NumericStatSummary inboundBytes = GetNumericStatSummary(summaries, "cluster.disk.bytes.in.rate");
		NumericStatSummary outboundBytes = GetNumericStatSummary(summaries, "cluster.disk.bytes.out.rate");
		NumericStatSummary busy = GetNumericStatSummary(summaries, "cluster.disk.busy");

		return new DiskPerformanceRollup(
			transfers.Latest,
			inboundBytes.Latest,
			outboundBytes.Latest,
			Sum(inboundBytes.Latest, outboundBytes.Latest),
			busy.Latest);
	}

	private static ExternalNetworkRollup? BuildExternalNetworkRollup(string filePath, ClusterPerformanceRollup? cluster)
	{
		IReadOnlyDictionary<string, NumericStatSummary> summaries = ReadNumericStatSummaries(
			filePath,
			"cluster.net.ext.bytes.in.rate",
			"cluster.net.ext.bytes.out.rate",
			"cluster.net.ext.packets.in.rate",
			"cluster.net.ext.packets.out.rate");

		NumericStatSummary inboundBytes = GetNumericStatSummary(summaries, "cluster.net.ext.bytes.in.rate");
		NumericStatSummary outboundBytes = GetNumericStatSummary(summaries, "cluster.net.ext.bytes.out.rate");
		NumericStatSummary inboundPackets = GetNumericStatSummary(summaries, "cluster.net.ext.packets.in.rate");
		NumericStatSummary outboundPackets = GetNumericStatSummary(summaries, "cluster.net.ext.packets.out.rate");

		double? totalBytes = Sum(inboundBytes.Latest, outboundBytes.Latest);
		// When the counter is judged unreliable, every number is withheld and only the note
		// explains why, so consumers must check IsReliable before using the fields.
		if (IsExternalNetworkUnreliable(cluster, totalBytes))
		{
			return new ExternalNetworkRollup(
				IsReliable: false,
				ReliabilityNote: "cluster.net.ext.* significantly undercounted cluster IFS throughput for this sample; external-network totals are omitted from the rollup and should not be used for sizing.",
				LatestReadBytesPerSecond: null,
				LatestWriteBytesPerSecond: null,
				LatestTotalBytesPerSecond: null,
				LatestInboundPacketsPerSecond: null,
				LatestOutboundPacketsPerSecond: null,
				LatestTotalPacketsPerSecond: null);
		}

		return new ExternalNetworkRollup(
			IsReliable: true,
			ReliabilityNote: null,
			LatestReadBytesPerSecond: inboundBytes.Latest,
			LatestWriteBytesPerSecond: outboundBytes.Latest,
			LatestTotalBytesPerSecond: totalBytes,
			LatestInboundPacketsPerSecond: inboundPackets.Latest,
			LatestOutboundPacketsPerSecond: outboundPackets.Latest,
			LatestTotalPacketsPerSecond: Sum(inboundPackets.Latest, outboundPackets.Latest));
	}

	private static ProtocolPerformanceRollup? BuildProtocolRollup(
		string? nodeProtocolFilePath,
		string? clusterProtocolCountFilePath)
	{
		// Device ids from both files go into one set, so an id seen in both counts once in
		// DevicesSeen.
		HashSet<int> devicesSeen = [];
		Dictionary<string, ProtocolAccumulator> protocolTotals = new(StringComparer.OrdinalIgnoreCase);
		// The node file must be read first. The cluster pass skips protocols that already have
		// node samples, so node-level figures win over cluster-level ones.
		if (nodeProtocolFilePath is not null)
		{
			AccumulateProtocolStats(nodeProtocolFilePath, NodeProtocolCounterPrefix, protocolTotals, devicesSeen, preferClusterOps: false);
		}

		if (clusterProtocolCountFilePath is not null)
		{
			AccumulateProtocolStats(clusterProtocolCountFilePath, ClusterProtocolCounterPrefix, protocolTotals, devicesSeen, preferClusterOps: true);
		}

		ProtocolMetricRollup[] metrics = [.. protocolTotals
			.Select(pair => new ProtocolMetricRollup(
				pair.Key,
				pair.Value.ActiveDevices,
				pair.Value.LatestOpsPerSecond,
				pair.Value.LatestReadBytesPerSecond,
				pair.Value.LatestWriteBytesPerSecond,
				pair.Value.LatestReadBytesPerSecond + pair.Value.LatestWriteBytesPerSecond))
			.Where(metric => metric.ActiveDevices > 0 || metric.LatestOpsPerSecond > 0 || metric.LatestTotalBytesPerSecond > 0)
			.OrderByDescending(metric => metric.LatestTotalBytesPerSecond)
			.ThenByDescending(metric => metric.LatestOpsPerSecond)];
		// Known devices alone are enough to return a section, which can then have an empty Metrics
		// list.
		if (metrics.Length == 0 && devicesSeen.Count == 0)
		{
			return null;
		}

		return new ProtocolPerformanceRollup(devicesSeen.Count, metrics);
	}

	private static void AccumulateProtocolStats(
		string filePath,
		string counterPrefix,
		IDictionary<string, ProtocolAccumulator> protocolTotals,
		ISet<int> devicesSeen,
		bool preferClusterOps)
	{
		using JsonDocument document = JsonDocument.Parse(File.ReadAllText(filePath));
		if (!document.RootElement.TryGetProperty("stats", out JsonElement stats) || stats.ValueKind != JsonValueKind.Array)
		{
			return;
		}

		foreach (JsonElement stat in stats.EnumerateArray())
		{
			if (!stat.TryGetProperty("key", out JsonElement keyElement))
			{
				continue;
			}

			string? key = keyElement.GetString();
			if (!TryGetProtocolName(key, counterPrefix, out string protocolName))
			{
				continue;
			}

			// A device is recorded before its delta is checked, so it counts as seen even when its
			// samples yield no usable rate.
			if (stat.TryGetProperty("devid", out JsonElement devIdElement)
				&& devIdElement.TryGetInt32(out int devId)
				&& devId > 0)
			{
				devicesSeen.Add(devId);
			}

			// Stats without a usable rate never create an accumulator, so a protocol whose every
			// stat fails here does not appear at all.
			if (!TryGetLatestProtocolDelta(stat, out double opsPerSecond, out double readBytesPerSecond, out double writeBytesPerSecond, out bool isActive))
			{
				continue;
			}

			ProtocolAccumulator accumulator = protocolTotals.TryGetValue(protocolName, out ProtocolAccumulator? existingAccumulator)
				? existingAccumulator
				: new ProtocolAccumulator();
			if (!protocolTotals.ContainsKey(protocolName))
			{
				protocolTotals[protocolName] = accumulator;
			}

			// Cluster-level counters fill only protocols with no node data.
			if (preferClusterOps && accumulator.HasNodeSample)
			{
				continue;
			}

			if (preferClusterOps)
			{
				// Cluster samples carry no byte fields here, and each matching stat overwrites the
				// ops rate, so the last one in the file wins. An active cluster-level sample marks
				// at most one active device.
				accumulator.LatestOpsPerSecond = opsPerSecond;
				if (isActive && accumulator.ActiveDevices == 0)
				{
					accumulator.ActiveDevices = 1;
				}
			}
			else
			{
				// Node stats for the same protocol add up, so two nodes at 40 and 60 ops/s give
				// 100 ops/s and two active devices.
				accumulator.LatestOpsPerSecond += opsPerSecond;
				accumulator.LatestReadBytesPerSecond += readBytesPerSecond;
				accumulator.LatestWriteBytesPerSecond += writeBytesPerSecond;
				accumulator.HasNodeSample = true;
				if (isActive)
				{
					accumulator.ActiveDevices++;
				}
			}
		}
	}

	private static bool TryGetLatestProtocolDelta(
		JsonElement stat,
		out double opsPerSecond,
		out double readBytesPerSecond,
		out double writeBytesPerSecond,
		out bool isActive)
	{
		opsPerSecond = 0;
		readBytesPerSecond = 0;
		writeBytesPerSecond = 0;
		isActive = false;

		// Returns false without a usable pair of samples. The out values are then zero, but the
		// caller skips them.
		if (!stat.TryGetProperty("values", out JsonElement values) || values.ValueKind != JsonValueKind.Array)
		{
			return false;
		}

		List<ProtocolCounterSample> samples = [];
		foreach (JsonElement item in values.EnumerateArray())
		{
			if (!item.TryGetProperty("time", out JsonElement timeElement) || !timeElement.TryGetInt64(out long timeSeconds)
				|| !item.TryGetProperty("value", out JsonElement value) || value.ValueKind != JsonValueKind.Object)
			{
				continue;
			}

			long opCount;
			long inBytes;
			long outBytes;
			// The opstats entry whose class_name is "ALL" supplies ops and byte totals. Without
			// opstats, only a plain "count" is read and both byte totals stay zero.
			if (value.TryGetProperty("opstats", out JsonElement opsStats) && opsStats.ValueKind == JsonValueKind.Array)
			{
				JsonElement? allEntry = opsStats
					.EnumerateArray()
					.FirstOrDefault(entry => entry.TryGetProperty("class_name", out JsonElement className)
						&& string.Equals(className.GetString(), "ALL", StringComparison.OrdinalIgnoreCase));
				// FirstOrDefault returns a default element whose ValueKind is Undefined, not an
				// empty nullable. When no entry matches, it is this ValueKind check that selects
				// the count fallback.
				if (!allEntry.HasValue || allEntry.Value.ValueKind != JsonValueKind.Object)
				{
					opCount = ReadInt64(value, "count");
					inBytes = 0;
					outBytes = 0;
				}
				else
				{
					JsonElement allOpsElement = allEntry.Value;
					opCount = ReadInt64(allOpsElement, "op_count");
					inBytes = ReadInt64(allOpsElement, "in_bytes_total");
					outBytes = ReadInt64(allOpsElement, "out_bytes_total");
				}
			}
			else
			{
				opCount = ReadInt64(value, "count");
				inBytes = 0;
				outBytes = 0;
			}

			samples.Add(new ProtocolCounterSample(timeSeconds, opCount, inBytes, outBytes));
		}

		// A rate needs two points in time, so a single sample gives no delta.
		if (samples.Count < 2)
		{
			return false;
		}

		samples.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));
		// Walks pairs from the newest backwards and uses the first pair with a positive time gap
		// and no decreasing counter. For example, times 100 and 110 with op_count 500 then 800 and
		// in_bytes 1000 then 21000 give 30 ops/s and 2000 read bytes/s.
		for (int i = samples.Count - 1; i > 0; i--)
		{
			ProtocolCounterSample latest = samples[i];
			ProtocolCounterSample previous = samples[i - 1];
			long timestampDelta = latest.Timestamp - previous.Timestamp;
			if (timestampDelta <= 0)
			{
				continue;
			}

			long opDelta = latest.OpCount - previous.OpCount;
			long inDelta = latest.InBytesTotal - previous.InBytesTotal;
			long outDelta = latest.OutBytesTotal - previous.OutBytesTotal;
			// A counter that went down, for instance one read as 0 by ReadInt64, makes the pair
			// unusable, and the walk moves to the previous pair.
			if (opDelta < 0 || inDelta < 0 || outDelta < 0)
			{
				continue;
			}

			opsPerSecond = opDelta / (double)timestampDelta;
			readBytesPerSecond = inDelta / (double)timestampDelta;
			writeBytesPerSecond = outDelta / (double)timestampDelta;
			// A pair with all deltas zero still succeeds with zero rates, but it is not active.
			isActive = opDelta > 0 || inDelta > 0 || outDelta > 0;
			return true;
		}

		return false;
	}

	private readonly record struct ProtocolCounterSample(long Timestamp, long OpCount, long InBytesTotal, long OutBytesTotal);

	/// <summary>
	/// Matching ignores case. For "node.protostats.count.nfs3.total" with the node prefix, the name
	/// is "nfs3". A key of exactly prefix plus suffix leaves an empty name and is rejected.
	/// </summary>
	private static bool TryGetProtocolName(string? key, string counterPrefix, out string protocolName)
	{
		protocolName = string.Empty;
		if (string.IsNullOrWhiteSpace(key)
			|| !key.StartsWith(counterPrefix, StringComparison.OrdinalIgnoreCase)
			|| !key.EndsWith(ProtocolCounterSuffix, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		protocolName = key[counterPrefix.Length..^ProtocolCounterSuffix.Length];
		return !string.IsNullOrWhiteSpace(protocolName);
	}

	internal sealed record PowerScalePerformanceRollup(
		DateTimeOffset GeneratedAtUtc,
		int Iteration,
		IReadOnlyList<string> SourceFiles,
		ClusterPerformanceRollup? Cluster,
		DiskPerformanceRollup? Disk,
		ExternalNetworkRollup? ExternalNetwork,
		ProtocolPerformanceRollup? Protocols);

	internal sealed record ClusterPerformanceRollup(
		double? LatestReadBytesPerSecond,
		double? LatestWriteBytesPerSecond,
		double? LatestTotalBytesPerSecond,
		double? LatestReadOpsPerSecond,
		double? LatestWriteOpsPerSecond,
		double? LatestTotalOpsPerSecond,
		double? RecentPeakReadBytesPerSecond,
		double? RecentPeakWriteBytesPerSecond,
		double? RecentPeakTotalBytesPerSecond);

	internal sealed record DiskPerformanceRollup(
		double? LatestTransfersPerSecond,
		double? LatestReadBytesPerSecond,
		double? LatestWriteBytesPerSecond,
		double? LatestTotalBytesPerSecond,
		double? LatestBusyPercent);

	/// <summary>
	/// When IsReliable is false, all numeric fields are null and ReliabilityNote says why.
	/// </summary>
	internal sealed record ExternalNetworkRollup(
		bool IsReliable,
		string? ReliabilityNote,
		double? LatestReadBytesPerSecond,
		double? LatestWriteBytesPerSecond,
		double? LatestTotalBytesPerSecond,
		double? LatestInboundPacketsPerSecond,
		double? LatestOutboundPacketsPerSecond,
		double? LatestTotalPacketsPerSecond);

	internal sealed record ProtocolPerformanceRollup(
		int DevicesSeen,
		IReadOnlyList<ProtocolMetricRollup> Metrics);

	internal sealed record ProtocolMetricRollup(
		string Protocol,
		int ActiveDevices,
		double LatestOpsPerSecond,
		double LatestReadBytesPerSecond,
		double LatestWriteBytesPerSecond,
		double LatestTotalBytesPerSecond);

	private static IReadOnlyDictionary<string, NumericStatSummary> ReadNumericStatSummaries(string filePath, params string[] keys)
	{
		using JsonDocument document = JsonDocument.Parse(File.ReadAllText(filePath));
		if (!document.RootElement.TryGetProperty("stats", out JsonElement stats) || stats.ValueKind != JsonValueKind.Array)
		{
			return new Dictionary<string, NumericStatSummary>(StringComparer.Ordinal);
		}

		// Key matching here is ordinal and case-sensitive, unlike the protocol key matching.
		HashSet<string> wanted = new(keys, StringComparer.Ordinal);
		Dictionary<string, List<(long Timestamp, double Value)>> samples = new(StringComparer.Ordinal);
		foreach (JsonElement stat in stats.EnumerateArray())
		{
			if (!stat.TryGetProperty("key", out JsonElement keyElement))
			{
				continue;
			}

			string? key = keyElement.GetString();
			if (key is null || !wanted.Contains(key)
				|| !stat.TryGetProperty("values", out JsonElement values)
				|| values.ValueKind != JsonValueKind.Array)
			{
				continue;
			}

			// Samples for the same key from several stat entries are merged into one list before
			// summarizing.
			foreach (JsonElement item in values.EnumerateArray())
			{
				if (!item.TryGetProperty("time", out JsonElement timeElement)
					|| !timeElement.TryGetInt64(out long timeSeconds)
					|| !item.TryGetProperty("value", out JsonElement valueElement)
					|| !TryReadDouble(valueElement, out double value))
				{
					// Samples with a missing time or a value that is not a number are skipped one
					// by one, so the rest of the series survives.
					continue;
				}

				if (!samples.TryGetValue(key, out List<(long Timestamp, double Value)>? list))
				{
					list = [];
					samples[key] = list;
				}

				list.Add((timeSeconds, value));
			}
		}

		Dictionary<string, NumericStatSummary> results = new(StringComparer.Ordinal);
		foreach (string key in wanted)
		{
			if (!samples.TryGetValue(key, out List<(long Timestamp, double Value)>? values) || values.Count == 0)
			{
				results[key] = NumericStatSummary.Empty;
				continue;
			}

			(long Timestamp, double Value) latest = values.OrderBy(sample => sample.Timestamp).Last();
			// The peak is the largest value over all samples, not only recent ones.
			double peak = values.Max(sample => sample.Value);
			results[key] = new NumericStatSummary(latest.Value, peak);
		}

		return results;
	}

	private static NumericStatSummary GetNumericStatSummary(
		IReadOnlyDictionary<string, NumericStatSummary> summaries,
		string key)
	{
		// The fallback matters only when the file had no stats array, because
		// ReadNumericStatSummaries otherwise fills every requested key.
		return summaries.TryGetValue(key, out NumericStatSummary? summary) ? summary : NumericStatSummary.Empty;
	}

	/// <summary>
	/// Latest is the value at the newest timestamp and Peak the maximum value; Empty stands for a
	/// key with no usable samples.
	/// </summary>
	internal sealed record NumericStatSummary(double? Latest, double? Peak)
	{
		internal static NumericStatSummary Empty { get; } = new(null, null);
	}

	private static bool IsExternalNetworkUnreliable(
		ClusterPerformanceRollup? cluster,
		double? externalTotalBytesPerSecond)
	{
		if (cluster is null)
		{
			// With no cluster section to compare against, the external counter is always reported
			// as unreliable.
			return true;
		}

		// Without a cluster IFS total, or at idle load (up to 1 MiB/s), the external
		// counter is not judged.
		if (cluster.LatestTotalBytesPerSecond is not double ifsTotalBytesPerSecond
			|| ifsTotalBytesPerSecond <= 1_048_576)
		{
			return false;
		}

		// Under load, an external total below a tenth of the IFS total is treated as
		// an undercounting external-network counter.
		if (externalTotalBytesPerSecond is null)
		{
			return true;
		}

		double externalTotal = externalTotalBytesPerSecond.Value;

		// For example, an IFS total of 52,428,800 bytes/s against an external total of 4,194,304
		// gives 41,943,040, which is below the IFS total, so the external counter is flagged.
		return externalTotal * 10 < ifsTotalBytesPerSecond;
	}

	/// <summary>
	/// Only these four exception kinds are turned into a null section; any other exception
	/// propagates out of Build.
	/// </summary>
	private static T? TryBuildSection<T>(Func<T?> builder) where T : class
	{
		try
		{
			return builder();
		}
		catch (JsonException)
		{
			return null;
		}
		catch (FormatException)
		{
			return null;
		}
		catch (IOException)
		{
			return null;
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	private static bool TryReadDouble(JsonElement element, out double value)
	{
		switch (element.ValueKind)
		{
			case JsonValueKind.Number:
				return element.TryGetDouble(out value);
			case JsonValueKind.String:
				// String numbers are parsed with the invariant culture, so the host locale does
				// not affect the decimal separator.
				return double.TryParse(element.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
			default:
				value = 0;
				return false;
		}
	}

	private static long ReadInt64(JsonElement element, string propertyName)
	{
		// Missing properties, non-objects and values that cannot be parsed as Int64 all read as 0,
		// so one bad field does not stop the sample from being recorded.
		if (element.ValueKind != JsonValueKind.Object
			|| !element.TryGetProperty(propertyName, out JsonElement property))
		{
			return 0;
		}

		switch (property.ValueKind)
		{
			case JsonValueKind.String:
				return long.TryParse(property.GetString(), out long parsed) ? parsed : 0;
			case JsonValueKind.Number when property.TryGetInt64(out long number):
				return number;
			default:
				return 0;
		}
	}

	private static double? Sum(double? left, double? right)
	{
		if (left is null && right is null)
		{
			return null;
		}

		// Missing sides count as zero once at least one side is present.
		return (left ?? 0) + (right ?? 0);
	}

	/// <summary>
	/// Mutable per-protocol totals shared by both accumulation passes. HasNodeSample tells the
	/// cluster pass to leave a node-filled entry alone.
	/// </summary>
	private sealed class ProtocolAccumulator
	{
		public int ActiveDevices { get; set; }
		public bool HasNodeSample { get; set; }
		public double LatestOpsPerSecond { get; set; }
		public double LatestReadBytesPerSecond { get; set; }
		public double LatestWriteBytesPerSecond { get; set; }
	}
}
