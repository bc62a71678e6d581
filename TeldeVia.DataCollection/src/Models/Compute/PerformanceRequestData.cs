using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TeldeVia.DataCollection.Models.Compute
{
    public class PerformanceRequestData
    {
        /// <summary>
        /// Defaults to empty rather than null, so callers can read it without a null check.
        /// </summary>
        public string XmlString { get; set; } = string.Empty; // Raw XML string containing performance request data
        public string DirectoryPath { get; set; } = string.Empty; // Directory path where the XML file is located
        public string? Filename { get; set; } // Filename associated with the request
        public bool GetPerformance { get; set; } // Flag indicating if performance data should be retrieved
        public int Interval { get; set; } // Interval for performance data collection
        public string? EntityType { get; set; } // Type of entity for which performance data is requested
        public string? EntityId { get; set; } // ID of the entity for which performance data is requested
        public int Level { get; set; } // Level of detail for performance data collection
        /// <summary>
        /// Pairs keep the counter id next to its name; duplicates are not prevented by the list.
        /// </summary>
        public List<(int CounterId, string CounterName)> CounterIds { get; set; } = new(); // List of counter IDs and names
        /// <summary>
        /// Concurrent so several collectors can record counter levels at once; a repeated counter
        /// id overwrites the earlier level.
        /// </summary>
        public ConcurrentDictionary<int, int> MetricsLevel { get; set; } = new(); // Maps counter IDs to their levels

    }
}
