namespace TeldeVia.Core.Validation;

/// <summary>Turns what the user typed into the form the collectors connect to.</summary>
public static class InputNormalization
{
    /// <summary>The host without surrounding spaces; null when nothing was typed.</summary>
    public static string? NormalizeHost(string? host) =>
        string.IsNullOrWhiteSpace(host) ? null : host.Trim();
}
