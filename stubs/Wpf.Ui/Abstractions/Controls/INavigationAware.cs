// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Abstractions.Controls;

/// <summary>
/// A page, or the view model of a page, that is told when the navigation control shows it and
/// when it leaves it.
/// </summary>
public interface INavigationAware
{
    Task OnNavigatedToAsync();

    Task OnNavigatedFromAsync();
}
