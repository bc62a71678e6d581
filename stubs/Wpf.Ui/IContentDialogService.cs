// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Knows the element in the main window that hosts in-window dialogs.</summary>
public interface IContentDialogService
{
    void SetDialogHost(ContentDialogHost dialogHost);
}
