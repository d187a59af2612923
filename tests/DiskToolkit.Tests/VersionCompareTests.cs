/*
 * Runs VersionCompareService over three JSON index files written by WriteIndexes and checks
 * totals, per-location statistics, the report, CSV and HTML outputs. It also checks that a run in
 * parts matches an in-memory run. InspectAsync turns the index files into VersionLocation entries,
 * and Request wraps them with IncludeIdentical and an output path. RunAsync writes the report that
 * LoadReportAsync reads back. A second test renames a location, moves another's root deeper, sets
 * a reference and applies an excluded pattern.
 */
using System.Text.Json;
using DiskToolkit.Models;
using DiskToolkit.Services;
using Xunit;

namespace DiskToolkit.Tests;

public class VersionCompareTests
{
    private const string Old = "2024-03-01T10:00:00Z", New = "2024-05-01T10:00:00Z";

    /// <summary>
    /// Index files of three locations A, B, C: same.txt identical everywhere, docs/new.txt newer on A,
    /// docs/gone.txt not on C, only.txt only on B, docs/clash.txt different on A and C at the same date.
    /// </summary>
    private static List<string> WriteIndexes()
    {
        string folder = TestSetup.NewFolder("versions");
        // Paths use '/' under a root of /data/ plus the disk, while the report names files with
        // '\', so relative paths are normalized on the way.
        var files = new Dictionary<string, List<(string Rel, long Size, string Date, string Hash)>>
        {
            ["A"] = [("same.txt", 10, Old, "H1"), ("docs/new.txt", 20, New, "H2A"), ("docs/gone.txt", 30, Old, "H3"), ("docs/clash.txt", 40, Old, "H5A")],
            ["B"] = [("same.txt", 10, Old, "H1"), ("docs/new.txt", 21, Old, "H2B"), ("docs/gone.txt", 30, Old, "H3"), ("only.txt", 50, Old, "H4")],
            ["C"] = [("same.txt", 10, Old, "H1"), ("docs/new.txt", 21, Old, "H2B"), ("docs/clash.txt", 41, Old, "H5C")],
        };
        var paths = new List<string>();
        foreach (var (disk, entries) in files)
        {
            string root = "/data/" + disk;
            string path = Path.Combine(folder, disk + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                diskName = disk,
                created = "2024-06-01T08:00:00Z",
                rootPath = root,
                files = entries.Select(e => new FileMetaData
                {
                    Name = Path.GetFileName(e.Rel), Path = root + "/" + e.Rel, Size = e.Size, LastModified = e.Date, Checksum = e.Hash
                }).ToList()
            }));
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// A reference of -1 leaves the report without a reference location; the output path is set on
    /// both the options and the request.
    /// </summary>
    private static VersionCompareRequest Request(List<VersionLocation> locations, int reference, string output) => new()
    {
        Locations = locations,
        Options = new VersionCompareOptions { IncludeIdentical = true, OutputFile = output },
        ReferenceLocation = reference,
        OutputFile = output
    };

    private static long[] Counts(VersionLocationStats s) =>
        [s.Present, s.Identical, s.Newest, s.Newer, s.Older, s.Different, s.Missing, s.OnlyHere, s.BytesBehind];

