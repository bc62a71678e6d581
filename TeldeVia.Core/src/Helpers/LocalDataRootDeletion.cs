namespace TeldeVia.Core.Helpers;

/// <summary>
/// Deletes the local data root when the user asks for it on exit. Only a folder that is the
/// program's own root (named PathConstants.RootFolderName, never a drive root) may be deleted.
/// </summary>
public static class LocalDataRootDeletion
{
    public static bool IsSafeToDelete(string? dataRoot)
    {
        if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathFullyQualified(dataRoot))
        {
            return false;
        }

        // A drive root has no folder name, so it never passes.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        return string.Equals(Path.GetFileName(fullPath), PathConstants.RootFolderName, StringComparison.OrdinalIgnoreCase);
    }

    public static LocalDataRootState GetRootState(string dataRoot)
    {
        if (!Directory.Exists(dataRoot))
        {
            return LocalDataRootState.Missing;
        }

        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(dataRoot).GetEnumerator();
            entries.MoveNext();
            return LocalDataRootState.Present;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return LocalDataRootState.Inaccessible;
        }
    }

    public static LocalDataRootDeletionStatus Delete(string dataRoot)
    {
        if (!IsSafeToDelete(dataRoot))
        {
            return LocalDataRootDeletionStatus.UnsafePath;
        }

        if (!Directory.Exists(dataRoot))
        {
            return LocalDataRootDeletionStatus.AlreadyAbsent;
        }

        try
        {
            Directory.Delete(dataRoot, recursive: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return LocalDataRootDeletionStatus.Incomplete;
        }

        return Directory.Exists(dataRoot) ? LocalDataRootDeletionStatus.Incomplete : LocalDataRootDeletionStatus.Deleted;
    }
}
