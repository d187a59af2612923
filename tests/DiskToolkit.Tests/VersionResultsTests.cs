/*
 * Builds a real report with VersionCompareService from three index files on drive-letter roots,
 * then checks it three ways. VersionResultsWindow is driven headless, a copy plan and script are
 * made for the most out-of-date location, and the latest-version auto selection and its script are
 * checked. ThreeLocationReportAsync is shared by all three tests. Named finds controls by name and
 * Click finds buttons by their content. Dispatcher.UIThread.RunJobs is called where layout and
 * bindings must catch up before the visual tree is searched.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DiskToolkit.Models;
using DiskToolkit.Services;
using DiskToolkit.Views;
using Xunit;

namespace DiskToolkit.Tests;

/// <summary>The version results window, its copy script and the Latest version tab, on a real three-location report.</summary>
public class VersionResultsTests
{
    /// <summary>
    /// Old is the earliest of these values, then Jan, Feb, Mar and Apr in order.
    /// </summary>
    private const string Jan = "2024-01-01T10:00:00Z", Feb = "2024-02-01T10:00:00Z", Mar = "2024-03-01T10:00:00Z", Apr = "2024-04-01T10:00:00Z", Old = "2023-05-01T10:00:00Z";

    /// <summary>
    /// Laptop holds the newest report and the only util.cs, Backup the newest readme, Old lacks two files and holds
    /// two older versions: Old is the most out-of-date location.
    /// </summary>
    private static async Task<VersionReport> ThreeLocationReportAsync()
    {
        string folder = TestSetup.NewFolder("versions");
        // Each entry's name is the last backslash-separated segment and its path the root, a
        // backslash and the relative path; no checksums are set.
        string Index(string disk, string root, params (string Rel, long Size, string Modified)[] files)
        {
            string path = Path.Combine(folder, disk + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                diskName = disk, created = "2024-05-01T08:00:00Z", rootPath = root, volumeId = (string?)null,
                files = files.Select(f => new FileMetaData
                {
                    Name = f.Rel.Split('\\')[^1], Path = root + "\\" + f.Rel, Size = f.Size, LastModified = f.Modified,
                }),
            }));
            return path;
        }
        List<string> indexes =
        [
            Index("Laptop", @"D:\Work", (@"docs\report.docx", 200, Mar), (@"docs\notes.txt", 10, Jan), (@"src\main.cs", 30, Feb),
                  (@"src\lib\util.cs", 40, Feb), ("readme.md", 5, Jan), (@"photos\a.jpg", 900, Old)),
            Index("Backup", @"E:\Backup\Work", (@"docs\report.docx", 150, Jan), (@"docs\notes.txt", 10, Jan), (@"src\main.cs", 30, Feb),
                  ("readme.md", 6, Apr), (@"photos\a.jpg", 900, Old)),
            Index("Old", @"F:\Old\Work", (@"docs\notes.txt", 10, Jan), (@"src\main.cs", 20, Old), ("readme.md", 4, Old), (@"photos\a.jpg", 900, Old)),
        ];

        VersionCompareService service = new();
        List<VersionLocation> locations = await service.InspectAsync(indexes, new ProgressState(), CancellationToken.None);
        // AlsoWriteHtml produces the HTML output, which the window test expects to enable its
        // OpenHtmlButton.
        VersionCompareOptions options = new() { IncludeIdentical = true, AlsoWriteHtml = true };
        VersionCompareSummary summary = await service.RunAsync(new VersionCompareRequest
        {
            Locations = locations, Options = options, ReferenceLocation = -1, OutputFile = Path.Combine(folder, "versions.json"),
        }, 0, new ProgressState(), CancellationToken.None);
        return await VersionCompareService.LoadReportAsync(summary.ReportPath, CancellationToken.None);
    }

    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Raises the click event directly on the first logical-tree Button whose content equals the
    /// text, so no pointer input or layout is needed.
    /// </summary>
    private static void Click(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Window_OpensOnAReport_AndShowsItsRowsFiltersDetailsAndLatestVersion()
    {
        VersionReport report = await ThreeLocationReportAsync();
        VersionResultsWindow window = new(report);
        window.Show();

        // One card per location, and the grid has one more row than there are locations.
        Assert.Equal(3, Named<WrapPanel>(window, "LocationCardsPanel").Children.Count);
        Assert.Equal(4, Named<Grid>(window, "LocationsGrid").RowDefinitions.Count);
        // Six distinct files: report.docx, notes.txt, main.cs, util.cs, readme.md and a.jpg.
        Assert.Contains("6 distinct files on 3 locations", Named<TextBlock>(window, "TotalsText").Text);
        // At least the root, docs, src and photos folders are listed.
        Assert.True(Named<ListBox>(window, "FoldersListBox").ItemCount >= 4);
        // The most out-of-date location is the default copy target.
        Assert.Equal("Old", Named<ComboBox>(window, "TargetComboBox").SelectedItem);
        Assert.True(Named<Button>(window, "OpenHtmlButton").IsEnabled);

        ListBox rows = Named<ListBox>(window, "RowsListBox");
        Assert.Equal(6, rows.ItemCount);
        // Selecting a row fills DetailsText with every location and each copy's full path.
        rows.SelectedIndex = rows.Items.Cast<VersionRowView>().ToList().FindIndex(r => r.File == @"docs\report.docx");
        string details = Named<TextBlock>(window, "DetailsText").Text!;
        Assert.All(report.Locations, l => Assert.Contains(l.Label, details));
        Assert.Contains(@"E:\Backup\Work\docs\report.docx", details);

        // Status "Identical everywhere" narrows the rows to notes.txt and a.jpg.
        Named<ComboBox>(window, "StatusFilterComboBox").SelectedIndex = 6;
        // The chosen status takes effect once Apply is clicked.
        Click(window, "Apply");
        Assert.Equal(2, rows.ItemCount);
        Assert.StartsWith("Page 1 of 1", Named<TextBlock>(window, "PageText").Text);

        // The folder tree narrows the rows to a folder and below.
        Named<ComboBox>(window, "StatusFilterComboBox").SelectedIndex = 0;
        ListBox folders = Named<ListBox>(window, "FoldersListBox");
        folders.SelectedItem = folders.Items.Cast<FolderNodeView>().First(f => f.Folder.Path == "src");
        Assert.Equal(2, rows.ItemCount);
        // Under "Only differing folders" the identical photos folder stays hidden when the root is collapsed and opened by its toggle.
        Named<CheckBox>(window, "OnlyDiffFoldersCheckBox").IsChecked = true;
        // RunJobs lets the list rebuild its item containers, so the toggle buttons exist in the
        // visual tree.
        Dispatcher.UIThread.RunJobs();
        Button rootToggle = window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("toggle") && b.DataContext is FolderNodeView { Depth: 0 });
        // Two clicks collapse and reopen the root; photos, whose files are identical everywhere,
        // is not listed after that.
        rootToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        rootToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["", "docs", "src"], folders.Items.Cast<FolderNodeView>().Select(f => f.Folder.Path));

        // The second tab is the Latest version view, and RunJobs builds its list before it is
        // searched.
        window.GetLogicalDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        ListBox latest = Named<ListBox>(window, "LatestListBox");
        LatestNodeView readme = latest.Items.Cast<LatestNodeView>().First(n => n.Name == "readme.md");
        // A press on a location's cell chooses it as the source.
        Border oldCell = window.GetVisualDescendants().OfType<Border>()
            .First(b => b.Classes.Contains("lcell") && b.DataContext is LatestCellView { Location: 2 } c && c.Node == readme);
        // Headless mouse down and up at a point inside the cell, in window coordinates, go through
        // normal pointer handling instead of a raised event.
        Point at = oldCell.TranslatePoint(new Point(10, 5), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Location 2 is Old, and one manual choice is recorded.
        Assert.Equal(("Old", "1 choice(s)."), (readme.CopyFromText, Named<TextBlock>(window, "LatestInfoText").Text));

        // Select newest replaces the manual choice: the root folder comes from one location and
        // readme.md from Backup, whose copy is newest (Apr).
        Click(window, "Select newest");
        Assert.StartsWith("Selected the newest version: 1 folder choice(s), 1 file choice(s)", Named<TextBlock>(window, "LatestInfoText").Text);
        Assert.Equal("Backup", readme.CopyFromText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CopyPlan_ToTheMostOutOfDateLocation_CopiesMissingAndOlderFilesFromTheirNewestSource()
    {
        VersionReport report = await ThreeLocationReportAsync();
        // The target is found by its label rather than assumed to sit at index 2.
        int target = report.Locations.FindIndex(l => l.Label == "Old");

        CopyPlan plan = CopyScriptWriter.Plan(report.Locations, report.Rows, target, copyMissing: true, updateOlder: true, overwriteNewerAndConflicts: false);

        // Old lacks report.docx and util.cs (2 missing) and holds older readme.md and main.cs (2
        // older).
        Assert.Equal((2, 2), (plan.Missing, plan.Older));
        // Items are keyed by target path; here C marks the missing files and U the older ones.
        var items = plan.Items.ToDictionary(i => i.TargetPath, i => (i.Action, i.Source.Label, i.SourcePath));
        Assert.Equal(('C', "Laptop", @"D:\Work\docs\report.docx"), items[@"F:\Old\Work\docs\report.docx"]);
        Assert.Equal(('C', "Laptop", @"D:\Work\src\lib\util.cs"), items[@"F:\Old\Work\src\lib\util.cs"]);
        Assert.Equal(('U', "Backup", @"E:\Backup\Work\readme.md"), items[@"F:\Old\Work\readme.md"]);
        // main.cs has the same newest date on Laptop and Backup, so only the action is checked,
        // not the source.
        Assert.Equal('U', items[@"F:\Old\Work\src\main.cs"].Action);

        string script = Path.Combine(TestSetup.NewFolder("script"), "copy.ps1");
        CopyScriptResult result = CopyScriptWriter.Write(script, plan, report.FilePath);
        string text = File.ReadAllText(script);
        Assert.Equal(4, result.Files);
        // The script may start with a byte order mark, which is trimmed before checking that it
        // opens with a block comment.
        Assert.StartsWith("<#", text.TrimStart('\uFEFF'));
        // The row holds action C, size 200, an empty column, then source and target paths with the
        // drive removed.
        Assert.Contains("\tC\t200\t\tWork\\docs\\report.docx\tOld\\Work\\docs\\report.docx\r\n", text);
    }

    [AvaloniaFact]
    public async Task LatestVersionAutoSelection_TakesTheMostCompleteLocation_AndTheNewerFilesElsewhere()
    {
        VersionReport report = await ThreeLocationReportAsync();

        // Laptop, location 0, holds the most files, so the whole root comes from it; only
        // readme.md is newer elsewhere, on Backup (1).
        LatestVersion.AutoSelectResult auto = LatestVersion.AutoSelect(report.Folders, report.Rows);
        Assert.Equal(new Dictionary<string, int> { [""] = 0 }, auto.Folders);
        Assert.Equal(new Dictionary<string, int> { ["readme.md"] = 1 }, auto.Files);

        // Rows are keyed by lowercased file path to match the keys AutoSelect returned.
        Dictionary<string, VersionRow> rows = report.Rows.ToDictionary(r => r.File.ToLowerInvariant());
        List<LatestCopyItem> items = LatestVersion.BuildItems(report.Locations, report.MatchMode,
            auto.Folders,
            auto.Files.Select(kv => new KeyValuePair<VersionRow, int>(rows[kv.Key], kv.Value)));
        string script = LatestCopyScriptWriter.Build(report.Locations, items, report.FilePath);

        // The item data has a tab-separated D line for the folder choice from location 0 and an F
        // line for readme.md from location 1.
        Assert.Contains("$ItemData = @'\r\nD\t0\t\treadme.md\r\nF\t1\treadme.md\t\r\n'@", script);
        Assert.Contains("From Laptop: 1 folder(s), 0 file(s)", script);
        Assert.Contains("From Backup: 0 folder(s), 1 file(s)", script);
    }
}
