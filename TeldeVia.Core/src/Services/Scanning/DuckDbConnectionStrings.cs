using System.Data.Common;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Single host for the DuckDB connection-string construction shared by every review component
/// (file scan, text substitution, and database substitution) so the read-only flag and memory
/// limit cannot drift apart between call sites.
/// </summary>
internal static class DuckDbConnectionStrings
{
    internal const string ReviewMemoryLimit = "1GB";

    /// <summary>
    /// The memory limit is always set; ACCESS_MODE is added only when readOnly is true.
    /// </summary>
    internal static string Create(string databasePath, bool readOnly = false)
    {
        var builder = new DbConnectionStringBuilder
        {
            ["Data Source"] = databasePath,
            ["memory_limit"] = ReviewMemoryLimit
        };
        if (readOnly)
        {
            builder["ACCESS_MODE"] = "READ_ONLY";
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Always writable, with ":memory:" as the data source.
    /// </summary>
    internal static string CreateInMemory() => Create(":memory:");
}
