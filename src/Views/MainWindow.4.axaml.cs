using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;
using System.Diagnostics;

namespace DiskToolkit.Views;

public partial class MainWindow : Window
{
    private async Task ShowCompareResultAsync(RunOutcome outcome, CompareResultSummary? summary, CompareJobState? job)
    {
        // When the window is to close after the running operation, the result dialogs are skipped
        // so they do not hold the close back.
        if (_closeAfterOperation)
            return;

        if (outcome == RunOutcome.Paused)
        {
            ResetProgressBar("Paused - the comparison can be resumed on the 'Pending jobs' tab.");
            await MessageDialog.ShowAsync(
                this,
                "Comparison paused",
                "The comparison was paused" + (job != null ? $" ({job.CompletedBuckets.Count} of {job.BucketCount} parts done)" : string.Empty)
                + ".\n\nResume it at any time on the 'Pending jobs' tab.",
                ["OK"]);
            return;
        }

        // Any outcome other than Paused or Completed, or a completed run without a summary, is
        // reported as canceled with no dialog.
        if (outcome != RunOutcome.Completed || summary == null)
        {
            ResetProgressBar("Canceled.");
            return;
        }

        ResetProgressBar("Duplicate search complete!");

        var skippedNote = summary.EntriesSkipped > 0
            ? $"\nSkipped entries: {summary.EntriesSkipped:N0} (missing data for the selected criteria, e.g. no checksum or size in the index, or smaller than the minimum size)"
            : string.Empty;
        var csvNote = summary.CsvPath != null ? "\nCSV: " + summary.CsvPath : string.Empty;
        var open = await MessageDialog.ShowAsync(
            this,
            "Duplicate search complete",
            $"Duplicate search complete!\n\n" +
            $"Duplicate groups: {summary.Groups:N0}\n" +
            $"Files involved: {summary.Files:N0}\n" +
            $"Reclaimable space: {CompareService.FormatBytes(summary.WastedBytes)}{(summary.WastedBytes == 0 ? " (index files without size)" : string.Empty)}\n" +
            $"Entries compared: {summary.EntriesCompared:N0}{skippedNote}\n\n" +
            $"Report: {summary.ReportPath}{csvNote}\n\n" +
            "Use 'Show results' to review the duplicates, mark copies to delete and generate a PowerShell delete script.",
            summary.Groups > 0 ? new[] { "Show results", "Open report folder", "OK" } : new[] { "Open report folder", "OK" });

        // Falls back to the default report folder when the report path has no directory part.
        if (open == "Open report folder")
            OpenFolder(Path.GetDirectoryName(summary.ReportPath) ?? AppPaths.DefaultReportFolder, summary.ReportPath);

        if (open == "Show results")
            await OpenResultsAsync(summary.ReportPath);
    }

