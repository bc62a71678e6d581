using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace TeldeVia.Core.Logging;

/// <summary>Wraps configured sinks so that events are redacted before they are written. See <see cref="SensitiveDataRedactingSink"/>.</summary>
public static class RedactedSinkExtensions
{
    public static LoggerConfiguration Redacted(
        this LoggerSinkConfiguration writeTo,
        Action<LoggerSinkConfiguration> configure)
    {
        ArgumentNullException.ThrowIfNull(writeTo);
        ArgumentNullException.ThrowIfNull(configure);

        // The minimum level alias means the wrapper filters nothing. Level limits belong to the
        // sinks set up inside configure.
        return writeTo.Sink(
            SensitiveDataRedactingSink.Create(configure),
            restrictedToMinimumLevel: LevelAlias.Minimum);
    }
}
