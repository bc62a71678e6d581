namespace TeldeVia.Core.Scanning;

public enum ScanMode
{
    Balanced,
    Robust,
    Turbo
}

/// <summary>Filters reparse points during enumeration. Junctions/symlinks cause cycles and slow steady-state scans.</summary>
public enum ReparseScope
{
    /// <summary>
    /// None filters nothing. Local and All widen what is skipped to avoid junction and symlink
    /// cycles.
    /// </summary>
    None,
    Local,
    All,
    DfsOnly
}
