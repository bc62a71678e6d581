// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Microsoft.Extensions.DependencyInjection;

namespace Wpf.Ui.DependencyInjection;

/// <summary>Makes page instances for the navigation control.</summary>
internal sealed class NavigationViewPageProvider
{
    private readonly IServiceProvider _serviceProvider;

    public NavigationViewPageProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public object GetPage(Type pageType) => ActivatorUtilities.GetServiceOrCreateInstance(_serviceProvider, pageType);
}
