/*
 * Extension methods that write scan, file-progress, API, authentication, database and exception
 * events as message templates with named properties, in two sets: one for Serilog loggers and a
 * mirror for Microsoft.Extensions.Logging ILogger<T> that uses the same template text, so both
 * produce the same property names. ForUser and ForApi write nothing; they return a logger enriched
 * with context properties for later calls. TimeOperation returns a TimedOperation that logs at
 * Debug when created and logs the elapsed time at Information when disposed, so it belongs in a
 * using block. LogObjectSafely maps a level to a write call and catches any exception thrown while
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Serilog;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Logging.Extensions;

/// <summary>
/// Extension methods for enhanced structured logging
/// </summary>
public static class StructuredLoggingHelper
{
    /// <summary>
    /// Log operation start with structured data
    /// </summary>
    public static void LogScanStart(this Serilog.ILogger logger,
        string scanType,
        string target,
        string scanId)
    {
        logger.Information("Starting {ScanType} scan for {Target} with ID {ScanId}",
            scanType, target, scanId);
    }

    /// <summary>
    /// Log operation completion with metrics
    /// </summary>
    public static void LogScanComplete(this Serilog.ILogger logger,
        string scanType,
        string target,
        string scanId,
        TimeSpan duration,
        bool success,
        string? message = null)
    {
        // A null message becomes an empty string so the trailing Message property still renders.
        // Duration is logged in seconds to two decimals, so 90 seconds appears as 90.00.
        logger.Information("Completed {ScanType} scan for {Target} with ID {ScanId} in {Duration:F2}s - Success: {Success} {Message}",
            scanType, target, scanId, duration.TotalSeconds, success, message ?? "");
    }

    /// <summary>
    /// Log file operation progress
    /// </summary>
    public static void LogFileProgress(this Serilog.ILogger logger,
        string operation,
        int filesProcessed,
        int totalFiles,
        double dataProcessedGb,
        double speedGbPerSecond)
    {
        // The percentage uses double division and the P1 format, so 250 of 1000 files renders as
        // 25.0%. With zero total files nothing throws: 0/0 gives NaN and 5/0 gives Infinity.
        logger.Information("{Operation} progress: {FilesProcessed:N0}/{TotalFiles:N0} files ({PercentComplete:P1}), {DataProcessedGb:F2} GB at {SpeedGbPerSecond:F2} GB/s",
            operation, filesProcessed, totalFiles, (double)filesProcessed / totalFiles, dataProcessedGb, speedGbPerSecond);
    }

    /// <summary>
    /// Log API call with correlation
    /// </summary>
    public static void LogApiCall(this Serilog.ILogger logger,
        string method,
        string endpoint,
        int statusCode,
        TimeSpan duration)
    {
        // TotalMilliseconds is a double, so fractional milliseconds appear in the value. The "ms"
        // suffix is literal template text, not part of the property.
        logger.Information("API {Method} {Endpoint} -> {StatusCode} in {Duration}ms",
            method, endpoint, statusCode, duration.TotalMilliseconds);
    }

    /// <summary>
    /// Log API error with context
    /// </summary>
    public static void LogApiError(this Serilog.ILogger logger,
        Exception exception,
        string method,
        string endpoint)
    {
        // Passing the exception as the first argument attaches it to the event's exception slot
        // instead of making it a template property.
        logger.Error(exception, "API {Method} {Endpoint} failed", method, endpoint);
    }

    /// <summary>
    /// Log authentication events
    /// </summary>
    public static void LogAuthentication(this Serilog.ILogger logger,
        string action,
        string username,
        string hostname,
        bool success)
    {
        // Username and Hostname are captured as separate properties; the @ between them is only
        // literal text in the rendered message.
        logger.Information("Authentication {Action} for {Username}@{Hostname} - Success: {Success}",
            action, username, hostname, success);
    }

    /// <summary>
    /// Log database operations with performance metrics
    /// </summary>
    public static void LogDatabaseOperation(this Serilog.ILogger logger,
        string operation,
        string table,
        int recordCount,
        TimeSpan duration,
        string? scanId = null)
    {
        // When a scan ID is given it is wrapped in brackets, so "abc" renders as "[abc]". When it
        // is null an empty string is passed, so the ScanId property is still present on every
        // event.
        logger.Information("Database {Operation} on {Table}: {RecordCount} records in {Duration}ms {ScanId}",
            operation, table, recordCount, duration.TotalMilliseconds, scanId != null ? $"[{scanId}]" : "");
    }

    /// <summary>
    /// Log critical errors with full context
    /// </summary>
    public static void LogExceptionWithContext(this Serilog.ILogger logger,
        Exception exception,
        string operation,
        Dictionary<string, object> context)
    {
        // The @ operator makes Serilog capture the dictionary as a structured value with its keys
        // and values, not as its ToString text.
        logger.Error(exception, "Operation {Operation} failed with context {@Context}",
            operation, context);
    }

    /// <summary>
    /// Log scan start for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogScanStart<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        string scanType,
        string target,
        string scanId)
    {
        // Same template as the Serilog overload; T only sets the logger's category.
        logger.LogInformation("Starting {ScanType} scan for {Target} with ID {ScanId}",
            scanType, target, scanId);
    }

    /// <summary>
    /// Log scan completion for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogScanComplete<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        string scanType,
        string target,
        string scanId,
        TimeSpan duration,
        bool success,
        string? message = null)
    {
        // Same null-to-empty handling and seconds formatting as the Serilog overload.
        logger.LogInformation("Completed {ScanType} scan for {Target} with ID {ScanId} in {Duration:F2}s - Success: {Success} {Message}",
            scanType, target, scanId, duration.TotalSeconds, success, message ?? "");
    }

    /// <summary>
    /// Log file progress for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogFileProgress<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        string operation,
        int filesProcessed,
        int totalFiles,
        double dataProcessedGb,
        double speedGbPerSecond)
    {
        // Same double division as the Serilog overload, so a zero total gives NaN or Infinity
        // rather than an exception.
        logger.LogInformation("{Operation} progress: {FilesProcessed:N0}/{TotalFiles:N0} files ({PercentComplete:P1}), {DataProcessedGb:F2} GB at {SpeedGbPerSecond:F2} GB/s",
            operation, filesProcessed, totalFiles, (double)filesProcessed / totalFiles, dataProcessedGb, speedGbPerSecond);
    }

    /// <summary>
    /// Log API call for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogApiCall<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        string method,
        string endpoint,
        int statusCode,
        TimeSpan duration)
    {
        logger.LogInformation("API {Method} {Endpoint} -> {StatusCode} in {Duration}ms",
            method, endpoint, statusCode, duration.TotalMilliseconds);
    }

    /// <summary>
    /// Log API error for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogApiError<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        Exception exception,
        string method,
        string endpoint)
    {
        // The exception goes first so the logging provider records it as the event's exception.
        logger.LogError(exception, "API {Method} {Endpoint} failed", method, endpoint);
    }

    /// <summary>
    /// Log authentication for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogAuthentication<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        string action,
        string username,
        string hostname,
        bool success)
    {
        logger.LogInformation("Authentication {Action} for {Username}@{Hostname} - Success: {Success}",
            action, username, hostname, success);
    }

    /// <summary>
    /// Log database operation for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogDatabaseOperation<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        string operation,
        string table,
        int recordCount,
        TimeSpan duration,
        string? scanId = null)
    {
        logger.LogInformation("Database {Operation} on {Table}: {RecordCount} records in {Duration}ms {ScanId}",
            operation, table, recordCount, duration.TotalMilliseconds, scanId != null ? $"[{scanId}]" : "");
    }

    /// <summary>
    /// Log exception with context for Microsoft.Extensions.Logging.ILogger
    /// </summary>
    public static void LogExceptionWithContext<T>(this Microsoft.Extensions.Logging.ILogger<T> logger,
        Exception exception,
        string operation,
        Dictionary<string, object> context)
    {
        logger.LogError(exception, "Operation {Operation} failed with context {@Context}",
            operation, context);
    }

    /// <summary>
    /// Create a logger with user context
    /// </summary>
    public static Serilog.ILogger ForUser(this Serilog.ILogger logger, string username, string operation)
    {
        // ForContext returns a new logger carrying the property, so the logger passed in keeps no
        // Username or Operation context.
        return logger
            .ForContext("Username", username)
            .ForContext("Operation", operation);
    }

    /// <summary>
    /// Create a logger with API context
    /// </summary>
    public static Serilog.ILogger ForApi(this Serilog.ILogger logger, string method, string endpoint, string? requestId = null)
    {
        var apiLogger = logger
            .ForContext("HttpMethod", method)
            .ForContext("Endpoint", endpoint);

        // A null or empty request ID is left out, so no empty RequestId property is added.
        if (!string.IsNullOrEmpty(requestId))
        {
            apiLogger = apiLogger.ForContext("RequestId", requestId);
        }

        return apiLogger;
    }

    /// <summary>
    /// Log with timing information
    /// </summary>
    public static IDisposable TimeOperation(this Serilog.ILogger logger,
        string operation,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerMember = null)
    {
        // When the caller passes nothing, CallerMemberName fills callerMember with the calling
        // method's name. Logging completes only when the returned object is disposed.
        return new TimedOperation(logger, operation, callerMember);
    }

    /// <summary>
    /// Log a message with object serialization - safe version that handles null objects
    /// </summary>
    public static void LogObjectSafely(this Serilog.ILogger logger, string message, object obj,
        Serilog.Events.LogEventLevel level = Serilog.Events.LogEventLevel.Information)
    {
        try
        {
            // Debug, Information, Warning and Error use their dedicated methods; Verbose and Fatal
            // fall to the default branch and go through Write with the same level.
            switch (level)
            {
                case Serilog.Events.LogEventLevel.Debug:
                    // " {@Object}" is appended so the object is captured as a structured property
                    // named Object. The message itself is treated as template text, so any braces
                    // in it are parsed as placeholders.
                    logger.Debug(message + " {@Object}", obj);
                    break;
                case Serilog.Events.LogEventLevel.Information:
                    logger.Information(message + " {@Object}", obj);
                    break;
                case Serilog.Events.LogEventLevel.Warning:
                    logger.Warning(message + " {@Object}", obj);
                    break;
                case Serilog.Events.LogEventLevel.Error:
                    logger.Error(message + " {@Object}", obj);
                    break;
                default:
                    logger.Write(level, message + " {@Object}", obj);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Log the error but don't fail the operation
            logger.Warning(ex, "Failed to log object safely for message: {Message}", message);
        }
    }
}

/// <summary>
/// Timed operation logging helper with correlation support
/// </summary>
internal sealed class TimedOperation : IDisposable
{
    /// <summary>
    /// Immutable state captured at creation; Dispose reads all of it to write the completion event.
    /// </summary>
    private readonly Serilog.ILogger _logger;
    private readonly string _operation;
    private readonly string? _callerMember;
    /// <summary>
    /// Started in the constructor, so the measured time runs from the TimeOperation call to
    /// Dispose.
    /// </summary>
    private readonly Stopwatch _stopwatch;

    public TimedOperation(Serilog.ILogger logger, string operation, string? callerMember)
    {
        _logger = logger;

        _operation = operation;
        _callerMember = callerMember;
        _stopwatch = Stopwatch.StartNew();

        // Start is logged at Debug and completion at Information, so when the minimum level is
        // Information only the completion line appears.
        _logger.Debug("Starting operation {Operation} from {CallerMember}", _operation, _callerMember);
    }

    public void Dispose()
    {
        // Stopping before the write keeps the time spent logging out of the measurement. A second
        // Dispose logs completion again with the same elapsed value, since stopping a stopped
        // stopwatch has no effect.
        _stopwatch.Stop();
        // ElapsedMilliseconds is a whole number of milliseconds, unlike the fractional
        // TotalMilliseconds used in LogApiCall.
        _logger.Information("Completed operation {Operation} from {CallerMember} in {Duration}ms",
            _operation, _callerMember, _stopwatch.ElapsedMilliseconds);
    }
}
