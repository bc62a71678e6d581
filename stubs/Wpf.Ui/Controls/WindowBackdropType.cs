// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>Window backdrop effect; this stand-in draws none of them.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}
