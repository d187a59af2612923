/*
 * Stores each job's state as indented JSON, with enums written as names, in its own folder under
 * AppPaths.JobsFolder. Saves go through AppPaths.WriteAllTextAtomic after UpdatedAt is stamped.
 * Load returns null when a job has no file. ListPending reads each file's "Kind" first to choose
 * the state type, and skips finished jobs and files it cannot read. Delete logs a failure instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Persists job state to disk so a pending task can be resumed after the
/// program (or the computer) is closed. One folder per job:
/// jobs/{id}/job.json.
/// </summary>
public static class JobStore
{
    private const string JobFileName = "job.json";
    /// <summary>
    /// The string enum converter writes enum names, which ListPending relies on when it compares
    /// "Kind" with nameof(JobKind.Index).
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Both Save overloads build their path through this; Load and Delete build the same path
    /// directly.
    /// </summary>
    public static string JobFolder(string id) => AppPaths.Ensure(Path.Combine(AppPaths.JobsFolder, id));

    public static void Save(IndexJobState job)
    {
        // UpdatedAt uses local time and is the sort key in ListPending.
        job.UpdatedAt = DateTime.Now;
        AppPaths.WriteAllTextAtomic(Path.Combine(JobFolder(job.Id), JobFileName),
            JsonSerializer.Serialize(job, Options));
    }

    public static void Save(CompareJobState job)
    {
        job.UpdatedAt = DateTime.Now;
        AppPaths.WriteAllTextAtomic(Path.Combine(JobFolder(job.Id), JobFileName),
            JsonSerializer.Serialize(job, Options));
    }

    public static IndexJobState? LoadIndexJob(string id) => Load<IndexJobState>(id);

    public static CompareJobState? LoadCompareJob(string id) => Load<CompareJobState>(id);

    private static T? Load<T>(string id) where T : class
    {
        // Returns null if the file is missing, but exceptions from reading or parsing reach the
        // caller.
        string file = Path.Combine(AppPaths.JobsFolder, id, JobFileName);
        if (!File.Exists(file)) return null;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options);
    }

    /// <summary>
    /// Failures are only logged, so clean-up after a completed run cannot fail the run; a missing
    /// folder still logs "removed".
    /// </summary>
    public static void Delete(string id)
    {
        try
        {
            string dir = Path.Combine(AppPaths.JobsFolder, id);
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
            AppLog.Info("Job " + id + " removed.");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Job folder " + id + " could not be removed: " + ex.Message);
        }
    }

    public static List<PendingJobInfo> ListPending()
    {
        var result = new List<PendingJobInfo>();
        // Folders without a job.json are skipped; any exception for a single job, including a
        // missing "Kind", is caught and logged so the other jobs are still listed.
        foreach (var dir in new DirectoryInfo(AppPaths.JobsFolder).GetDirectories())
        {
            string file = Path.Combine(dir.FullName, JobFileName);
            if (!File.Exists(file)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                string kind = root.GetProperty("Kind").GetString() ?? string.Empty;
                if (kind == nameof(JobKind.Index))
                {
                    var job = JsonSerializer.Deserialize<IndexJobState>(root.GetRawText(), Options)!;
                    if (job.IsCompleted) continue;
                    result.Add(new PendingJobInfo
                    {
                        Id = job.Id,
                        Kind = JobKind.Index,
                        UpdatedAt = job.UpdatedAt,
                        Description = $"Index '{job.DiskName}' of {job.RootPath} - " +
                                      $"{job.FilesIndexed:N0} of ~{job.TotalFilesEstimate:N0} files, " +
                                      $"{job.CompletedParts.Count} part(s) done",
                    });
                }
                else if (kind == nameof(JobKind.Compare))
                {
                    var job = JsonSerializer.Deserialize<CompareJobState>(root.GetRawText(), Options)!;
                    if (job.Phase == ComparePhase.Done) continue;
                    result.Add(new PendingJobInfo
                    {
                        Id = job.Id,
                        Kind = JobKind.Compare,
                        UpdatedAt = job.UpdatedAt,
                        Description = $"Compare {job.IndexFiles.Count} index file(s), " +
                                      $"~{job.TotalEntriesEstimate:N0} entries - phase {job.Phase}, " +
                                      $"{job.CompletedBuckets.Count}/{job.BucketCount} part(s) done",
                    });
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Unreadable job file " + file + ": " + ex.Message);
            }
        }
        // Most recently updated jobs come first.
        return result.OrderByDescending(j => j.UpdatedAt).ToList();
    }
}
