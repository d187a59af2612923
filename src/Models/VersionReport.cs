using System.Text.Json.Serialization;

namespace DiskToolkit.Models;

/// <summary>What a version comparison compares: the locations, the options and the reference.</summary>
public class VersionCompareRequest
{
    public List<VersionLocation> Locations { get; set; } = new();
    public VersionCompareOptions Options { get; set; } = new();
    /// <summary>Index of the reference location; -1 = per file the newest copy.</summary>
    public int ReferenceLocation { get; set; } = -1;
    /// <summary>The JSON report to write.</summary>
    public string OutputFile { get; set; } = string.Empty;
}

/// <summary>The outcome of a version comparison: the files written and the counts.</summary>
public class VersionCompareSummary
{
    public string ReportPath { get; set; } = string.Empty;
    public string? CsvPath { get; set; }
    public string? FoldersCsvPath { get; set; }
    public string? HtmlPath { get; set; }
    /// <summary>The number of folders, the root included.</summary>
    public int Folders { get; set; }
    public VersionTotals Totals { get; set; } = new();
    public List<VersionLocation> Locations { get; set; } = new();
    public long RowsWritten { get; set; }
    public long EntriesCompared { get; set; }
    public long EntriesSkipped { get; set; }
    public long EntriesOutsideRoot { get; set; }
}

/// <summary>A saved version report as read back (VersionCompareService.LoadReportAsync).</summary>
public class VersionReport
{
    /// <summary>"versionCompare".</summary>
    public string ReportType { get; set; } = string.Empty;
    /// <summary>Set by the loader.</summary>
    public string FilePath { get; set; } = string.Empty;
    public List<VersionRow> Rows { get; set; } = new();
    public List<VersionLocation> Locations { get; set; } = new();
    public List<VersionFolder> Folders { get; set; } = new();
    public VersionTotals Totals { get; set; } = new();
    /// <summary>Written as a name.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public VersionMatchMode MatchMode { get; set; }
    /// <summary>The label of the reference location; null = the newest version.</summary>
    public string? Reference { get; set; }
    public List<string> Criteria { get; set; } = new();
    public string GeneratedAt { get; set; } = string.Empty;
    public bool IdenticalOmitted { get; set; }
}
