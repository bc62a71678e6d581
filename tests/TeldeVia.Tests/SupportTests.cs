/*
 * Checks the exit-time local data deletion. IsSafeToDelete refuses an ordinary folder, a drive
 * root and the bare root folder name, and Delete then reports UnsafePath and keeps the files. A
 * scratch folder named like the data root is deleted with all its content. After that, its state
 * reads Missing and a second Delete returns AlreadyAbsent.
 */
using TeldeVia.Core.Helpers;

namespace TeldeVia.Tests;

/// <summary>"Delete all local data" on exit, through LocalDataRootDeletion as App.OnExit calls it.</summary>
public class SupportTests
{
    [Fact]
    public void AnUnsafeRootIsRefusedAndKept()
    {
        var folder = TestDataRoot.NewFolder("UserData");
        var file = Path.Combine(folder, "keep.txt");
        File.WriteAllText(file, "user data");

        Assert.False(LocalDataRootDeletion.IsSafeToDelete(folder));
        Assert.False(LocalDataRootDeletion.IsSafeToDelete(Path.GetPathRoot(folder)));
        // A bare relative name is refused even though it is the root folder's own name.
        Assert.False(LocalDataRootDeletion.IsSafeToDelete(PathConstants.RootFolderName));
        Assert.Equal(LocalDataRootDeletionStatus.UnsafePath, LocalDataRootDeletion.Delete(folder));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void ASafeRootIsDeletedWithEverythingInIt()
    {
        // The folder's last segment is the data root's name, which makes it eligible for deletion.
        var root = TestDataRoot.NewFolder(PathConstants.RootFolderName);
        var scan = Directory.CreateDirectory(Path.Combine(root, PathConstants.ReviewedFolderName, "VMware", "scan1")).FullName;
        File.WriteAllText(Path.Combine(scan, "result.json"), "{}");
        Assert.Equal(LocalDataRootState.Present, LocalDataRootDeletion.GetRootState(root));

        Assert.Equal(LocalDataRootDeletionStatus.Deleted, LocalDataRootDeletion.Delete(root));

        Assert.False(Directory.Exists(root));
        Assert.Equal(LocalDataRootState.Missing, LocalDataRootDeletion.GetRootState(root));
        // Deleting again does not fail; it reports that the folder is already gone.
        Assert.Equal(LocalDataRootDeletionStatus.AlreadyAbsent, LocalDataRootDeletion.Delete(root));
    }
}
