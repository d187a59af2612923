namespace DiskToolkit.Services;

/// <summary>
/// OutputFiles starts as an empty list, never null, so callers can enumerate it without a check.
/// </summary>
public class IndexRunResult
{
    public RunOutcome Outcome { get; set; }
    public List<string> OutputFiles { get; set; } = new();

    /// <summary>Number of files written to the index (a resumed job includes the parts done earlier).</summary>
    public long FilesIndexed { get; set; }
}
