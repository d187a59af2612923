namespace DiskToolkit.Models;

/// <summary>State of a duplicate search run in parts (jobs/{id}/job.json).</summary>
public class CompareJobState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public JobKind Kind { get; set; } = JobKind.Compare;
    public DateTime UpdatedAt { get; set; }
    public ComparePhase Phase { get; set; } = ComparePhase.Sorting;
    public List<string> IndexFiles { get; set; } = new();
    public long TotalEntriesEstimate { get; set; }
    public int BucketCount { get; set; }
    public List<int> CompletedBuckets { get; set; } = new();
    public DuplicateSearchOptions Options { get; set; } = new();
    /// <summary>Disk name and volume id of each index file (same order as IndexFiles), read while sorting.</summary>
    public List<string> DiskNames { get; set; } = new();
    public List<string?> VolumeIds { get; set; } = new();
    public long EntriesCompared { get; set; }
    public long EntriesSkipped { get; set; }
}
