using System.Text;

namespace TeldeVia.Core.Services;

/// <summary>
/// Every candidate directory tried for one native library and how each attempt ended. Paths are
/// shown with the user profile masked, so the report can be logged as it is.
/// </summary>
internal sealed class NativeLibraryLoadReport
{
    private const string ProfileMask = "%USERPROFILE%";

    private readonly object _sync = new();
    private readonly List<string> _attempts = new();

    public NativeLibraryLoadReport(string fileName, string expectedSha256)
    {
        FileName = fileName;
        ExpectedSha256 = expectedSha256;
    }

    public string FileName { get; }

    public string ExpectedSha256 { get; }

    public bool IsLoaded { get; private set; }

    /// <summary>The label of the candidate the library was loaded from.</summary>
    public string? LoadedFrom { get; private set; }

    /// <summary>The masked path of the loaded file.</summary>
    public string? LoadedPath { get; private set; }

    public string AttemptsSummary
    {
        get
        {
            lock (_sync)
                return _attempts.Count == 0 ? "none" : string.Join("; ", _attempts);
        }
    }

    public void Add(NativeLibraryCandidate candidate, NativeLibraryLoadOutcome outcome, int? win32Error, string? detail = null)
    {
        var text = new StringBuilder()
            .Append(candidate.Label).Append(" (").Append(MaskUserProfile(candidate.Directory)).Append("): ")
            .Append(outcome);
        if (win32Error is { } error)
        {
            text.Append(" win32=").Append(error);
        }
        if (!string.IsNullOrEmpty(detail))
        {
            text.Append(" - ").Append(MaskUserProfileText(detail));
        }

        lock (_sync)
            _attempts.Add(text.ToString());
    }

    public void MarkLoaded(NativeLibraryCandidate candidate, string path)
    {
        lock (_sync)
        {
            IsLoaded = true;
            LoadedFrom = candidate.Label;
            LoadedPath = MaskUserProfile(path);
        }
    }

    public string CreateFailureMessage() =>
        $"{FileName} could not be loaded from any candidate directory. Attempts: {AttemptsSummary}";

    /// <summary>Replaces the user-profile folder at the start of a path with a placeholder.</summary>
    public static string? MaskUserProfile(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        var profile = UserProfile;
        return profile.Length > 0 && path.StartsWith(profile, StringComparison.OrdinalIgnoreCase)
            ? ProfileMask + path[profile.Length..]
            : path;
    }

    /// <summary>Replaces the user-profile folder wherever it occurs in free text.</summary>
    public static string? MaskUserProfileText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var profile = UserProfile;
        return profile.Length > 0 ? text.Replace(profile, ProfileMask, StringComparison.OrdinalIgnoreCase) : text;
    }

    private static string UserProfile =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/');
}
