namespace DiskToolkit.Services;

/// <summary>
/// OutputFiles starts as an empty list, never null, so callers can enumerate it without a check.
/// </summary>
public class IndexRunResult
{
    public RunOutcome Outcome { get; set; }
    public List<string> OutputFiles { get; set; } = new();

    /// <summary>Number of files whose SHA256 checksum was computed (excludes files reused from the existing index).</summary>
    public long FilesIndexed { get; set; }
}
