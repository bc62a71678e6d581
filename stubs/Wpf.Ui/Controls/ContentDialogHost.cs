// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>The place in a window that in-window dialogs are shown in; see <see cref="IContentDialogService" />.</summary>
public class ContentDialogHost : ContentPresenter
{
}
