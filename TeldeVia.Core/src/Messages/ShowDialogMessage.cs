/*
 * Immutable description of a dialog to show: title, text, icon and buttons.
 */
namespace TeldeVia.Core.Messages;

public class ShowDialogMessage
{
    public string Title { get; }

    public string Message { get; }

    public Helpers.Interfaces.MessageBoxButtons Buttons { get; }

    public Helpers.Interfaces.MessageBoxIcon Icon { get; }

    public ShowDialogMessage(string title, string message, Helpers.Interfaces.MessageBoxIcon icon = Helpers.Interfaces.MessageBoxIcon.None, Helpers.Interfaces.MessageBoxButtons buttons = Helpers.Interfaces.MessageBoxButtons.OK)
    {
        // A null title or message is stored as an empty string, so readers never see null.
        Title = title ?? string.Empty;
        Message = message ?? string.Empty;
        Icon = icon;
        Buttons = buttons;
    }
}
