using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Security;
using Serilog;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Identifies a scan in user-visible log rows without carrying its folder path.
/// </summary>
public sealed record UserVisibleScan(string Module, string ScanId, string? Target = null)
{
    public string Module { get; init; } = Module;
    public string ScanId { get; init; } = ScanId;
    public string? Target { get; init; } = Target;
}
public static partial class UserVisibleLog
{
    /// <summary>
    /// Read and written with Volatile so event writers on any thread see the latest screen without
    /// a lock.
    /// </summary>
    private static string _currentScreen = string.Empty;


    /// <summary>Shared sentence bound to one outcome-structured event per dialog.</summary>
    public const string MessageTemplate = "User saw {UiKind} on {UiScreen}: {UiTitle} {UiText}";

    public const string KindProperty = "UiKind";
    public const string ScreenProperty = "UiScreen";
    public const string TitleProperty = "UiTitle";
    public const string TextProperty = "UiText";
    public const string SeverityProperty = "UiSeverity";
    public const string ButtonsProperty = "UiButtons";
    public const string ChoiceProperty = "UiChoice";
    public const string ScanModuleProperty = "ScanModule";
    public const string ScanIdProperty = "ScanId";
    public const string ScanTargetProperty = "ScanTarget";
    public const string ScanOutcomeProperty = "ScanOutcome";
    public const string ScanDurationSecondsProperty = "ScanDurationSeconds";

    public const string Dialog = "dialog";
    public const string Notice = "notice";
    public const string Validation = "validation";
    public const string Status = "status";
    public const string Navigation = "navigation";
    public const string Outcome = "outcome";

    // The activity-line vocabulary. These identify the
    // outcome-structured event; the prose remains the shared template.
    public const string ScanStarted = "Scan started";
    public const string ScanFinished = "Scan finished";
    public const string ReviewApproved = "Review approved";
    public const string ReviewNotApproved = "Review not approved";
    public const string UploadStarted = "Upload started";
    public const string UploadFinished = "Upload finished";

    /// <summary>Longest cleaned text kept before it is cut and marked with an ellipsis.</summary>
    public const int MaxTextLength = 2000;

    /// <summary>The screen that last navigated; stamped on every event.</summary>
    public static string CurrentScreen => Volatile.Read(in _currentScreen);

    /// <summary>Call on every view switch.</summary>
    public static void Navigated(string screen)
    {
        // Null becomes empty so CurrentScreen never returns null; the navigation event itself
        // still carries the raw screen name as its title.
        Volatile.Write(ref _currentScreen, screen ?? string.Empty);
        Write(Navigation, screen, null);
    }

    /// <summary>The same event named as a notice's source, message and body.</summary>
    public static bool Write(string source, string? message, string? body, string? severity) =>
        Write(source, message, body, severity, buttons: null);

    /// <summary>Writes one user-visible event with its context properties; never throws except on out of memory. False when it could not be written.</summary>
    public static bool Write(
        string kind,
        string? title,
        string? text = null,
        string? severity = null,
        string? buttons = null,
        string? choice = null,
        UserVisibleScan? scan = null,
        string? outcome = null,
        TimeSpan? duration = null)
    {
        try
        {
            // Every context property is always set, with empty strings for absent values, so each
            // event has the same property set.
            Serilog.Log.Logger
                .ForContext(SeverityProperty, severity ?? string.Empty)
                .ForContext(ButtonsProperty, buttons ?? string.Empty)
                .ForContext(ChoiceProperty, choice ?? string.Empty)
                .ForContext(ScanModuleProperty, scan?.Module ?? string.Empty)
                .ForContext(ScanIdProperty, scan?.ScanId ?? string.Empty)
                .ForContext(ScanTargetProperty, Clean(scan?.Target))
                .ForContext(ScanOutcomeProperty, outcome ?? string.Empty)
                .ForContext(ScanDurationSecondsProperty, duration is { } since
                    ? Math.Round(since.TotalSeconds, 1).ToString(CultureInfo.InvariantCulture)
                    : string.Empty)
                .Information(MessageTemplate, kind, CurrentScreen, Clean(title), Clean(text));
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// The scan's module folder (when its parent is one) plus a hash of the scan folder's name.
    /// The scan path itself is never part of the identity.
    /// </summary>
    public static UserVisibleScan ForScanFolder(string scanFolderPath)
    {
        var folder = Path.TrimEndingDirectorySeparator(scanFolderPath ?? string.Empty);
        // The parent folder counts as the module only when its name passes IsModuleFolderName; for
        // a stage root or an underscored name the module is empty.
        var module = Path.GetFileName(Path.GetDirectoryName(folder)) ?? string.Empty;
        return ScanFromNames(IsModuleFolderName(module) ? module : string.Empty, Path.GetFileName(folder));
    }

    /// <summary>
    /// Every per-scan folder under a root, either nested in a module folder or
    /// lying directly beneath the root.
    /// </summary>
    public static IReadOnlyList<UserVisibleScan> ScanFoldersUnder(string root)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return Array.Empty<UserVisibleScan>();
            }

            var scans = new List<UserVisibleScan>();
            // Ordinal ordering gives the same list order on every file system and culture.
            foreach (var directory in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileName(directory);
                // A folder that is not a module name is itself treated as a scan folder directly
                // under the root.
                if (!IsModuleFolderName(name))
                {
                    scans.Add(ScanFromNames(string.Empty, name));
                    continue;
                }

                scans.AddRange(Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal)
                    .Select(scan => ScanFromNames(name, Path.GetFileName(scan))));
            }

