namespace DiskToolkit.Services;

/// <summary>One selected file or folder of a "copy latest version" job, with a relative path directly on the target root.</summary>
public class LatestCopyItem
{
    /// <summary>A folder copied as a whole; a file otherwise.</summary>
    public bool IsFolder { get; set; }

    /// <summary>Source location.</summary>
    public int Source { get; set; }

    /// <summary>Relative path of the selection, identical on every target.</summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>For folders: lowercase paths below it that are not to be copied with the folder.</summary>
    public List<string> Excludes { get; } = [];

    /// <summary>Expected file size; null when unknown.</summary>
    public long? Size { get; set; }
}
