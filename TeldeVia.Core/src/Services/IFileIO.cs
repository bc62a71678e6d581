/*
 * File-system operations behind one interface: enumerating files and directories with a pattern
 * and depth, existence checks, file length and name, whole-file text read and write, and directory
 * creation.
 */
namespace TeldeVia.Core.Services;

public interface IFileIO
{
    IEnumerable<string> GetFiles(string path, string searchPattern, SearchOption searchOption);
    long GetFileLength(string filePath);
    string GetFileName(string filePath);
    bool DirectoryExists(string path);
    IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption);
    bool FileExists(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
    void CreateDirectory(string path);
}
