namespace TeldeVia.Core.Services.Contracts;

/// <summary>
/// Platform-neutral file dialog operations.
/// </summary>
public interface IFileDialogService
{
    /// <summary>
    /// Shows a save-file dialog and returns the selected file path.
    /// </summary>
    /// <param name="defaultFileName">Suggested file name.</param>
    /// <param name="defaultExtension">Default extension.</param>
    /// <param name="filter">File type filter.</param>
    /// <returns>Selected file path.</returns>
    ValueTask<string?> ShowSaveFileDialogAsync(string defaultFileName, string defaultExtension, string filter);
}
