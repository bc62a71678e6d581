namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Build a response-file path that stays under a scan's working directory.
///
/// A candidate file name is reduced to its leaf file name and joined under the directory,
/// so no candidate can address anything above it.
/// </summary>
internal static class WritePathBuilder
{
    /// <summary>
    /// The file path for <paramref name="candidateFileName"/> inside <paramref name="workingDir"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The candidate has no leaf file name — empty, a bare separator, or otherwise unusable.
    /// </exception>
    internal static string SafeUnder(string workingDir, string candidateFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateFileName);

        // Collapse to the leaf: GetFileName drops every directory part of the input.
        var name = Path.GetFileName(candidateFileName);

        // A name that is still rooted is reduced to its own leaf once more.
        if (Path.IsPathRooted(name))
            name = Path.GetFileName(name);

        // A candidate such as "/" or "dir/" has no leaf after GetFileName, and it is refused here
        // rather than resolving to the directory itself.
        if (string.IsNullOrWhiteSpace(name) || name == "..")
            throw new ArgumentException("Candidate file name must resolve to a leaf file name.", nameof(candidateFileName));

        // The leaf has no directory part left, so the joined path stays directly inside the
        // working directory.
        return Path.Join(workingDir, name);
    }
}
