/*
 * Checks the duplicate finder end to end. Index files are either produced by IndexService from
 * real folders or written straight as JSON by WriteIndex. They are fed to CompareService.RunAsync
 * with options built by Options, and the written report is read back through
 * ResultService.LoadReportAsync. GroupNames reduces a report to sorted "disk:name+disk:name"
 * strings, so assertions do not depend on the order groups or files come out in. The tests cover
 * which criteria form groups and which entries are skipped for missing values or size. They also
 * check that a split job, paused and resumed through JobStore, ends with the same report and CSV
 * as an in-memory run.
 */
using System.Text.Json;
using DiskToolkit.Models;
using DiskToolkit.Services;
using Xunit;

namespace DiskToolkit.Tests;

public class DuplicatesTests
{
    /// <summary>An index file as IndexService writes it: header, then "files" with default names.</summary>
    internal static string WriteIndex(string folder, string disk, params FileMetaData[] files)
    {
        // The file is named after the disk, so two calls with the same disk in one folder
        // overwrite each other.
        string path = Path.Combine(folder, disk + ".json");
        // The header always carries a fixed created value, a root path of "/" plus the disk and a
        // volume id of "VOL" plus the disk; the skip-rules test reads VOLC back from it.
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            diskName = disk, created = "2024-01-01T00:00:00Z", rootPath = "/" + disk, volumeId = "VOL" + disk, files
        }));
        return path;
    }

    /// <summary>
    /// Name always comes from the last path segment, so Entry("/A/x/big.bin", ...) gets Name
    /// big.bin; passing null for modified or created leaves that value unset for criteria that need
    /// it.
    /// </summary>
    internal static FileMetaData Entry(string path, long? size, string? checksum, string? modified = "2024-01-01T00:00:00.0000000Z",
        string? created = "2023-01-01T00:00:00.0000000Z") =>
        new() { Name = Path.GetFileName(path), Path = path, Size = size, Checksum = checksum, LastModified = modified, CreationDate = created };

    /// <summary>
    /// Every match flag defaults to false, so each call names exactly the criteria the run groups
    /// on.
    /// </summary>
    private static DuplicateSearchOptions Options(string report, bool name = false, bool size = false, bool created = false,
        bool modified = false, bool sha = false) =>
        new() { ReportPath = report, MatchName = name, MatchSize = size, MatchCreationDate = created, MatchLastModified = modified, MatchChecksum = sha };

    private static List<string> GroupNames(DuplicateReport report) =>
        report.Duplicates.Select(g => string.Join("+", g.Files.Select(f => f.DiskName + ":" + f.Name))).OrderBy(s => s).ToList();

    [Fact]
    public async Task IndexedFolders_GroupOnEachCriteriaSet_ReportReadsBackWithCsv()
    {
        // Two folders indexed by IndexService share a file (same name and content), one under another
        // name, one with another date.
        string a = TestSetup.NewFolder("diskA"), b = TestSetup.NewFolder("diskB"), output = TestSetup.NewFolder("idx");
        // Every file gets this same UTC write time except one song.mp3 copy, so only the modified
        // criterion can tell the two songs apart.
        var date = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        void Put(string folder, string name, string content, DateTime modified)
        {
            File.WriteAllText(Path.Combine(folder, name), content);
            // The time is set after writing, because writing leaves the current time and the fixed
            // date would be lost.
            File.SetLastWriteTimeUtc(Path.Combine(folder, name), modified);
        }
        // Expected pairings: name and size pair photo.jpg and song.mp3, checksum and modified pair
        // photo.jpg and doc/copy, checksum alone pairs all three, and only.txt never pairs.
        Put(a, "photo.jpg", "photo-bytes", date); Put(b, "photo.jpg", "photo-bytes", date);
        Put(a, "doc.txt", "document", date);      Put(b, "copy.txt", "document", date);
        Put(a, "song.mp3", "music", date);        Put(b, "song.mp3", "music", date.AddDays(1));
        Put(a, "only.txt", "unique", date);

        var indexService = new IndexService();
        var files = new List<string>();
        foreach (var (folder, disk) in new[] { (a, "DiskA"), (b, "DiskB") })
        {
            // The last argument caps files per part (2 in the split index test), so 1000 keeps
            // each disk to a single output file.
            var job = IndexService.CreateJob(folder, disk, output, new IndexOptions { CalculateChecksum = true }, 4, 1000);
            var run = await indexService.RunAsync(job, false, false, new ProgressState(), CancellationToken.None);
            files.AddRange(run.OutputFiles);
        }
        // Four files on DiskA plus three on DiskB give 7 entries.
        Assert.Equal(7, await CompareService.CountEntriesAsync(files, CancellationToken.None));

        var service = new CompareService();
        string report = Path.Combine(TestSetup.NewFolder("reports"), "dups.json");
        // All runs share one report path, so each run reads its report back before the next run
        // overwrites it.
        async Task<List<string>> Groups(DuplicateSearchOptions o)
        {
            var summary = await service.RunAsync(files, o, new ProgressState(), CancellationToken.None);
            return GroupNames(await ResultService.LoadReportAsync(summary.ReportPath, CancellationToken.None));
        }

        Assert.Equal(new[] { "DiskA:photo.jpg+DiskB:photo.jpg", "DiskA:song.mp3+DiskB:song.mp3" }, await Groups(Options(report, name: true, size: true)));
        Assert.Equal(new[] { "DiskA:doc.txt+DiskB:copy.txt", "DiskA:photo.jpg+DiskB:photo.jpg" }, await Groups(Options(report, sha: true, modified: true)));
        // Creation dates were not indexed: every entry is skipped.
        var none = await service.RunAsync(files, Options(report, sha: true, created: true), new ProgressState(), CancellationToken.None);
        // The tuple (0, 0, 7) means no group formed, nothing was compared and all seven entries
        // were counted as skipped.
        Assert.Equal((0, 0L, 7L), (none.Groups, none.EntriesCompared, none.EntriesSkipped));

        var options = Options(report, sha: true);
        options.WriteCsv = true;
        // Checksum alone pairs photo, doc/copy and song: three groups of two, six files, and all
        // seven entries compared because each has a checksum.
        var all = await service.RunAsync(files, options, new ProgressState(), CancellationToken.None);
        var loaded = await ResultService.LoadReportAsync(report, CancellationToken.None);
        Assert.Equal(3, loaded.Duplicates.Count);
        Assert.Equal(report, loaded.FilePath);
        Assert.Equal(new[] { "SHA256" }, loaded.Criteria);
        // Each group has one surplus copy, so the total is one file size per group: 11 + 8 + 5 =
        // 24 bytes.
        Assert.Equal("photo-bytes".Length + "document".Length + "music".Length, loaded.TotalWastedBytes);
        // With exactly two copies per group, the reclaimable amount equals one file's size.
        Assert.All(loaded.Duplicates, g => Assert.Equal(g.FileSize, g.WastedBytes));
        Assert.Equal((3, 6L, 7L, 0L), (all.Groups, all.Files, all.EntriesCompared, all.EntriesSkipped));
        // The CSV has a header line plus one row per duplicate file: 1 + 6 lines.
        Assert.Equal(1 + 6, File.ReadAllLines(all.CsvPath!).Length);
    }

    [Fact]
    public async Task SkipRules_MissingValuesAndMinimumSize_AcrossDisksNeedsTwoDisks()
    {
        string folder = TestSetup.NewFolder("rules");
        // A's two big.bin copies carry H1 and h1 yet still group below, so the checksum comparison
        // ignores case.
        string withSums = WriteIndex(folder, "A",
            Entry("/A/x/big.bin", 5000, "H1"), Entry("/A/y/big.bin", 5000, "h1"),   // same disk, checksum case differs
            Entry("/A/small.txt", 10, "H2"), Entry("/A/nosize.txt", null, "H3"));
        // Disk C has no checksums at all, and its nosize.txt lacks both a size and a modified
        // date.
        string noSums = WriteIndex(folder, "C",
            Entry("/C/big.bin", 5000, null), Entry("/C/small.txt", 10, null), Entry("/C/nosize.txt", null, null, modified: null));
        var files = new[] { withSums, noSums };
        var service = new CompareService();
        string report = Path.Combine(folder, "r.json");

        // SHA256: the index without checksums is skipped entirely; 10 bytes is below the minimum.
        var o = Options(report, sha: true);
        o.MinimumSize = 100;
        var s = await service.RunAsync(files, o, new ProgressState(), CancellationToken.None);
        // An entry without a size is not dropped by the minimum: A's two big.bin copies and
        // nosize.txt make the three compared, while C's three entries and A's 10-byte small.txt
        // make the four skipped.
        Assert.Equal((1, 3L, 4L), (s.Groups, s.EntriesCompared, s.EntriesSkipped));

        // ...and only across disks, that one group (both copies on A) is dropped.
        o.OnlyAcrossDisks = true;
        // The options object is reused, so the minimum size of 100 still applies here.
        Assert.Equal(0, (await service.RunAsync(files, o, new ProgressState(), CancellationToken.None)).Groups);

        // Name + modified: the entry without a date is skipped; the size is not needed, so nosize.txt groups
        // with a null reclaimable size.
        var byName = await service.RunAsync(files, Options(report, name: true, modified: true), new ProgressState(), CancellationToken.None);
        // Of the seven entries, only C's nosize.txt lacks a modified date, giving six compared and
        // one skipped.
        Assert.Equal((6L, 1L), (byName.EntriesCompared, byName.EntriesSkipped));
        var loaded = await ResultService.LoadReportAsync(report, CancellationToken.None);
        // Both A copies of big.bin join C's in one group of three, and A's nosize.txt is left
        // without a partner once C's undated copy is skipped.
        Assert.Equal(new[] { "A:big.bin+A:big.bin+C:big.bin", "A:small.txt+C:small.txt" }, GroupNames(loaded));
        // Three 5000-byte copies leave two surplus: 2 × 5000 = 10000.
        Assert.Equal(10000, loaded.Duplicates.Single(g => g.Files.Count == 3).WastedBytes);
        // Index 0 must be the three-file big.bin group, since the small.txt group has only two
        // files; its third file is C's, carrying the volume id WriteIndex built from the disk
        // name.
        Assert.Equal("VOLC", loaded.Duplicates[0].Files[2].VolumeId);
    }

    [Fact]
    public async Task InParts_PausesShowsAsPendingAndResumes_ToTheInMemoryReport()
    {
        string folder = TestSetup.NewFolder("parts");
        var first = new List<FileMetaData>();
        var second = new List<FileMetaData>();
        for (int i = 0; i < 200; i++)
        {
            // P's checksums repeat every 60 entries and Q's every 90, and sizes cycle through
            // seven values, so size and checksum groups form within and across disks; Q's missing
            // dates do not matter for these criteria.
            first.Add(Entry($"/P/f{i}.dat", 100 + i % 7, "SUM" + i % 60));
            second.Add(Entry($"/Q/g{i}.dat", 100 + i % 7, "SUM" + i % 90, modified: null));
        }
        var files = new[] { WriteIndex(folder, "P", first.ToArray()), WriteIndex(folder, "Q", second.ToArray()) };
        var service = new CompareService();

        var memory = Options(Path.Combine(folder, "memory.json"), size: true, sha: true);
        memory.WriteCsv = true;
        // The in-memory run is the reference result that the split run must reproduce.
        var inMemory = await service.RunAsync(files, memory, new ProgressState(), CancellationToken.None);

        var partsOptions = Options(Path.Combine(folder, "parts.json"), size: true, sha: true);
        partsOptions.WriteCsv = true;
        // 400 equals the 200 + 200 entries written into the two indexes.
        var job = CompareService.CreateJob(files, partsOptions, 400, 5);
        // An already-cancelled token stops the run at once, so it returns Paused and the job stays
        // saved as pending.
        var paused = await service.RunSplitAsync(job, new ProgressState(), new CancellationToken(true));
        Assert.Equal(RunOutcome.Paused, paused.Outcome);
        Assert.Contains(JobStore.ListPending(), p => p.Id == job.Id && p.Kind == JobKind.Compare);

        // Resuming from the job loaded out of JobStore, not the object in hand, shows that the
        // saved state is enough to finish.
        var resumed = await service.RunSplitAsync(JobStore.LoadCompareJob(job.Id)!, new ProgressState(), CancellationToken.None);
        Assert.Equal(RunOutcome.Completed, resumed.Outcome);
        Assert.DoesNotContain(JobStore.ListPending(), p => p.Id == job.Id);
        // Completion removes the job's folder under the jobs folder as well as its pending entry.
        Assert.False(Directory.Exists(Path.Combine(Infrastructure.AppPaths.JobsFolder, job.Id)));

        var s = resumed.Summary!;
        Assert.Equal((inMemory.Groups, inMemory.Files, inMemory.WastedBytes, inMemory.EntriesCompared),
                     (s.Groups, s.Files, s.WastedBytes, s.EntriesCompared));
        // More than ten groups makes sure the equality above covers many groups, not an empty
        // result.
        Assert.True(inMemory.Groups > 10);
        // Only the duplicates are compared, since header fields such as the report path differ
        // between the two reports.
        string Body(string path) => JsonSerializer.Serialize((ResultService.LoadReportAsync(path, CancellationToken.None).Result.Duplicates));
        Assert.Equal(Body(inMemory.ReportPath), Body(s.ReportPath));
        Assert.Equal(File.ReadAllText(inMemory.CsvPath!), File.ReadAllText(s.CsvPath!));
    }
}
