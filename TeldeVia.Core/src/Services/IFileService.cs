using System.Collections.Generic;

namespace TeldeVia.Core.Services;

public interface IFileService
{
    /// <summary>
    /// Gets the total size of the directory in GB.
    /// </summary>
    /// <param name="directoryPath">The path to the directory.</param>
    /// <returns>The total size in GB formatted as a string.</returns>
    string GetTotalSize(string directoryPath);

    /// <summary>
    /// Retrieves the paths of the reviewed files in the specified directory.
    /// </summary>
    /// <param name="directoryPath">The path to the directory containing the files.</param>
    /// <returns>An enumerable collection of strings representing the paths of the reviewed files.</returns>
    IEnumerable<string> GetReviewedFiles(string directoryPath);

    /// <summary>
    /// Gets the number of second-level subdirectories in the specified directory.
    /// </summary>
    /// <param name="directoryPath">The path to the directory.</param>
    /// <returns>The number of second-level subdirectories.</returns>
    int GetSecondLevelSubdirectoriesCount(string directoryPath);

    /// <summary>
    /// Deletes a directory and its subdirectories.
    /// </summary>
    /// <param name="path">The path of the directory to be deleted.</param>
    /// <param name="recursive">True to delete subdirectories and files; otherwise, false.</param>
    void DeleteDirectory(string path, bool recursive);

    /// <summary>Opens the specified path in Windows Explorer.</summary>
    /// <param name="path">The path to open.</param>
    void OpenInExplorer(string path);
}
