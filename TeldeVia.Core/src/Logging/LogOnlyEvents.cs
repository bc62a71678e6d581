/*
 * Keeps marked events out of the console: a Verbose sub-logger drops any event carrying either
 * marker property, then hands its sink configuration to the caller's console writer.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Events;

namespace TeldeVia.Core.Logging;

/// <summary>Marks a diagnostic event that belongs in the file/Seq logs but not in the visible console.</summary>
public static class LogOnlyEvents
{
    public const string ScanBacklogEventProperty = "ScanBacklogEvent";
    public const string ScanRowReconciliationProperty = "ScanRowReconciliation";

    /// <summary>
    /// Only the presence of a marker property counts; its value is never read.
    /// </summary>
    public static bool IsLogOnly(LogEvent logEvent) =>
        logEvent.Properties.ContainsKey(ScanBacklogEventProperty) ||
        logEvent.Properties.ContainsKey(ScanRowReconciliationProperty);

    internal static LoggerConfiguration WriteToUserConsole(
        this LoggerConfiguration loggerConfiguration,
        Action<LoggerSinkConfiguration> writeConsole)
    {
        return loggerConfiguration.WriteTo.Logger(console =>
        {
            // Verbose here leaves level filtering to the outer logger.
            console.MinimumLevel.Verbose();
            console.Filter.ByExcluding(IsLogOnly);
            writeConsole(console.WriteTo);
        });
    }
}
