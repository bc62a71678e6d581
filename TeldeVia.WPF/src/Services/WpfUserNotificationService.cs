/*
 * Shows errors and information in modal OK message boxes, writing each one to the user-visible log
 * first.
 */
using System.Windows;
using TeldeVia.Core.Interfaces;

namespace TeldeVia.WPF.Services;

public sealed class WpfUserNotificationService : IUserNotificationService
{

    public void ShowError(string message, string? title = null)
    {
        TeldeVia.Core.Logging.UserVisibleLog.Write("notice", title ?? "Error", message, "Error");
        // MessageBox.Show blocks until OK is clicked; a null title becomes "Error" for both the
        // log entry and the box.
        MessageBox.Show(message, title ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public void ShowInformation(string message, string? title = null)
    {
        TeldeVia.Core.Logging.UserVisibleLog.Write("notice", title ?? "Information", message, "Information");
        MessageBox.Show(message, title ?? "Information", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
