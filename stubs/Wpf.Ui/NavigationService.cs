// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Forwards navigation requests to the navigation control set by the main window.</summary>
public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private INavigationView? _navigationControl;

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    public void SetNavigationControl(INavigationView navigation)
    {
        ArgumentNullException.ThrowIfNull(navigation);

        // The control makes its pages from the same container this service came from.
        navigation.SetServiceProvider(_serviceProvider);
        _navigationControl = navigation;
    }

    public bool Navigate(Type pageType) => _navigationControl?.Navigate(pageType) ?? false;
}
