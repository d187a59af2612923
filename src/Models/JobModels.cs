namespace DiskToolkit.Models;

public enum JobKind
{
    Index,
    Compare
}

/// <summary>
/// The phases of a duplicate search run in parts: the entries are distributed over part files
/// (Sorting), the parts are compared one by one (Comparing), then the report is written.
/// </summary>
public enum ComparePhase
{
    Sorting,
    Comparing,
    Writing,
    Done
}

/// <summary>State of a resumable index job (jobs/{id}/job.json).</summary>
public class IndexJobState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public JobKind Kind { get; set; } = JobKind.Index;
    public DateTime UpdatedAt { get; set; }
    public string RootPath { get; set; } = string.Empty;
    public string DiskName { get; set; } = string.Empty;
    public string? VolumeId { get; set; }
    public string OutputFolder { get; set; } = string.Empty;
    public IndexOptions Options { get; set; } = new();
    public long TotalFilesEstimate { get; set; }
    public int MaxFilesPerPart { get; set; }
    /// <summary>Directories not yet walked, used as a stack (the last one is taken next).</summary>
    public List<string> PendingDirectories { get; set; } = new();
    public int NextPartNumber { get; set; } = 1;
    public long FilesIndexed { get; set; }
    public List<string> CompletedParts { get; set; } = new();
    /// <summary>The directory being walked when the job stopped, and the last file name done in it.</summary>
    public string? CurrentDirectory { get; set; }
    public string? CurrentDirectoryResumeAfter { get; set; }
    public bool IsCompleted { get; set; }
}

/// <summary>One entry of the Pending jobs list.</summary>
public class PendingJobInfo
{
    public string Id { get; set; } = string.Empty;
    public JobKind Kind { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Description { get; set; } = string.Empty;

    public override string ToString() => $"{UpdatedAt:yyyy-MM-dd HH:mm}  {Description}";
}
