using System.Text.Json.Serialization;

namespace DiskToolkit.Models;

/// <summary>
/// One file record of an index file, written and read with default JSON options (plain C# names).
/// DiskName and VolumeId are not stored per entry: they are stamped from the index header when a
/// search reads the entries.
/// </summary>
public class FileMetaData
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public long? Size { get; set; }
    public string? CreationDate { get; set; }
    public string? LastModified { get; set; }
    public string? Attributes { get; set; }
    public string? Checksum { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DiskName { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VolumeId { get; set; }
}
