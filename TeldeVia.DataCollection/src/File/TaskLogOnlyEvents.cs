namespace TeldeVia.DataCollection.File
{
    using Serilog;
    using Serilog.Events;

    /// <summary>
    /// Marks events for the task's own log only, so they can be kept out of
    /// any forwarded copy.
    /// </summary>
    internal static class TaskLogOnlyEvents
    {
        internal const string PropertyName = "TaskLogOnly";

        /// <summary>
        /// The subscriber log for this task — identical to
        /// <see cref="ILogger.ForContext(string, object, bool)"/> with true,
        /// spelled as the policy it expresses.
        /// </summary>
        internal static ILogger TaskLogOnly(this ILogger logger) =>
            logger.ForContext(PropertyName, true);

        /// <summary>
        /// Only the presence of the property is tested; a false value set under this name still
        /// counts as task-log-only.
        /// </summary>
        internal static bool IsTaskLogOnly(LogEvent logEvent) =>
            logEvent.Properties.ContainsKey(PropertyName);
    }
}
