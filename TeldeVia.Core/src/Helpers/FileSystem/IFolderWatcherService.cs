using TeldeVia.Core.Models.DataReview;
namespace TeldeVia.Core.Helpers.FileSystem;

/// <summary>
/// Abstraction for folder watching and reviewed folder logic.
/// </summary>
public interface IFolderWatcherService : IDisposable
{
    /// <summary>
    /// Gets reviewed folders from the specified root path.
    /// </summary>
    /// <param name="rootPath">The root path to search for reviewed folders.</param>
    /// <returns>A collection of reviewed folders.</returns>
    Task<IEnumerable<ReviewedFolder>> GetReviewedFoldersAsync(string rootPath);

    /// <summary>
    /// Gets or sets the event handler for when the folder structure changes.
    /// </summary>
    event EventHandler? FolderChanged;

    /// <summary>
    /// Temporarily disables folder watching (e.g., during upload operations to prevent file lock interference).
    /// </summary>
    void PauseWatching();

    /// <summary>
    /// Re-enables folder watching after it was paused.
    /// </summary>
    void ResumeWatching();
}
