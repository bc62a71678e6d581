// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Microsoft.Extensions.DependencyInjection;

namespace Wpf.Ui.DependencyInjection;

public static class NavigationServiceCollectionExtensions
{
    /// <summary>
    /// Lets the navigation control make its pages from the container, including page types that
    /// were not registered (their constructor arguments still come from the container).
    /// </summary>
    public static IServiceCollection AddNavigationViewPageProvider(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<NavigationViewPageProvider>();
        return services;
    }
}
