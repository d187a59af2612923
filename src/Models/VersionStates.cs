namespace DiskToolkit.Models;

/// <summary>The verdict of one file (one row) across all locations.</summary>
public enum VersionRowStatus
{
    /// <summary>The same version on every location.</summary>
    Identical,
    /// <summary>Not on every location (but on more than one).</summary>
    Missing,
    /// <summary>On one location only.</summary>
    OnlyOne,
    /// <summary>Dated differences: some copies are newer or older than the reference.</summary>
    Differs,
    /// <summary>Different content with the same (or an unknown) date.</summary>
    Conflict,
    /// <summary>No verdict (a row without one is left out of the automatic choices).</summary>
    None,
    /// <summary>Anything else: shown in the neutral colour.</summary>
    Other
}

/// <summary>The state of one location's copy of a file, compared with the reference copy.</summary>
public enum CopyState
{
    Missing,
    /// <summary>Not at this path, but the same content exists elsewhere on this location (moved).</summary>
    Elsewhere,
    Identical,
    /// <summary>The newest copy (no reference location chosen).</summary>
    Newest,
    /// <summary>The copy of the chosen reference location.</summary>
    Reference,
    Newer,
    Older,
    /// <summary>Different content with the same date: a conflict.</summary>
    Different
}

/// <summary>How one location reads for a whole folder (the first matching state wins).</summary>
public enum FolderCellState
{
    Absent,
    Conflict,
    Older,
    Incomplete,
    Newer,
    Newest,
    Identical
}
