using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

/// <summary>
/// The Compare versions tab: the index files, the locations they form (with an editable name and root
/// folder each), the reference location and the report path.
/// </summary>
public partial class MainWindow
{
    private const string LocationsNotReadHint =
        "The locations are detected when the comparison starts, or now with 'Read index files and detect locations'.";

    /// <summary>The index files of all locations, in the order they were added.</summary>
    private readonly List<string> _versionFiles = new();

    /// <summary>The locations read from <see cref="_versionFiles"/>; null until they are read (again).</summary>
    private List<VersionLocation>? _locations;

    private async void OnAddVersionFilesClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select index files (all parts of all locations)",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Index files") { Patterns = new[] { "*.json" } } }
        });
        AddVersionFiles(files.Select(f => f.Path.LocalPath));
    }

    private async void OnAddVersionFolderClicked(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select a folder with index files",
            AllowMultiple = false
        });
        if (folders.Count == 0)
            return;

        string folder = folders[0].Path.LocalPath;
        var files = Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count == 0)
        {
            await MessageDialog.ShowAsync(this, "Compare versions", "There are no index files (*.json) in\n" + folder, "OK");
            return;
        }
        AddVersionFiles(files);
    }

    private void OnRemoveVersionFilesClicked(object? sender, RoutedEventArgs e)
    {
        var selected = VersionFilesListBox.SelectedItems?.OfType<string>().ToList() ?? new List<string>();
        if (selected.Count == 0)
            return;
        _versionFiles.RemoveAll(selected.Contains);
        VersionFilesChanged();
    }

    private void OnClearVersionFilesClicked(object? sender, RoutedEventArgs e)
    {
        _versionFiles.Clear();
        VersionFilesChanged();
    }

    private void AddVersionFiles(IEnumerable<string> files)
    {
        int before = _versionFiles.Count;
        foreach (string file in files)
        {
            if (!_versionFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                _versionFiles.Add(file);
        }
        if (_versionFiles.Count != before)
            VersionFilesChanged();
    }

    /// <summary>Shows the list of index files; the locations read from the previous list are forgotten.</summary>
    private void VersionFilesChanged()
    {
        VersionFilesListBox.ItemsSource = _versionFiles.ToList();
        VersionFilesSummaryText.Text = _versionFiles.Count == 0
            ? "No index files selected."
            : $"{_versionFiles.Count} index file(s) selected.";
        _locations = null;
        ShowLocations();
    }

    private async void OnReadLocationsClicked(object? sender, RoutedEventArgs e)
    {
        // While the index files are read, this button acts as the stop button.
        if (_isRunning)
        {
            StopRequested();
            return;
        }

        if (_versionFiles.Count == 0)
        {
            await MessageDialog.ShowAsync(this, "Compare versions", "Please add the index files of at least two locations (disks or folders).", "OK");
            return;
        }

        // The maximum number of locations for the hint comes from the Settings tab.
        ReadSettingsFromUi();
        await RunOperationAsync("Reading index files", ReadLocationsButton, async token =>
        {
            var locations = await DetectLocationsAsync(token);
            ResetProgressBar($"{locations.Count} location(s) detected.");
        });
    }

    /// <summary>Reads the index files, shows the locations they form and keeps them for the comparison.</summary>
    private async Task<List<VersionLocation>> DetectLocationsAsync(CancellationToken token)
    {
        var locations = await _versionService.InspectAsync(_versionFiles.ToList(), _progress, token);
        _locations = locations;
        ShowLocations();
        return locations;
    }

    /// <summary>Why this many locations cannot be compared (too few, or more than the Settings allow); null when they can.</summary>
    private string? LocationCountProblem(int count) =>
        VersionCompareService.LocationCountProblem(count, _settings.General.MaxVersionLocations);

    /// <summary>Shows <see cref="_locations"/>, the reference choices and the hint below them.</summary>
    private void ShowLocations()
    {
        LocationsItemsControl.ItemsSource = _locations;
        RefreshReferenceChoices(0);
        if (_locations is null)
        {
            LocationsHintText.Text = LocationsNotReadHint;
            return;
        }

        int empty = _locations.Count(l => l.Entries == 0);
        string? problem = LocationCountProblem(_locations.Count - empty);
        LocationsHintText.Text = problem?.Replace("\n", " ") ??
            $"{_locations.Count} location(s)" + (empty > 0 ? $", {empty} without entries (left out)" : string.Empty) +
            ". Change a name, or set a deeper root folder where a location keeps the files in a sub folder.";
    }

    /// <summary>Entry 0 compares with the newest version; then one entry per location.</summary>
    private void RefreshReferenceChoices(int selected)
    {
        var entries = new List<string> { "Newest version (per file the copy with the latest date)" };
        if (_locations is not null)
            entries.AddRange(_locations.Select(l => l.Label));
        ReferenceComboBox.ItemsSource = entries;
        ReferenceComboBox.SelectedIndex = Math.Clamp(selected, 0, entries.Count - 1);
    }

    /// <summary>One location of the list: its name in the report, its root folder and what it holds (bound to a <see cref="VersionLocation"/>).</summary>
    private Control BuildLocationItem()
    {
        var name = new TextBox
        {
            Margin = new Thickness(0, 0, 8, 0),
            Watermark = "Name in the report",
            [ToolTip.TipProperty] = "Name of this location in the report"
        };
        name.Bind(TextBox.TextProperty, new Binding(nameof(VersionLocation.Label)) { Mode = BindingMode.TwoWay });
        // The reference choices show the names.
        name.LostFocus += (_, _) => RefreshReferenceChoices(ReferenceComboBox.SelectedIndex);

        var root = new TextBox
        {
            [Grid.ColumnProperty] = 1,
            Watermark = "Root folder",
            [ToolTip.TipProperty] = "Relative paths start at this folder. Set it deeper (e.g. F:\\Backup) when this disk keeps the files in a sub folder. Files outside it are ignored."
        };
        root.Bind(TextBox.TextProperty, new Binding(nameof(VersionLocation.RootPath)) { Mode = BindingMode.TwoWay });

        var hint = new TextBlock
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnSpanProperty] = 2,
            Classes = { "hint" },
            Margin = new Thickness(2, 2, 0, 0)
        };
        hint.Bind(TextBlock.TextProperty, new Binding(nameof(VersionLocation.Info)));
        hint.Bind(ToolTip.TipProperty, new Binding(nameof(VersionLocation.Tooltip)));

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 3),
            Children = { name, root, hint }
        };
    }

    private async void OnBrowseVersionReportClicked(object? sender, RoutedEventArgs e)
    {
        string? folder = Path.GetDirectoryName(VersionReportTextBox.Text?.Trim() ?? string.Empty);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the version report as",
            SuggestedFileName = "Versions_Report.json",
            DefaultExtension = "json",
            ShowOverwritePrompt = true,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(
                !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? folder : AppPaths.DefaultReportFolder),
            FileTypeChoices = new[] { new FilePickerFileType("Version report") { Patterns = new[] { "*.json" } } }
        });
        if (file is not null)
            VersionReportTextBox.Text = file.Path.LocalPath;
    }
}
