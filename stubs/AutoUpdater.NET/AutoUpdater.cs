// Stand-in for the AutoUpdater.NET package (AutoUpdaterDotNET), written from the calls of
// TeldeVia's WPF program, because the package is not served here.
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

/// <summary>
/// Checks an update feed: an XML document <c>&lt;item&gt;&lt;version/&gt;&lt;url/&gt;&lt;changelog/&gt;&lt;mandatory/&gt;&lt;/item&gt;</c>.
/// When its version is newer than the entry assembly's, the update is offered in a message box;
/// Yes opens the download URL through the shell.
/// </summary>
public static class AutoUpdater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly TimeSpan RemindLaterDelay = TimeSpan.FromDays(1);

    private static int _checking;

    /// <summary>Kept for the callers; this stand-in runs no installer, it opens the download URL.</summary>
    public static bool RunUpdateAsAdmin { get; set; } = true;

    /// <summary>Kept for the callers; this stand-in runs no installer, it opens the download URL.</summary>
    public static string? InstallationPath { get; set; }

    /// <summary>Kept for the callers; this stand-in downloads nothing but the feed.</summary>
    public static string? DownloadPath { get; set; }

    /// <summary>Where the skipped version and the remind-later time are kept; null keeps them nowhere.</summary>
    public static IPersistenceProvider? PersistenceProvider { get; set; }

    /// <summary>Offers to skip the version (the Cancel button) besides updating now or later.</summary>
    public static bool ShowSkipButton { get; set; } = true;

    /// <summary>
    /// Starts checking the feed at <paramref name="appCast" /> in the background and returns. A
    /// check that fails (network, feed format) shows nothing; a second start while one check
    /// runs is ignored.
    /// </summary>
    public static void Start(string appCast)
    {
        ArgumentException.ThrowIfNullOrEmpty(appCast);
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await CheckAsync(appCast);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Update check of {appCast} failed: {ex.Message}");
            }
            finally
            {
                Volatile.Write(ref _checking, 0);
            }
        });
    }

    private static async Task CheckAsync(string appCast)
    {
        var update = UpdateInfo.Parse(await Http.GetStringAsync(appCast));
        var installed = Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
        if (Normalize(update.Version) <= installed)
        {
            return;
        }

        var persistence = PersistenceProvider;
        if (!update.Mandatory && persistence is not null)
        {
            if (persistence.GetSkippedVersion() is { } skipped && Normalize(skipped) == Normalize(update.Version))
            {
                return;
            }

            if (persistence.GetRemindLater() is { } remindLaterAt && remindLaterAt > DateTime.Now)
            {
                return;
            }
        }

        switch (Ask(update, installed))
        {
            case MessageBoxResult.Yes:
            case MessageBoxResult.OK:
                persistence?.SetSkippedVersion(null);
                persistence?.SetRemindLater(null);
                Process.Start(new ProcessStartInfo(update.DownloadUrl) { UseShellExecute = true });
                break;
            case MessageBoxResult.No:
                persistence?.SetRemindLater(DateTime.Now + RemindLaterDelay);
                break;
            case MessageBoxResult.Cancel:
                persistence?.SetSkippedVersion(update.Version);
                break;
        }
    }

    private static MessageBoxResult Ask(UpdateInfo update, Version installed)
    {
        var product = Assembly.GetEntryAssembly()?.GetName().Name ?? "The application";
        var text = $"{product} {update.Version} is available; you have {installed}.";
        if (!string.IsNullOrEmpty(update.Changelog))
        {
            text += $"\n\nChanges: {update.Changelog}";
        }

        MessageBoxButton buttons;
        if (update.Mandatory)
        {
            text += "\n\nThis update is required. Press OK to download it.";
            buttons = MessageBoxButton.OK;
        }
        else if (ShowSkipButton)
        {
            text += "\n\nDownload it now? Yes: download now. No: remind me later. Cancel: skip this version.";
            buttons = MessageBoxButton.YesNoCancel;
        }
        else
        {
            text += "\n\nDownload it now? Yes: download now. No: remind me later.";
            buttons = MessageBoxButton.YesNo;
        }

        MessageBoxResult Show() => MessageBox.Show(text, "Update available", buttons, MessageBoxImage.Information);

        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null ? Show() : dispatcher.Invoke(Show);
    }

    // 1.2 and 1.2.0.0 are the same version.
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private sealed record UpdateInfo(Version Version, string DownloadUrl, string? Changelog, bool Mandatory)
    {
        public static UpdateInfo Parse(string xml)
        {
            var item = XDocument.Parse(xml).Root?.DescendantsAndSelf("item").FirstOrDefault()
                ?? throw new FormatException("The update feed has no <item> element.");
            var version = Version.Parse(Required(item, "version"));
            var url = Required(item, "url");
            var changelog = item.Element("changelog")?.Value.Trim();
            var mandatory = bool.TryParse(item.Element("mandatory")?.Value.Trim(), out var value) && value;
            return new UpdateInfo(version, url, changelog, mandatory);
        }

        private static string Required(XElement item, string name) =>
            item.Element(name)?.Value.Trim() is { Length: > 0 } value
                ? value
                : throw new FormatException($"The update feed has no <{name}> value.");
    }
}
