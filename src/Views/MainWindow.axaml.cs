/*
 * Event handlers for comparing file versions across locations, opening saved version and
 * duplicates reports, managing pending jobs, saving settings and showing an error panel.
 * OnStartVersionsClicked checks the input, then runs the comparison inside RunOperationAsync with
 * a cancellation token. Inside that run it filters and relabels the locations, chooses between
 * in-memory and bucketed comparison, and hands a VersionCompareRequest to the version service. The
 * summary it returns goes to ShowVersionResultAsync, which can open the results window, the HTML
 * file or the report folder. The shared _isRunning flag turns the start and resume buttons into
 * stop buttons and blocks report loading while an operation runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------------
    // Compare versions
    // ------------------------------------------------------------------

    async void OnStartVersionsClicked(object? sender, RoutedEventArgs e)
    {
        // While an operation runs, the same button acts as a stop button: a click requests a stop
        // instead of starting a second run.
        if (_isRunning)
        {
            StopRequested();
            return;
        }

        // The settings are read from the controls first, so the output path check below sees what
        // is currently entered.
        ReadSettingsFromUi();

        // This only rejects an empty list; the minimum and maximum number of locations is checked
        // later by LocationCountProblem, against the locations that actually have entries.
        if (_versionFiles.Count == 0)
        {
            await MessageDialog.ShowAsync(this, "Compare versions", "Please add the index files of at least two locations (disks or folders).", "OK");
            return;
        }

        if (string.IsNullOrWhiteSpace(_settings.Versions.OutputFile))
        {
            await MessageDialog.ShowAsync(this, "Compare versions", "Please specify a valid output path for the version report.", "OK");
            return;
        }

        // This stays null when the lambda returns early at one of its dialogs, so no result dialog
        // follows.
        VersionCompareSummary? summary = null;

        await RunOperationAsync("Version comparison", StartVersionsButton, async token =>
        {
            var options = Clone(_settings.Versions);

            // Uses _locations when it is set, otherwise detects the locations with the run's
            // token.
            var configured = _locations ?? await DetectLocationsAsync(token);

            // The combo box's first entry means no reference, so each combo index is one past its
            // list index. For example, SelectedIndex 3 selects configured[2]; 0 or -1 gives null,
            // as does an index past the end of the list.
            int refIndex = ReferenceComboBox.SelectedIndex - 1; // entry 0 = no reference location
            var referenceLocation = refIndex >= 0 && refIndex < configured.Count ? configured[refIndex] : null;

            // Locations with zero entries are dropped before counting; if the chosen reference is
            // one of them, its IndexOf below yields -1 and no reference is used.
            var usable = configured.Where(l => l.Entries > 0).ToList();

            // A non-null message means the usable count is outside the allowed range; the progress
            // text picks "Too few" below GeneralSettings.MinVersionLocations and "Too many"
            // otherwise.
            string? locationProblem = LocationCountProblem(usable.Count);
            if (locationProblem is not null)
            {
                // Newlines are flattened so the warning stays on one log line.
                AppLog.Warn(locationProblem.Replace("\n", " "));
                ResetProgressBar(usable.Count < GeneralSettings.MinVersionLocations ? "Too few locations." : "Too many locations.");
                await MessageDialog.ShowAsync(this, "Compare versions", locationProblem, "OK");
                return;
            }

            // A location indexed without 'last modified date' cannot take part
            // in the date-based decision - ask before comparing.
            var noDates = usable.Where(l => l.EntriesWithDate == 0).ToList();
            // Asks only when at least one usable location has no entry with a date.
            if (noDates.Count > 0)
            {
                string answer = await MessageDialog.ShowAsync(this, "No dates in the index",
                    "These locations were indexed without 'last modified date':\n  " +
                    string.Join("\n  ", noDates.Select(l => l.Label)) +
                    "\n\nFor them it cannot be decided which version is newer; different copies are reported as conflicts. Continue?",
                    "Continue", "Cancel");
                // Any answer other than Continue, including a closed dialog, cancels the run.
                if (answer != "Continue")
                {
                    ResetProgressBar("Canceled.");
                    return;
                }
            }

            // Labels have to be unique and paths plain.
            var runLocations = new List<VersionLocation>();
            // Case-insensitive, so "Backup" and "backup" count as the same label.
            var usedLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in usable)
            {
                // Index is renumbered to the position in runLocations, giving consecutive values
                // from 0 even after empty locations were dropped.
                var copy = Clone(source);
                copy.Index = runLocations.Count;
                // A null root becomes an empty string and surrounding whitespace is removed.
                copy.RootPath = (source.RootPath ?? string.Empty).Trim();

                // A blank label falls back to the disk name.
                string baseLabel = string.IsNullOrWhiteSpace(source.Label) ? source.DiskName : source.Label.Trim();
                string label = baseLabel;
                int dup = 2;
                // Example: three locations all labeled "Disk" become "Disk", "Disk #2" and "Disk
                // #3". The counter restarts at 2 for each source, and a suffixed label already in
                // use is skipped, too.
                while (!usedLabels.Add(label))
                {
                    label = baseLabel + " #" + dup;
                    dup++;
                }
                copy.Label = label;
                // runLocations keeps the order of usable, so a position in usable, as used for the
                // reference below, is the same position here.
                runLocations.Add(copy);
            }

            // The reference location's position among the usable locations.
            int reference = referenceLocation is not null ? usable.IndexOf(referenceLocation) : -1;

            // The total is a long sum over all run locations and is compared with the configured
            // in-memory limit.
            long totalEntries = runLocations.Sum(l => l.Entries);
            int memoryLimit = _settings.General.MaxEntriesInMemory;

            // Zero buckets means comparing everything in memory; it only changes when the user
            // chooses to compare in parts.
            int buckets = 0;
            // A total equal to the limit stays in memory without asking.
            if (totalEntries > memoryLimit)
            {
                // Rough estimate: about 900 bytes per entry.
                long estimatedMb = totalEntries * VersionCompareService.EstimatedBytesPerEntry / 1024 / 1024;
                // Both figures are truncated to whole megabytes; the available amount comes from
                // the GC's memory info and is only shown to the user and logged.
                long availableMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;
                // The suggested part count is computed before the dialog so it can be shown there
                // and reused if accepted.
                int suggested = VersionCompareService.SuggestBucketCount(totalEntries, memoryLimit);
                AppLog.Warn($"{totalEntries:N0} entries exceed the in-memory limit of {memoryLimit:N0} (estimated {estimatedMb:N0} MB needed, {availableMb:N0} MB available).");

                string answer = await MessageDialog.ShowAsync(this, "Large comparison",
                    $"The selected index files contain {totalEntries:N0} entries. That is more than the configured maximum of {memoryLimit:N0} entries in memory.\n" +
                    $"Estimated memory needed: {estimatedMb:N0} MB - available: {availableMb:N0} MB.\n\n" +
                    $"Recommended: compare in {suggested} parts. The entries are distributed over temporary files in the data folder " +
                    "and compared part by part; the result is exactly the same.",
                    "Compare in parts", "Compare all in memory", "Cancel");
                // A closed dialog (null) or Cancel stops here; "Compare all in memory" falls
                // through with buckets still 0.
                if (answer is null or "Cancel")
                {
                    ResetProgressBar("Canceled.");
                    return;
                }
                if (answer == "Compare in parts")
                    buckets = suggested;
            }

            // ReferenceLocation carries the reference's position among the usable locations, or -1
            // for none.
            var request = new VersionCompareRequest
            {
                Locations = runLocations,
                Options = options,
                ReferenceLocation = reference,
                OutputFile = options.OutputFile
            };

            // The service gets the bucket count, the shared progress reporter and the token; its
            // summary is stored in the outer variable for the dialog after the run.
            summary = await _versionService.RunAsync(request, buckets, _progress, token);
        });

        if (summary is not null)
            await ShowVersionResultAsync(summary);
    }

    async Task ShowVersionResultAsync(VersionCompareSummary summary)
    {
        // When _closeAfterOperation is set, no result dialog is shown and the progress bar is left
        // unchanged.
        if (_closeAfterOperation)
            return;

        ResetProgressBar("Version comparison complete!");

        var totals = summary.Totals;
        // One line per location; the "elsewhere" count is added only when it is above zero.
        var perLocation = summary.Locations.Select(l =>
            $"  {l.Label}: {l.Stats.Present:N0} files - {l.Stats.Identical:N0} identical, {l.Stats.Newest:N0} newest, {l.Stats.Newer:N0} newer, {l.Stats.Older:N0} older, {l.Stats.Different:N0} conflict, {l.Stats.Missing:N0} missing" +
            (l.Stats.Elsewhere > 0 ? $", {l.Stats.Elsewhere:N0} elsewhere" : string.Empty));

        // The report path is always listed; the CSV, folders CSV and HTML paths appear only when
        // they are not null.
        string outputs = "Report: " + summary.ReportPath +
            (summary.CsvPath is not null ? "\nCSV: " + summary.CsvPath : string.Empty) +
            (summary.FoldersCsvPath is not null ? "\nFolders CSV: " + summary.FoldersCsvPath : string.Empty) +
            (summary.HtmlPath is not null ? "\nHTML: " + summary.HtmlPath : string.Empty);

        // The ignored-entries line appears only when skipped plus outside-root entries are above
        // zero.
        string skipped = summary.EntriesSkipped + summary.EntriesOutsideRoot > 0
            ? $"\nIgnored entries: {summary.EntriesSkipped:N0} (excluded / too small), {summary.EntriesOutsideRoot:N0} outside the root folder"
            : string.Empty;

        // The button labels double as the values compared against the choice below; the HTML
        // button is offered only when an HTML file exists.
        var buttons = new List<string> { "Show results" };
        if (summary.HtmlPath is not null)
            buttons.Add("Open HTML overview");
        buttons.Add("Open report folder");
        buttons.Add("OK");

        // The folder count is shown as Folders minus one and only when Folders is above zero; for
        // example, Folders 5 prints "in 4 folders".
        string choice = await MessageDialog.ShowAsync(this, "Version comparison complete",
            $"Version comparison complete!\n\n" +
            $"Distinct files: {totals.Files:N0}{(summary.Folders > 0 ? $" in {summary.Folders - 1:N0} folders" : string.Empty)}\n" +
            $"  Identical everywhere: {totals.Identical:N0}\n" +
            $"  Different versions: {totals.Differs:N0}\n" +
            $"  Conflicts (different content, same date): {totals.Conflict:N0}\n" +
            $"  Missing on some location: {totals.Missing:N0}\n" +
            $"  On one location only: {totals.OnlyOne:N0}\n\n" +
            $"Per location:\n{string.Join("\n", perLocation)}\n" +
            $"Entries compared: {summary.EntriesCompared:N0}{skipped}\n\n{outputs}",
            buttons.ToArray());

        if (choice == "Show results")
            await OpenVersionResultsAsync(summary.ReportPath);
        if (choice == "Open HTML overview" && summary.HtmlPath is not null)
            OpenFile(summary.HtmlPath);
        if (choice == "Open report folder")
            OpenFolder(Path.GetDirectoryName(summary.ReportPath) ?? AppPaths.DefaultReportFolder, summary.ReportPath);
    }

    async void OnOpenVersionReportClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a version report",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Version report") { Patterns = new[] { "*.json" } }
            }
        });

        // A canceled picker returns an empty list, so nothing is opened.
        if (files.Count > 0)
            await OpenVersionResultsAsync(files[0].Path.LocalPath);
    }

    async Task OpenVersionResultsAsync(string reportPath)
    {
        // Ignored while an operation runs.
        if (_isRunning)
            return;

        try
        {
            // The byte length is truncated to whole megabytes, and only reports above 300 MB ask
            // first. For example, a 350 MB report warns of about 1,050 MB needed. A missing file
            // throws here and ends in the catch block.
            long sizeMb = new FileInfo(reportPath).Length / 1024 / 1024;
            if (sizeMb > 300)
            {
                string answer = await MessageDialog.ShowAsync(this, "Large report",
                    $"The report is {sizeMb:N0} MB. Showing it needs roughly {sizeMb * 3:N0} MB of memory. Continue?",
                    "Continue", "Cancel");
                if (answer != "Continue")
                    return;
            }

            // The button is disabled and the progress bar is indeterminate while loading;
            // CancellationToken.None means the load cannot be stopped.
            OpenVersionReportButton.IsEnabled = false;
            MainProgressBar.IsIndeterminate = true;
            ProgressText.Text = "Loading report...";
            CurrentItemText.Text = reportPath;

            var report = await VersionCompareService.LoadReportAsync(reportPath, CancellationToken.None);

            ResetProgressBar("Status: Ready");
            // The results window gets this window as its owner.
            new VersionResultsWindow(report).Show(this);
        }
        catch (Exception ex)
        {
            ResetProgressBar("Status: Ready");
            AppLog.Error("Version report " + reportPath + " could not be opened.", ex);
            await MessageDialog.ShowAsync(this, "Version results", "The report could not be opened:\n" + ex.Message, "OK");
        }
        finally
        {
            // Re-enabled only when no operation is running.
            OpenVersionReportButton.IsEnabled = !_isRunning;
        }
    }

    static void OpenFile(string path)
    {
        try
        {
            // Shell execution opens the file with whatever application the system associates with
            // it; any failure is only logged as a warning.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not open " + path + ": " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Open report
    // ------------------------------------------------------------------

    async void OnOpenReportClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a duplicates report",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Duplicates report") { Patterns = new[] { "*.json" } }
            }
        });

        if (files.Count > 0)
            await OpenResultsAsync(files[0].Path.LocalPath);
    }

    async Task OpenResultsAsync(string reportPath)
    {
        if (_isRunning)
            return;

        try
        {
            long sizeMb = new FileInfo(reportPath).Length / 1024 / 1024;
            if (sizeMb > 300)
            {
                string answer = await MessageDialog.ShowAsync(this, "Large report",
                    $"The report is {sizeMb:N0} MB. Showing it needs roughly {sizeMb * 3:N0} MB of memory. Continue?",
                    "Continue", "Cancel");
                if (answer != "Continue")
                    return;
            }

            OpenReportButton.IsEnabled = false;
            MainProgressBar.IsIndeterminate = true;
            ProgressText.Text = "Loading report...";
            CurrentItemText.Text = reportPath;

            var report = await ResultService.LoadReportAsync(reportPath, CancellationToken.None);
            // The ResultSet is built on a thread-pool thread, keeping the UI responsive for large
            // reports.
            var results = await Task.Run(() => new ResultSet(report));

            ResetProgressBar("Status: Ready");

            // A report without duplicate groups shows a message instead of an empty window.
            if (results.Groups.Count == 0)
            {
                await MessageDialog.ShowAsync(this, "Results", "This report contains no duplicate groups.", "OK");
                return;
            }

            new ResultsWindow(results, report).Show(this);
        }
        catch (Exception ex)
        {
            ResetProgressBar("Status: Ready");
            AppLog.Error("Report " + reportPath + " could not be opened.", ex);
            await MessageDialog.ShowAsync(this, "Results", "The report could not be opened:\n" + ex.Message, "OK");
        }
        finally
        {
            // Unlike the version report button, this one is always re-enabled, even while an
            // operation runs.
            OpenReportButton.IsEnabled = true;
        }
    }

    // ------------------------------------------------------------------
    // Pending jobs
    // ------------------------------------------------------------------

    void RefreshJobs()
    {
        try
        {
            // The tab header shows the count only when jobs exist; on failure the error is logged
            // and the list is left as it was.
            var jobs = JobStore.ListPending();
            JobsListBox.ItemsSource = jobs;
            JobsTab.Header = jobs.Count > 0 ? $"Pending jobs ({jobs.Count})" : "Pending jobs";
        }
        catch (Exception ex)
        {
            AppLog.Error("Pending jobs could not be listed.", ex);
        }
    }

    void OnRefreshJobsClicked(object? sender, RoutedEventArgs e) => RefreshJobs();

    async void OnDeleteJobClicked(object? sender, RoutedEventArgs e)
    {
        // Without a selected job, the click does nothing.
        if (JobsListBox.SelectedItem is not PendingJobInfo info)
            return;

        string answer = await MessageDialog.ShowAsync(this, "Delete job",
            "Delete this unfinished job?\n\n" + info.Description +
            "\n\nIndex parts that are already completed are kept; temporary files are removed.",
            "Delete", "Cancel");
        if (answer != "Delete")
            return;

        // The list is refreshed afterwards so the deleted job disappears.
        JobStore.Delete(info.Id);
        RefreshJobs();
    }

    async void OnResumeJobClicked(object? sender, RoutedEventArgs e)
    {
        // As with the version comparison, the resume button becomes a stop button during a run.
        if (_isRunning)
        {
            StopRequested();
            return;
        }

        if (JobsListBox.SelectedItem is not PendingJobInfo info)
        {
            await MessageDialog.ShowAsync(this, "Resume job", "Please select a job in the list first.", "OK");
            return;
        }

        // Index jobs go to the index service; every other kind is resumed as a duplicate search.
        if (info.Kind == JobKind.Index)
        {
            var job = JobStore.LoadIndexJob(info.Id);
            // When no job loads for the id, the list is refreshed so the stale entry goes away.
            if (job is null)
            {
                RefreshJobs();
                return;
            }

            // Indexing can only continue when the root folder is reachable again.
            if (!Directory.Exists(job.RootPath))
            {
                await MessageDialog.ShowAsync(this, "Resume job", "The folder " + job.RootPath + " is not available. Connect the drive and try again.", "OK");
                return;
            }

            IndexRunResult? result = null;
            await RunOperationAsync("Resume indexing '" + job.DiskName + "'", ResumeJobButton, async token =>
            {
                AppLog.Info($"Resuming index job {job.Id}: {job.FilesIndexed:N0} files done, part {job.NextPartNumber} next.");
                // The pause option is read from the check box when the run starts.
                result = await _indexService.RunAsync(job, true, PauseAfterPartCheckBox.IsChecked == true, _progress, token);
            });

            if (result is not null)
                await ShowIndexResultAsync(result, job);
        }
        else
        {
            var job = JobStore.LoadCompareJob(info.Id);
            if (job is null)
            {
                RefreshJobs();
                return;
            }

            var missing = job.IndexFiles.Where(f => !File.Exists(f)).ToList();
            // Missing index files block resuming only in the Sorting phase; in any other phase the
            // run continues without this check.
            if (missing.Count > 0 && job.Phase == ComparePhase.Sorting)
            {
                await MessageDialog.ShowAsync(this, "Resume job", "These index files are no longer available:\n" + string.Join("\n", missing), "OK");
                return;
            }

            CompareRunResult? result = null;
            await RunOperationAsync("Resume duplicate search", ResumeJobButton, async token =>
            {
                result = await _compareService.RunSplitAsync(job, _progress, token);
            });

            if (result is not null)
                await ShowCompareResultAsync(result.Outcome, result.Summary, job);
        }
    }

    // ------------------------------------------------------------------
    // Settings
    // ------------------------------------------------------------------

    async void OnSaveSettingsClicked(object? sender, RoutedEventArgs e)
    {
        // The settings are saved first, then ApplySettingsToUi runs.
        SaveSettings();
        ApplySettingsToUi();

        AppLog.Info($"Settings saved: max files per index part {_settings.General.MaxFilesPerIndexPart:N0}, " +
                    $"max entries in memory {_settings.General.MaxEntriesInMemory:N0}, log retention {_settings.General.LogRetentionDays} days.");

        await MessageDialog.ShowAsync(this, "Settings", "Settings saved to\n" + AppPaths.SettingsFile, "OK");
    }

    void OnOpenLogFolderClicked(object? sender, RoutedEventArgs e)
        => OpenFolder(AppPaths.LogsFolder, AppLog.CurrentLogFile);

    void OnOpenDataFolderClicked(object? sender, RoutedEventArgs e)
        => OpenFolder(AppPaths.Root);

    static void OpenFolder(string folder, string? selectFile = null)
    {
        try
        {
            // On Windows, Explorer's /select option opens the folder with the file highlighted;
            // without an existing file, the quoted folder is opened instead. Other systems
            // shell-execute the folder path.
            if (OperatingSystem.IsWindows())
            {
                // Explorer selects the given file - or just opens the folder.
                string args = !string.IsNullOrEmpty(selectFile) && File.Exists(selectFile)
                    ? "/select,\"" + selectFile + "\""
                    : "\"" + folder + "\"";
                Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings only; no dialog is shown.
            AppLog.Warn("Could not open folder " + folder + ": " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Error panel
    // ------------------------------------------------------------------

    public void ShowError(string message, string details)
    {
        ErrorTitleText.Text = message;
        // The log file path is appended, so text copied from the panel includes it.
        ErrorTraceTextBox.Text = details + "\n\nLog file: " + AppLog.CurrentLogFile;
        ErrorBorder.IsVisible = true;
    }

    async void OnCopyErrorClicked(object? sender, RoutedEventArgs e)
    {
        // The clipboard can be null; copying happens only when there is error text.
        var clipboard = Clipboard;
        if (clipboard is not null && !string.IsNullOrEmpty(ErrorTraceTextBox.Text))
            await clipboard.SetTextAsync(ErrorTraceTextBox.Text);
    }

    /// <summary>
    /// Dismissing only hides the panel; its text stays until the next ShowError.
    /// </summary>
    void OnDismissErrorClicked(object? sender, RoutedEventArgs e) => ErrorBorder.IsVisible = false;
}
