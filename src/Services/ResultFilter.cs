namespace DiskToolkit.Services;

/// <summary>How to filter the results in memory.</summary>
public class ResultFilter
{
    /// <summary>
    /// Unlike Text, Disk has no default and is null until set.
    /// </summary>
    public string? Disk { get; set; }
    public long MinimumSize { get; set; }
    public GroupStatusFilter Status { get; set; }
    public string Text { get; set; } = string.Empty;
}
