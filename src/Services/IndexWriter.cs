using System.Security.Cryptography;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Result of an index run and the files it wrote.
/// </summary>
public class IndexRunResult
{
    public RunOutcome Outcome { get; set; }

    public long FilesIndexed { get; set; }

    /// <summary>
    /// This is initialised empty, so a new result never has a null list.
    /// </summary>
    public List<string> OutputFiles { get; set; } = [];
}

public class IndexHeader
{
    public string DiskName { get; set; } = string.Empty;

    public string? RootPath { get; set; }

    public string? VolumeId { get; set; }

    public string Created { get; set; } = string.Empty;

    /// <summary>
    /// This is stored as long, so counts above int range fit.
    /// </summary>
    public long Entries { get; set; }
}
