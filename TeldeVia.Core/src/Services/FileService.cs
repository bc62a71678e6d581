using System.Diagnostics;
using System.Globalization;

namespace TeldeVia.Core.Services;

/// <summary>Folder sizes and counts, deletion, and opening a folder in the system's file manager.</summary>
public class FileService : IFileService
{
    public string GetTotalSize(string directoryPath)
    {
        long bytes = new DirectoryInfo(directoryPath)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(f => f.Length);
        return (bytes / (1024d * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture);
    }

    public IEnumerable<string> GetReviewedFiles(string directoryPath) =>
        Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories);

    /// <summary>For example Reviewed/&lt;scan type&gt;/&lt;scan&gt;: the scans under a results folder; 0 when it is missing.</summary>
    public int GetSecondLevelSubdirectoriesCount(string directoryPath) =>
        Directory.Exists(directoryPath)
            ? Directory.EnumerateDirectories(directoryPath).Sum(d => Directory.EnumerateDirectories(d).Count())
            : 0;

    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

    /// <summary>Explorer on Windows, Finder on macOS, the desktop's default file manager elsewhere.</summary>
    public void OpenInExplorer(string path)
    {
        var program = OperatingSystem.IsWindows() ? "explorer.exe"
            : OperatingSystem.IsMacOS() ? "open"
            : "xdg-open";
        var startInfo = new ProcessStartInfo(program) { UseShellExecute = false };
        startInfo.ArgumentList.Add(path);
        using var _ = Process.Start(startInfo);
    }
}
