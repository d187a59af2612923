using System.Text.Json.Serialization;

namespace DiskToolkit.Models;

/// <summary>The number of distinct files per verdict.</summary>
public class VersionTotals
{
    public long Files { get; set; }
    public long Identical { get; set; }
    public long Differs { get; set; }
    public long Conflict { get; set; }
    public long Missing { get; set; }
    public long OnlyOne { get; set; }

    /// <summary>Counts one file with its verdict.</summary>
    public void Count(VersionRowStatus status)
    {
        Files++;
        switch (status)
        {
            case VersionRowStatus.Identical: Identical++; break;
            case VersionRowStatus.Differs: Differs++; break;
            case VersionRowStatus.Conflict: Conflict++; break;
            case VersionRowStatus.Missing: Missing++; break;
            case VersionRowStatus.OnlyOne: OnlyOne++; break;
        }
    }

    public void Add(VersionTotals other)
    {
        Files += other.Files;
        Identical += other.Identical;
        Differs += other.Differs;
        Conflict += other.Conflict;
        Missing += other.Missing;
        OnlyOne += other.OnlyOne;
    }
}

/// <summary>One folder of the compared tree (relative path, "" = the root of every location).</summary>
public class VersionFolder
{
    public string Path { get; set; } = string.Empty;
    public int Depth { get; set; }
    /// <summary>Files in this folder and below it.</summary>
    public long Files { get; set; }
    /// <summary>Files directly in this folder.</summary>
    public long DirectFiles { get; set; }
    /// <summary>The verdicts of the files in this folder and below it.</summary>
    public VersionTotals Totals { get; set; } = new();
    /// <summary>One entry per location, in location order.</summary>
    public List<VersionLocationStats> Locations { get; set; } = new();

    /// <summary>The last segment of the path ("(root)" for the root).</summary>
    [JsonIgnore]
    public string Name => Path.Length == 0 ? "(root)" : Path[(Path.LastIndexOfAny(['\\', '/']) + 1)..];

    /// <summary>The path of the folder above ("" below the root).</summary>
    [JsonIgnore]
    public string ParentPath => Path.LastIndexOfAny(['\\', '/']) is int i and >= 0 ? Path[..i] : string.Empty;

    /// <summary>Every file in this folder and below it is identical on all locations.</summary>
    [JsonIgnore]
    public bool AllIdentical => Totals.Identical == Totals.Files;
}

/// <summary>One compared file: its verdict and one copy per location.</summary>
public class VersionRow
{
    public VersionRowStatus Status { get; set; }
    /// <summary>The location whose copy the others are compared with (the reference or the newest).</summary>
    public int ReferenceLocation { get; set; }
    /// <summary>The relative path (or the file name when matching on file names).</summary>
    public string File { get; set; } = string.Empty;
    /// <summary>One copy per location, in location order.</summary>
    public List<VersionCopy> Copies { get; set; } = new();
}

/// <summary>One location's copy of a file (Path is null when the location does not hold it).</summary>
public class VersionCopy
{
    public int Location { get; set; }
    public CopyState State { get; set; }
    public string? Path { get; set; }
    public long? Size { get; set; }
    public string? LastModified { get; set; }
    public string? Checksum { get; set; }
    /// <summary>Further files under the same key on this location (the newest of them is this copy).</summary>
    public int OtherCopies { get; set; }

    [JsonIgnore]
    public bool Exists => State is not (CopyState.Missing or CopyState.Elsewhere);
}
