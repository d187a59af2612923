/*
 * Handles the file-related actions of the version results window: paging, the details pane for the
 * selected row, CSV export of the shown rows, and planning and saving a PowerShell copy script.
 * Export and script both read the shared report and the _filtered rows, so they cover exactly the
 * rows the current filter leaves visible. The async handlers catch every exception themselves, log
 * it through AppLog and show it in a dialog, because an async void handler has no caller that
 * could receive the error. OpenWithShell opens the HTML report or a folder for the other handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DiskToolkit.Views;

/// <summary>
/// Result screen of a version comparison across several locations.
/// </summary>
public partial class VersionResultsWindow : Window
{
    private void OnNextPageClicked(object? sender, RoutedEventArgs args)
    {
        // Moves one page on and lets ShowPage redraw the list for the new page index.
        _page++;
        ShowPage();
    }

    private void OnRowSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        // A cleared selection, or an item that is not a VersionRowView, leaves the details text as
        // it was.
        if (RowsListBox.SelectedItem is not VersionRowView row)
        {
            return;
        }
        DetailsText.Text = RowDetails(row.Row);
    }

    /// <summary>
    /// The path on every location with its date, size, state and checksum.
    /// </summary>
    private string RowDetails(VersionRow row)
    {
        // Builds a header line with the file and its status, then one fixed-column line per copy:
        // label, state, date, size and path.
        StringBuilder sb = new();
        sb.Append(row.File).Append("   [")
            .Append(VersionCompareService.StatusText(row.Status)).Append(']').AppendLine();
        // The label column is as wide as the longest location label but at least 10 characters, so
        // labels of 6 and 15 characters give 15; DefaultIfEmpty keeps Max from throwing when there
        // are no locations.
        int labelWidth = Math.Max(10, _report.Locations.Select(l => l.Label.Length).DefaultIfEmpty(0).Max());
        foreach (VersionCopy copy in row.Copies)
        {
            // A copy whose location index lies outside the location list is labelled by its index,
            // for example "#3".
            string label = copy.Location < _report.Locations.Count ? _report.Locations[copy.Location].Label : $"#{copy.Location}";
            sb.Append(label.PadRight(labelWidth)).Append("  ")
                .Append(VersionCompareService.StateText(copy.State).PadRight(10)).Append("  ");
            // Date, size and path are written only for a copy that exists; an unknown size leaves
            // a blank but padded cell, so the path still starts in its column.
            if (copy.Exists)
            {
                sb.Append(VersionCompareService.FormatDate(copy.LastModified, seconds: true).PadRight(19))
                    .Append("  ")
                    .Append((copy.Size.HasValue ? CompareService.FormatBytes(copy.Size.Value) : string.Empty).PadLeft(10))
                    .Append("  ")
                    .Append(copy.Path);
                if (copy.Checksum != null)
                {
                    sb.Append("   SHA256 ").Append(copy.Checksum);
                }
                if (copy.OtherCopies > 0)
                {
                    sb.Append($"   (+{copy.OtherCopies} other file(s) with this name on this location)");
                }
            }
            else if (copy.State == CopyState.Elsewhere)
            {
                sb.Append("not at this path; the same content exists elsewhere on this location");
            }
            // A copy that neither exists nor sits elsewhere ends its line right after the state
            // column.
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Exports every row currently shown as a CSV file.
    /// </summary>
    private async void OnExportCsvClicked(object? sender, RoutedEventArgs args)
    {
        try
        {
            // With no rows shown the user gets a message instead of an empty file.
            if (_filtered.Count == 0)
            {
                await MessageDialog.ShowAsync(this, "Export", "No rows are shown.", "OK");
                return;
            }
            // The suggested name is the report's file name without extension plus "_filtered.csv",
            // so report.html gives report_filtered.csv.
            IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export shown rows to CSV",
                SuggestedFileName = Path.GetFileNameWithoutExtension(_report.FilePath) + "_filtered.csv",
                DefaultExtension = "csv",
                ShowOverwritePrompt = true,
                FileTypeChoices = [new("CSV (Excel)") { Patterns = ["*.csv"] }]
            });
            // A null file means the picker was cancelled.
            if (file == null)
            {
                return;
            }
            // The count is logged and shown only after WriteCsv returns; an exception from it goes
            // to the catch below instead.
            VersionCompareService.WriteCsv(file.Path.LocalPath, _report.Locations, _filtered);
            AppLog.Info($"{_filtered.Count:N0} rows exported to {file.Path.LocalPath}.");
            await MessageDialog.ShowAsync(this, "Export", $"{_filtered.Count:N0} rows exported to\n{file.Path.LocalPath}", "OK");
        }
        catch (Exception ex)
        {
            AppLog.Error("CSV export failed.", ex);
            await MessageDialog.ShowAsync(this, "Export", "The CSV file could not be written:\n" + ex.Message, "OK");
        }
    }

    private void OnOpenHtmlClicked(object? sender, RoutedEventArgs args)
    {
        OpenWithShell(HtmlPath);
    }

    /// <summary>
    /// Plans the copies to the chosen location for the shown rows and saves
    /// them as a PowerShell script; the dry-run command can then be copied to
    /// the clipboard.
    /// </summary>
    private async void OnGenerateCopyScriptClicked(object? sender, RoutedEventArgs args)
    {
        try
        {
            // SelectedIndex is -1 when no target location is chosen, and the button then does
            // nothing.
            int target = TargetComboBox.SelectedIndex;
            if (target < 0)
            {
                return;
            }
            bool missing = CopyMissingCheckBox.IsChecked.GetValueOrDefault();
            bool older = CopyOlderCheckBox.IsChecked.GetValueOrDefault();
            bool overwrite = CopyOverwriteCheckBox.IsChecked.GetValueOrDefault();
            // At least one of the three copy kinds must be ticked, otherwise the plan could never
            // contain anything.
            if (!missing && !older && !overwrite)
            {
                await MessageDialog.ShowAsync(this, "Copy script", "Select what to copy (missing files, older versions, ...).", "OK");
                return;
            }
            // The plan covers only the shown rows; its skip counters say what was left out and
            // why.
            CopyPlan plan = CopyScriptWriter.Plan(_report.Locations, _filtered, target, missing, older, overwrite);
            string label = _report.Locations[target].Label;
            // What was left out, so the confirmation explains why e.g. a file
            // that sits elsewhere on the target is not copied over.
            List<string> leftOut = [];
            if (plan.SkippedElsewhere > 0)
            {
                leftOut.Add($"{plan.SkippedElsewhere:N0} file(s) that exist elsewhere on '{label}' (moved/renamed)");
            }
            if (plan.SkippedConflict > 0)
            {
                leftOut.Add($"{plan.SkippedConflict:N0} conflict(s) - select 'also overwrite newer versions and conflicts' to include them");
            }
            if (plan.SkippedNoRoot > 0)
            {
                leftOut.Add($"{plan.SkippedNoRoot:N0} missing file(s): the root of '{label}' is unknown");
            }
            // The notes begin with a blank line and indent each reason, so they can be appended to
            // either dialog below.
            string notes = leftOut.Count > 0 ? "\n\nNot included:\n  " + string.Join("\n  ", leftOut) : string.Empty;
            // An empty plan still shows the notes, so the user sees why nothing is copied.
            if (plan.Items.Count == 0)
            {
                await MessageDialog.ShowAsync(this, "Copy script", "Nothing to copy to '" + label + "' for the shown rows." + notes, "OK");
                return;
            }
            // The overwrite count is listed only when overwriting is selected; the dialog returns
            // the text of the clicked button, which is compared below.
            string answer = await MessageDialog.ShowAsync(this, "Copy script",
                $"Copy to '{label}' (for the {_filtered.Count:N0} shown rows):\n\n" +
                $"  Missing files: {plan.Missing:N0}\n  Older versions to replace: {plan.Older:N0}\n" +
                (overwrite ? $"  Newer versions / conflicts to OVERWRITE: {plan.Overwrite:N0}\n" : string.Empty) +
                $"  Total: {plan.Items.Count:N0} file(s), {CompareService.FormatBytes(plan.Bytes)}\n\n" +
                "The source of every file is its newest version (or the reference location)." + notes,
                "Save script...", "Cancel");
            if (answer != "Save script...")
            {
                return;
            }
            string? folder = Path.GetDirectoryName(_report.FilePath);
            // The save dialog starts in the report's own folder when that folder exists, otherwise
            // in the default report folder.
            folder = folder is { Length: > 0 } && Directory.Exists(folder) ? folder : AppPaths.DefaultReportFolder;
            // The suggested name holds the target label made file-name safe and the current date
            // and time down to the minute.
            IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save PowerShell copy script",
                SuggestedFileName = $"Copy_to_{AppPaths.SafeFileName(label)}_{DateTime.Now:yyyyMMdd_HHmm}.ps1",
                DefaultExtension = "ps1",
                ShowOverwritePrompt = true,
                SuggestedStartLocation = await StorageProviderExtensions.TryGetFolderFromPathAsync(StorageProvider, folder),
                FileTypeChoices = [new("PowerShell script") { Patterns = ["*.ps1"] }]
            });
            if (file == null)
            {
                return;
            }
            // Write returns the path it used plus the file count and size shown in the next
            // dialog.
            CopyScriptResult result = CopyScriptWriter.Write(file.Path.LocalPath, plan, _report.FilePath);
            // The dry-run command runs the saved script with -WhatIf and bypasses the execution
            // policy for that run only; the same string is shown and can be copied.
            string dryRun = "powershell -ExecutionPolicy Bypass -File \"" + result.ScriptPath + "\" -WhatIf";
            string next = await MessageDialog.ShowAsync(this, "Copy script saved",
                $"The copy script has been saved:\n{result.ScriptPath}\n\n" +
                $"Files: {result.Files:N0}  -  size: {CompareService.FormatBytes(result.Bytes)}\n\n" +
                "NOTHING has been copied yet. Run it first as a dry run:\n\n" +
                dryRun + "\n\n" +
                "Then run it without -WhatIf. Add -BackupFolder 'D:\\OldVersions' to keep the versions that are replaced, and " +
                "-Verify to check every copy with SHA256. If a disk now has another drive letter, change 'Current' at the top of the script.",
                "Copy dry-run command", "Open folder", "OK");
            // Clipboard can be null, and the button then has no effect.
            if (next == "Copy dry-run command" && Clipboard != null)
            {
                await Clipboard.SetTextAsync(dryRun);
            }
            if (next == "Open folder")
            {
                // If the script path has no directory part, the start folder chosen above is
                // opened instead.
                OpenWithShell(Path.GetDirectoryName(result.ScriptPath) ?? folder);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Copy script could not be written.", ex);
            await MessageDialog.ShowAsync(this, "Copy script", "The copy script could not be written:\n" + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Opens a file or folder with the program the system associates with it; UseShellExecute is
    /// what lets a non-executable path such as an HTML file be opened.
    /// </summary>
    internal static void OpenWithShell(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is only logged as a warning, so callers never get an exception from here.
            AppLog.Warn($"Could not open {path}: {ex.Message}");
        }
    }
}
