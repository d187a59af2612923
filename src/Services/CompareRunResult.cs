using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>How a comparison run ended, with its summary.</summary>
public class CompareRunResult
{
    public RunOutcome Outcome { get; set; }
    /// <summary>
    /// Null until assigned, so readers must handle a missing summary.
    /// </summary>
    public CompareResultSummary? Summary { get; set; }
}
