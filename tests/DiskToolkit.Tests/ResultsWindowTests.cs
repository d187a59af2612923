/*
 * Covers the duplicate results side on a hand-built ResultSet: ResultService mark rules and
 * filters, and the delete script DeleteScriptWriter writes from the marked files. A headless
 * ResultsWindow is also opened on a report produced by CompareService. Marks renders one string
 * per group, x for marked and - for unmarked in file order, so each step of the rule test is
 * checked whole.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DiskToolkit.Models;
using DiskToolkit.Services;
using DiskToolkit.Views;
using Xunit;

namespace DiskToolkit.Tests;

public class ResultsWindowTests
{
    /// <summary>
    /// Unlike DuplicatesTests.Entry, this sets DiskName directly, because these groups are built
    /// without reading index files.
    /// </summary>
    private static FileMetaData Entry(string disk, string path, long size, string modified, string? sum = null) =>
        new() { DiskName = disk, Path = path, Name = Path.GetFileName(path), Size = size, LastModified = modified, Checksum = sum };

    /// <summary>G1: x.jpg on A, B (newest), C (oldest); G2: y.txt on A and B; G3: z.bin twice on B.</summary>
    private static ResultSet Sample() => new(new DuplicateReport
    {
        FilePath = "/reports/r.json",
        Duplicates =
        {
            new DuplicateGroup { FileSize = 1000, WastedBytes = 2000, Files = { Entry("A", "/A/pics/x.jpg", 1000, "2024-01-01T00:00:00Z", "aa"),
                Entry("B", "/B/backup/x.jpg", 1000, "2024-02-01T00:00:00Z", "bb"), Entry("C", "/C/x.jpg", 1000, "2023-01-01T00:00:00Z") } },
            new DuplicateGroup { FileSize = 10, Files = { Entry("A", "/A/docs/y.txt", 10, "2024-01-01T00:00:00Z"), Entry("B", "/B/y.txt", 10, "") } },
            new DuplicateGroup { FileSize = 500, Files = { Entry("B", "/B/one/z.bin", 500, ""), Entry("B", "/B/two/z.bin", 500, "") } },
        }
    });

    private static string Marks(ResultSet set) =>
        string.Join(" ", set.Groups.Select(g => string.Concat(g.Files.Select(f => f.IsMarked ? "x" : "-"))));

    [Fact]
    public void Rules_MarkWhatTheirLabelsSay_AndFilterNarrowsGroups()
    {
        var set = Sample();
        Assert.Equal(6, ResultService.Rules.Count);

        // Groups without a copy on A stay untouched.
        Assert.Equal(3, ResultService.Apply(set, set.Groups, MarkRule.MarkKeepingDisk, "a"));
        Assert.Equal("-xx -x --", Marks(set));
        Assert.Equal((3L, 2010L), (set.MarkedCount, set.MarkedBytes));

        // "/b/" matches without case as well; /B/backup and /B/y.txt were already marked, so the
        // return counts only the two newly marked z.bin copies.
        Assert.Equal(2, ResultService.Apply(set, set.Groups, MarkRule.MarkPathContains, "/b/"));
        Assert.Equal("-xx -x xx", Marks(set));
        // Group 3 is the only group with every copy marked.
        Assert.Equal(new[] { 3 }, ResultService.Filter(set, new ResultFilter { Status = GroupStatusFilter.AllCopiesMarked }).Select(g => g.Number));

        // UnmarkDisk clears the four B copies: x.jpg, y.txt and both z.bin.
        Assert.Equal(4, ResultService.Apply(set, set.Groups, MarkRule.UnmarkDisk, "B"));
        Assert.Equal("--x -- --", Marks(set));
        // Groups 2 and 3 are now unmarked, while group 1 keeps only C marked.
        Assert.Equal(new[] { 2, 3 }, ResultService.Filter(set, new ResultFilter { Status = GroupStatusFilter.WithoutMarks }).Select(g => g.Number));

        // Newest/oldest keep one copy by last modified; groups without dates stay as they are.
        ResultService.Apply(set, set.Groups, MarkRule.MarkKeepingNewest, null);
        // In group 2, B's empty date loses to A's, so B is marked; only group 3, with no dates at
        // all, stays as it was.
        Assert.Equal("x-x -x --", Marks(set));
        // Applied to group 1 alone, keeping the oldest copy (C) marks A and B and clears C.
        ResultService.Apply(set, set.Groups.Take(1), MarkRule.MarkKeepingOldest, null);
        Assert.Equal("xx- -x --", Marks(set));
        // Unmark returns 3, the files it cleared: A and B of group 1 and B of group 2.
        Assert.Equal(3, ResultService.Apply(set, set.Groups, MarkRule.Unmark, null));
        Assert.Equal((0L, 0L), (set.MarkedCount, set.MarkedBytes));

        int[] Shown(ResultFilter f) => ResultService.Filter(set, f).Select(g => g.Number).ToArray();
        // Text matching ignores case and searches paths: DOCS finds /A/docs/y.txt.
        Assert.Equal(new[] { 2 }, Shown(new ResultFilter { Text = "DOCS" }));
        Assert.Equal(new[] { 3 }, Shown(new ResultFilter { Text = "z.bin" }));
        Assert.Equal(new[] { 1 }, Shown(new ResultFilter { Disk = "C" }));
        // The minimum compares the group's file size; only 1000 reaches 600.
        Assert.Equal(new[] { 1 }, Shown(new ResultFilter { MinimumSize = 600 }));
        // Disk and text filters must both hold for a group to be shown.
        Assert.Equal(new[] { 1 }, Shown(new ResultFilter { Disk = "A", Text = "x.jpg" }));
    }

    [Fact]
    public void DeleteScript_ListsExactlyTheMarkedFiles_WithSizesAndChecksums()
    {
        var set = Sample();
        // Marks B and C of group 1 only: two 1000-byte files on two disks.
        ResultService.Apply(set, set.Groups.Take(1), MarkRule.MarkKeepingDisk, "A");
        string script = Path.Combine(TestSetup.NewFolder("script"), "delete.ps1");

        var result = DeleteScriptWriter.Write(script, set.MarkedFiles.ToList(), "/reports/r.json");

        Assert.Equal((2, 2000L, 2), (result.Files, result.Bytes, result.Disks));
        string text = File.ReadAllText(script);
        // The file list sits in a here-string between "$FileData = @'" and "'@", and the search
        // expects CRLF line endings literally.
        int start = text.IndexOf("$FileData = @'\r\n", StringComparison.Ordinal) + "$FileData = @'\r\n".Length;
        var rows = text[start..text.IndexOf("\r\n'@", start - 2, StringComparison.Ordinal)].Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // Each row is tab-separated index, size, checksum and path without its leading slash; bb
        // comes out as BB, and C's copy has an empty checksum column.
        Assert.Equal(new[] { "0\t1000\tBB\tB/backup/x.jpg", "1\t1000\t\tC/x.jpg" }, rows);
        // Each disk gets an entry with Original and Current roots of / here, and a missing volume
        // id is written as $null.
        Assert.Contains("@{ Disk = 'B'; Original = '/'; Current = '/'; VolumeId = $null },", text);
    }

    [AvaloniaFact]
    public async Task Window_OpensALoadedReport_AndWarnsOnCloseWithUnsavedMarks()
    {
        string folder = TestSetup.NewFolder("window");
        var files = new[]
        {
            DuplicatesTests.WriteIndex(folder, "A", DuplicatesTests.Entry("/A/x.jpg", 1000, "H1"), DuplicatesTests.Entry("/A/y.txt", 10, "H2")),
            DuplicatesTests.WriteIndex(folder, "B", DuplicatesTests.Entry("/B/x.jpg", 1000, "H1"), DuplicatesTests.Entry("/B/y.txt", 10, "H2")),
        };
        // Both disks hold x.jpg and y.txt with equal checksums, giving two groups of two files.
        var summary = await new CompareService().RunAsync(files, new DuplicateSearchOptions { MatchChecksum = true, ReportPath = Path.Combine(folder, "r.json") },
            new ProgressState(), CancellationToken.None);
        var report = await ResultService.LoadReportAsync(summary.ReportPath, CancellationToken.None);
        var set = new ResultSet(report);

        var window = new ResultsWindow(set, report);
        window.Show();
        var list = window.FindControl<ListBox>("ResultsListBox")!;
        // The list shows one row per group plus one per file: 2 + 4.
        Assert.Equal(2 + 4, list.ItemCount);
        Assert.StartsWith("Page 1 of 1", window.FindControl<TextBlock>("PageText")!.Text);

        // The marks are applied to the shared ResultSet after the window opened, and its marked
        // text still updates.
        ResultService.Apply(set, set.Groups, MarkRule.MarkKeepingDisk, "A");
        Assert.StartsWith("Marked for deletion: 2 file(s)", window.FindControl<TextBlock>("MarkedText")!.Text);
        window.Close();
        // With unsaved marks, Close leaves the window visible instead of closing it.
        Assert.True(window.IsVisible);
    }
}
