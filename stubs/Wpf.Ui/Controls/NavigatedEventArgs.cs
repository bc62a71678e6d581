// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>Tells which page the navigation control now shows.</summary>
public class NavigatedEventArgs : RoutedEventArgs
{
    public NavigatedEventArgs(object page)
    {
        Page = page;
    }

    public object Page { get; }
}
