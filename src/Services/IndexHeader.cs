/*
 * Holds the header values an index file carries, plus the count of file records read.
 */
namespace DiskToolkit.Services;

public class IndexHeader
{
    public string? RootPath { get; set; }
    public string? VolumeId { get; set; }
    public long Entries { get; set; }
    public string DiskName { get; set; } = string.Empty;
    public string Created { get; set; } = string.Empty;
}
