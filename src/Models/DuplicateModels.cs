using System.Text.Json.Serialization;

namespace DiskToolkit.Models;

/// <summary>The criteria and options of one duplicate search (the Find duplicates tab).</summary>
public class DuplicateSearchOptions
{
    public bool MatchName { get; set; }
    public bool MatchSize { get; set; }
    public bool MatchCreationDate { get; set; }
    public bool MatchLastModified { get; set; }
    public bool MatchChecksum { get; set; }
    /// <summary>Keep only groups whose copies lie on two or more disks.</summary>
    public bool OnlyAcrossDisks { get; set; }
    public bool WriteCsv { get; set; }
    /// <summary>In bytes; the tab shows it in KB.</summary>
    public long MinimumSize { get; set; }
    public string ReportPath { get; set; } = string.Empty;
}

/// <summary>A duplicates report as CompareService writes it and ResultService reads it back.</summary>
public class DuplicateReport
{
    /// <summary>Where the report was read from; set by the loader, not stored in the file.</summary>
    [JsonIgnore]
    public string FilePath { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public List<string> Criteria { get; set; } = new();
    public long TotalWastedBytes { get; set; }
    public List<DuplicateGroup> Duplicates { get; set; } = new();
}

/// <summary>Files that match on every chosen criterion.</summary>
public class DuplicateGroup
{
    /// <summary>The size every copy shares; null when the sizes differ or are unknown.</summary>
    public long? FileSize { get; set; }
    /// <summary>Bytes freed by keeping only the largest copy; null when no size is known.</summary>
    public long? WastedBytes { get; set; }
    public List<FileMetaData> Files { get; set; } = new();
}

/// <summary>What a finished duplicate search found and wrote.</summary>
public class CompareResultSummary
{
    public int Groups { get; set; }
    public long Files { get; set; }
    public long WastedBytes { get; set; }
    public long EntriesCompared { get; set; }
    public long EntriesSkipped { get; set; }
    public string ReportPath { get; set; } = string.Empty;
    public string? CsvPath { get; set; }
}
