namespace TeldeVia.Core.Auth;

/// <summary>
/// Normalized input handed to <see cref="IAuthStrategy.AcquireAsync"/>.
/// </summary>
public sealed record AuthInput(
    string Host,
    int? Port,
    string? Username,
    string? Password,
    IReadOnlyDictionary<string, object?>? Hints = null);