    [Fact]
    public async Task ThreeLocations_GiveTheCountsTheFilesImply_InMemoryAsInParts_AndTheReportLoadsBackWhole()
    {
        var service = new VersionCompareService();
        var progress = new ProgressState();
        string output = TestSetup.NewFolder("report");
        var locations = await service.InspectAsync(WriteIndexes(), progress, CancellationToken.None);
        Assert.Equal(["A", "B", "C"], locations.Select(l => l.Label));
        Assert.Equal("/data/A", locations[0].RootPath);

        // Passing 0 runs in memory, while the 3 in the next call splits the run into parts, and
        // both must agree.
        var memory = await service.RunAsync(Request(locations, -1, Path.Combine(output, "memory.json")), 0, progress, CancellationToken.None);
        string[] memoryStats = [.. memory.Locations.Select(l => string.Join(",", Counts(l.Stats)))];
        string memoryReport = File.ReadAllText(memory.ReportPath);
        var parts = await service.RunAsync(Request(locations, -1, Path.Combine(output, "parts.json")), 3, progress, CancellationToken.None);

        VersionTotals t = memory.Totals;
        // Five distinct files: same.txt is identical, new.txt differs by date, clash.txt conflicts
        // at the same date, gone.txt is missing on C, and only.txt exists only on B.
        Assert.Equal([5, 1, 1, 1, 1, 1], new[] { t.Files, t.Identical, t.Differs, t.Conflict, t.Missing, t.OnlyOne });
        // Present, identical, newest, newer, older, conflict, missing, only here, bytes behind.
        Assert.Equal("4,2,2,0,0,0,1,0,50", memoryStats[0]);
        // For B, bytes behind is A's newer 20-byte new.txt plus the 40 bytes of A's clash.txt,
        // which B lacks: 60.
        Assert.Equal("4,3,0,0,1,0,1,1,60", memoryStats[1]);
        // C lacks gone.txt (30) and only.txt (50) and holds an older new.txt (20), so it is 100
        // bytes behind; its clash.txt conflicts with A's.
        Assert.Equal("3,1,0,0,1,1,2,0,100", memoryStats[2]);
        Assert.Equal(memoryStats, parts.Locations.Select(l => string.Join(",", Counts(l.Stats))));
        Assert.Equal(JsonSerializer.Serialize(memory.Totals), JsonSerializer.Serialize(parts.Totals));
        // Only the text from "folders" onward is compared, since the header before it holds the
        // differing output path.
        string Rows(string report) => report[report.IndexOf("\"folders\"", StringComparison.Ordinal)..];
        Assert.Equal(Rows(memoryReport), Rows(File.ReadAllText(parts.ReportPath)));

        Assert.All(new[] { memory.CsvPath, memory.FoldersCsvPath, memory.HtmlPath }, p => Assert.True(File.Exists(p)));
        // The CSV has a header line plus one row per distinct file: 1 + 5.
        Assert.Equal(6, File.ReadAllLines(memory.CsvPath!).Length);
        Assert.Contains("<h1>Version comparison - 3 locations</h1>", File.ReadAllText(memory.HtmlPath!));

        var report = await VersionCompareService.LoadReportAsync(memory.ReportPath, CancellationToken.None);
        Assert.Equal(5, report.Rows.Count);
        Assert.All(report.Rows, r => Assert.Equal(3, r.Copies.Count));
        Assert.Equal(memoryStats, report.Locations.Select(l => string.Join(",", Counts(l.Stats))));
        Assert.Single(report.Locations[0].IndexFiles);
        // Folders are the root, with an empty path, and docs.
        Assert.Equal(["", "docs"], report.Folders.Select(f => f.Path));
        Assert.Equal(3, report.Folders[1].Locations.Count);
        Assert.Equal(VersionMatchMode.RelativePath, report.MatchMode);
        Assert.NotEmpty(report.Criteria);
        Assert.Null(report.Reference);
        // Without a reference, A's copy of new.txt carries the latest date and is marked Newest.
        Assert.Equal(CopyState.Newest, report.Rows.Single(r => r.File == "docs\\new.txt").Copies[0].State);
    }

    [Fact]
    public async Task ReferenceLocation_ChangesTheVerdicts_AndRenamedLocationsAndDeeperRootsTakeEffect()
    {
        var service = new VersionCompareService();
        var progress = new ProgressState();
        var locations = await service.InspectAsync(WriteIndexes(), progress, CancellationToken.None);
        // Both changes are made on the inspected locations, so the run takes labels and roots from
        // the request rather than from the index headers.
        locations[2].Label = "Master";
        locations[1].RootPath = "/data/B/docs";

        var request = Request(locations, 2, Path.Combine(TestSetup.NewFolder("ref"), "r.json"));
        // A pattern with '\' is matched on the relative path: A's docs/gone.txt is skipped, B's (now gone.txt) is not.
        request.Options.ExcludedPatterns = ["docs\\gone.*"];
        var summary = await service.RunAsync(request, 0, progress, CancellationToken.None);
        var report = await VersionCompareService.LoadReportAsync(summary.ReportPath, CancellationToken.None);

        Assert.Equal("Master", report.Reference);
        Assert.Equal("Master", report.Locations[2].Label);
        // B's root is now its docs folder: same.txt and only.txt lie outside it, and its files sit one level higher.
        Assert.Equal((2L, 1L), (summary.EntriesOutsideRoot, summary.EntriesSkipped));
        // B's docs/gone.txt is now gone.txt at the top level, so it is the only row whose name
        // contains "gone".
        Assert.Equal(["gone.txt"], report.Rows.Select(r => r.File).Where(f => f.Contains("gone")));
        VersionRow newer = report.Rows.Single(r => r.File == "docs\\new.txt");
        Assert.Equal(2, newer.ReferenceLocation);
        // Against Master (C), A's later date makes it Newer, B's copy now sits at new.txt so
        // docs\new.txt is Missing there, and C is the Reference.
        Assert.Equal([CopyState.Newer, CopyState.Missing, CopyState.Reference], newer.Copies.Select(c => c.State));
        Assert.Equal(VersionRowStatus.Differs, newer.Status);
        Assert.Equal(CopyState.Reference, report.Rows.Single(r => r.File == "docs\\clash.txt").Copies[2].State);
        Assert.Equal(2, report.Locations[2].Stats.Newest);
    }

    [Fact]
    public void LocationCountProblem_TooFewOrMoreThanTheMaximum()
    {
        // Fewer than 2 or more than the limit yields a message; 2 and exactly the limit yield
        // null.
        Assert.Contains("at least 2", VersionCompareService.LocationCountProblem(1, 10));
        Assert.Null(VersionCompareService.LocationCountProblem(2, 10));
        Assert.Null(VersionCompareService.LocationCountProblem(10, 10));
        Assert.Contains("at most 10", VersionCompareService.LocationCountProblem(11, 10));
    }
}
