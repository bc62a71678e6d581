using System.Text;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Shortens a filesystem path for logs: each separator-bounded section longer
/// than four characters is cut to its first four characters.
/// </summary>
public static class LogPath
{
    private const int KeptCharacters = 4;
    private const string Elision = "..";

    public static string Shorten(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            // Null becomes empty, and an empty path is returned as is.
            return path ?? string.Empty;
        }

        StringBuilder builder = new(path.Length);
        int sectionStart = 0;
        // The loop runs one step past the end so the last section is flushed like the others.
        for (int index = 0; index <= path.Length; index++)
        {
            bool atBoundaryOrEnd = index >= path.Length
                || path[index] == '\\'
                || path[index] == '/';
            if (!atBoundaryOrEnd)
            {
                continue;
            }

            // Example: "C:\Users\data" gives "C:\User..\data". An empty section between doubled
            // separators has length zero and is copied unchanged.
            int sectionLength = index - sectionStart;
            if (sectionLength <= KeptCharacters)
            {
                builder.Append(path, sectionStart, sectionLength);
            }
            else
            {
                // Elided sections keep their first characters; repeated
                // separators are preserved for UNC paths.
                builder.Append(path, sectionStart, KeptCharacters).Append(Elision);
            }

            if (index < path.Length)
            {
                builder.Append(path[index]);
            }

            sectionStart = index + 1;
        }

        return builder.ToString();
    }
}
