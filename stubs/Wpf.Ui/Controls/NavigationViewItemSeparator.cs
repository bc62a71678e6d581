// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>A line between groups of navigation menu entries.</summary>
public class NavigationViewItemSeparator : Separator
{
}