    private async void OnOpenReportClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a duplicates report",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Duplicates report") { Patterns = ["*.json"] }]
        });

        if (files.Count > 0)
            await OpenResultsAsync(files[0].Path.LocalPath);
    }

    private async Task OpenResultsAsync(string reportPath)
    {
        // No report is loaded while an operation is running.
        if (_isRunning)
            return;

        try
        {
            // Integer division in MiB, so files under 1 MiB give 0 and the prompt only appears
            // above 300 MiB; e.g. 450 MiB warns of about 1,350 MB of memory.
            var sizeMb = new FileInfo(reportPath).Length / 1_048_576;
            if (sizeMb > 300
                && await MessageDialog.ShowAsync(this, "Large report", $"The report is {sizeMb:N0} MB. Showing it needs roughly {sizeMb * 3:N0} MB of memory. Continue?", ["Continue", "Cancel"]) != "Continue")
                return;

            OpenReportButton.IsEnabled = false;
            MainProgressBar.IsIndeterminate = true;
            ProgressText.Text = "Loading report...";
            CurrentItemText.Text = reportPath;

            var report = await ResultService.LoadReportAsync(reportPath, CancellationToken.None);
            // grouping and sorting a large report may take a while - keep the UI responsive
            var results = await Task.Run(() => new ResultSet(report));

            // The progress bar is reset before the empty-report check so the loading state never
            // stays on screen after an early return.
            ResetProgressBar("Status: Ready");

            if (results.Groups.Count == 0)
            {
                await MessageDialog.ShowAsync(this, "Results", "This report contains no duplicate groups.", ["OK"]);
                return;
            }

            new ResultsWindow(results, report).Show(this);
        }
        catch (Exception ex)
        {
            // Resets the bar left indeterminate by the failed load; the finally block re-enables
            // the button on every path, including the early returns.
            ResetProgressBar("Status: Ready");
            AppLog.Error("Report " + reportPath + " could not be opened.", ex);
            await MessageDialog.ShowAsync(this, "Results", "The report could not be opened:\n" + ex.Message, ["OK"]);
        }
        finally
        {
            OpenReportButton.IsEnabled = true;
        }
    }

    // pending jobs

    private void RefreshJobs()
    {
        try
        {
            var list = JobStore.ListPending();
            JobsListBox.ItemsSource = list;
            // The tab header shows the count only when there is at least one pending job.
            JobsTab.Header = list.Count > 0 ? $"Pending jobs ({list.Count})" : "Pending jobs";
        }
        catch (Exception ex)
        {
            AppLog.Error("Pending jobs could not be listed.", ex);
        }
    }

    private void OnRefreshJobsClicked(object? sender, RoutedEventArgs e) => RefreshJobs();

    private async void OnDeleteJobClicked(object? sender, RoutedEventArgs e)
    {
        if (JobsListBox.SelectedItem is not PendingJobInfo info)
            return;
        if (await MessageDialog.ShowAsync(this, "Delete job", "Delete this unfinished job?\n\n" + info.Description +
                "\n\nIndex parts that are already completed are kept; temporary files are removed.", ["Delete", "Cancel"]) != "Delete")
            return;

        JobStore.Delete(info.Id);
        RefreshJobs();
    }

    private async void OnResumeJobClicked(object? sender, RoutedEventArgs e)
    {
        // While an operation runs, the resume button acts as a stop button, so a second click
        // requests a stop instead of starting another job.
        if (_isRunning)
        {
            StopRequested();
            return;
        }

        if (JobsListBox.SelectedItem is not PendingJobInfo info)
        {
            await MessageDialog.ShowAsync(this, "Resume job", "Please select a job in the list first.", ["OK"]);
            return;
        }

        if (info.Kind == JobKind.Index)
        {
            var job = JobStore.LoadIndexJob(info.Id);
            // A job whose state can no longer be loaded is not reported; refreshing the list
            // removes it from view if it is gone.
            if (job == null)
            {
                RefreshJobs();
                return;
            }

            // The indexed folder has to be reachable again, for example a reconnected drive,
            // before indexing can continue.
            if (!Directory.Exists(job.RootPath))
            {
                await MessageDialog.ShowAsync(this, "Resume job", "The folder " + job.RootPath + " is not available. Connect the drive and try again.", ["OK"]);
                return;
            }

            // Assigned inside the operation delegate; it stays null when the run fails or ends
            // before the service returns, and then no result dialog is shown.
            IndexRunResult? runResult = null;
            await RunOperationAsync(
                "Resume indexing '" + job.DiskName + "'",
                ResumeJobButton,
                async token =>
                {
                    AppLog.Info($"Resuming index job {job.Id}: {job.FilesIndexed:N0} files done, part {job.NextPartNumber} next.");
                    // The pause-after-part choice is read from the checkbox when the job starts,
                    // so changing it during the run does not affect that run.
                    runResult = await _indexService.RunAsync(job, isResume: true, PauseAfterPartCheckBox.IsChecked == true, _progress, token);
                });

            if (runResult != null)
                await ShowIndexResultAsync(runResult, job);
            return;
        }

        var compareJob = JobStore.LoadCompareJob(info.Id);
        if (compareJob == null)
        {
            RefreshJobs();
            return;
        }

        var missing = compareJob.IndexFiles.Where(f => !File.Exists(f)).ToList();
        // Missing index files block a resume only in the check phase; in any other phase the run
        // goes ahead with the files that remain.
        if (missing.Count > 0 && compareJob.Phase == CompareJobState.PhaseCheck)
        {
            await MessageDialog.ShowAsync(this, "Resume job", "These index files are no longer available:\n" + string.Join("\n", missing), ["OK"]);
            return;
        }

        CompareRunResult? splitResult = null;
        await RunOperationAsync(
            "Resume duplicate search",
            ResumeJobButton,
            async token => { splitResult = await _compareService.RunSplitAsync(compareJob, _progress, token); });

        if (splitResult != null)
            await ShowCompareResultAsync(splitResult.Outcome, splitResult.Summary, compareJob);
    }

    // settings

    private async void OnSaveSettingsClicked(object? sender, RoutedEventArgs e)
    {
        SaveSettings();
        ApplySettingsToUi();
        AppLog.Info($"Settings saved: max files per index part {_settings.General.MaxFilesPerIndexPart:N0}, " +
                    $"max entries in memory {_settings.General.MaxEntriesInMemory:N0}, log retention {_settings.General.LogRetentionDays} days.");
        await MessageDialog.ShowAsync(this, "Settings", "Settings saved to\n" + AppPaths.SettingsFile, ["OK"]);
    }

    private void OnOpenLogFolderClicked(object? sender, RoutedEventArgs e)
        => OpenFolder(AppPaths.LogsFolder, AppLog.CurrentLogFile);

    private void OnOpenDataFolderClicked(object? sender, RoutedEventArgs e)
        => OpenFolder(AppPaths.Root);

    private static void OpenFolder(string folder, string? selectFile = null)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Explorer's /select argument opens the folder with the file highlighted; if the
                // file does not exist, only the folder is opened.
                var args = !string.IsNullOrEmpty(selectFile) && File.Exists(selectFile) ? $"/select,\"{selectFile}\"" : $"\"{folder}\"";
                Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
            }
            else
            {
                // On other platforms the folder path is handed to the shell, which opens it with
                // the default file manager, and selectFile is ignored.
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // A failure to open a folder is only logged as a warning and never shown to the user.
            AppLog.Warn($"Could not open folder {folder}: {ex.Message}");
        }
    }

    // error banner

    public void ShowError(string message, string details)
    {
        ErrorTitleText.Text = message;
        // The log file path is appended so copied error details also point to the full log.
        ErrorTraceTextBox.Text = details + "\n\nLog file: " + AppLog.CurrentLogFile;
        ErrorBorder.IsVisible = true;
    }

    private async void OnCopyErrorClicked(object? sender, RoutedEventArgs e)
    {
        var clipboard = Clipboard;
        // Nothing is copied when the clipboard is unavailable or there are no details to copy.
        if (clipboard != null && !string.IsNullOrEmpty(ErrorTraceTextBox.Text))
            await clipboard.SetTextAsync(ErrorTraceTextBox.Text);
    }

    private void OnDismissErrorClicked(object? sender, RoutedEventArgs e)
        => ErrorBorder.IsVisible = false;
}
