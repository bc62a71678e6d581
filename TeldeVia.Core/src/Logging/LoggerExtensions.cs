/*
 * Wraps ILogger calls so that both the message template and every string argument go through
 * SensitiveDataRedactor.Redact before logging. Non-string arguments pass through unchanged. Each
 * public method follows the same order: redact the message, redact the arguments, then call the
 * matching ILogger method, with the exception if one is given.
 */
using TeldeVia.Core.Security;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Logging;

public static class LoggerExtensions
{
    public static void LogInformationSafe(
        this ILogger logger,
        string message,
        params object[] args)
    {
        // The template text itself is redacted, so redaction is applied before placeholders are
        // bound to arguments.
        var safeMessage = SensitiveDataRedactor.Redact(message)!;
        var safeArgs = RedactArguments(args);

        logger.LogInformation(safeMessage, safeArgs);
    }

    public static void LogWarningSafe(
        this ILogger logger,
        string message,
        params object[] args)
    {
        var safeMessage = SensitiveDataRedactor.Redact(message)!;
        var safeArgs = RedactArguments(args);

        logger.LogWarning(safeMessage, safeArgs);
    }

    public static void LogWarningSafe(
        this ILogger logger,
        Exception ex,
        string message,
        params object[] args)
    {
        var safeMessage = SensitiveDataRedactor.Redact(message)!;
        var safeArgs = RedactArguments(args);

        logger.LogWarning(ex, safeMessage, safeArgs);
    }

    public static void LogErrorSafe(
        this ILogger logger,
        Exception ex,
        string message,
        params object[] args)
    {
        var safeMessage = SensitiveDataRedactor.Redact(message)!;
        var safeArgs = RedactArguments(args);

        logger.LogError(ex, safeMessage, safeArgs);
    }

    public static void LogDebugSafe(
        this ILogger logger,
        string message,
        params object[] args)
    {
        var safeMessage = SensitiveDataRedactor.Redact(message)!;
        var safeArgs = RedactArguments(args);

        logger.LogDebug(safeMessage, safeArgs);
    }

    private static object[] RedactArguments(object[] args)
    {
        // A null array becomes an empty one; an empty array is returned as is.
        if (args == null || args.Length == 0)
            return args ?? Array.Empty<object>();

        // A new array is built, so the caller's array is left unmodified.
        var safeArgs = new object[args.Length];

        for (var i = 0; i < args.Length; i++)
        {
            // Only strings are redacted. For example, ("x", 5) becomes [Redact("x"), 5], and an
            // object whose ToString holds sensitive text is not redacted.
            if (args[i] is string stringArg)
            {
                safeArgs[i] = SensitiveDataRedactor.Redact(stringArg)!;
            }
            else
            {
                safeArgs[i] = args[i];
            }
        }

        return safeArgs;
    }
}
