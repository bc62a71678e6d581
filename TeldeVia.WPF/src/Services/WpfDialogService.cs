namespace TeldeVia.WPF.Services;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Extensions.Logging;

using Wpf.Ui.Controls;

using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Logging;

using MessageBoxResult = TeldeVia.Core.Helpers.Interfaces.MessageBoxResult;

/// <summary>
///     Provides a service for displaying message boxes within a WPF application. This class encapsulates the
///     display of message boxes, supporting various button configurations and icons.
/// </summary>
public class WpfDialogService : IDialogService
{
    private readonly ILogger<WpfDialogService> _logger;

    /// <summary>
    ///     Defines the mapping of core <see cref="MessageBoxButtons" /> enum values to Wpf.Ui button
    ///     configurations and result conversion. This ensures that core constants correctly translate
    ///     to the UI layer's expectations, making the behavior explicit and predictable.
    /// </summary>
    private static readonly ReadOnlyDictionary<MessageBoxButtons, ButtonMappingInfo> ButtonMappings = new(
        new Dictionary<MessageBoxButtons, ButtonMappingInfo>
        {
            [MessageBoxButtons.None] = new(null, null, null, null, null, null, "OK", SymbolRegular.Checkmark24, null,
                (uiResult, _) => uiResult == Wpf.Ui.Controls.MessageBoxResult.None ? MessageBoxResult.OK : MessageBoxResult.None),
            [MessageBoxButtons.Hint] = new(null, null, null, null, null, null, "Close", SymbolRegular.Checkmark24, ControlAppearance.Primary,
                (uiResult, _) => uiResult == Wpf.Ui.Controls.MessageBoxResult.None ? MessageBoxResult.OK : MessageBoxResult.None),
            [MessageBoxButtons.Ok] = new("OK", SymbolRegular.Checkmark20, ControlAppearance.Primary, null, null, null, "Cancel", SymbolRegular.Dismiss24, null,
                (uiResult, _) => uiResult switch
                {
                    Wpf.Ui.Controls.MessageBoxResult.Primary => MessageBoxResult.OK,
                    Wpf.Ui.Controls.MessageBoxResult.None => MessageBoxResult.Cancel,
                    _ => MessageBoxResult.None,
                }),
            [MessageBoxButtons.YesNo] =
                new("Yes", SymbolRegular.Checkmark24, ControlAppearance.Primary, null, null, null, "No", SymbolRegular.Prohibited20, null,
                    (uiResult, _) => uiResult switch
                    {
                        Wpf.Ui.Controls.MessageBoxResult.Primary => MessageBoxResult.Yes,
                        Wpf.Ui.Controls.MessageBoxResult.None => MessageBoxResult.No,
                        _ => MessageBoxResult.None,
                    }),
            [MessageBoxButtons.YesNoCancel] =
                new("Yes", SymbolRegular.Checkmark24, ControlAppearance.Primary, "No", SymbolRegular.Prohibited20, null, "Cancel", SymbolRegular.ChevronLeft20,
                    null, (uiResult, _) => uiResult switch
                    {
                        Wpf.Ui.Controls.MessageBoxResult.Primary => MessageBoxResult.Yes,
                        Wpf.Ui.Controls.MessageBoxResult.Secondary => MessageBoxResult.No,
                        Wpf.Ui.Controls.MessageBoxResult.None => MessageBoxResult.Cancel,
                        _ => MessageBoxResult.None,
                    }),
        });

