// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows a notice in the presenter for its timeout; the presenter then hides it.</summary>
public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter)
    {
        _presenter = contentPresenter ?? throw new ArgumentNullException(nameof(contentPresenter));
    }

    /// <remarks>The appearance is accepted for the callers; this stand-in draws every notice alike.</remarks>
    public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
    {
        var presenter = _presenter ?? throw new InvalidOperationException("No snackbar presenter has been set.");
        presenter.Dispatcher.Invoke(() => presenter.Show(title, message, icon, timeout));
    }
}
