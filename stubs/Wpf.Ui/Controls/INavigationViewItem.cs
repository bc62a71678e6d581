// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>A menu entry of a navigation control.</summary>
public interface INavigationViewItem
{
    /// <summary>The page the entry opens; null for an entry that only raises Click.</summary>
    Type? TargetPageType { get; }
}
