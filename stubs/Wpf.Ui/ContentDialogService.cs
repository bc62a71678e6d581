// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Holds the dialog host set by the main window.</summary>
public class ContentDialogService : IContentDialogService
{
    public ContentDialogHost? DialogHost { get; private set; }

    public void SetDialogHost(ContentDialogHost dialogHost)
    {
        DialogHost = dialogHost ?? throw new ArgumentNullException(nameof(dialogHost));
    }
}
