namespace TeldeVia.Core.Helpers.Interfaces;

/// <summary>
/// Service for clipboard operations. Abstracts platform-specific clipboard access.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Copies text to the system clipboard.
    /// </summary>
    /// <param name="text">The text to copy.</param>
    void SetText(string text);
}
