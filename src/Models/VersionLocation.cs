using System.Text.Json.Serialization;

namespace DiskToolkit.Models;

/// <summary>
/// One location of a version comparison (a disk or folder), formed by one or more index files.
/// Its name (Label) and root folder can be changed before the comparison runs.
/// </summary>
public class VersionLocation
{
    /// <summary>The position in the list of locations (the column of the location).</summary>
    public int Index { get; set; }
    public string DiskName { get; set; } = string.Empty;
    /// <summary>The name of the location in the report.</summary>
    public string Label { get; set; } = string.Empty;
    /// <summary>Relative paths start at this folder; entries outside it are ignored.</summary>
    public string RootPath { get; set; } = string.Empty;
    /// <summary>The root as read from the index files.</summary>
    public string OriginalRootPath { get; set; } = string.Empty;
    public string? VolumeId { get; set; }
    /// <summary>When the (first) index file was written, as shown.</summary>
    public string IndexCreated { get; set; } = string.Empty;
    public List<string> IndexFiles { get; set; } = new();
    public long Entries { get; set; }
    public long EntriesWithChecksum { get; set; }
    public long EntriesWithSize { get; set; }
    public long EntriesWithDate { get; set; }
    public VersionLocationStats Stats { get; set; } = new();

    /// <summary>One line about the location: its index files, entries and when it was indexed.</summary>
    [JsonIgnore]
    public string Info =>
        $"{IndexFiles.Count} index file(s), {Entries:N0} entries" +
        (IndexCreated.Length > 0 ? ", indexed " + IndexCreated : string.Empty) +
        (OriginalRootPath.Length > 0 && !string.Equals(OriginalRootPath, RootPath, StringComparison.OrdinalIgnoreCase)
            ? ", indexed root " + OriginalRootPath : string.Empty);

    /// <summary>The details: disk, volume, what the entries carry and the index files.</summary>
    [JsonIgnore]
    public string Tooltip =>
        $"Disk: {DiskName}" + (VolumeId is null ? string.Empty : $" (volume {VolumeId})") +
        $"\nWith checksum: {EntriesWithChecksum:N0}, with size: {EntriesWithSize:N0}, with date: {EntriesWithDate:N0} of {Entries:N0}" +
        "\nIndex files:\n  " + string.Join("\n  ", IndexFiles);
}

/// <summary>The counts of one location (over all files, or over one folder and everything below it).</summary>
public class VersionLocationStats
{
    /// <summary>Copies present at this location.</summary>
    public long Present { get; set; }
    public long Identical { get; set; }
    /// <summary>Newest copies, or copies of the reference location.</summary>
    public long Newest { get; set; }
    public long Newer { get; set; }
    public long Older { get; set; }
    /// <summary>Conflicts: different content with the same date.</summary>
    public long Different { get; set; }
    public long Missing { get; set; }
    /// <summary>Missing at the path, but the same content is elsewhere on this location (moved).</summary>
    public long Elsewhere { get; set; }
    /// <summary>Files that exist on this location only.</summary>
    public long OnlyHere { get; set; }
    /// <summary>Size of the missing files and older versions: what has to be copied here to be up to date.</summary>
    public long BytesBehind { get; set; }
    /// <summary>The newest last-modified date present at this location (UTC ticks, 0 = unknown).</summary>
    public long LatestTicks { get; set; }

    /// <summary>Copies that are the newest version (identical to it or the newest/reference itself).</summary>
    [JsonIgnore]
    public long UpToDate => Identical + Newest;

    /// <summary>Adds the counts of <paramref name="other"/>; the latest date is the later of both.</summary>
    public void Add(VersionLocationStats other)
    {
        Present += other.Present;
        Identical += other.Identical;
        Newest += other.Newest;
        Newer += other.Newer;
        Older += other.Older;
        Different += other.Different;
        Missing += other.Missing;
        Elsewhere += other.Elsewhere;
        OnlyHere += other.OnlyHere;
        BytesBehind += other.BytesBehind;
        LatestTicks = Math.Max(LatestTicks, other.LatestTicks);
    }
}
