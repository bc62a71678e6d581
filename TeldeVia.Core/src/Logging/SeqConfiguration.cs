using System.Text.Json;
using Serilog;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Defines the type of host running the application.
/// </summary>
public enum TeldeViaHostType
{
    /// <summary>Running as a WPF desktop application.</summary>
    WPF,
    /// <summary>Running as a command-line interface.</summary>
    CLI,
    /// <summary>Running as a background service (Windows Service / systemd).</summary>
    Service,
    /// <summary>Running in a unit/integration test host.</summary>
    Test
}

/// <summary>
/// Unreadable is kept apart from Missing, so a settings file that exists but cannot be parsed is
/// not treated as absent.
/// </summary>
internal enum SeqSettingsFileState
{
    Missing,
    Loaded,
    Unreadable
}
