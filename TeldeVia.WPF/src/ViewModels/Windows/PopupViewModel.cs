/*
 * Holds the title and message text shown by a popup and exposes a command that closes the open
 * popup window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TeldeVia.WPF.ViewModels.Windows;

public partial class PopupViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title;
    
    [ObservableProperty]
    private string _message;

    public PopupViewModel(string title, string message)
    {
        Title = title;
        Message = message;
    }

    private void SafeCloseWindow()
    {
        // The lookup and Close run on the UI thread through the dispatcher, since windows must be
        // touched from the thread that owns them.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Only the first open PopupWindow is closed; if none is open, nothing happens.
            var popupWindow = System.Windows.Application.Current.Windows.OfType<Views.Windows.PopupWindow>().FirstOrDefault();
            if (popupWindow != null)
            {
                try
                {
                    // Any exception from Close is caught and discarded, so the command never
                    // throws.
                    popupWindow.Close();
                }
                catch (Exception) { }
            }
        });
    }
    
    [RelayCommand]
    private void Close()
    {
        SafeCloseWindow();
    }
}
