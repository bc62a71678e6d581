/*
 * Defines two fixed metric profiles, Limited and Enhanced, each pairing per-entity-type interval
 * lists with the metrics to request. Metric entries come in pairs: a descriptive label with an
 * optional group and rollup, then the dotted group.name.rollup form of the same counter. This lets
 * PerfCounterResolver.BuildMetricIdMap resolve a counter either through its canonical pattern or
 * through its alias and label fallbacks. Both profiles are static readonly fields set by their
 * initializers when the type is first used, and nothing in this class chooses between them.
 */
using System.Collections.Generic;
using TeldeVia.Core.Helpers;

namespace TeldeVia.DataCollection.Compute.Metrics
{
    /// <summary>
    /// Holds only static profile data; the two fields share MetricProfile's shape and differ in
    /// which intervals VirtualMachine gets and which counters are requested.
    /// </summary>
    public static class MetricCatalog
    {
        /// <summary>
        /// VirtualMachine gets only the two outer intervals, 20 and 86400, while HostSystem gets
        /// five and Datastore two. A dotted entry such as "datastore.read.average" matches the
        /// resolver's canonical pattern and is looked up by normalized name, group and rollup. A
        /// descriptive spec such as Label "Read rate", Group "Datastore", Rollup "average" goes
        /// through the alias table, where label and group compare case-insensitively, and finds key
        /// read in group datastore. It is then matched to a counter named read in that group with
        /// rollup average. A spec whose Group is empty, or differs from the table's group for its
        /// label, gets no alias key and is matched by counter label alone.
        /// </summary>
        public static readonly MetricProfile Limited = new()
        {
            IntervalsByEntity = new()
            {
                ["HostSystem"] = new[] { 20, 300, 1800, 7200, 86400 },
                ["VirtualMachine"] = new[] { 20, 86400 },
                ["Datastore"] = new[] { 300, 86400 }
            },
            Metrics = new()
            {
                new("Average read requests per second","Datastore","average"),
                new("datastore.numberReadAveraged.average"),
                new("Average write requests per second","Datastore","average"),
                new("datastore.numberWriteAveraged.average"),
                new("Read rate","Datastore","average"),
                new("datastore.read.average"),
                new("Write rate","Datastore","average"),
                new("datastore.write.average"),
                new("Read latency","Datastore"),
                new("datastore.totalReadLatency.average"),
                new("Write latency","Datastore"),
                new("datastore.totalWriteLatency.average"),

                new("Average read requests per second","virtualdisk","average"),
                new("virtualDisk.numberReadAveraged.average"),
                new("Average write requests per second","virtualdisk","average"),
                new("virtualDisk.numberWriteAveraged.average"),
                new("Read rate","virtualdisk","average"),
                new("virtualDisk.read.average"),
                new("Write rate","virtualdisk","average"),
                new("virtualDisk.write.average"),
                new("Capacity"),
                new("disk.capacity.latest"),
                new("Space actually used","disk","latest"),
                new("disk.used.latest"),
                new("Space potentially used","disk","latest"),
                new("disk.provisioned.latest"),

                new("Usage","Disk","average"),
                new("disk.usage.average"),
                new("Highest latency","Disk","latest"),
                new("disk.maxTotalLatency.latest"),
                new("Read rate","Disk","average"),
                new("disk.read.average"),
                new("Write rate","Disk","average"),
                new("disk.write.average"),

                new("Device latency","disk","average"),
                new("disk.deviceLatency.average"),
                new("Kernel latency","disk","average"),
                new("disk.kernelLatency.average"),
                new("Queue latency","disk","average"),
                new("disk.queueLatency.average"),

                new("Total read latency","virtualdisk","average"),
                new("virtualDisk.totalReadLatency.average"),
                new("Total write latency","virtualdisk","average"),
                new("virtualDisk.totalWriteLatency.average"),

                new("Uptime",null,"latest"),
                new("sys.uptime.latest"),

                new("Usage","cpu","average"),
                new("cpu.usage.average"),
            }
        };

        /// <summary>
        /// Enhanced requests every metric in Limited, though in a different order. It adds the
        /// datastore outstanding read and write I/O counters and five net counters. It also gives
        /// VirtualMachine a middle interval of 300; HostSystem and Datastore intervals are the same
        /// as in Limited. The net packet counters ask for rollup summation and network usage for
        /// average. NormalizeRollup maps "sum" and "summation" to the same value, so a counter
        /// reporting either spelling matches.
        /// </summary>
        public static readonly MetricProfile Enhanced = new()
        {

            IntervalsByEntity = new()
            {
                ["VirtualMachine"] = new[] { 20, 300, 86400 },
                ["Datastore"] = new[] { 300, 86400 },
                ["HostSystem"] = new[] { 20, 300, 1800, 7200, 86400 }
            },
            Metrics = new()
            {
                new("Average read requests per second","Datastore","average"),
                new("datastore.numberReadAveraged.average"),
                new("Average write requests per second","Datastore","average"),
                new("datastore.numberWriteAveraged.average"),
                new("Read rate","Datastore","average"),
                new("datastore.read.average"),
                new("Write rate","Datastore","average"),
                new("datastore.write.average"),
                new("Read latency","Datastore"),
                new("datastore.totalReadLatency.average"),
                new("Write latency","Datastore"),
                new("datastore.totalWriteLatency.average"),
                new("Outstanding read I/Os", "Datastore", "latest"),
                new("datastore.datastoreReadOIO.latest"),
                new("Outstanding write I/Os", "Datastore", "latest"),
                new("datastore.datastoreWriteOIO.latest"),

                // -------- disks --------
                new("Average read requests per second","virtualdisk","average"),
                new("virtualDisk.numberReadAveraged.average"),
                new("Average write requests per second","virtualdisk","average"),
                new("virtualDisk.numberWriteAveraged.average"),
                new("Read rate","virtualdisk","average"),
                new("virtualDisk.read.average"),
                new("Write rate","virtualdisk","average"),
                new("virtualDisk.write.average"),

                new("Total read latency","virtualdisk","average"),
                new("virtualDisk.totalReadLatency.average"),
                new("Total write latency","virtualdisk","average"),
                new("virtualDisk.totalWriteLatency.average"),

                new("Usage","Disk","average"),
                new("disk.usage.average"),
                new("Device latency","disk","average"),
                new("disk.deviceLatency.average"),
                new("Kernel latency","disk","average"),
                new("disk.kernelLatency.average"),
                new("Queue latency","disk","average"),
                new("disk.queueLatency.average"),
                new("Highest latency","Disk","latest"),
                new("disk.maxTotalLatency.latest"),
                new("Read rate","Disk","average"),
                new("disk.read.average"),
                new("Write rate","Disk","average"),
                new("disk.write.average"),

                new("Capacity"),
                new("disk.capacity.latest"),
                new("Space actually used","disk","latest"),
                new("disk.used.latest"),
                new("Space potentially used","disk","latest"),
                new("disk.provisioned.latest"),

                new("Uptime",null,"latest"),
                new("sys.uptime.latest"),

                new("Usage","cpu","average"),
                new("cpu.usage.average"),

                // -------- networks --------
                new("Packets received","net","summation"),
                new("net.packetsRx.summation"),

                new("Packets transmitted","net","summation"),
                new("net.packetsTx.summation"),

                new("Packets dropped (rx)","net","summation"),
                new("net.droppedRx.summation"),

                new("Packets dropped (tx)","net","summation"),
                new("net.droppedTx.summation"),

                new("Network usage","net","average"),
                new("net.usage.average"),
            }
        };
    }
}
