namespace DiskToolkit.Models;

/// <summary>What an index run records and which files and folders it leaves out.</summary>
public class IndexOptions
{
    public bool IncludeSize { get; set; } = true;
    public bool IncludeCreationDate { get; set; }
    public bool IncludeLastModified { get; set; } = true;
    public bool IncludeAttributes { get; set; }
    public bool CalculateChecksum { get; set; }
    public bool SkipHiddenAndSystemFiles { get; set; } = true;
    public bool FollowReparsePoints { get; set; }
    public List<string> ExcludedFolderNames { get; set; } = new();
    public List<string> ExcludedFilePatterns { get; set; } = new();
}
