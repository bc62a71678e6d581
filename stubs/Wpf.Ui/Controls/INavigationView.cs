// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>A control that shows pages made by a service provider.</summary>
public interface INavigationView
{
    /// <summary>Shows a page of the given type; false when no page could be made.</summary>
    bool Navigate(Type pageType);

    /// <summary>Sets the provider that makes the pages.</summary>
    void SetServiceProvider(IServiceProvider serviceProvider);
}
