/*
 * Keeps one process-wide close reason. Record stores only the first value it is given, and Current
 * reads that value, falling back to Unknown until something is recorded.
 */
namespace TeldeVia.WPF.Services;

/// <summary>
/// Records the first app-close reason observed during the run.
/// </summary>
internal static class AppCloseTrigger
{
    public const string WindowClose = "window_close";
    public const string SessionEnding = "session_ending";
    public const string StartupFailure = "startup_failure";
    public const string StartupTimeout = "startup_timeout";
    public const string UnhandledException = "unhandled_exception";
    public const string DeleteAllData = "delete_all_data";
    public const string Unknown = "unknown";

    private static string? _trigger;

    public static string Current => System.Threading.Volatile.Read(ref _trigger)
        ?? Unknown;

    public static void Record(string trigger)
    {
        // The swap happens only while the field is still null, so later calls from any thread
        // leave the first reason in place.
        Interlocked.CompareExchange(ref _trigger, trigger, comparand: null);
    }

    internal static void ResetForTests()
    {
        System.Threading.Volatile.Write(ref _trigger, null);
    }
}
