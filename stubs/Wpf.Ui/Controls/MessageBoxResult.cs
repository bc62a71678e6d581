// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>The button that closed a <see cref="MessageBox" />; <see cref="None" /> for the close button.</summary>
public enum MessageBoxResult
{
    None,
    Primary,
    Secondary,
}