            return scans;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<UserVisibleScan>();
        }
    }

    /// <summary>
    /// The scans in a folder: everything under it when it is a Collected or Reviewed
    /// root, its scan folders when it is a module folder, itself when it is a
    /// scan folder.
    /// </summary>
    public static IReadOnlyList<UserVisibleScan> ScansIn(string folderPath)
    {
        var folder = Path.TrimEndingDirectorySeparator(folderPath ?? string.Empty);
        var name = Path.GetFileName(folder);
        if (name.Equals("Collected", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Reviewed", StringComparison.OrdinalIgnoreCase))
        {
            return ScanFoldersUnder(folder);
        }

        // Any other folder name is taken to be a single scan folder.
        if (!IsModuleFolderName(name))
        {
            return new[] { ForScanFolder(folder) };
        }

        try
        {
            return Directory.Exists(folder)
                ? Directory.EnumerateDirectories(folder).Order(StringComparer.Ordinal)
                    .Select(scan => ScanFromNames(name, Path.GetFileName(scan))).ToArray()
                : Array.Empty<UserVisibleScan>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<UserVisibleScan>();
        }
    }

    /// <summary>A module folder name is non-empty, has no "_" and is none of the stage roots.</summary>
    private static bool IsModuleFolderName(string name) =>
        name.Length > 0 && !name.Contains('_', StringComparison.Ordinal)
        && !name.Equals("Collected", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("Reviewed", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("Uploaded", StringComparison.OrdinalIgnoreCase);

    /// <summary>The per-scan identity: a hash of the scan folder's name, no path word.</summary>
    private static UserVisibleScan ScanFromNames(string module, string scanFolderName)
    {
        // The same folder name always gives the same ID, so events about one scan can be joined
        // without logging the name.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(scanFolderName));
        // Keeps the first 12 hex digits (48 bits) in lower case, giving IDs like "folder-" plus
        // twelve characters.
        return new UserVisibleScan(module, "folder-" + Convert.ToHexString(hash)[..12].ToLowerInvariant());
    }

    /// <summary>
    /// 0..10 for status text carrying a percentage (values above 100 count as 100).
    /// Deciles keep the band identical for a while so repeated status lines can be
    /// merged, while every 10% still reads as movement; a line without
    /// a percentage yields null.
    /// </summary>
    public static int? ProgressBand(string? text)
    {
        // Only the first percentage in the text is used.
        var match = text == null ? Match.Empty : Percent().Match(text);
        return match.Success && int.TryParse(
            match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var percent)
            ? Math.Min(percent, 100) / 10
            : null;
    }

    /// <summary>
    /// Redact sensitive data, mask embedded licence keys, then shorten every filesystem path
    /// segment longer than four characters to its first four characters plus "..", and every
    /// *.wool filename to its first four characters plus "...wool".
    /// </summary>
    internal static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Redaction and key masking run before path shortening, so secrets are matched against the
        // full untouched text.
        var cleaned = LicenseKeyHelper.MaskEmbeddedKeys(SensitiveDataRedactor.Redact(text.Trim())) ?? string.Empty;

        // Quoted paths go first, so a path with spaces inside quotes is shortened whole before the
        // unquoted patterns split it at quotes.
        cleaned = QuotedPath().Replace(cleaned, match =>
            match.Groups["q"].Value + ShortenAny(match.Groups["p"].Value) + match.Groups["q"].Value);
        cleaned = WindowsPath().Replace(cleaned, match => ShortenSegments(match.Value, '\\'));
        cleaned = PosixPath().Replace(cleaned, match => ShortenSegments(match.Value, '/'));
        // Runs after the absolute patterns; its lookbehind skips text already shortened to
        // "abcd..\".
        cleaned = RelativePath().Replace(cleaned, match => ShortenSegments(match.Value, '\\'));
        // Example: "projectbackup.wool" becomes "proj...wool".
        cleaned = WoolPackageName().Replace(
            cleaned, match => match.Value[..4] + "...wool");

        // Example: 2500 cleaned characters become the first 2000 plus one ellipsis character.
        return cleaned.Length <= MaxTextLength ? cleaned : cleaned[..MaxTextLength] + "…";
    }

    /// <summary>
    /// Leading "/" means POSIX; everything else is split on backslashes.
    /// </summary>
    private static string ShortenAny(string path) =>
        ShortenSegments(path, path.StartsWith('/') ? '/' : '\\');

    private static string ShortenSegments(string path, char separator) =>
        string.Join(separator, path.Split(separator)
            .Select(segment =>
                // Segments of four characters or fewer stay whole.
                segment.Length > 4 && !(segment.Length == 2 && segment[1] == ':')
                    ? segment[..4] + ".."
                    : segment));

    /// <summary>A path inside quotes; it is Windows (drive or UNC) or POSIX-shaped.</summary>
    [GeneratedRegex("""(?<q>["'])(?<p>(?:[A-Za-z]:\\|\\\\|/)[^"'\r\n]*)\k<q>""", RegexOptions.CultureInvariant)]
    private static partial Regex QuotedPath();

    /// <summary>
    /// Absolute Windows path (drive or UNC), space-tolerant: the component run excludes the
    /// separator, so a run IS a segment and stops at a sentence-final "." or ",". Line breaks
    /// stop the match, so a multi-line listing is shortened line by line.
    /// </summary>
    [GeneratedRegex("""(?:\b[A-Za-z]:\\|\\\\)(?:[^\\\r\n"'<>|]*\\)*(?:[^\\\r\n"'<>|.,;!?]|[.,;!?](?=\S))*""", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPath();

    /// <summary>
    /// Relative Windows path (no drive, e.g. scratch\tools\java),
    /// which WindowsPath can't start at: its leader must not be part of a longer path or URL, and
    /// a single segment is not a path.
    /// </summary>
    [GeneratedRegex("""(?<![\w:\\/.$-])[\w.$-]+\\(?:[^\\\r\n"'<>|]*\\)*(?:[^\\\r\n"'<>|.,;!?]|[.,;!?](?=\S))*""", RegexOptions.CultureInvariant)]
    private static partial Regex RelativePath();

    /// <summary>POSIX absolute path (/etc/foo.conf); "a/b" and URLs (after a colon) are not paths.</summary>
    [GeneratedRegex("""(?<![\w:/.\\])/(?=[^\s/])(?:[^/\r\n"'<>|]*/)*(?:[^/\r\n"'<>|.,;!?]|[.,;!?](?=\S))*""", RegexOptions.CultureInvariant)]
    private static partial Regex PosixPath();

    /// <summary>A *.wool package file name of at least five characters before the extension, not inside a longer name or path.</summary>
    [GeneratedRegex("""(?<![\w.\\/*-])[\w*-][\w.*-]{4,}\.wool\b""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WoolPackageName();

    /// <summary>A percentage such as "93%" or "93 %".</summary>
    [GeneratedRegex(@"(\d{1,3})\s?%", RegexOptions.CultureInvariant)]
    private static partial Regex Percent();
}
