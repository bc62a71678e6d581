using System.Windows;
using System.Windows.Interop;

namespace TeldeVia.WPF.Services;

/// <summary>
/// This class provides convenient way to show windows in Wpf.UI application.
/// </summary>
public class WindowsProviderService
{
    private readonly IServiceProvider _serviceProvider;


    public WindowsProviderService(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    /// <summary>
    /// Shows the window specified by the generic type.
    /// <br />
    /// The window class must be previously registered in <see cref="IServiceProvider"/>.
    /// </summary>
    /// <typeparam name="T">Window class.</typeparam>
    public void Show<T>() where T : Window
    {
        // Throws if the window type has no service registration or resolves to something else.
        if (_serviceProvider.GetService(typeof(T)) is not T windowInstance)
        {
            throw new InvalidOperationException("Window is not registered as service.");
        }

        // Setting the owner makes CenterOwner centre on the main window and keeps this window
        // above it.
        windowInstance.Owner = System.Windows.Application.Current.MainWindow;

        // A handler is added on every call; if the container returns the same instance again,
        // handlers pile up.
        windowInstance.Loaded += (sender, args) =>
        {
            var handler = new WindowInteropHelper(windowInstance);
            if (handler.Handle != IntPtr.Zero)
            {
                windowInstance.Show();
            }
            else
            {
                Console.WriteLine("Error: Window handle is not valid.");

            }
        };


        // Must be set before the first Show, because the start location is applied only when the
        // window first appears.
        windowInstance.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        //Required for first window launch of window instance
        windowInstance.Show();
        windowInstance.Hide();
    }
}
