namespace DiskToolkit.Services;

/// <summary>What the written delete script contains.</summary>
public class DeleteScriptResult
{
    /// <summary>
    /// It defaults to empty, never null, until a path is assigned.
    /// </summary>
    public string ScriptPath { get; set; } = string.Empty;
    public int Files { get; set; }
    public long Bytes { get; set; }
    public int Disks { get; set; }
}
