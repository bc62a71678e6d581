// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>How a button or notice stands out; <see cref="Secondary" /> is the plain default.</summary>
public enum ControlAppearance
{
    Secondary,
    Primary,
    Info,
}
