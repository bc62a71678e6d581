// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>A plain WPF window that follows the theme applied by <see cref="ApplicationThemeManager" />.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        if (ApplicationThemeManager.HasAppliedTheme)
        {
            UseThemeBrushes();
        }
    }

    /// <summary>Takes the background and text brushes from the applied theme's resources.</summary>
    internal void UseThemeBrushes()
    {
        SetResourceReference(BackgroundProperty, ApplicationThemeManager.BackgroundBrushKey);
        SetResourceReference(ForegroundProperty, ApplicationThemeManager.TextBrushKey);
    }
}