    /// <summary>
    ///     Initializes a new instance of the <see cref="WpfDialogService" /> class.
    /// </summary>
    /// <param name="logger">The logger used for logging events and errors within the service.</param>
    public WpfDialogService(ILogger<WpfDialogService>? logger) => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    ///     Displays a message box with the specified options, ensuring execution on the UI thread.
    /// </summary>
    /// <param name="message">The message to display in the message box.</param>
    /// <param name="title">The title of the message box window.</param>
    /// <param name="buttons">
    ///     A <see cref="MessageBoxButtons" /> value that specifies which button or buttons to display on the
    ///     message box.
    /// </param>
    /// <param name="icon">A <see cref="MessageBoxIcon" /> value that specifies which icon to display in the message box.</param>
    /// <param name="width">The optional width of the message box in pixels. If null, a default width is used.</param>
    /// <param name="cancellationToken">A token to signal that the operation should be canceled.</param>
    /// <returns>
    ///     A <see cref="ValueTask{T}" /> representing the asynchronous operation, with a value of type
    ///     <see cref="MessageBoxResult" /> that indicates which button was clicked by the user.
    /// </returns>
    public async ValueTask<MessageBoxResult> ShowMessageBoxAsync(string message, string title, MessageBoxButtons buttons = MessageBoxButtons.None,
        MessageBoxIcon icon = MessageBoxIcon.None, double? width = null, CancellationToken cancellationToken = default)
    {
        // Without a dispatcher there is no UI thread to show the dialog on
        if (Application.Current?.Dispatcher is null)
        {
            // This returns None, as cancellation and errors do, so callers cannot tell that no
            // dialog was shown at all.
            _logger.LogError("Application.Current.Dispatcher is null.");
            return MessageBoxResult.None;
        }

        // If we're not on the UI thread, marshal the call to dispatcher with cancellation support
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            try
            {
                // InvokeAsync yields a DispatcherOperation whose result is the dialog Task, so the
                // first await gets that Task and the second waits for the user's answer. The token
                // can abort the queued operation before it runs, and it is also passed on so
                // cancellation still applies once the dialog is showing.
                return await await Application.Current.Dispatcher.InvokeAsync(
                    () => ShowMessageBoxOnUIThreadAsync(message, title, buttons, icon, width, cancellationToken), DispatcherPriority.Normal, cancellationToken);
            } catch (OperationCanceledException)
            {
                // This also catches TaskCanceledException, which derives from
                // OperationCanceledException. It covers cancellation while the call is queued on
                // the dispatcher or while the dialog is open.
                _logger.LogInformation("ShowMessageBoxAsync cancelled. Title: " + title);
                return MessageBoxResult.None;
            } catch (Exception ex)
            {
                // Exceptions from the dialog itself are already caught on the UI thread. This
                // handler mostly sees failures in the dispatch itself.
                _logger.LogError(ex, "Error marshalling. Title: " + title);
                return MessageBoxResult.None;
            }
        }

