namespace TeldeVia.Core.Helpers.Interfaces;

/// <summary>
/// Service for displaying dialog messages to the user.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Displays a message box with specified message, title, and optional styling parameters.
    /// </summary>
    /// <param name="message">The message to display.</param>
    /// <param name="title">The dialog title.</param>
    /// <param name="buttons">The buttons to show on the dialog.</param>
    /// <param name="icon">The icon to display.</param>
    /// <param name="width">Optional width override for wide messages.</param>
    /// <param name="cancellationToken">Cancellation support.</param>
    /// <returns>A <see cref="MessageBoxResult"/> indicating which button the user clicked.</returns>
    ValueTask<MessageBoxResult> ShowMessageBoxAsync(
        string message,
        string title,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        double? width = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Displays a basic information message with an OK button.
    /// </summary>
    /// <param name="title">The title of the message box.</param>
    /// <param name="content">The content of the message.</param>
    /// <param name="icon">The icon to display.</param>
    /// <param name="width">Optional width override for wide messages.</param>
    /// <param name="cancellationToken">Cancellation support.</param>
    ValueTask<MessageBoxResult> ShowMessage(
        string title,
        string content,
        MessageBoxIcon icon = MessageBoxIcon.Information,
        double? width = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Indicates which button was clicked on the dialog.
/// </summary>
public enum MessageBoxResult
{
    /// <summary>No result (dialog was dismissed via close button or escape).</summary>
    None,
    /// <summary>The OK button was clicked.</summary>
    OK,
    /// <summary>The Cancel button was clicked.</summary>
    Cancel,
    /// <summary>The Yes button was clicked.</summary>
    Yes,
    /// <summary>The No button was clicked.</summary>
    No
}

/// <summary>
/// The buttons available in a message box dialog.
/// </summary>
public enum MessageBoxButtons
{
    /// <summary>A single OK button.</summary>
    OK,
    /// <summary>OK and Cancel buttons.</summary>
    OKCancel,
    /// <summary>Yes and No buttons.</summary>
    YesNo,
    /// <summary>Yes, No, and Cancel buttons.</summary>
    YesNoCancel,
    /// <summary>A single Acknowledge button (for error review flows).</summary>
    Acknowledge,
    /// <summary>A single OK button that closes the dialog.</summary>
    None,
    /// <summary>A single Close button.</summary>
    Hint,
    /// <summary>OK and Cancel buttons, as the WPF dialog service shows them.</summary>
    Ok
}

/// <summary>
/// The icon displayed on the message box dialog.
/// </summary>
public enum MessageBoxIcon
{
    /// <summary>No icon (default for new dialog pattern).</summary>
    None,
    /// <summary>Information icon.</summary>
    Information,
    /// <summary>Warning icon.</summary>
    Warning,
    /// <summary>Error icon.</summary>
    Error,
    /// <summary>Question icon.</summary>
    Question,
    /// <summary>Success icon.</summary>
    Success
}
