// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>A scroll viewer that shows its vertical scroll bar only when the content overflows.</summary>
public class DynamicScrollViewer : ScrollViewer
{
    public DynamicScrollViewer()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }
}
