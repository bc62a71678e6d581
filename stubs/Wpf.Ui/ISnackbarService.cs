// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows short notices in the window's snackbar presenter.</summary>
public interface ISnackbarService
{
    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
}
