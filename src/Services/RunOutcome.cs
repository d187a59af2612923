namespace DiskToolkit.Services;

/// <summary>How a (possibly resumable) run ended.</summary>
public enum RunOutcome
{
    Completed,
    Paused,
    Cancelled
}
