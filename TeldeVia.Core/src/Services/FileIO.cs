/*
 * Passes each IFileIO call straight to System.IO, so code using the interface can be given another
 * implementation.
 */
namespace TeldeVia.Core.Services;

/// <summary>The file system, as IFileIO.</summary>
public class FileIO : IFileIO
{
    /// <summary>
    /// GetFiles builds the whole array before returning, while EnumerateDirectories yields entries
    /// lazily.
    /// </summary>
    public IEnumerable<string> GetFiles(string path, string searchPattern, SearchOption searchOption) =>
        Directory.GetFiles(path, searchPattern, searchOption);

    /// <summary>
    /// Throws for a missing file rather than returning 0.
    /// </summary>
    public long GetFileLength(string filePath) => new FileInfo(filePath).Length;

    public string GetFileName(string filePath) => Path.GetFileName(filePath);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption) =>
        Directory.EnumerateDirectories(path, searchPattern, searchOption);

    public bool FileExists(string path) => File.Exists(path);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
}
