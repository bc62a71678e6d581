using System.Runtime.CompilerServices;
using TeldeVia.Core.Helpers;

// The jobs share process-wide state (the data root, the global Serilog logger and its per-scan
// file sink), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeVia.Tests;

/// <summary>
/// Points TELDEVIA_DATA_DIR at a fresh temp folder before any test touches ApplicationPaths, so
/// every job writes under it; NewFolder makes a scratch folder for a test's input.
/// </summary>
internal static class TestDataRoot
{
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("TELDEVIA_DATA_DIR",
            Path.Combine(Path.GetTempPath(), "teldevia-tests-" + Guid.NewGuid().ToString("N")[..8]));

    public static string Root => ApplicationPaths.BaseDataPath;

    /// <summary>The checkout this test build belongs to (the folder holding TeldeVia.sln).</summary>
    public static string Repository
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "TeldeVia.sln")))
            {
                folder = folder.Parent!;
            }
            return folder.FullName;
        }
    }

    public static string NewFolder(string name)
    {
        string path = Path.Combine(Path.GetTempPath(), "teldevia-input-" + Guid.NewGuid().ToString("N")[..8], name);
        Directory.CreateDirectory(path);
        return path;
    }
}
