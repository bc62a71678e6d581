// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Abstractions.Controls;

/// <summary>A page that exposes the view model it shows.</summary>
public interface INavigableView<out T>
{
    T ViewModel { get; }
}
