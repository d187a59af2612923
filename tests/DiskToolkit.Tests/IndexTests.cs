/*
 * Runs IndexService on a small real folder tree built by MakeTree and reads the resulting JSON
 * index files back with IndexFileReader. One test indexes the whole tree into a single file and
 * checks each entry's size, SHA-256 and times against the disk. The other splits the job into
 * two-file parts that pause after each part, then resumes from the job JobStore saved until every
 * eligible file lies in exactly one part.
 */
using System.Security.Cryptography;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Tests;

public class IndexTests
{
    /// <summary>
    /// Of the nine files, only the five .txt files are expected in the index: skip.tmp matches the
    /// excluded pattern, lib.js sits under node_modules, and the tests expect .hidden to be left
    /// out as well.
    /// </summary>
    private static string MakeTree()
    {
        string root = TestSetup.NewFolder("tree");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        Directory.CreateDirectory(Path.Combine(root, "node_modules"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(root, "b.txt"), "bravo!");
        File.WriteAllText(Path.Combine(root, "c.txt"), "charlie");
        File.WriteAllText(Path.Combine(root, "skip.tmp"), "temporary");
        File.WriteAllText(Path.Combine(root, ".hidden"), "hidden");
        File.WriteAllText(Path.Combine(root, "node_modules", "lib.js"), "excluded folder");
        File.WriteAllText(Path.Combine(root, "sub", "d.txt"), "delta");
        File.WriteAllText(Path.Combine(root, "sub", "e.txt"), "echo");
        return root;
    }

    /// <summary>
    /// The pattern keeps a leading space, and skip.tmp is still left out, so patterns are trimmed
    /// before matching.
    /// </summary>
    private static IndexOptions Options() => new()
    {
        IncludeSize = true,
        IncludeLastModified = true,
        IncludeCreationDate = true,
        CalculateChecksum = true,
        SkipHiddenAndSystemFiles = true,
        ExcludedFolderNames = ["node_modules"],
        ExcludedFilePatterns = [" *.tmp"],
    };

    private static List<FileMetaData> ReadEntries(string file, out IndexHeader header)
    {
        var list = new List<FileMetaData>();
        // Read streams each entry to the callback and returns the header, so the entries land in
        // the list as it goes.
        header = IndexFileReader.Read(file, list.Add, CancellationToken.None);
        return list;
    }

    [Fact]
    public async Task IndexJob_WritesOneFileWhoseEntriesMatchTheFiles_LeavingOutHiddenAndExcluded()
    {
        string root = MakeTree();
        string output = TestSetup.NewFolder("out");
        var service = new IndexService();
        var progress = new ProgressState();
        var options = Options();

        // Counting takes the same options as indexing, so the count of 5 already leaves out
        // excluded and hidden files.
        long count = await service.CountFilesAsync(root, options, progress, CancellationToken.None);
        var job = IndexService.CreateJob(root, "Disk A", output, options, count, 1000);
        var result = await service.RunAsync(job, false, false, progress, CancellationToken.None);

        Assert.Equal(RunOutcome.Completed, result.Outcome);
        Assert.Equal(5, count);
        Assert.Equal(5, result.FilesIndexed);
        string file = Assert.Single(result.OutputFiles);
        // With a single part the file is named after the disk alone, space kept; split jobs add a
        // _partNNN suffix instead.
        Assert.Equal(Path.Combine(output, "Disk A.json"), file);

        var entries = ReadEntries(file, out var header);
        Assert.Equal("Disk A", header.DiskName);
        Assert.Equal(root, header.RootPath);
        Assert.Equal(5, header.Entries);
        // The case-sensitive search finds no PascalCase DiskName key, so entries are written
        // without a per-entry disk name.
        Assert.DoesNotContain("\"DiskName\"", File.ReadAllText(file));
        Assert.Equal(new[] { "a.txt", "b.txt", "c.txt", "d.txt", "e.txt" }, entries.Select(e => e.Name).OrderBy(n => n));
        foreach (var entry in entries)
        {
            var info = new FileInfo(entry.Path);
            Assert.Equal(info.Length, entry.Size);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(entry.Path))), entry.Checksum);
            // LastModified is text; parsing it and converting to UTC must give the file's write
            // time exactly, so the stored value keeps full precision.
            Assert.Equal(info.LastWriteTimeUtc, DateTime.Parse(entry.LastModified!).ToUniversalTime());
            Assert.NotNull(entry.CreationDate);
            Assert.Null(entry.Attributes);
        }
    }

    [Fact]
    public async Task SplitJob_PausesAfterEachPart_ShowsAsPending_AndResumesWithEveryFileInExactlyOnePart()
    {
        string root = MakeTree();
        string output = TestSetup.NewFolder("parts");
        var service = new IndexService();
        var progress = new ProgressState();
        // Five files at two per part give three parts holding two, two and one files.
        var job = IndexService.CreateJob(root, "Split", output, Options(), 5, 2);

        // With both flags true, the run returns Paused after writing only the first part.
        var first = await service.RunAsync(job, true, true, progress, CancellationToken.None);
        Assert.Equal(RunOutcome.Paused, first.Outcome);
        Assert.Equal(new[] { Path.Combine(output, "Split_part001.json") }, first.OutputFiles);
        var pending = Assert.Single(JobStore.ListPending(), p => p.Id == job.Id);
        Assert.Equal(JobKind.Index, pending.Kind);

        // Each resume starts from the saved job, as the Pending jobs tab does; the first pause fell inside
        // the root folder (after b.txt), so the resume marker decides where the next part starts.
        IndexRunResult last = first;
        // Three parts need at most two more runs; the cap of five stops the loop if the job never
        // completes.
        for (int run = 0; run < 5 && last.Outcome != RunOutcome.Completed; run++)
        {
            var saved = JobStore.LoadIndexJob(job.Id)!;
            last = await service.RunAsync(saved, true, true, progress, CancellationToken.None);
        }

        Assert.Equal(RunOutcome.Completed, last.Outcome);
        // OutputFiles of the final run lists every part written across all runs, not only the last
        // one.
        Assert.Equal(new[] { "Split_part001.json", "Split_part002.json", "Split_part003.json" },
            last.OutputFiles.Select(Path.GetFileName));
        var names = last.OutputFiles.SelectMany(f => ReadEntries(f, out _)).Select(e => e.Name).OrderBy(n => n);
        Assert.Equal(new[] { "a.txt", "b.txt", "c.txt", "d.txt", "e.txt" }, names);
        Assert.DoesNotContain(JobStore.ListPending(), p => p.Id == job.Id);
    }
}
