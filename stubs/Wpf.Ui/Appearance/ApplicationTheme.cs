// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Appearance;

/// <summary>The colour theme of the application.</summary>
public enum ApplicationTheme
{
    Light,
    Dark,
}
