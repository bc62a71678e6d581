// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>
/// Switches the application between a light and a dark set of brushes, kept in one merged
/// dictionary of <see cref="Application.Resources" />.
/// </summary>
public static class ApplicationThemeManager
{
    /// <summary>Window background brush of the applied theme.</summary>
    internal const string BackgroundBrushKey = "ApplicationBackgroundBrush";

    /// <summary>Text brush of the applied theme.</summary>
    internal const string TextBrushKey = "TextFillColorPrimaryBrush";

    // A plain WPF window looks light until a theme is applied.
    private static ApplicationTheme _theme = ApplicationTheme.Light;
    private static ResourceDictionary? _themeDictionary;

    internal static bool HasAppliedTheme => _themeDictionary is not null;

    public static ApplicationTheme GetAppTheme() => _theme;

    /// <remarks>
    /// The backdrop and accent arguments are accepted for the callers; this stand-in has neither.
    /// Must be called on the UI thread.
    /// </remarks>
    public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
    {
        _theme = applicationTheme;
        if (Application.Current is not { } application)
        {
            return;
        }

        var dictionary = CreateDictionary(applicationTheme);
        var merged = application.Resources.MergedDictionaries;
        if (_themeDictionary is not null)
        {
            merged.Remove(_themeDictionary);
        }

        merged.Add(dictionary);
        _themeDictionary = dictionary;

        foreach (var window in application.Windows.OfType<FluentWindow>())
        {
            window.UseThemeBrushes();
        }
    }

    private static ResourceDictionary CreateDictionary(ApplicationTheme theme)
    {
        var dark = theme == ApplicationTheme.Dark;
        return new ResourceDictionary
        {
            [BackgroundBrushKey] = CreateBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA)),
            [TextBrushKey] = CreateBrush(dark ? Colors.White : Color.FromRgb(0x1B, 0x1B, 0x1B)),
        };
    }

    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
