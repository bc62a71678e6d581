/*
 * Loads performance data, read from XML in the urn:vim25 namespace, into a DuckDB database file.
 * The constructor creates the lookup tables and the vmware_performance_interval table. It seeds
 * entity_types with eight fixed names and instances with a blank name at id 0. ImportData parses
 * one sample document into an interval, an entity, timestamps and per-counter value lists, then
 * resolves names to numeric ids and appends one row per timestamp per counter.
 * ImportPerformanceManagerData parses a catalog document and upserts four catalog tables through
 * UpsertData inside one transaction. Each public call opens its own connection to the same path,
 * and only instance id allocation is serialized by a lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Compute;

public class DuckDBImporter
{
    /// <summary>
    /// Used as the DuckDB Data Source for every connection this class opens.
    /// </summary>
    private readonly string _dbPath;
    private readonly ILogger<VMware> _logger;
    private readonly int[] knownIntervals = new[] { 20, 300, 1800, 7200, 86400 };
    /// <summary>
    /// Every element lookup below is qualified with this namespace, so elements outside it are not
    /// matched and are read as missing.
    /// </summary>
    private readonly XNamespace ns = "urn:vim25";
    /// <summary>
    /// Qualifies the type attribute that ImportPerformanceManagerData reads to pick out the
    /// PerformanceDescription element.
    /// </summary>
    private static readonly XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private readonly object _instanceLock = new object(); // Lock to ensure thread-safe instance ID lookups

    public DuckDBImporter(string dbPath, ILogger<VMware> logger)
    {
        // Both arguments are required; null throws before any database work happens.
        _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Schema setup runs on every construction. Each statement is idempotent, so constructing
        // against an existing database keeps its rows; only the eight entity type names are
        // rewritten.
        EnsureStaticTables();
    }

    /// <summary>
    /// Ensures that static tables (entity_types, instances, counter_types, stats_types, historical_intervals, performance_counters) exist.
    /// </summary>
    private void EnsureStaticTables()
    {
        // This connection lives only for schema setup; the import methods open their own.
        using var conn = new DuckDBConnection($"Data Source={_dbPath}");
        conn.Open();

        // No table declares a foreign key, so the database does not require this order; each call
        // creates its table only if absent.
        EnsureEntityTypesTable(conn);
        EnsureInstancesTable(conn);
        EnsureCounterTypesTable(conn);
        EnsureStatsTypesTable(conn);
        EnsureHistoricalIntervalsTable(conn);
        EnsurePerformanceCountersTable(conn);
        EnsurePerformanceTable(conn);
    }

    /// <summary>
    /// Ensures entity_types table exists and is populated with required entity types.
    /// </summary>
    private void EnsureEntityTypesTable(DuckDBConnection conn)
    {
        using var cmd = conn.CreateCommand();
        _logger.LogDebug("Creating or ensuring entity_types table");
        // TINYINT is enough because the set is the small fixed list seeded below.
        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS entity_types (
                        entity_type_id TINYINT PRIMARY KEY,
                        entity_type_name VARCHAR UNIQUE NOT NULL
                    )";
        cmd.ExecuteNonQuery();

        // Upsert on the id, so reruns rewrite the names for ids 1 to 8 instead of failing.
        // GetEntityTypeId matches the XML entity type attribute against these names exactly, so a
        // type not listed here makes ImportData throw.
        cmd.CommandText = @"
                    INSERT INTO entity_types (entity_type_id, entity_type_name) VALUES
                    (1, 'Datacenter'), (2, 'ClusterComputeResource'), (3, 'HostSystem'),
                    (4, 'VirtualMachine'), (5, 'ResourcePool'), (6, 'Datastore'),
                    (7, 'Network'), (8, 'VirtualApp')
                    ON CONFLICT (entity_type_id) 
                    DO UPDATE SET entity_type_name = EXCLUDED.entity_type_name";
        cmd.ExecuteNonQuery();

        _logger.LogInformation($"Entity types table ensured and populated in database: {_dbPath}");
    }

    /// <summary>
    /// Ensures instances table exists and initializes it with a blank instance ('', instance_id = 0).
    /// </summary>
    private void EnsureInstancesTable(DuckDBConnection conn)
    {
        using var cmd = conn.CreateCommand();
        _logger.LogInformation($"Creating or ensuring instances table in database: {_dbPath}");
        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS instances (
                        instance_id UINTEGER PRIMARY KEY,
                        instance_name VARCHAR UNIQUE NOT NULL
                    )";
        // Names are unique, so each distinct instance string maps to one id; GetInstanceIds relies
        // on this when it loads the whole table into a dictionary.
        cmd.ExecuteNonQuery();

        // Insert the blank instance ('', instance_id = 0) if it doesn't exist
        cmd.CommandText = @"
                    INSERT INTO instances (instance_id, instance_name) VALUES (0, '')
                    ON CONFLICT (instance_id) DO NOTHING";
        cmd.ExecuteNonQuery();

        _logger.LogInformation($"Instances table ensured and initialized with blank instance (0, '') in database: {_dbPath}");
    }

    /// <summary>
    /// Ensures performance table exists.
    /// </summary>
    private void EnsurePerformanceTable(DuckDBConnection conn)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            _logger.LogInformation("Ensuring performance table exists: vmware_performance_interval");
            // There is no primary key or unique constraint, so importing the same sample twice
            // stores its rows twice. entity_id is USMALLINT, matching the 0 to 65535 range that
            // ExtractEntityId enforces.
            cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS vmware_performance_interval (
                            entity_type_id TINYINT NOT NULL,
                            entity_id USMALLINT NOT NULL,
                            metric_id UINTEGER NOT NULL,
                            instance_id UINTEGER NOT NULL,
                            interval UINTEGER NOT NULL,
                            timestamp TIMESTAMPTZ NOT NULL,
                            value BIGINT NOT NULL
                        )";
            cmd.ExecuteNonQuery();
            _logger.LogInformation("Performance table ensured: vmware_performance_interval");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to ensure performance table: vmware_performance_interval");
            throw;
        }
    }

    /// <summary>
    /// Ensures counter_types table exists for storing handleCounter data.
    /// </summary>
    private void EnsureCounterTypesTable(DuckDBConnection conn)
    {
        using var cmd = conn.CreateCommand();
        _logger.LogInformation("Ensuring performance table exists: counter_types");
        // key is the primary key that UpsertData's ON CONFLICT (key) clause targets for this
        // table.
        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS counter_types (
                        key VARCHAR PRIMARY KEY,
                        label VARCHAR,
                        summary VARCHAR
                    )";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ensures stats_types table exists for storing handleStats data.
    /// </summary>
    private void EnsureStatsTypesTable(DuckDBConnection conn)
    {
        using var cmd = conn.CreateCommand();
        _logger.LogInformation("Ensuring performance table exists: stats_types");
        // Same shape as counter_types, and it is also upserted on key.
        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS stats_types (
                        key VARCHAR PRIMARY KEY,
                        label VARCHAR,
                        summary VARCHAR
                    )";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ensures historical_intervals table exists, keyed by interval_id, for storing HistoryInterval data.
    /// </summary>
    private void EnsureHistoricalIntervalsTable(DuckDBConnection conn)
    {
        using var cmd = conn.CreateCommand();
        _logger.LogInformation("Ensuring performance table exists: historical_intervals");
        // interval_id is the conflict target, so reimporting a catalog replaces each interval's
        // fields instead of adding rows.
        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS historical_intervals (
                        interval_id INTEGER PRIMARY KEY,
                        sampling_period INTEGER,
                        name VARCHAR,
                        length INTEGER,
                        level INTEGER,
                        enabled BOOLEAN
                    )";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ensures performance_counters table exists for storing handlePerfCounter data.
    /// </summary>
    private void EnsurePerformanceCountersTable(DuckDBConnection conn)
    {
        using var cmd = conn.CreateCommand();
        _logger.LogInformation("Ensuring performance table exists: performance_counters");
        // Column order must match the order in which ImportPerformanceManagerData appends values,
        // because UpsertData copies rows by position through SELECT *.
        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS performance_counters (
                        counter_id UINTEGER PRIMARY KEY,
                        name_label VARCHAR,
                        name_summary VARCHAR,
                        name_key VARCHAR,
                        group_label VARCHAR,
                        group_summary VARCHAR,
                        group_key VARCHAR,
                        unit_label VARCHAR,
                        unit_summary VARCHAR,
                        unit_key VARCHAR,
                        rollup_type VARCHAR,
                        stats_type VARCHAR,
                        level INTEGER,
                        per_device_level INTEGER
                    )";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Retrieves instance IDs from the instances table for given instance names, adding new ones as needed, ensuring blank ('') exists with ID 0.
    /// </summary>
    private Dictionary<string, uint> GetInstanceIds(DuckDBConnection conn, IEnumerable<string> instances)
    {
        _logger.LogDebug("Thread {ManagedThreadId} acquired lock for GetInstanceIds", Thread.CurrentThread.ManagedThreadId);
        // The lock covers reading the whole table, choosing the next id and inserting, so two
        // threads using this object cannot take the same id. It does not coordinate with other
        // importer objects or processes.
        lock (_instanceLock)
        {
            _logger.LogDebug("Thread {ManagedThreadId} processing {InstanceCount} instances", Thread.CurrentThread.ManagedThreadId, instances.Count());
            // Fetch existing instance mappings
            var instanceMap = new Dictionary<string, uint>();
            using (var cmd = conn.CreateCommand())
            {
                // Every existing mapping is loaded on each call, so the cost grows with the number
                // of distinct instance names ever stored.
                cmd.CommandText = "SELECT instance_name, instance_id FROM instances";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string instanceName = reader.GetString(0);
                        uint instanceId = Convert.ToUInt32(reader.GetValue(1));
                        // Names are unique in the table, so no entry is overwritten while loading.
                        instanceMap[instanceName] = instanceId;
                    }
                }
                // Ensure blank instance ('', instance_id = 0) is in the map
                instanceMap[""] = 0;

                // Determine the next instance_id
                uint nextId = instanceMap.Any() ? instanceMap.Values.Max() + 1 : 1;

                // Insert new instances that don't exist
                foreach (var instance in instances.Distinct().Where(i => !instanceMap.ContainsKey(i) && i != "")) // Skip blank as it's already 0
                {
                    // New ids continue from the highest id seen, which includes 0 for the blank
                    // name. Example: stored ids 0, 1, 2 and new names vmnic0, vmnic1 give 3 and 4.
                    // Duplicates in the input are removed by Distinct first, and the blank name is
                    // never inserted.
                    cmd.CommandText = "INSERT INTO instances (instance_id, instance_name) VALUES (?, ?)";
                    // The same command object is reused for every insert, so old parameters must
                    // be cleared first.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new DuckDBParameter { Value = nextId });
                    cmd.Parameters.Add(new DuckDBParameter { Value = instance });
                    cmd.ExecuteNonQuery();

                    // The map is updated after each insert, so the result covers every requested
                    // name plus all names already stored.
                    instanceMap[instance] = nextId++;
                }
            }

            // The blank name at 0 and every requested name are present, so callers can index the
            // map without a missing-key check.
            return instanceMap;
        }
    }

    /// <summary>
    /// Imports performance metrics from the provided XML content into the vmware_performance_interval table, mapping instances to IDs.
    /// </summary>
    public void ImportData(string xmlContent)
    {
        // Any failure is logged with the input length and rethrown, so callers see the original
        // exception.
        try
        {
            _logger.LogInformation($"Starting data import for XML content of length: {xmlContent?.Length ?? 0}");

            // Parsing and all format checks happen before a connection is opened, so malformed XML
            // never reaches the database.
            var (interval, entityTypeName, entityIdStr, timestamps, metricValues) = ExtractPerformanceData(xmlContent);

            // Validate interval
            if (interval <= 0)
            {
                _logger.LogError($"Invalid interval value: {interval}");
                throw new ArgumentException($"Interval must be positive, got: {interval}", nameof(interval));
            }
            // Only the listed sampling periods are accepted. 20 is the finest, and 86400 is one
            // day in seconds, past a USMALLINT's 65535, so the interval column is a UINTEGER.
            if (!knownIntervals.Contains(interval))
            {
                _logger.LogError($"Interval {interval} not in known intervals: {string.Join(", ", knownIntervals)}");
                throw new ArgumentException($"Interval {interval} is not supported", nameof(interval));
            }

            // Extract entity ID
            ushort entityId = ExtractEntityId(entityIdStr);

            // Entity type and instance ids are resolved on this same connection without a
            // transaction, so new instance names are stored even if the later append fails.
            using var conn = new DuckDBConnection($"Data Source={_dbPath}");
            conn.Open();

            // Lookup entity_type_id
            byte entityTypeId = GetEntityTypeId(conn, entityTypeName);

            // All samples go into this one table whatever their interval; the interval is kept in
            // its own column.
            string tableName = $"vmware_performance_interval";

            // Prepare instance mapping (no need to create tables here, as GetInstanceIds handles instances table)
            var instanceIds = GetInstanceIds(conn, metricValues.Select(p => p.Instance));

            // Sort timestamps and metrics
            timestamps.Sort();
            // Metrics are ordered by counter id, then by instance using ordinal comparison, so
            // rows for each timestamp are appended in a fixed order independent of the XML order.
            metricValues.Sort((a, b) =>
            {
                int counterCompare = a.CounterId.CompareTo(b.CounterId);
                if (counterCompare != 0) return counterCompare;
                return string.Compare(a.Instance, b.Instance, StringComparison.Ordinal);
            });

            _logger.LogInformation($"Inserting data into table: {tableName}, entity: {entityTypeName}-{entityId}");

            // Insert data
            using (var appender = conn.CreateAppender(tableName))
            {
                int rowCount = 0;
                // The outer loop walks timestamp positions and the inner loop walks metrics, so
                // rows come out grouped by timestamp. Value i of each metric is paired with
                // timestamp i of the sorted list.
                for (int i = 0; i < timestamps.Count; i++)
                {
                    foreach (var metric in metricValues)
                    {
                        // A metric with fewer values than timestamps gets no rows at the missing
                        // positions, and values beyond the timestamp count are never written.
                        // Example: 3 timestamps and a metric with 2 values yield rows at positions
                        // 0 and 1 only.
                        if (i < metric.Values.Count)
                        {
                            try
                            {
                                // Values must be appended in the table's column order, and each
                                // cast matches the column type noted beside it.
                                var row = appender.CreateRow();
                                row.AppendValue(entityTypeId);                    // entity_type_id (TINYINT)
                                row.AppendValue(entityId);                        // entity_id (USMALLINT)
                                row.AppendValue(metric.CounterId);                // metric_id (UINTEGER)
                                // This lookup always finds a key, because instanceIds was built
                                // from every metric's instance name.
                                row.AppendValue(instanceIds[metric.Instance]);    // instance_id (UINTEGER)
                                row.AppendValue((uint)interval);                  // interval (UINTEGER)
                                DateTime timestamp = timestamps[i];
                                if (timestamp.Kind == DateTimeKind.Unspecified)
                                {
                                    timestamp = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
                                }
                                row.AppendValue(timestamp);                       // timestamp (TIMESTAMPTZ)
                                row.AppendValue(metric.Values[i]);                // value
                                row.EndRow();
                                rowCount++;
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged with the position and metric identity,
                                // then rethrown, which stops the whole import.
                                _logger.LogError(ex, $"Failed to insert row at timestamp index {i}, metric_id={metric.CounterId}, instance={metric.Instance}");
                                throw;
                            }
                        }
                    }
                }
                // Close flushes the appended rows; the logged count is the number of rows handed
                // to the appender.
                appender.Close();
                _logger.LogInformation($"Inserted {rowCount} rows into table: {tableName}");

                // Verify insertion
                using (var cmd = conn.CreateCommand())
                {
                    // LIMIT has no ORDER BY or filter, so the ten logged rows can be any rows in
                    // the table, not only ones from this import. LEFT JOIN keeps rows whose
                    // instance id has no name, and these show as blank through the IsDBNull check.
                    cmd.CommandText = @"
                                SELECT p.entity_type_id, p.entity_id, p.metric_id, i.instance_name, p.interval, p.timestamp, p.value 
                                FROM vmware_performance_interval p 
                                LEFT JOIN instances i ON p.instance_id = i.instance_id 
                                LIMIT 10";
                    using (var reader = cmd.ExecuteReader())
                    {
                        _logger.LogDebug("Sample of inserted data:");
                        while (reader.Read())
                        {
                            var sampleEntityTypeId = reader.GetByte(0);
                            var sampleEntityId = (ushort)reader.GetInt32(1);
                            var sampleMetricId = (uint)reader.GetInt32(2);
                            var sampleInstance = reader.IsDBNull(3) ? "" : reader.GetString(3);
                            var sampleInterval = (uint)reader.GetInt32(4);
                            var sampleTimestamp = reader.GetDateTime(5);
                            var sampleValue = reader.GetInt64(6);
                            _logger.LogDebug("Row: {EntityTypeId}, {EntityId}, {MetricId}, {Instance}, {Interval}, {Timestamp}, {Value}",
                                sampleEntityTypeId, sampleEntityId, sampleMetricId, sampleInstance, sampleInterval, sampleTimestamp, sampleValue);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Data import failed for XML content of length: {xmlContent?.Length ?? 0}");
            throw;
        }
    }

    /// <summary>
    /// Extracts performance data components from XML.
    /// </summary>
    private (int interval, string entityTypeName, string entityIdStr, List<DateTime> timestamps, List<(uint CounterId, string Instance, List<long> Values)> metricValues) ExtractPerformanceData(string xmlContent)
    {
        // Null and empty input are rejected here; ImportData does not check its argument itself
        // and relies on this.
        if (string.IsNullOrEmpty(xmlContent))
        {
            _logger.LogError("XML content is null or empty");
            throw new ArgumentException("XML content cannot be null or empty", nameof(xmlContent));
        }

        XDocument doc;

        // Parse XML
        try
        {
            // Parse errors are logged and rethrown unchanged.
            doc = XDocument.Parse(xmlContent);
            _logger.LogDebug("Successfully parsed XML content of length: {XmlContentLength}", xmlContent.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to parse XML content of length: {xmlContent.Length}");
            throw;
        }

        // Extract entity type and ID
        var entityElement = doc.Descendants(ns + "entity").FirstOrDefault();
        if (entityElement == null)
        {
            _logger.LogError("No entity element found in XML content");
            throw new InvalidOperationException("No entity found in XML content");
        }
        // A missing type attribute becomes an empty name, which later fails the entity_types
        // lookup.
        string entityTypeName = entityElement.Attribute("type")?.Value ?? string.Empty;
        // The element text is an id such as vm-10462, which ExtractEntityId parses later.
        string entityIdStr = entityElement.Value ?? string.Empty;

        // Extract sampleInfoCSV
        string sampleInfoCSV = doc.Descendants(ns + "sampleInfoCSV").FirstOrDefault()?.Value ?? string.Empty;
        if (string.IsNullOrEmpty(sampleInfoCSV))
        {
            _logger.LogWarning("sampleInfoCSV is empty in XML content");
        }

        // Split sampleInfoCSV and validate
        var sampleInfoParts = sampleInfoCSV.Split(',');
        if (sampleInfoParts.Length % 2 != 0)
        {
            _logger.LogError($"Malformed sampleInfoCSV: odd number of elements ({sampleInfoParts.Length})");
            throw new FormatException($"sampleInfoCSV has an odd number of elements: {sampleInfoParts.Length}");
        }

        // Parse intervals and timestamps
        var intervals = new List<int>();
        var timestamps = new List<DateTime>();
        // The loop steps by two, so i always lands on an interval and i + 1 on its timestamp.
        for (int i = 0; i < sampleInfoParts.Length; i += 2)
        {
            // Zero, negative and non-numeric intervals are rejected outright.
            if (!int.TryParse(sampleInfoParts[i], out int interval) || interval <= 0)
            {
                _logger.LogError($"Invalid interval in sampleInfoCSV: {sampleInfoParts[i]}");
                throw new FormatException($"Invalid interval in sampleInfoCSV: {sampleInfoParts[i]}");
            }
            intervals.Add(interval);

            if (i + 1 >= sampleInfoParts.Length)
            {
                _logger.LogError($"Missing timestamp for interval at index {i} in sampleInfoCSV");
                throw new FormatException($"Missing timestamp for interval at index {i} in sampleInfoCSV");
            }
            // AssumeUniversal makes a timestamp with no zone be read as UTC.
            if (!DateTime.TryParse(sampleInfoParts[i + 1], null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime timestamp))
            {
                _logger.LogError($"Invalid timestamp in sampleInfoCSV: {sampleInfoParts[i + 1]}");
                throw new FormatException($"Invalid timestamp in sampleInfoCSV: {sampleInfoParts[i + 1]}");
            }
            timestamps.Add(timestamp);
        }

        // Verify single interval
        if (intervals.Any(i => i != intervals[0]))
        {
            _logger.LogError($"Multiple intervals detected in sampleInfoCSV: {string.Join(",", intervals)}");
            throw new InvalidOperationException($"Multiple intervals detected in sampleInfoCSV: {string.Join(",", intervals)}");
        }

        // Extract performance metrics
        var metricValues = new List<(uint CounterId, string Instance, List<long> Values)>();
        var invalidElements = new List<string>();
        // Only value elements with an id child are taken. The inner value element that holds the
        // numbers has no id child, so this filter skips it.
        foreach (var valueElement in doc.Descendants(ns + "value").Where(v => v.Element(ns + "id") != null))
        {
            var idElement = valueElement.Element(ns + "id");
            var counterIdElement = idElement?.Element(ns + "counterId");
            // A missing, non-numeric or zero counter id marks the element invalid; it is kept for
            // the warning below and contributes no rows.
            if (counterIdElement == null || !uint.TryParse(counterIdElement.Value, out uint counterId) || counterId == 0)
            {
                invalidElements.Add(valueElement.ToString());
                continue;
            }

            // No instance element means the blank instance, which maps to id 0.
            string instance = idElement?.Element(ns + "instance")?.Value ?? string.Empty;

            // Each unparseable entry becomes 0 with a warning, so list positions stay aligned with
            // timestamps. A missing inner value element splits into one empty entry and so yields
            // a single 0.
            List<long> values = (valueElement.Element(ns + "value")?.Value ?? string.Empty)
                .Split(',')
                .Select(s =>
                {
                    if (!long.TryParse(s, out long result))
                    {
                        _logger.LogWarning("Non-numeric value in metric values: " + s + ", defaulting to 0");
                        return 0L;
                    }
                    return result;
                })
                .ToList();

            if (values.Count > 0)
                metricValues.Add((counterId, instance, values));
        }

        // Log invalid elements
        if (invalidElements.Any())
        {
            // The whole XML document is written to the warning log together with each invalid
            // element.
            _logger.LogWarning($"Found {invalidElements.Count} invalid <value> elements for entity {entityTypeName}-{entityIdStr} with interval {intervals[0]}:\n{xmlContent}");
            _logger.LogWarning("Invalid elements:");
            foreach (var element in invalidElements)
            {
                _logger.LogWarning(element);
            }
        }

        _logger.LogDebug("Extracted performance data: Interval={Interval}, Entity={EntityTypeName}-{EntityId}, TimestampsCount={TimestampsCount}, MetricsCount={MetricsCount}",
            intervals[0], entityTypeName, entityIdStr, timestamps.Count, metricValues.Count);

        // Timestamps are still in document order here; ImportData sorts them before pairing them
        // with values.
        return (intervals[0], entityTypeName, entityIdStr, timestamps, metricValues);
    }

    /// <summary>
    /// Extracts entity ID from entityIdStr (e.g., 'vm-10462' -> 10462).
    /// </summary>
    private ushort ExtractEntityId(string entityIdStr)
    {
        // Only the text between the first and second hyphen is parsed. Example: vm-10462 gives
        // 10462, host-70000 fails because 70000 exceeds 65535, and a string without a hyphen fails
        // the length check.
        var parts = entityIdStr.Split('-');
        if (parts.Length < 2 || !ushort.TryParse(parts[1], out ushort entityId))
        {
            _logger.LogError("Invalid entity ID format or out of range for USMALLINT: " + entityIdStr);
            throw new FormatException("Invalid entity ID format or out of range for USMALLINT: " + entityIdStr);
        }
        return entityId;
    }

    /// <summary>
    /// Retrieves the entity_type_id for a given entity type name from the entity_types table.
    /// </summary>
    private byte GetEntityTypeId(DuckDBConnection conn, string entityTypeName)
    {
        using var cmd = conn.CreateCommand();
        // The name must equal one of the names seeded by EnsureEntityTypesTable.
        cmd.CommandText = "SELECT entity_type_id FROM entity_types WHERE entity_type_name = ?";
        cmd.Parameters.Add(new DuckDBParameter { Value = entityTypeName });
        object? result = cmd.ExecuteScalar();
        // ExecuteScalar returns null when no row matches, and this is turned into
        // KeyNotFoundException.
        if (result == null)
        {
            _logger.LogError($"Entity type not found: {entityTypeName}");
            throw new KeyNotFoundException($"Entity type '{entityTypeName}' not found in entity_types table");
        }
        return Convert.ToByte(result);
    }

    /// <summary>
    /// Imports PerformanceManager data from the provided XML content into respective ID tables.
    /// </summary>
    /// <param name="xmlContent">The XML content containing PerformanceManager data.</param>
    public void ImportPerformanceManagerData(string xmlContent)
    {
        // Timing covers parsing and all four upserts, and it is logged on both success and
        // failure.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            _logger.LogInformation($"Starting import of PerformanceManager data from XML content of length: {xmlContent?.Length ?? 0}");

            if (string.IsNullOrEmpty(xmlContent))
            {
                _logger.LogError("XML content is null or empty");
                throw new ArgumentException("XML content cannot be null or empty", nameof(xmlContent));
            }

            // Unlike ImportData, a parse error here goes straight to the outer catch.
            var doc = XDocument.Parse(xmlContent);

            // Extract PerformanceDescription
            var perfDescElement = doc.Descendants(ns + "val")
                .FirstOrDefault(e => e.Attribute(xsi + "type")?.Value == "PerformanceDescription");
            // This is the first val element whose xsi:type is PerformanceDescription; its direct
            // children supply counter and stats types, and entries with an empty key are dropped.
            // Without it the method returns early and writes nothing, even if PerfInterval or
            // PerfCounterInfo elements are present.
            if (perfDescElement == null)
            {
                _logger.LogWarning("No PerformanceDescription found in XML");
                return;
            }

            // Extract counterType data
            var counterTypeData = perfDescElement.Elements(ns + "counterType")
                .Select(ct => new
                {
                    Key = ct.Element(ns + "key")?.Value ?? "",
                    Label = ct.Element(ns + "label")?.Value ?? "",
                    Summary = ct.Element(ns + "summary")?.Value ?? ""
                })
                .Where(ct => !string.IsNullOrEmpty(ct.Key))
                .ToList();

            // Extract statsType data
            var statsTypeData = perfDescElement.Elements(ns + "statsType")
                .Select(st => new
                {
                    Key = st.Element(ns + "key")?.Value ?? "",
                    Label = st.Element(ns + "label")?.Value ?? "",
                    Summary = st.Element(ns + "summary")?.Value ?? ""
                })
                .Where(st => !string.IsNullOrEmpty(st.Key))
                .ToList();

            // Extract HistoryInterval data
            var historyIntervalData = doc.Descendants(ns + "PerfInterval")
                .Select(pi => new
                {
                    IntervalId = int.Parse(pi.Element(ns + "key")?.Value ?? "0"),
                    SamplingPeriod = int.Parse(pi.Element(ns + "samplingPeriod")?.Value ?? "0"),
                    Name = pi.Element(ns + "name")?.Value ?? "",
                    Length = int.Parse(pi.Element(ns + "length")?.Value ?? "0"),
                    Level = int.Parse(pi.Element(ns + "level")?.Value ?? "0"),
                    Enabled = bool.Parse(pi.Element(ns + "enabled")?.Value ?? "false")
                })
                .ToList();

            // Extract PerfCounterInfo data
            var perfCounterInfoData = doc.Descendants(ns + "PerfCounterInfo")
                .Select(pc => new
                {
                    CounterId = uint.Parse(pc.Element(ns + "key")?.Value ?? "0"),
                    NameLabel = pc.Element(ns + "nameInfo")?.Element(ns + "label")?.Value ?? "",
                    NameSummary = pc.Element(ns + "nameInfo")?.Element(ns + "summary")?.Value ?? "",
                    NameKey = pc.Element(ns + "nameInfo")?.Element(ns + "key")?.Value ?? "",
                    GroupLabel = pc.Element(ns + "groupInfo")?.Element(ns + "label")?.Value ?? "",
                    GroupSummary = pc.Element(ns + "groupInfo")?.Element(ns + "summary")?.Value ?? "",
                    GroupKey = pc.Element(ns + "groupInfo")?.Element(ns + "key")?.Value ?? "",
                    UnitLabel = pc.Element(ns + "unitInfo")?.Element(ns + "label")?.Value ?? "",
                    UnitSummary = pc.Element(ns + "unitInfo")?.Element(ns + "summary")?.Value ?? "",
                    UnitKey = pc.Element(ns + "unitInfo")?.Element(ns + "key")?.Value ?? "",
                    RollupType = pc.Element(ns + "rollupType")?.Value ?? "",
                    StatsType = pc.Element(ns + "statsType")?.Value ?? "",
                    Level = int.Parse(pc.Element(ns + "level")?.Value ?? "0"),
                    PerDeviceLevel = int.Parse(pc.Element(ns + "perDeviceLevel")?.Value ?? "0")
                })
                .ToList();

            // At this point every catalog value has been parsed. Missing numeric elements default
            // to 0 and a missing enabled to false, while malformed numbers or booleans throw from
            // Parse before any database work. PerfInterval and PerfCounterInfo are searched across
            // the whole document, and intervals without a key are kept with interval_id 0.
            using var conn = new DuckDBConnection($"Data Source={_dbPath}");
            conn.Open();

            // All four upserts share this transaction, so the catalog is committed as a whole. An
            // exception before Commit leaves it uncommitted, and disposing it rolls back.
            using var tx = conn.BeginTransaction();

            // Upsert into counter_types
            UpsertData(conn, "counter_types", counterTypeData, (row, ct) =>
            {
                // Values follow the counter_types column order key, label, summary, because
                // UpsertData copies by position.
                row.AppendValue(ct.Key);
                row.AppendValue(ct.Label);
                row.AppendValue(ct.Summary);
            }, "key", "label = EXCLUDED.label, summary = EXCLUDED.summary");
            // The count is of parsed entries; it is logged even when the list is empty and
            // UpsertData did nothing.
            _logger.LogInformation($"Inserted/updated {counterTypeData.Count} rows in counter_types");

            // Upsert into stats_types
            UpsertData(conn, "stats_types", statsTypeData, (row, st) =>
            {
                row.AppendValue(st.Key);
                row.AppendValue(st.Label);
                row.AppendValue(st.Summary);
            }, "key", "label = EXCLUDED.label, summary = EXCLUDED.summary");
            _logger.LogInformation($"Inserted/updated {statsTypeData.Count} rows in stats_types");

            // Upsert into historical_intervals
            UpsertData(conn, "historical_intervals", historyIntervalData, (row, hi) =>
            {
                // Order matches the historical_intervals columns.
                row.AppendValue(hi.IntervalId);
                row.AppendValue(hi.SamplingPeriod);
                row.AppendValue(hi.Name);
                row.AppendValue(hi.Length);
                row.AppendValue(hi.Level);
                row.AppendValue(hi.Enabled);
            }, "interval_id", "sampling_period = EXCLUDED.sampling_period, name = EXCLUDED.name, length = EXCLUDED.length, level = EXCLUDED.level, enabled = EXCLUDED.enabled");
            _logger.LogInformation($"Inserted/updated {historyIntervalData.Count} rows in historical_intervals");

            // Upsert into performance_counters
            UpsertData(conn, "performance_counters", perfCounterInfoData, (row, pc) =>
            {
                // Fourteen values in the same order as the performance_counters columns; any
                // mismatch would put fields in the wrong columns or fail on type.
                row.AppendValue(pc.CounterId);
                row.AppendValue(pc.NameLabel);
                row.AppendValue(pc.NameSummary);
                row.AppendValue(pc.NameKey);
                row.AppendValue(pc.GroupLabel);
                row.AppendValue(pc.GroupSummary);
                row.AppendValue(pc.GroupKey);
                row.AppendValue(pc.UnitLabel);
                row.AppendValue(pc.UnitSummary);
                row.AppendValue(pc.UnitKey);
                row.AppendValue(pc.RollupType);
                row.AppendValue(pc.StatsType);
                row.AppendValue(pc.Level);
                row.AppendValue(pc.PerDeviceLevel);
            }, "counter_id", "name_label = EXCLUDED.name_label, name_summary = EXCLUDED.name_summary, name_key = EXCLUDED.name_key, group_label = EXCLUDED.group_label, group_summary = EXCLUDED.group_summary, group_key = EXCLUDED.group_key, unit_label = EXCLUDED.unit_label, unit_summary = EXCLUDED.unit_summary, unit_key = EXCLUDED.unit_key, rollup_type = EXCLUDED.rollup_type, stats_type = EXCLUDED.stats_type, level = EXCLUDED.level, per_device_level = EXCLUDED.per_device_level");
            _logger.LogInformation($"Inserted/updated {perfCounterInfoData.Count} rows in performance_counters");

            // Reached only after all four tables were written.
            tx.Commit();

            stopwatch.Stop();
            _logger.LogInformation($"Successfully imported PerformanceManager data into database: {_dbPath} in {stopwatch.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, $"Failed to import PerformanceManager data from XML content of length: {xmlContent?.Length ?? 0} after {stopwatch.ElapsedMilliseconds} ms");
            throw;
        }
    }

    /// <summary>
    /// Generic method to append data to a temporary table and perform an upsert into the target table.
    /// </summary>
    private void UpsertData<T>(DuckDBConnection conn, string tableName, List<T> data, Action<IDuckDBAppenderRow, T> appendAction, string conflictColumn, string updateSet)
    {
        // Null or empty input returns before the temporary table is created, so nothing runs for
        // it.
        if (data == null || data.Count == 0) return;

        // Table and column names are spliced into SQL text, so callers pass only the fixed names
        // used above; row values go through the appender.
        string tempTableName = $"temp_{tableName}";

        try
        {
            // Create temporary table
            using (var cmdCreate = conn.CreateCommand())
            {
                // WHERE 1=0 copies the target's column names and types with no rows, which is why
                // appendAction must append in the target's column order.
                cmdCreate.CommandText = $"CREATE TEMPORARY TABLE {tempTableName} AS SELECT * FROM {tableName} WHERE 1=0";
                cmdCreate.ExecuteNonQuery();
            }

            // Append data to temporary table
            using (var appender = conn.CreateAppender(tempTableName))
            {
                foreach (var item in data)
                {
                    var row = appender.CreateRow();
                    // appendAction fills the columns, then EndRow completes the row.
                    appendAction(row, item);
                    row.EndRow();
                }
                // Closing flushes the rows so the following INSERT sees them.
                appender.Close();
            }

            // Perform upsert
            using (var cmdUpsert = conn.CreateCommand())
            {
                // SELECT * copies into the target by position. Rows whose conflict key already
                // exists are updated with the SET list instead of inserted, so updateSet must name
                // every column to refresh.
                cmdUpsert.CommandText = $@"
                        INSERT INTO {tableName}
                        SELECT * FROM {tempTableName}
                        ON CONFLICT ({conflictColumn})
                        DO UPDATE SET {updateSet}";
                cmdUpsert.ExecuteNonQuery();
            }
        }
        finally
        {
            // Clean up temporary table
            using (var cmdDrop = conn.CreateCommand())
            {
                // Runs on success and on failure, so no temp_ table is left on this connection.
                cmdDrop.CommandText = $"DROP TABLE IF EXISTS {tempTableName}";
                cmdDrop.ExecuteNonQuery();
            }
        }
    }
}
