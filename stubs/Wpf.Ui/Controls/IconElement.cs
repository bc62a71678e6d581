// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>Base of the icons that buttons, menu items and notices show.</summary>
public abstract class IconElement : FrameworkElement
{
}
