using DuckDB.NET.Data;

namespace TeldeVia.Core.Services;

/// <summary>
/// Whether the DuckDB engine can be loaded in this process. The first read opens one in-memory
/// connection and keeps what failed, so every later reader gets the same answer without loading
/// the engine again.
/// </summary>
public static class DuckDbRuntimeAvailability
{
    private static readonly Lazy<Exception?> s_loadFailure = new(TryLoad, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>What stopped the engine from loading, or null when it loads.</summary>
    public static Exception? LoadFailure => s_loadFailure.Value;

    /// <summary>A message for the user naming the module that can't run, when the engine is unavailable.</summary>
    public static bool TryGetUnavailableMessage(string moduleName, out string message)
    {
        if (LoadFailure is null)
        {
            message = string.Empty;
            return false;
        }

        message = BuildMessage(moduleName);
        return true;
    }

    public static DuckDbUnavailableException CreateUnavailableException(string moduleName, Exception loadFailure) =>
        new(BuildMessage(moduleName), loadFailure);

    private static string BuildMessage(string moduleName) =>
        $"{moduleName} can't run because the database engine (duckdb.dll) couldn't be loaded. Reinstall the application and try again.";

    private static Exception? TryLoad()
    {
        try
        {
            using var connection = new DuckDBConnection("DataSource=:memory:");
            connection.Open();
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or TypeInitializationException or EntryPointNotFoundException or DuckDBException)
        {
            return ex;
        }
    }
}

/// <summary>The DuckDB engine could not be loaded, so a module that needs it did not start.</summary>
public sealed class DuckDbUnavailableException : Exception
{
    public DuckDbUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
