namespace TeldeVia.Core.Services;

/// <summary>
/// Result of an attempt to load a native library.
/// </summary>
internal enum NativeLibraryLoadOutcome
{
    /// <summary>
    /// Only Loaded is a success; every other value is a failed load.
    /// </summary>
    Loaded = 0,
    Missing = 1,
    HashMismatch = 2,
    LoadFailed = 3,
    Error = 4,
}