        // We are already on the UI thread, show the dialog
        return await ShowMessageBoxOnUIThreadAsync(message, title, buttons, icon, width, cancellationToken);
    }

    /// <summary>
    ///     Displays a message with a title, content, icon and optional width.
    /// </summary>
    /// <param name="title">The title of the message.</param>
    /// <param name="content">The content of the message to display.</param>
    /// <param name="icon">Optional icon to display.</param>
    /// <param name="width">Optional width of the message box.</param>
    /// <param name="cancellationToken">A token to signal that the operation should be canceled.</param>
    /// <returns>An awaitable task.</returns>
    public ValueTask<MessageBoxResult> ShowMessage(string title, string content, MessageBoxIcon icon = MessageBoxIcon.Information,
        double? width = null, CancellationToken cancellationToken = default) =>
        ShowMessageBoxAsync(content, title, MessageBoxButtons.None, icon, width, cancellationToken);


    /// <summary>
    ///     Internal method to show the message box on the UI thread.
    ///     Assumes it's already on the correct thread.
    /// </summary>
    private async Task<MessageBoxResult> ShowMessageBoxOnUIThreadAsync(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon,
        double? width, CancellationToken cancellationToken)
    {
        // A token that is already cancelled returns None before any dialog is built. No
        // user-visible log entry is written in that case.
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Cancelled before showing. Title: " + title);
            return MessageBoxResult.None;
        }

        // A buttons value with no mapping falls back to the None layout, a single OK close button.
        // buttons is reset so the logs and the converter both see the layout that is actually
        // shown.
        if (!ButtonMappings.TryGetValue(buttons, out var mapping))
        {
            _logger.LogError($"Unsupported buttons: {buttons}. Defaulting to OK.");
            mapping = ButtonMappings[MessageBoxButtons.None];
            buttons = MessageBoxButtons.None;
        }

        try
        {
            // Width falls back to 700 when none is given. SizeToContent.Height keeps that width
            // fixed and lets the height grow with the wrapped message text.
            var mb = new Wpf.Ui.Controls.MessageBox { Title = title, Content = CreateOriginalMessageContent(message), ShowTitle = true, Width = width ?? 700, SizeToContent = SizeToContent.Height };

            mb.PrimaryButtonText = mapping.PrimaryText ?? string.Empty;
            // The primary button is enabled only when the mapping supplies text. None and Hint
            // have no primary text, so they show just the close button.
            mb.IsPrimaryButtonEnabled = !string.IsNullOrEmpty(mapping.PrimaryText);
            if (mb.IsPrimaryButtonEnabled)
            {
                if (mapping.PrimaryButtonAppearance.HasValue)
                {
                    mb.PrimaryButtonAppearance = mapping.PrimaryButtonAppearance.Value;
                }

                if (mapping.PrimaryIcon.HasValue)
                {
                    mb.PrimaryButtonIcon = new SymbolIcon { Symbol = mapping.PrimaryIcon.Value };
                }
            }

            mb.SecondaryButtonText = mapping.SecondaryText ?? string.Empty;
            mb.IsSecondaryButtonEnabled = !string.IsNullOrEmpty(mapping.SecondaryText);
            if (mb.IsSecondaryButtonEnabled)
            {
                if (mapping.SecondaryButtonAppearance.HasValue)
                {
                    mb.SecondaryButtonAppearance = mapping.SecondaryButtonAppearance.Value;
                }

                if (mapping.SecondaryIcon.HasValue)
                {
                    mb.SecondaryButtonIcon = new SymbolIcon { Symbol = mapping.SecondaryIcon.Value };
                }
            }

            // Every mapping sets CloseText, and the converters treat the resulting UI None as that
            // button. UI None maps to OK for None and Hint, Cancel for Ok and YesNoCancel, and No
            // for YesNo.
            mb.CloseButtonText = mapping.CloseText;
            if (mapping.CloseButtonAppearance.HasValue)
            {
                mb.CloseButtonAppearance = mapping.CloseButtonAppearance.Value;
            }

            if (mapping.CloseIcon.HasValue)
            {
                mb.CloseButtonIcon = new SymbolIcon { Symbol = mapping.CloseIcon.Value };
            }

            // Log the message which will be shown to the user
            UserVisibleLog.Write("dialog", title, message, icon.ToString(), buttons.ToString());

            var uiResult = await mb.ShowDialogAsync(true, cancellationToken);
            // The shown converters ignore their second argument. It carries the buttons value
            // after any fallback.
            var result = mapping.ResultConverter(uiResult, buttons);

            // Log the response from the user
            UserVisibleLog.Write("dialog", title, message, icon.ToString(), buttons.ToString(), result.ToString());

            // A converter returns None for any UI result it does not list. One example is
            // Secondary on a mapping with no secondary text. That case is logged so it can be told
            // apart from a close-button answer.
            if (result == MessageBoxResult.None && uiResult != Wpf.Ui.Controls.MessageBoxResult.None)
            {
                _logger.LogWarning($"Unexpected map result {uiResult} -> None. Buttons: {buttons}, Title: {title}");
            }

            return result;
        } catch (TaskCanceledException)
        {
            // Cancellation while the dialog is open surfaces here and is answered with None. In
            // that case the second UserVisibleLog entry, holding the response, is never written.
            _logger.LogInformation("Cancelled during show. Title: " + title);
            return MessageBoxResult.None;
        } catch (Exception ex)
        {
            // Every failure during display is turned into None, so callers never see an exception
            // from this method.
            _logger.LogError(ex, "Error during display. Title: " + title);
            return MessageBoxResult.None;
        }
    }

    /// <summary>
    ///     Creates a wrapping TextBlock that holds the message text.
    /// </summary>
    private static TextBlock CreateOriginalMessageContent(string message) =>
        new()
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };

    /// <summary>
    ///     Maps the core MessageBoxIcon to the appropriate Wpf.Ui SymbolRegular.
    /// </summary>
    private static SymbolRegular? GetIconForCoreIcon(MessageBoxIcon icon) => icon switch
    {
        MessageBoxIcon.None => null,
        MessageBoxIcon.Information => SymbolRegular.Info24,
        MessageBoxIcon.Warning => SymbolRegular.Warning24,
        MessageBoxIcon.Error => SymbolRegular.DismissCircle24,
        MessageBoxIcon.Question => SymbolRegular.QuestionCircle24,
        _ => null,
    };


    /// <summary>
    ///     Holds information to configure the Wpf.Ui MessageBox and process its result for a specific core MessageBoxButtons
    ///     enum value.
    /// </summary>
    private record ButtonMappingInfo(
        string? PrimaryText,
        SymbolRegular? PrimaryIcon,
        ControlAppearance? PrimaryButtonAppearance,
        string? SecondaryText,
        SymbolRegular? SecondaryIcon,
        ControlAppearance? SecondaryButtonAppearance,
        string? CloseText,
        SymbolRegular? CloseIcon,
        ControlAppearance? CloseButtonAppearance,
        Func<Wpf.Ui.Controls.MessageBoxResult, MessageBoxButtons, MessageBoxResult> ResultConverter);
}
