namespace DiskToolkit.Services;

/// <summary>The auto-mark rules of the results window (ResultService.Rules lists them with their labels).</summary>
public enum MarkRule
{
    /// <summary>In groups with a copy on disk [X]: mark every copy not on it, unmark the ones on it.</summary>
    MarkKeepingDisk,
    UnmarkDisk,
    MarkPathContains,
    /// <summary>Mark every copy but the newest (last modified) one.</summary>
    MarkKeepingNewest,
    /// <summary>Mark every copy but the oldest (last modified) one.</summary>
    MarkKeepingOldest,
    Unmark
}
