using System.Windows;

namespace TeldeVia.WPF.Services.Contracts;

/// <summary>Sizes the main window to the monitor it is on and follows it across monitors.</summary>
public interface IWindowPlacementService
{
    void ConfigureWindowSize(Window window, bool setPosition = true);

    void HandleLocationChanged(Window window);

    Task HandleLocationChangedAsync(Window window);
}
