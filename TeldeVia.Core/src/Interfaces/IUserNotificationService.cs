namespace TeldeVia.Core.Interfaces;

/// <summary>
/// High-level notification service for common messaging patterns.
/// </summary>
public interface IUserNotificationService
{
    /// <summary>
    /// Shows an error message to the user with an OK button.
    /// </summary>
    /// <param name="message">The message to display.</param>
    /// <param name="title">The dialog title, or null.</param>
    void ShowError(string message, string? title = null);

    /// <summary>
    /// Shows an information message to the user with an OK button.
    /// </summary>
    /// <param name="message">The message to display.</param>
    /// <param name="title">The dialog title, or null.</param>
    void ShowInformation(string message, string? title = null);
}
