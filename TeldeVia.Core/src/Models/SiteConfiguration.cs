/*
 * Holds the site and project picklists and the last-used choices as an immutable record.
 * WithUpdatedLists returns a merged, sorted copy, and the index properties turn the last choices
 * into list positions for selection.
 */
namespace TeldeVia.Core.Models;

// Immutable configuration for UI picklists and last-used defaults (no side effects here)
public record SiteConfiguration(
    IReadOnlyList<string> SiteNames,
    IReadOnlyList<string> ProjectNames,
    string? LastSite,
    string? LastProject
)
{
    /// <summary>
    /// Both lists are empty and both last choices are null, so both index properties return 0.
    /// </summary>
    public static SiteConfiguration Empty => new(
        SiteNames: Array.Empty<string>(),
        ProjectNames: Array.Empty<string>(),
        LastSite: null,
        LastProject: null
    );
    // Indices for UI selection; unknown values fall back to 0.

    public int LastSiteIndex => !string.IsNullOrEmpty(LastSite) ? Math.Max(0, IndexOfIgnoreCase(SiteNames, LastSite)) : 0;

    /// <summary>
    /// Example: if LastProject is "x" and "x" is not in ProjectNames, IndexOfIgnoreCase returns -1
    /// and Math.Max raises it to 0, the same result as a null or empty choice.
    /// </summary>
    public int LastProjectIndex => !string.IsNullOrEmpty(LastProject) ? Math.Max(0, IndexOfIgnoreCase(ProjectNames, LastProject)) : 0;

    // Produce a new configuration with the provided values considered "latest" (does not persist)
    public SiteConfiguration WithUpdatedLists(string newSiteName, string newProjectName)
    {
        var sites = SiteNames.ToList();
        var projects = ProjectNames.ToList();

        // A name is added only if it is not blank and not already present under a case-insensitive
        // match, so "ALPHA" is skipped when "Alpha" exists. LastSite and LastProject are carried
        // over unchanged.
        if (!string.IsNullOrWhiteSpace(newSiteName) && !sites.Any(s => string.Equals(s, newSiteName, StringComparison.OrdinalIgnoreCase)))
            sites.Add(newSiteName);

        if (!string.IsNullOrWhiteSpace(newProjectName) && !projects.Any(p => string.Equals(p, newProjectName, StringComparison.OrdinalIgnoreCase)))
            projects.Add(newProjectName);

        sites.Sort(StringComparer.OrdinalIgnoreCase);
        projects.Sort(StringComparer.OrdinalIgnoreCase);

        return this with { SiteNames = sites, ProjectNames = projects };
    }

    private static int IndexOfIgnoreCase(IReadOnlyList<string> list, string value)
    {
        for (var i = 0; i < list.Count; i++)
            if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
