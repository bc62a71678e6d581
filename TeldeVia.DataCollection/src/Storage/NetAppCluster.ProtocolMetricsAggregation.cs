/*
 * Reads every SVM's paged protocol metrics files for each long interval and folds records that
 * share a timestamp into one accumulator held in a sorted map. It then writes the result as a
 * single JSON document in ascending timestamp order. Latency is carried as IOPS-weighted sums
 * while reading and is only divided out when written. Missing files, documents without a records
 * array, and records whose timestamp will not parse are skipped rather than failing the run. File
 * reads and the final flush observe the shared _scanCancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

public partial class NetAppCluster : IDisposable
{
    /// <summary>
    /// Merges the per-SVM protocol metrics files into one cluster-wide series for each
    /// long interval. For every timestamp, IOPS and throughput are summed and latency
    /// is averaged, weighted by IOPS. NFS records are summed over their v3, v4 and
    /// v41 sections.
    /// <para>
    /// The result is written to <c>api_protocols_&lt;protocol&gt;_metrics_AGGREGATE_&lt;interval&gt;.json</c>
    /// and copied to <c>api_protocols_&lt;protocol&gt;_metrics_cluster_&lt;interval&gt;.json</c>.
    /// </para>
    /// </summary>
    private async Task AggregateProtocolMetricsAsync(IEnumerable<string> svmUuids, ScanConfig cfg, string protocol)
    {
        foreach (var interval in LongIntervals)
        {
            // A new map for each interval keeps the series from mixing, and its sorted keys give
            // the ascending order written below.
            var samples = new SortedDictionary<DateTime, AggSample>();
            foreach (var svmUuid in svmUuids)
            {
                var basePath = Path.Combine(cfg.DirectoryPath, $"api_protocols_{protocol}_metrics_{svmUuid}_{interval}.json");
                foreach (var file in EnumeratePagedFiles(basePath))
                {
                    // A path that does not exist is skipped, so SVMs with fewer pages or no file
                    // at all still take part.
                    if (!File.Exists(file))
                        continue;

                    using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(file, _scanCancellation));
                    // A document without a records array adds nothing for this SVM.
                    if (!doc.RootElement.TryGetProperty("records", out var records) || records.ValueKind != JsonValueKind.Array)
                        continue;

                    foreach (var record in records.EnumerateArray())
                    {
                        if (!TryParseTimestamp(record, out var timestamp))
                            continue;

                        // The first SVM to report a timestamp creates its accumulator, and later
                        // SVMs add into the same entry.
                        if (!samples.TryGetValue(timestamp, out var sample))
                        {
                            sample = new AggSample();
                            samples[timestamp] = sample;
                        }

                        if (protocol == "nfs")
                        {
                            foreach (var version in new[] { "v3", "v4", "v41" })
                            {
                                // A version section that is absent or not an object adds nothing,
                                // but the sample was already created, so an NFS record with no
                                // versions still yields a row of zeros.
                                if (record.TryGetProperty(version, out var versionMetrics) && versionMetrics.ValueKind == JsonValueKind.Object)
                                    AddOneMetricsObject(versionMetrics, ref sample);
                            }
                        }
                        else
                        {
                            AddOneMetricsObject(record, ref sample);
                        }

                        // Only the first non-null duration seen for a timestamp is kept, and later
                        // SVMs cannot change it.
                        sample.Duration ??= TryGetString(record, "duration");
                    }
                }
            }

            var aggregatePath = Path.Combine(cfg.DirectoryPath, $"api_protocols_{protocol}_metrics_AGGREGATE_{interval}.json");
            // FileMode.Create replaces any aggregate left by an earlier run.
            await using (var stream = new FileStream(aggregatePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
                writer.WriteStartObject();
                // The count is the number of distinct timestamps, not the number of input records
                // read.
                writer.WriteNumber("num_records", samples.Count);
                writer.WritePropertyName("records");
                writer.WriteStartArray();
                foreach (var (timestamp, sample) in samples)
                {
                    writer.WriteStartObject();
                    // The timestamp is converted to UTC and written in the round-trip "o" format.
                    writer.WriteString("timestamp", timestamp.ToUniversalTime().ToString("o"));
                    if (!string.IsNullOrEmpty(sample.Duration))
                        writer.WriteString("duration", sample.Duration);

                    writer.WritePropertyName("iops");
                    writer.WriteStartObject();
                    writer.WriteNumber("read", sample.iops_read);
                    writer.WriteNumber("write", sample.iops_write);
                    writer.WriteNumber("other", sample.iops_other);
                    writer.WriteNumber("total", sample.iops_total);
                    writer.WriteEndObject();

                    writer.WritePropertyName("throughput");
                    writer.WriteStartObject();
                    writer.WriteNumber("read", sample.tp_read);
                    writer.WriteNumber("write", sample.tp_write);
                    writer.WriteNumber("other", sample.tp_other);
                    writer.WriteNumber("total", sample.tp_total);
                    writer.WriteEndObject();

                    writer.WritePropertyName("latency");
                    writer.WriteStartObject();
                    // Dividing the weighted sum by the summed IOPS gives the weighted mean. For
                    // example, 100 IOPS at 2 plus 300 IOPS at 6 gives 2000 / 400 = 5. The long
                    // cast drops any fraction, and zero IOPS writes 0 instead of dividing by zero.
                    writer.WriteNumber("read", sample.iops_read > 0L ? (long)(sample.lat_read_ws / sample.iops_read) : 0L);
                    writer.WriteNumber("write", sample.iops_write > 0L ? (long)(sample.lat_write_ws / sample.iops_write) : 0L);
                    writer.WriteNumber("other", sample.iops_other > 0L ? (long)(sample.lat_other_ws / sample.iops_other) : 0L);
                    writer.WriteNumber("total", sample.iops_total > 0L ? (long)(sample.lat_total_ws / sample.iops_total) : 0L);
                    writer.WriteEndObject();

                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
                // Flushing inside the block pushes buffered JSON to the stream before the stream
                // is disposed.
                await writer.FlushAsync(_scanCancellation);
            }

            var clusterPath = Path.Combine(cfg.DirectoryPath, $"api_protocols_{protocol}_metrics_cluster_{interval}.json");
            try
            {
                // The copy runs after the aggregate stream has closed, and it overwrites any
                // existing file. Any failure is swallowed so the remaining intervals still run.
                File.Copy(aggregatePath, clusterPath, true);
            }
            catch
            {
            }
        }
    }
}
