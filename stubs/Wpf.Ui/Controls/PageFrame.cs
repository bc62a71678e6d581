// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Wpf.Ui.Controls;

/// <summary>
/// The frame a <see cref="NavigationView" /> shows its pages in (a WPF page must sit in a window
/// or a frame). It keeps no history, so left pages can be collected and Back does nothing, and it
/// lets the window's inherited values (text colour, fonts) reach the page.
/// </summary>
internal sealed class PageFrame : Frame
{
    public PageFrame()
    {
        InheritanceBehavior = InheritanceBehavior.Default;
        NavigationUIVisibility = NavigationUIVisibility.Hidden;
        JournalOwnership = JournalOwnership.OwnsJournal;
        Focusable = false;
        Navigated += (_, _) =>
        {
            while (RemoveBackEntry() is not null)
            {
            }
        };
    }
}
