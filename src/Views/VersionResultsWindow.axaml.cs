/*
 * Shows a saved version comparison report: header texts with totals and criteria, a per location
 * statistics grid, a folder tree and a paged, filterable table of file rows. The report
 * constructor fills every part once, then sets the filter combo boxes and calls ApplyFilter, which
 * narrows the report rows to _filtered and hands them to ShowPage, which shows one page of at most
 * RowsPerPage rows. The folder tree keeps a flat list of visible nodes that expand and collapse
 * edit in place. Selecting a folder sets _selectedFolder, which limits ApplyFilter to files under
 * that folder's path.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DiskToolkit.Models;
using DiskToolkit.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DiskToolkit.Views;

/// <summary>
/// Report of a cross location file version comparison: totals, per location comparison and missing counts, and a filterable
/// table of the files.
/// </summary>
public partial class VersionResultsWindow : Window
{
    /// <summary>
    /// ShowPage wraps only one page of this many rows in VersionRowView objects, so a large report
    /// never builds views for all of its rows at once.
    /// </summary>
    private const int RowsPerPage = 500;
    /// <summary>
    /// Always the first entry of the location filter, so combo index i stands for report location i
    /// - 1 and index 0 gives -1, meaning no location restriction.
    /// </summary>
    private const string AnyLocation = "(any location)";

    private readonly VersionReport _report;

    /// <summary>
    /// Rows that pass the current filter, in report order; ApplyFilter replaces the list and
    /// ShowPage reads slices of it.
    /// </summary>
    private List<VersionRow> _filtered = [];
    /// <summary>
    /// Every folder node in report order, including nodes whose parent is not in the report;
    /// ExpandLevels walks this list.
    /// </summary>
    private readonly List<FolderNodeView> _allFolders = [];
    /// <summary>
    /// Flattened tree as shown in FoldersListBox, in depth first order, so a node's visible
    /// descendants are the rows that follow it with a greater Depth.
    /// </summary>
    private readonly ObservableCollection<FolderNodeView> _visibleFolders = [];
    private FolderNodeView? _rootFolder;
    /// <summary>
    /// Null, or a folder with an empty path, means files from all folders are listed.
    /// </summary>
    private VersionFolder? _selectedFolder;
    /// <summary>
    /// Zero based page index; ShowPage clamps it into range before using it.
    /// </summary>
    private int _page;

    private const int MaxFileNodes = 5000;
    private LatestSelectionState? _choices;
    private LatestNodeView? _latestRoot;
    private Dictionary<string, VersionRow>? _rowsByKey;
    private Dictionary<string, VersionFolder>? _foldersByKey;
    private bool _latestTree;
    private Dictionary<VersionRow, LatestNodeView>? _flatNodes;
    private readonly List<LatestNodeView> _latestFolders = [];
    private readonly ObservableCollection<LatestNodeView> _latestVisible = [];

    /// <summary>
    /// Only loads the XAML layout; the report fields stay unset and no content is built.
    /// </summary>
    public VersionResultsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the named controls exist before they
    /// are filled.
    /// </summary>
    public VersionResultsWindow(VersionReport report) : this()
    {
        _report = report;

        Title = "Version comparison - " + Path.GetFileName(report.FilePath);
        VersionTotals totals = report.Totals;
        ReportText.Text = "Report: " + report.FilePath;
        TotalsText.Text = $"{totals.Files:N0} distinct files on {report.Locations.Count} locations:  " +
                          $"{totals.Identical:N0} identical everywhere  -  {totals.Differs:N0} with different versions  -  " +
                          $"{totals.Conflict:N0} conflicts  -  {totals.Missing:N0} missing somewhere  -  {totals.OnlyOne:N0} on one location only" +
                          (report.IdenticalOmitted ? "   (identical files are not listed)" : string.Empty);
        // A null Reference means each file is compared against its newest version.
        CriteriaText.Text = $"Compared against: {report.Reference ?? "the newest version"}  -  {string.Join(", ", report.Criteria)}  -  generated {report.GeneratedAt}";

        // These builders run before ApplyFilter, so the folder tree and header exist before the
        // first page of rows is shown.
        BuildLocationCards();
        BuildLocationsGrid();
        BuildHeader();
        BuildFolderTree();
        BuildLatest();

        StatusFilterComboBox.ItemsSource = StatusFilters.Select(s => s.Name).ToList();
        StatusFilterComboBox.SelectedIndex = 0;

        // AnyLocation comes first so the remaining entries line up with report.Locations shifted
        // by one.
        List<string> locationChoices = [AnyLocation];
        locationChoices.AddRange(report.Locations.Select(l => l.Label));
        LocationFilterComboBox.ItemsSource = locationChoices;
        LocationFilterComboBox.SelectedIndex = 0;

        StateFilterComboBox.ItemsSource = StateFilters.Select(s => s.Name).ToList();
        StateFilterComboBox.SelectedIndex = 0;

        // An empty report gets index -1, meaning no target is selected. Ties go to the earlier
        // location because OrderByDescending keeps input order for equal keys: sums 3, 10, 10 pick
        // index 1.
        TargetComboBox.ItemsSource = report.Locations.Select(l => l.Label).ToList();
        // Default target: the location that is most out of date (most files missing or older),
        // which is the obvious place to copy those files to.
        TargetComboBox.SelectedIndex = report.Locations.Count == 0
            ? -1
            : report.Locations
                    .Select((l, i) => (Location: l, Index: i))
                    .OrderByDescending(x => x.Location.Stats.Missing + x.Location.Stats.Older)
                    .First().Index;

        // Checked once when the window opens; a report file named report.json enables the button
        // only if report.html sits beside it.
        OpenHtmlButton.IsEnabled = System.IO.File.Exists(HtmlPath);

        ApplyFilter();

        DiskToolkit.Infrastructure.AppLog.Info("Version results window opened for " + report.FilePath + ".");
    }

    /// <summary>
    /// Same folder and name as the report with the extension replaced, such as report.json becoming
    /// report.html.
    /// </summary>
    private string HtmlPath => Path.ChangeExtension(_report.FilePath, ".html");

    /// <summary>
    /// Builds the per location comparison table: a header row and one row per location with its counts
    /// and the size of what has to be copied to it.
    /// </summary>
    private void BuildLocationsGrid()
    {
        // Twelve columns; the fifth is titled Newest when there is no reference location and
        // Reference when there is one.
        string[] titles = ["Location", "Root", "Files", "Identical", _report.Reference is null ? "Newest" : "Reference", "Newer", "Older", "Conflict", "Missing", "Elsewhere", "Only here", "To copy"];

        LocationsGrid.ColumnDefinitions.Clear();
        LocationsGrid.RowDefinitions.Clear();
        for (int i = 0; i < titles.Length; i++)
            LocationsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // One header row plus one row per location, hence the <= bound.
        for (int row = 0; row <= _report.Locations.Count; row++)
            LocationsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // Label and root path stay left aligned; every count column is right aligned.
        Cell(0, 0, titles[0], bold: true);
        Cell(0, 1, titles[1], bold: true);
        for (int i = 2; i < titles.Length; i++)
            Cell(0, i, titles[i], bold: true, alignRight: true);

        for (int i = 0; i < _report.Locations.Count; i++)
        {
            VersionLocation location = _report.Locations[i];
            VersionLocationStats s = location.Stats;
            // Row 0 holds the titles, so location i goes to grid row i + 1.
            int row = i + 1;

            Cell(row, 0, location.Label, bold: true, tooltip: location.Info + Environment.NewLine + location.Tooltip);
            Cell(row, 1, location.RootPath, tooltip: location.RootPath);
            Cell(row, 2, s.Present.ToString("N0"), alignRight: true);
            Cell(row, 3, s.Identical.ToString("N0"), alignRight: true);
            Cell(row, 4, s.Newest.ToString("N0"), alignRight: true);
            Cell(row, 5, s.Newer.ToString("N0"), alignRight: true);
            Cell(row, 6, s.Older.ToString("N0"), alignRight: true);
            Cell(row, 7, s.Different.ToString("N0"), alignRight: true);
            Cell(row, 8, s.Missing.ToString("N0"), alignRight: true);
            Cell(row, 9, s.Elsewhere.ToString("N0"), alignRight: true);
            Cell(row, 10, s.OnlyHere.ToString("N0"), alignRight: true);
            Cell(row, 11, CompareService.FormatBytes(s.BytesBehind), alignRight: true, tooltip: "Size of the missing files and older versions: what has to be copied to make this location up to date.");
        }
    }

    /// <summary>
    /// The status and location headers take their widths from VersionRowView constants, while the
    /// file column is fixed at 426.
    /// </summary>
    private void BuildHeader()
    {
        HeaderPanel.Children.Clear();

        HeaderPanel.Children.Add(new TextBlock
        {
            Text = _report.MatchMode == VersionMatchMode.FileName ? "File name" : "File (relative path)",
            Width = 426,
            FontWeight = FontWeight.SemiBold,
        });
        HeaderPanel.Children.Add(new TextBlock { Text = "Status", Width = VersionRowView.StatusWidth, FontWeight = FontWeight.SemiBold });

        foreach (VersionLocation location in _report.Locations)
        {
            TextBlock header = new()
            {
                Text = location.Label,
                Width = VersionRowView.CellWidth,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Padding = new Avalonia.Thickness(8, 0, 0, 0),
            };
            ToolTip.SetTip(header, location.Label + "\n" + location.RootPath);
            HeaderPanel.Children.Add(header);
        }
    }

    /// <summary>
    /// A row is kept only if it passes every active criterion: status, selected folder, search
    /// text, and location state.
    /// </summary>
    private void ApplyFilter()
    {
        string text = FilterTextBox.Text?.Trim() ?? string.Empty;
        // Math.Max turns a selected index of -1 into 0, so the first filter entry is used when
        // nothing is selected.
        Func<VersionRow, bool> status = StatusFilters[Math.Max(StatusFilterComboBox.SelectedIndex, 0)].Match;

        int location = LocationFilterComboBox.SelectedIndex - 1;
        Func<VersionCopy, bool> state = StateFilters[Math.Max(StateFilterComboBox.SelectedIndex, 0)].Match;
        // The trailing backslash makes folder src match src\a.txt but not srcx\b.txt; the root
        // folder, with an empty path, adds no restriction.
        string? folderPrefix = _selectedFolder is { Path.Length: > 0 } folder ? folder.Path + "\\" : null;

        _filtered = _report.Rows.Where(r =>
        {
            if (!status(r))
                return false;
            if (folderPrefix is not null && !r.File.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            // The case-insensitive search text matches either the row's file or the path of any of
            // its copies.
            if (text.Length > 0 && r.File.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0
                                && !r.Copies.Any(c => c.Path is not null && c.Path.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                return false;

            // With a specific location, that location's copy must satisfy the state filter; a row
            // with too few copies for the index is excluded.
            if (location >= 0)
                return location < r.Copies.Count && state(r.Copies[location]);
            // With any location, a state filter at index 0 lets every row through; any other
            // choice needs at least one matching copy.
            return StateFilterComboBox.SelectedIndex <= 0 || r.Copies.Any(state);
        }).ToList();

        // The filtered list has changed, so viewing goes back to the first page.
        _page = 0;
        ShowPage();
    }

    private void ShowPage()
    {
        // Ceiling division: 1001 rows give 3 pages, and 0 rows still give 1 page so the clamp
        // below has a valid range. The clamp also absorbs the decrement from OnPrevPageClicked on
        // the first page.
        int pageCount = Math.Max(1, (_filtered.Count + RowsPerPage - 1) / RowsPerPage);
        _page = Math.Clamp(_page, 0, pageCount - 1);

        RowsListBox.ItemsSource = _filtered.Skip(_page * RowsPerPage).Take(RowsPerPage)
            .Select(r => new VersionRowView(r, _report.Locations)).ToList();

        PageText.Text = _filtered.Count == 0
            ? "No files match the filter."
            : $"Page {_page + 1:N0} of {pageCount:N0}  ({_filtered.Count:N0} of {_report.Rows.Count:N0} rows shown)";
        // These buttons are disabled at the ends, so Next never moves past the last page.
        PrevPageButton.IsEnabled = _page > 0;
        NextPageButton.IsEnabled = _page < pageCount - 1;
    }

    private void OnApplyFilterClicked(object? sender, RoutedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Builds the folder tree from the report's folders, with a column per location.
    /// </summary>
    private void BuildFolderTree()
    {
        if (_report.Folders.Count == 0)
        {
            // Without folders there is nothing to show: the pane collapses and the files take the whole window.
            FolderPanel.IsVisible = false;
            TreeSplitter.IsVisible = false;
            TreeAndFilesGrid.RowDefinitions[0].Height = new GridLength(0);
            return;
        }

        // Paths are matched case-insensitively; a duplicate path keeps only the last node in the
        // lookup, although both stay in _allFolders.
        Dictionary<string, FolderNodeView> byPath = new(StringComparer.OrdinalIgnoreCase);
        foreach (VersionFolder folder in _report.Folders)
        {
            FolderNodeView node = new(folder, _report.Locations);
            byPath[folder.Path] = node;
            _allFolders.Add(node);
        }

        foreach (FolderNodeView node in _allFolders)
        {
            // The folder with an empty path is the scan root and has no parent to link.
            if (node.Folder.Path.Length == 0)
            {
                _rootFolder = node;
                continue;
            }

            // A folder whose parent path is not in the report stays unlinked, so Visit never
            // reaches it from the root.
            if (byPath.TryGetValue(node.Folder.ParentPath, out FolderNodeView? parent))
            {
                node.Parent = parent;
                parent.Children.Add(node);
            }
        }

        // Without an empty path folder the first folder becomes the root; the list is non-empty
        // here, so index 0 exists.
        _rootFolder ??= _allFolders[0];

        FolderHeaderPanel.Children.Clear();
        FolderHeaderPanel.Children.Add(new TextBlock { Text = "Folder", Width = 426, FontWeight = FontWeight.SemiBold });
        FolderHeaderPanel.Children.Add(new TextBlock { Text = "Files (sub tree)", Width = 130, FontWeight = FontWeight.SemiBold });
        foreach (VersionLocation location in _report.Locations)
        {
            FolderHeaderPanel.Children.Add(new TextBlock
            {
                Text = location.Label,
                Width = 180,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Padding = new Avalonia.Thickness(8, 0, 0, 0),
            });
        }

        // An observable collection lets the toggle handler insert and remove rows without
        // rebuilding the whole list.
        FoldersListBox.ItemsSource = _visibleFolders;
        // Clicks from buttons inside the folder rows bubble up to the list box and are handled
        // here.
        FoldersListBox.AddHandler(Button.ClickEvent, OnFolderToggleClicked, RoutingStrategies.Bubble);

        // Only nodes with Depth below 1 start expanded.
        ExpandLevels(1);
    }

    /// <summary>
    /// With only differing folders asked for, a folder whose files are identical everywhere is hidden.
    /// The folder the scan was given is always shown as the root of the tree.
    /// </summary>
    private bool FolderShown(FolderNodeView node) =>
        OnlyDiffFoldersCheckBox.IsChecked != true || !node.Folder.AllIdentical || ReferenceEquals(node, _rootFolder);

    /// <summary>Rebuilds the rows shown from the tree: an expanded folder shows its sub folders.</summary>
    private void RebuildVisibleFolders()
    {
        // The root stays null when the report has no folders and the tree pane is hidden.
        if (_rootFolder is null)
            return;

        // Clearing the collection drops the list selection, so the selected node is remembered and
        // restored if it is still visible.
        FolderNodeView? selected = FoldersListBox.SelectedItem as FolderNodeView;

        List<FolderNodeView> visible = [];
        void Visit(FolderNodeView node)
        {
            visible.Add(node);
            if (!node.IsExpanded)
                return;
            foreach (FolderNodeView child in node.Children.Where(FolderShown))
                Visit(child);
        }
        Visit(_rootFolder);

        _visibleFolders.Clear();
        foreach (FolderNodeView node in visible)
            _visibleFolders.Add(node);

        if (selected is not null && visible.Contains(selected))
            FoldersListBox.SelectedItem = selected;
    }

    private void ExpandLevels(int levels)
    {
        foreach (FolderNodeView node in _allFolders)
            node.IsExpanded = node.Depth < levels;
        RebuildVisibleFolders();
    }

    /// <summary>A press on the toggle button of a folder row expands or collapses it.</summary>
    private void OnFolderToggleClicked(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Control { DataContext: FolderNodeView node } || !node.HasChildren)
            return;

        if (e.Source is not Button button || !button.Classes.Contains("toggle"))
            return;

        e.Handled = true;

        int index = _visibleFolders.IndexOf(node);
        if (index < 0)
            return;

        if (node.IsExpanded)
        {
            node.IsExpanded = false;
            // The index stays at index + 1 because RemoveAt shifts later rows up. For a depth 1
            // node at row 4 with rows 5 and 6 deeper and row 7 at depth 1, rows 5 and 6 are
            // removed.
            for (int below = index + 1; below < _visibleFolders.Count && _visibleFolders[below].Depth > node.Depth;)
                _visibleFolders.RemoveAt(below);
            return;
        }

        node.IsExpanded = true;
        List<FolderNodeView> insert = [];
        foreach (FolderNodeView child in node.Children)
            CollectInserted(child, insert);

        // Collected rows go directly after the expanded node, in their collected order, which
        // keeps the depth first layout.
        for (int i = 0; i < insert.Count; i++)
            _visibleFolders.Insert(index + 1 + i, insert[i]);
    }

    private void OnCollapseFoldersClicked(object? sender, RoutedEventArgs e) => ExpandLevels(1);

    /// <summary>
    /// Nodes with Depth below 3 are expanded, so folders down to depth 3 become visible.
    /// </summary>
    private void OnExpandFoldersClicked(object? sender, RoutedEventArgs e) => ExpandLevels(3);

    /// <summary>
    /// Changing the differing folders option changes which children FolderShown accepts, so the
    /// whole visible list is rebuilt.
    /// </summary>
    private void OnOnlyDiffFoldersChanged(object? sender, RoutedEventArgs e)
    {
        RebuildVisibleFolders();
    }

    private void OnFolderSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        VersionFolder? selected = (FoldersListBox.SelectedItem as FolderNodeView)?.Folder;
        // An event that lands on the folder already selected does not re-run the filter; a cleared
        // selection gives null and lists all folders.
        if (ReferenceEquals(selected, _selectedFolder))
            return;

        _selectedFolder = selected;
        FilesTitleText.Text = selected is null || selected.Path.Length == 0
            ? "Files (all folders)"
            : "Files in " + selected.Path + " and its sub folders";
        ApplyFilter();
    }

    private void OnPrevPageClicked(object? sender, RoutedEventArgs e)
    {
        // Going below zero is harmless because ShowPage clamps the page back to 0.
        _page--;
        ShowPage();
    }
}
