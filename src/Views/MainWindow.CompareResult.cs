/*
 * Reports the end of a duplicate search to the user. A paused run resets the progress bar and
 * shows a dialog explaining how to resume, and any other unfinished run is reported as canceled on
 * the progress bar only. A completed run with a summary shows counts, reclaimable space and report
 * paths, then acts on the button the user picks.
 */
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
        // When _closeAfterOperation is set, the progress bar is left as it is and no dialog is
        // shown.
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

        // Any outcome other than Completed is treated as canceled, and so is a completed run that
        // has no summary.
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
        // "Show results" is offered only when at least one duplicate group was found. The returned
        // label decides which action follows.
        var choice = await MessageDialog.ShowAsync(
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

        // Falls back to the default report folder when the report path has no parent folder (GetDirectoryName returns null).
        if (choice == "Open report folder")
            OpenFolder(Path.GetDirectoryName(summary.ReportPath) ?? AppPaths.DefaultReportFolder, summary.ReportPath);

        // Any other choice, such as "OK", ends the method without further action.
        if (choice == "Show results")
            await OpenResultsAsync(summary.ReportPath);
    }
}
