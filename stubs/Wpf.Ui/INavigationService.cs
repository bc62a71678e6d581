// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Navigates the application's navigation control from anywhere (view models, commands).</summary>
public interface INavigationService
{
    /// <summary>Shows the page of the given type; false when no control is set or no page could be made.</summary>
    bool Navigate(Type pageType);

    /// <summary>Sets the control that shows the pages.</summary>
    void SetNavigationControl(INavigationView navigation);
}
