namespace DiskToolkit.Models;

/// <summary>How files of different locations are paired; saved by name in reports.</summary>
public enum VersionMatchMode
{
    RelativePath,
    FileName
}

/// <summary>The options of the Compare versions tab (kept in the settings as Versions).</summary>
public class VersionCompareOptions
{
    public VersionMatchMode MatchMode { get; set; } = VersionMatchMode.RelativePath;
    public bool UseChecksum { get; set; } = true;
    public int TimeToleranceSeconds { get; set; } = 2;
    public bool IgnoreOneHourShift { get; set; } = true;
    public bool DetectMoved { get; set; }
    /// <summary>In bytes; the tab shows it in KB.</summary>
    public long MinimumFileSize { get; set; }
    public List<string>? ExcludedPatterns { get; set; }
    public bool IncludeIdentical { get; set; }
    public bool AlsoWriteCsv { get; set; } = true;
    public bool AlsoWriteHtml { get; set; } = true;
    public string OutputFile { get; set; } = string.Empty;
}
