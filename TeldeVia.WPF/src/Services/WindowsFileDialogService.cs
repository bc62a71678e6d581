/*
 * Shows a save-file dialog on the UI thread and returns the chosen path, or null when the user
 * cancels.
 */
using System.Runtime.Versioning;
using System.Windows;
using TeldeVia.Core.Services.Contracts;

namespace TeldeVia.WPF.Services;

[SupportedOSPlatform("windows")]
public class WindowsFileDialogService : IFileDialogService
{
    public ValueTask<string?> ShowSaveFileDialogAsync(string defaultFileName, string defaultExtension, string filter)
    {
        // The dialog runs to completion before the already-finished ValueTask is returned.
        return ValueTask.FromResult<string?>(ShowSaveFileDialog(defaultFileName, defaultExtension, filter));
    }

    private string ShowSaveFileDialog(string defaultFileName, string defaultExtension, string filter)
    {
        // Off the UI thread, re-enters through Dispatcher.Invoke, blocking the caller until the
        // dialog closes.
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            return Application.Current.Dispatcher.Invoke(() => ShowSaveFileDialog(defaultFileName, defaultExtension, filter));
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = defaultFileName,
            DefaultExt = defaultExtension,
            Filter = filter,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null!;
    }
}
