/*
 * Holds a run outcome and a result summary together as one settable result.
 */
using DiskToolkit.Models;

namespace DiskToolkit.Services
{
    public class CompareRunResult
    {
        public RunOutcome Outcome { get; set; }
        public CompareResultSummary Summary { get; set; }
    }
}
