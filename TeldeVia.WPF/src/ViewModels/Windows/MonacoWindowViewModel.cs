/*
 * Shows one script, read-only, in an editor page hosted by WebView2 and keeps the page's colours
 * matched to the application theme. SetWebView subscribes to navigation completion and then starts
 * the load: it creates a WebView2 environment whose profile lives under the data root, reads the
 * embedded page and navigates to it as a string. When navigation succeeds, the page is marked
 * loaded, showScript receives the script and the language name, and the current theme is applied.
 * Theme messages that arrive before the page has loaded are dropped by ApplyThemeAsync; the theme
 * applied after loading covers them.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TeldeVia.Core.Helpers;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.Models.Monaco;
using Wpf.Ui.Appearance;

namespace TeldeVia.WPF.ViewModels.Windows;

/// <summary>
/// Shows one script in the editor page (the embedded resource TeldeVia.WPF.Monaco.index.html)
/// inside the window's WebView2, following the application's light or dark theme.
/// </summary>
public partial class MonacoWindowViewModel : ObservableObject
{
    private const string EditorPageResourceName = "TeldeVia.WPF.Monaco.index.html";

    private WebView2? _webView;
    private bool _pageLoaded;

    public MonacoLanguage Language { get; }

    public string Script { get; }

    public MonacoWindowViewModel(IMessenger messenger, MonacoLanguage language, string script)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        Language = language;
        Script = script ?? string.Empty;
        messenger.Register<ThemeChangedMessage>(this, (_, message) => _ = ApplyThemeAsync(message.Theme == nameof(ApplicationTheme.Dark)));
    }

    public void SetWebView(WebView2 webView)
    {
        _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        // The handler is attached before the load starts so that the completion of the first
        // navigation is never missed.
        _webView.NavigationCompleted += OnNavigationCompleted;
        _ = LoadEditorAsync();
    }

    private async Task LoadEditorAsync()
    {
        // The browser's profile is kept under the data root, which is writable wherever the
        // program is installed.
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(ApplicationPaths.BaseDataPath, "WebView2"));
        await _webView!.EnsureCoreWebView2Async(environment);

        using var stream = typeof(MonacoWindowViewModel).Assembly.GetManifestResourceStream(EditorPageResourceName)
            ?? throw new FileNotFoundException($"Embedded editor page '{EditorPageResourceName}' was not found.", EditorPageResourceName);
        using var reader = new StreamReader(stream);
        _webView.NavigateToString(await reader.ReadToEndAsync());
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess || _webView is null)
        {
            return;
        }

        _pageLoaded = true;
        await _webView.ExecuteScriptAsync(
            $"showScript({JsonSerializer.Serialize(Script)}, {JsonSerializer.Serialize(Language.ToString().ToLowerInvariant())})");
        await ApplyThemeAsync(ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark);
    }

    private async Task ApplyThemeAsync(bool dark)
    {
        if (_pageLoaded && _webView is not null)
        {
            await _webView.ExecuteScriptAsync($"setTheme({(dark ? "true" : "false")})");
        }
    }
}
