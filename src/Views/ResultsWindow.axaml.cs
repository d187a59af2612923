/*
 * Shows the duplicate groups of a ResultSet, lets the user narrow them with filters, mark copies
 * by rule and write a PowerShell delete script for the marked files. The constructor fills the
 * combo boxes and subscribes to MarksChanged, then ApplyFilter asks ResultService.Filter for
 * matching groups and stores them in _filtered. ShowPage flattens one page of that list into rows.
 * The auto-mark rules act on every filtered group, not only the page shown. _changedSinceScript is
 * set by every mark change and cleared once a script is written, and the closing handler reads it
 * to decide whether to warn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

public partial class ResultsWindow : Window
{
    /// <summary>
    /// A page holds up to this many groups, but each group's files are listed under it, so a page
    /// can have many more rows.
    /// </summary>
    private const int GroupsPerPage = 300;
    /// <summary>
    /// Sentinel shown first in the disk filter; CurrentFilter turns it into a null disk, meaning no
    /// disk restriction.
    /// </summary>
    private const string AllDisks = "(all disks)";

    /// <summary>
    /// StatusFilterComboBox.SelectedIndex indexes this array directly, so the labels shown and the
    /// values here must keep the same order.
    /// </summary>
    private static readonly (GroupStatusFilter Value, string Label)[] StatusFilters =
    {
        (GroupStatusFilter.All, "All groups"),
        (GroupStatusFilter.WithMarks, "Groups with marked copies"),
        (GroupStatusFilter.WithoutMarks, "Groups without marked copies"),
        (GroupStatusFilter.AllCopiesMarked, "Groups with ALL copies marked (!)")
    };

    private readonly ResultSet _set;
    private readonly DuplicateReport _report;
    /// <summary>
    /// Result of the latest ApplyFilter; ShowPage pages through it and the auto-mark rules use all
    /// of it.
    /// </summary>
    private List<ResultGroup> _filtered = new();
    private int _page;
    private bool _changedSinceScript;
    /// <summary>
    /// Lets the Close() call made after the user confirms pass OnWindowClosing without asking
    /// again.
    /// </summary>
    private bool _closeConfirmed;

    public ResultsWindow()
    {
        // The other constructor chains here through this(), so the named controls exist before it
        // touches them.
        InitializeComponent();
    }

    public ResultsWindow(ResultSet set, DuplicateReport report) : this()
    {
        _set = set;
        _report = report;

        ReportText.Text = "Report: " + report.FilePath;
        SummaryText.Text = $"{set.Groups.Count:N0} duplicate groups, {set.Groups.Sum(g => g.Files.Count):N0} files, " +
                           $"reclaimable {CompareService.FormatBytes(report.TotalWastedBytes)}  -  criteria: {string.Join(", ", report.Criteria)}  -  " +
                           $"generated {report.GeneratedAt}";

        var disks = new List<string> { AllDisks };
        disks.AddRange(set.DiskNames);
        DiskFilterComboBox.ItemsSource = disks;
        DiskFilterComboBox.SelectedIndex = 0;

        RuleDiskComboBox.ItemsSource = set.DiskNames;
        // Left at -1 when there are no disks, so OnApplyRuleClicked's empty-disk check stops the
        // disk rules.
        RuleDiskComboBox.SelectedIndex = set.DiskNames.Count > 0 ? 0 : -1;

        StatusFilterComboBox.ItemsSource = StatusFilters.Select(s => s.Label).ToList();
        StatusFilterComboBox.SelectedIndex = 0;
        RuleComboBox.ItemsSource = ResultService.Rules.Select(r => r.Label).ToList();
        RuleComboBox.SelectedIndex = 0;

        // The handler only refreshes the summary text; callers that change marks call ShowPage
        // themselves to redraw the list.
        _set.MarksChanged += () =>
        {
            _changedSinceScript = true;
            UpdateMarkedText();
        };
        Closing += OnWindowClosing;

        // Runs after the combo boxes have selections, because CurrentFilter reads them.
        ApplyFilter();
        UpdateMarkedText();
        AppLog.Info($"Results window opened for {report.FilePath}.");
    }

    // ---- filtering and paging ------------------------------------------------

    private ResultFilter CurrentFilter() => new()
    {
        Text = FilterTextBox.Text ?? string.Empty,
        Disk = DiskFilterComboBox.SelectedItem is string disk && disk != AllDisks ? disk : null,
        Status = StatusFilterComboBox.SelectedIndex >= 0 ? StatusFilters[StatusFilterComboBox.SelectedIndex].Value : GroupStatusFilter.All,
        MinimumSize = ParseLong(MinSizeFilterTextBox.Text) * 1024L
    };

    private void ApplyFilter()
    {
        _filtered = ResultService.Filter(_set, CurrentFilter());
        // The new result can have fewer pages, so paging restarts at the first page.
        _page = 0;
        ShowPage();
    }

    private void ShowPage()
    {
        // Ceiling division with at least one page: 301 groups give (301 + 299) / 300 = 2 pages,
        // and 0 groups still give 1.
        var totalPages = Math.Max(1, (_filtered.Count + GroupsPerPage - 1) / GroupsPerPage);
        // Keeps the page valid after the list shrinks or a button steps past an end; page index 5
        // with 2 pages becomes 1.
        _page = Math.Clamp(_page, 0, totalPages - 1);

        var rows = new List<object>();
        // Each group object is added followed by its own files, so the list box receives both
        // kinds of item in one flat list.
        foreach (var group in _filtered.Skip(_page * GroupsPerPage).Take(GroupsPerPage))
        {
            rows.Add(group);
            rows.AddRange(group.Files);
        }

        ResultsListBox.ItemsSource = rows;
        PageText.Text = _filtered.Count == 0
            ? "No groups match the filter."
            : $"Page {_page + 1:N0} of {totalPages:N0}  ({_filtered.Count:N0} of {_set.Groups.Count:N0} groups shown)";
        PrevPageButton.IsEnabled = _page > 0;
        NextPageButton.IsEnabled = _page < totalPages - 1;
    }

    private void UpdateMarkedText()
    {
        // Groups whose every copy is marked get a separate warning because deleting them leaves no
        // copy in the compared index.
        var allMarkedCount = _set.Groups.Count(g => g.AllMarked);
        MarkedText.Text = _set.MarkedCount == 0
            ? "No files marked for deletion."
            : $"Marked for deletion: {_set.MarkedCount:N0} file(s), {CompareService.FormatBytes(_set.MarkedBytes)}" +
              (allMarkedCount > 0 ? $"   WARNING: {allMarkedCount:N0} group(s) have ALL copies marked" : string.Empty);
    }

    private void OnApplyFilterClicked(object? sender, RoutedEventArgs e) => ApplyFilter();

    private void OnPrevPageClicked(object? sender, RoutedEventArgs e)
    {
        _page--;
        ShowPage();
    }

    private void OnNextPageClicked(object? sender, RoutedEventArgs e)
    {
        _page++;
        ShowPage();
    }

    // ---- auto-marking --------------------------------------------------------

    private async void OnApplyRuleClicked(object? sender, RoutedEventArgs e)
    {
        if (RuleComboBox.SelectedIndex < 0)
        {
            return;
        }

        var rule = ResultService.Rules[RuleComboBox.SelectedIndex].Rule;
        string? value = null;
        // Disk rules need a disk from the rule disk combo box, and the path rule needs non-blank text.
        // Other rules pass a null value.
        if (rule is MarkRule.MarkKeepingDisk or MarkRule.UnmarkDisk)
        {
            // Disk rules take the disk from the separate rule combo box, not from the disk filter.
            value = RuleDiskComboBox.SelectedItem as string;
            if (string.IsNullOrEmpty(value))
            {
                await MessageDialog.ShowAsync(this, "Auto-mark", "Select the disk [X] for this rule first.", "OK");
                return;
            }
        }
        else if (rule == MarkRule.MarkPathContains)
        {
            value = RuleTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                await MessageDialog.ShowAsync(this, "Auto-mark", "Enter the [text] the path must contain first.", "OK");
                return;
            }
        }

        // Copies the whole filtered list, every page of it, so the rule covers all matching
        // groups.
        var affected = _filtered.ToList();
        if (affected.Count == 0)
        {
            return;
        }

        var changes = ResultService.Apply(_set, affected, rule, value);
        // Only redraws the current page; _filtered is not recomputed, so groups that no longer fit
        // a status filter stay listed until the filter is applied again.
        ShowPage();
        AppLog.Info($"Auto-mark applied to {affected.Count:N0} shown group(s), {changes:N0} changed.");
    }

    private async void OnUnmarkAllClicked(object? sender, RoutedEventArgs e)
    {
        if (_set.MarkedCount == 0)
        {
            return;
        }

        // The answer is compared with the button text, so closing the dialog without a button also
        // leaves the marks alone.
        var choice = await MessageDialog.ShowAsync(this, "Unmark everything",
            $"Remove all {_set.MarkedCount:N0} marks (in all groups, not only the shown ones)?", "Unmark all", "Cancel");
        if (choice != "Unmark all")
        {
            return;
        }

        // Unlike the rules, this uses every group in the set, ignoring the filter.
        ResultService.Apply(_set, _set.Groups, MarkRule.Unmark, null);
        ShowPage();
    }

    // ---- delete script -------------------------------------------------------

    private async void OnGenerateScriptClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_set.MarkedCount == 0)
            {
                await MessageDialog.ShowAsync(this, "Delete script", "No files are marked for deletion.", "OK");
                return;
            }

            var allMarked = _set.Groups.Where(g => g.AllMarked).ToList();
            if (allMarked.Count > 0)
            {
                var choice = await MessageDialog.ShowAsync(this, "All copies marked",
                    $"{allMarked.Count:N0} group(s) have ALL copies marked. Deleting them removes every copy of those files " +
                    "(unless a copy exists outside the compared index files).\n\nWhat do you want to do?",
                    "Keep one copy per group", "Delete all copies anyway", "Cancel");
                // A null answer means the dialog was closed without choosing.
                if (choice is null or "Cancel")
                {
                    return;
                }
                if (choice == "Keep one copy per group")
                {
                    // The unmarking is wrapped in BeginBulkUpdate and EndBulkUpdate; the first
                    // file of each group keeps its copy, whichever file the group lists first.
                    _set.BeginBulkUpdate();
                    foreach (var group in allMarked)
                    {
                        group.Files[0].IsMarked = false;
                    }
                    _set.EndBulkUpdate();
                    ShowPage();
                }
                else
                {
                    AppLog.Warn($"User chose to delete all copies in {allMarked.Count:N0} group(s).");
                }
            }

            // GetDirectoryName can give null or an empty string for a bare file name, and the
            // folder may no longer exist, so the default report folder is used then.
            var folder = Path.GetDirectoryName(_report.FilePath);
            var suggestedFolder = folder is not null && folder.Length > 0 && Directory.Exists(folder)
                ? folder
                : AppPaths.DefaultReportFolder;
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save PowerShell delete script",
                SuggestedFileName = $"Delete_Duplicates_{DateTime.Now:yyyyMMdd_HHmm}.ps1",
                DefaultExtension = "ps1",
                ShowOverwritePrompt = true,
                SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(suggestedFolder),
                FileTypeChoices = new[] { new FilePickerFileType("PowerShell script") { Patterns = new[] { "*.ps1" } } }
            });
            // A null file means the picker was cancelled, and nothing is written.
            if (file is null)
            {
                return;
            }

            // The picker returns a file URI; LocalPath turns it into a file-system path for the
            // writer.
            var outputPath = file.Path.LocalPath;
            var result = DeleteScriptWriter.Write(outputPath, _set.MarkedFiles.ToList(), _report.FilePath);
            // Cleared so closing does not warn; any later mark change sets it again through
            // MarksChanged.
            _changedSinceScript = false;

            // The script path is quoted so paths with spaces stay one argument; -WhatIf makes the
            // run report without deleting.
            var dryRun = "powershell -ExecutionPolicy Bypass -File \"" + result.ScriptPath + "\" -WhatIf";
            var answer = await MessageDialog.ShowAsync(this, "Delete script saved",
                $"The delete script has been saved:\n{result.ScriptPath}\n\n" +
                $"Files: {result.Files:N0}  -  size: {CompareService.FormatBytes(result.Bytes)}  -  disks: {result.Disks}\n\n" +
                "NOTHING has been deleted yet. Check the script and run it first as a dry run:\n\n" +
                dryRun +
                "\n\nThen run it without -WhatIf (add -UseRecycleBin to use the Recycle Bin, " +
                "-RemoveEmptyFolders to clean up empty folders). If a disk now has a different drive letter, " +
                "change 'Current' at the top of the script.",
                "Copy dry-run command", "Open folder", "OK");
            // Clipboard can be null, in which case the copy is skipped.
            if (answer == "Copy dry-run command" && Clipboard is not null)
            {
                await Clipboard.SetTextAsync(dryRun);
            }
            if (answer == "Open folder")
            {
                OpenInExplorer(result.ScriptPath);
            }
        }
        catch (Exception ex)
        {
            // Catches failures from any step above, including the picker and the script writer,
            // and reports them instead of letting the async void handler throw.
            AppLog.Error("Delete script could not be written.", ex);
            await MessageDialog.ShowAsync(this, "Delete script", "The delete script could not be written:\n" + ex.Message, "OK");
        }
    }

    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing goes ahead without a question when already confirmed, when no mark changed since
        // the last script, or when nothing is marked.
        if (_closeConfirmed || !_changedSinceScript || _set.MarkedCount == 0)
        {
            return;
        }

        // Cancel must be set before the await, because the closing event reads it as soon as the
        // handler returns at that point; the confirmed path then calls Close again.
        e.Cancel = true;
        var choice = await MessageDialog.ShowAsync(this, "Close results",
            $"{_set.MarkedCount:N0} file(s) are marked, but no delete script was generated for the latest marks.\n\nClose anyway? The marks will be lost.",
            "Close", "Cancel");
        if (choice == "Close")
        {
            _closeConfirmed = true;
            Close();
        }
    }

    /// <summary>
    /// Dots and commas are stripped as digit grouping, so "2,048" and "2.048" both give 2048; zero,
    /// negative or unparsable text gives 0. CurrentFilter multiplies by 1024, so 2048 becomes a
    /// minimum of 2,097,152 bytes.
    /// </summary>
    private static long ParseLong(string? text) =>
        long.TryParse((text ?? string.Empty).Replace(".", "").Replace(",", "").Trim(),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : 0;

    private static void OpenInExplorer(string file)
    {
        try
        {
            // On Windows, Explorer opens with the script selected; elsewhere the containing folder
            // is opened through the shell.
            if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = true });
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(file) ?? file) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Failing to open the folder is only logged, because the script has already been
            // saved.
            AppLog.Warn($"Could not open folder of {file}: {ex.Message}");
        }
    }
}
