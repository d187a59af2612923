/*
 * Drives the duplicate search tab. The user builds a list of index files by picking files or a
 * whole folder, chooses a report path and the match criteria, and starts the search. The start
 * handler validates these inputs and counts the entries of all files. When that total exceeds the
 * in-memory limit from the settings, it offers to split the comparison into parts stored as a
 * resumable job. The search runs inside RunOperationAsync, either in memory through RunAsync or
 * part by part through RunSplitAsync, and ShowCompareResultAsync shows the outcome once the run
 * has ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

/// <summary>The Find duplicates tab: the chosen index files, the report path and the start of a search.</summary>
public partial class MainWindow
{
    /// <summary>The index files to compare, in the order they were added.</summary>
    readonly List<string> _indexFiles = new();

    /// <summary>
    /// Several files can be picked at once, starting in the default index folder. A dismissed
    /// picker yields no files, so nothing is added.
    /// </summary>
    async void OnAddIndexFilesClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add index files",
            AllowMultiple = true,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(AppPaths.DefaultIndexFolder),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Index files") { Patterns = new[] { "*.json" } }
            }
        });

        // Local paths go to AddIndexFiles, which drops any already listed.
        AddIndexFiles(files.Select(f => f.Path.LocalPath));
    }

    async void OnAddIndexFolderClicked(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Add the index files of a folder",
            AllowMultiple = false,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(AppPaths.DefaultIndexFolder)
        });
        // Nothing happens when the folder picker is dismissed.
        if (folders.Count == 0)
            return;

        string folder = folders[0].Path.LocalPath;
        // Takes only the *.json files directly in the folder, sorted by name ignoring case, so
        // parts such as _part001 and _part002 are added in order.
        var files = Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty folder is reported instead of silently adding nothing.
        if (files.Count == 0)
        {
            await MessageDialog.ShowAsync(this, "Find duplicates", "The folder " + folder + " contains no index files (*.json).", "OK");
            return;
        }
        AddIndexFiles(files);
    }

    void OnRemoveIndexFilesClicked(object? sender, RoutedEventArgs e)
    {
        // The selection is copied to a list before removing. The list box shows a copy of
        // _indexFiles, so the selected strings are the same entries Remove finds. A null selection
        // removes nothing.
        var selected = IndexFilesListBox.SelectedItems?.OfType<string>().ToList() ?? new List<string>();
        foreach (string file in selected)
            _indexFiles.Remove(file);
        ShowIndexFiles();
    }

    void OnClearIndexFilesClicked(object? sender, RoutedEventArgs e)
    {
        _indexFiles.Clear();
        ShowIndexFiles();
    }

    async void OnBrowseReportClicked(object? sender, RoutedEventArgs e)
    {
        // The suggested name is stamped with the current date and time down to minutes, and the
        // dialog starts in the default report folder.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the duplicates report as",
            SuggestedFileName = $"Duplicates_Report_{DateTime.Now:yyyyMMdd_HHmm}.json",
            DefaultExtension = "json",
            ShowOverwritePrompt = true,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(AppPaths.DefaultReportFolder),
            FileTypeChoices = new[] { new FilePickerFileType("Duplicates report") { Patterns = new[] { "*.json" } } }
        });

        // Cancelling the save dialog leaves the report box unchanged.
        if (file is not null)
            ReportFileTextBox.Text = file.Path.LocalPath;
    }

    async void OnStartCompareClicked(object? sender, RoutedEventArgs e)
    {
        // While an operation runs, this button acts as the stop button.
        if (_isRunning)
        {
            StopRequested();
            return;
        }

        // The maximum entries in memory are read from the Settings tab.
        ReadSettingsFromUi();

        if (_indexFiles.Count == 0)
        {
            await MessageDialog.ShowAsync(this, "Find duplicates", "Please add at least one index file.", "OK");
            return;
        }

        // An empty or whitespace-only path stops the start. A relative entry such as "dupes.json"
        // is placed in DefaultReportFolder.
        string reportPath = ReportFileTextBox.Text?.Trim() ?? string.Empty;
        if (reportPath.Length == 0)
        {
            await MessageDialog.ShowAsync(this, "Find duplicates", "Please specify a valid output path for the report.", "OK");
            return;
        }
        // A bare file name goes into the default report folder.
        if (!Path.IsPathRooted(reportPath))
            reportPath = Path.Combine(AppPaths.DefaultReportFolder, reportPath);

        // Minimum size example: "64" gives 65536 bytes, while "0", "-5" or "abc" give 0.
        var options = new DuplicateSearchOptions
        {
            MatchName = MatchNameCheckBox.IsChecked == true,
            MatchSize = MatchSizeCheckBox.IsChecked == true,
            MatchCreationDate = MatchCreationDateCheckBox.IsChecked == true,
            MatchLastModified = MatchModifiedCheckBox.IsChecked == true,
            MatchChecksum = MatchChecksumCheckBox.IsChecked == true,
            OnlyAcrossDisks = AcrossDisksCheckBox.IsChecked == true,
            WriteCsv = CsvCheckBox.IsChecked == true,
            // Entered in KB; empty or invalid input means no minimum.
            MinimumSize = long.TryParse(MinSizeTextBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long kb) && kb > 0
                ? kb * 1024
                : 0,
            ReportPath = reportPath
        };
        if (!(options.MatchName || options.MatchSize || options.MatchCreationDate || options.MatchLastModified || options.MatchChecksum))
        {
            await MessageDialog.ShowAsync(this, "Find duplicates", "Please select at least one comparison criterion.", "OK");
            return;
        }

        // The run works on a snapshot of the list, not on _indexFiles itself.
        var files = _indexFiles.ToList();
        CompareRunResult? result = null;
        CompareJobState? job = null;

        await RunOperationAsync("Duplicate search", StartCompareButton, async token =>
        {
            try
            {
                // The counting phase gets the number of files as its total.
                _progress.SetPhase("Counting the entries of the index files...", files.Count);
                long totalEntries = await CompareService.CountEntriesAsync(files, token);
                // ReadSettingsFromUi above has just refreshed this limit from the Settings tab.
                int memoryLimit = _settings.General.MaxEntriesInMemory;

                int buckets = 0;
                // Splitting is offered only above the configured limit, as on the Compare versions tab.
                if (totalEntries > memoryLimit)
                {
                    // Integer division truncates to whole megabytes. For 2,000,000 entries, the
                    // product 2,000,000 × EstimatedBytesPerEntry is divided by 1024 twice.
                    long estimatedMb = totalEntries * VersionCompareService.EstimatedBytesPerEntry / 1024 / 1024;
                    long availableMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;
                    int suggested = VersionCompareService.SuggestBucketCount(totalEntries, memoryLimit);
                    AppLog.Warn($"{totalEntries:N0} entries exceed the in-memory limit of {memoryLimit:N0} (estimated {estimatedMb:N0} MB needed, {availableMb:N0} MB available).");

                    string? answer = await MessageDialog.ShowAsync(this, "Large comparison",
                        $"The selected index files contain {totalEntries:N0} entries. That is more than the configured maximum of {memoryLimit:N0} entries in memory.\n" +
                        $"Estimated memory needed: {estimatedMb:N0} MB - available: {availableMb:N0} MB.\n\n" +
                        $"Recommended: compare in {suggested} parts. The entries are distributed over temporary files in the data folder " +
                        "and compared part by part; the result is exactly the same, and the search can be paused and resumed on the 'Pending jobs' tab.",
                        "Compare in parts", "Compare all in memory", "Cancel");
                    // Both null and "Cancel" end the run as Cancelled, without creating a job.
                    if (answer is null or "Cancel")
                    {
                        result = new CompareRunResult { Outcome = RunOutcome.Cancelled };
                        return;
                    }
                    // "Compare all in memory" leaves buckets at 0, so the ordinary RunAsync path
                    // below runs despite the size.
                    if (answer == "Compare in parts")
                        buckets = suggested;
                }

                if (buckets > 0)
                {
                    job = CompareService.CreateJob(files, options, totalEntries, buckets);
                    // The job is stored and the Pending jobs list refreshed before the run starts,
                    // so the job is listed before any part is compared.
                    JobStore.Save(job);
                    RefreshJobs();
                    result = await _compareService.RunSplitAsync(job, _progress, token);
                }
                else
                {
                    // The in-memory path creates no job, so its result carries only the summary
                    // and job stays null for ShowCompareResultAsync.
                    var summary = await _compareService.RunAsync(files, options, _progress, token);
                    result = new CompareRunResult { Outcome = RunOutcome.Completed, Summary = summary };
                }
            }
            catch (OperationCanceledException)
            {
                // Catching the cancellation here turns a stop into a Cancelled result that gets
                // shown. Letting it reach RunOperationAsync's handler would leave result null.
                AppLog.Info("Duplicate search canceled by user.");
                result = new CompareRunResult { Outcome = RunOutcome.Cancelled };
            }
        });

        // result stays null when the work failed with any other exception; RunOperationAsync has
        // already shown that error.
        if (result is not null)
            await ShowCompareResultAsync(result.Outcome, result.Summary, job);
    }

    /// <summary>Adds the files not yet in the list and shows the list.</summary>
    void AddIndexFiles(IEnumerable<string> files)
    {
        foreach (string file in files)
        {
            // Case is ignored, so C:\Idx\a.json and c:\idx\A.json count once and the first
            // spelling is kept.
            if (!_indexFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                _indexFiles.Add(file);
        }
        ShowIndexFiles();
    }

    void ShowIndexFiles()
    {
        // A new list is assigned each time, so the list box rebinds to the current contents.
        IndexFilesListBox.ItemsSource = _indexFiles.ToList();
        // Files deleted since they were added are left out of the total size, so FileInfo is never
        // asked for their length.
        long bytes = _indexFiles.Where(File.Exists).Sum(f => new FileInfo(f).Length);
        IndexFilesSummaryText.Text = _indexFiles.Count == 0
            ? "No index files selected."
            : $"{_indexFiles.Count:N0} index file(s) selected, {CompareService.FormatBytes(bytes)}.";
    }
}
