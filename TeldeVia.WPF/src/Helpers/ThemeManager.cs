/*
 * Toggles the app between light and dark themes with a Mica backdrop, then announces the result
 * twice: a ThemeChangedMessage holding the theme name on the supplied messenger, and the static
 * OnThemeChanged event with the theme, its pack icon URI and a logo color.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.Core.Services;
using TeldeVia.WPF.Messages;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TeldeVia.WPF.Helpers;

public static class ThemeManager
{
    public static event Action<ApplicationTheme, string, string>? OnThemeChanged;

    public static void ToggleTheme(IMessenger messenger, IScanManager scanManager)
    {
        ApplicationTheme theme = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Light ? ApplicationTheme.Dark : ApplicationTheme.Light;
        ApplicationThemeManager.Apply(theme, WindowBackdropType.Mica, true);

        var themeMessage = new ThemeChangedMessage
        {
            Theme = theme.ToString()
        };
        messenger.Send(themeMessage);

        var lightColor = "#FF262626";
        var darkColor = "White";
        var activeColor = "Green";
        var logoColorCode = theme == ApplicationTheme.Light ? lightColor : darkColor;
        // A running scan overrides the theme color, so with one scan ongoing on the dark theme the
        // logo is Green, not White.
        var logoColor = scanManager.OngoingScansCount > 0 ? activeColor : logoColorCode;
        OnThemeChanged?.Invoke(theme, GetApplicationIcon(theme), logoColor);
    }

    public static string GetApplicationIcon(ApplicationTheme theme)
    {
        return theme == ApplicationTheme.Light
            ? "pack://application:,,,/purelight.ico"
            : "pack://application:,,,/puredark.ico";
    }
}
