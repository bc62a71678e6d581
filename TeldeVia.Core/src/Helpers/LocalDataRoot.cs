/*
 * Enums for the presence of the local data root and for the outcomes of deleting it, plus bare
 * folder names (not paths) used under that root.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace TeldeVia.Core.Helpers;

public enum LocalDataRootState
{
    Missing,
    Present,
    Inaccessible,
}

public enum LocalDataRootDeletionStatus
{
    Deleted,
    AlreadyAbsent,
    UnsafePath,
    Incomplete,
}

public static class PathConstants
{
    // The shared root is exclusively owned by TeldeVia. It must never contain important user data.
    public const string RootFolderName = "TeldeVia";

    public const string CollectFolderName = "Collect";
    public const string CollectedFolderName = "Collected";
    public const string ReviewedFolderName = "Reviewed";
    public const string UploadedFolderName = "Uploaded";
    public const string PrivateFolderName = "Private";
    public const string LogsFolderName = "Logs";
    /// <summary>
    /// This is "Review", distinct from ReviewedFolderName "Reviewed"; the two differ only by a
    /// suffix, so swapping them targets another folder.
    /// </summary>
    public const string ReviewTrimFolderName = "Review";
}
