using System.Windows;

namespace TeldeVia.WPF.Services.Contracts;

/// <summary>The main window, as ApplicationHostService shows it.</summary>
public interface IWindow
{
    event RoutedEventHandler Loaded;

    void Show();
}
