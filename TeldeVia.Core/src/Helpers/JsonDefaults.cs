using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Provides shared <see cref="JsonSerializerOptions"/> used throughout the application
/// to enforce consistent JSON serialization conventions.
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// This is a single shared instance. Changing it at runtime affects every caller, and
    /// System.Text.Json refuses changes once the options have been used.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
