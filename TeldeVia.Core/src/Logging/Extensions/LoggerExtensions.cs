using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace TeldeVia.Core.Logging.Extensions
{
    /// <summary>
    /// Extension methods for Microsoft.Extensions.Logging.ILogger to provide
    /// standardized logging capabilities across the TeldeVia application
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Gets a logger for the specified type using dependency injection
        /// </summary>
        /// <typeparam name="T">The type to create a logger for</typeparam>
        /// <param name="serviceProvider">The service provider containing the logger factory</param>
        /// <returns>A logger instance for the specified type</returns>
        public static Microsoft.Extensions.Logging.ILogger<T> GetLogger<T>(this IServiceProvider serviceProvider)
        {
            // Throws when no ILogger<T> is registered, instead of returning null.
            return serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<T>>();
        }

        /// <summary>
        /// Gets a Serilog logger with the specified type as its source context
        /// </summary>
        /// <typeparam name="T">The type to create a logger for</typeparam>
        /// <param name="serviceProvider">The service provider</param>
        /// <returns>A Serilog logger instance</returns>
        public static Serilog.ILogger GetSerilogLogger<T>(this IServiceProvider serviceProvider)
        {
            // Uses the static Serilog logger, so the service provider is not consulted and the
            // result follows whatever Log.Logger holds at call time.
            return Serilog.Log.ForContext<T>();
        }


        /// <summary>
        /// Gets the standardized logging service instance
        /// </summary>
        /// <param name="serviceProvider">The service provider</param>
        /// <returns>The StandardizedLoggingService instance</returns>
        public static StandardizedLoggingService GetStandardizedLogging(this IServiceProvider serviceProvider)
        {
            // Throws when the service is not registered.
            return serviceProvider.GetRequiredService<StandardizedLoggingService>();
        }

    }
}
