/*
 * Runs the Create index tab. The folder pickers fill the text boxes. The start handler validates
 * the folder, derives a disk name when none is typed, and reads the index options and the per-part
 * limit. Inside RunOperationAsync the files are counted first; above the per-part limit, the user
 * chooses a split index, one file, or cancelling. A job is then created and run, and
 * ShowIndexResultAsync reports completion, a pause or a cancellation once the operation has ended.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

/// <summary>The Create index tab.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the local path of the single chosen folder, or null when the picker is dismissed.
    /// </summary>
    private async Task<string?> PickFolderAsync(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        return folders.Count > 0 ? folders[0].Path.LocalPath : null;
    }

    private async void OnBrowseFolderClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFolderAsync("Select the folder or drive to index") is { } folder)
            FolderTextBox.Text = folder;
    }

    private async void OnBrowseIndexOutputClicked(object? sender, RoutedEventArgs e)
    {
        if (await PickFolderAsync("Select the output folder for the index file(s)") is { } folder)
            IndexOutputFolderTextBox.Text = folder;
    }

    /// <summary>The disk name for an empty name box: the folder's name, or the drive letter of a drive root.</summary>
    internal static string DefaultDiskName(string folder)
    {
        // Trailing separators are removed first, since a path ending in one has an empty file
        // name: "D:\Data\Scans\" becomes "D:\Data\Scans", whose name is "Scans".
        string trimmed = folder.TrimEnd('\\', '/');
        string name = Path.GetFileName(trimmed);
        // A drive root has no file name. On Windows "E:\" trims to "E:", whose file name is empty,
        // so stripping the colon gives "E".
        if (string.IsNullOrWhiteSpace(name))
            name = trimmed.TrimEnd(':');
        // A path such as "/" trims to an empty string, so the fixed name Index is used.
        if (string.IsNullOrWhiteSpace(name))
            name = "Index";
        // Names are cut to 16 characters: "ProjectArchiveBackups" (21) becomes "ProjectArchiveBa".
        return name.Length > 16 ? name[..16] : name;
    }

    /// <summary>
    /// Fresh options are built from the check boxes and exclusion lists at each start.
    /// </summary>
    private IndexOptions ReadIndexOptions() => new()
    {
        IncludeSize = SizeCheckBox.IsChecked == true,
        IncludeAttributes = AttrCheckBox.IsChecked == true,
        IncludeCreationDate = CreatedCheckBox.IsChecked == true,
        IncludeLastModified = ModifiedCheckBox.IsChecked == true,
        CalculateChecksum = ChecksumCheckBox.IsChecked == true,
        SkipHiddenAndSystemFiles = SkipHiddenCheckBox.IsChecked == true,
        FollowReparsePoints = FollowLinksCheckBox.IsChecked == true,
        ExcludedFolderNames = SplitList(ExcludedFoldersTextBox.Text),
        ExcludedFilePatterns = SplitList(ExcludedFilesTextBox.Text),
    };

    private async void OnStartIndexClicked(object? sender, RoutedEventArgs e)
    {
        // While an operation runs, this button acts as the stop button: a split job pauses, a
        // single-file run is canceled.
        if (_isRunning)
        {
            StopRequested();
            return;
        }

        string folder = FolderTextBox.Text?.Trim() ?? string.Empty;
        if (folder.Length == 0)
        {
            await MessageDialog.ShowAsync(this, "Create index", "Please select the folder or drive to index.", "OK");
            return;
        }
        // The folder is checked before the operation begins, so an unavailable drive is reported
        // without touching the progress state.
        if (!Directory.Exists(folder))
        {
            await MessageDialog.ShowAsync(this, "Create index", "The folder " + folder + " does not exist or is not available.", "OK");
            return;
        }

        // Settings are read first, so a per-part limit typed on the Settings tab applies even if
        // it has not been saved. ReadInt keeps it at least 1.
        ReadSettingsFromUi();
        string diskName = DiskNameTextBox.Text?.Trim() is { Length: > 0 } typed ? typed : DefaultDiskName(folder);
        string output = IndexOutputFolderTextBox.Text?.Trim() is { Length: > 0 } chosen ? chosen : AppPaths.DefaultIndexFolder;
        var options = ReadIndexOptions();
        int maxPerPart = _settings.General.MaxFilesPerIndexPart;

        IndexJobState? job = null;
        IndexRunResult? result = null;
        await RunOperationAsync("Indexing '" + diskName + "'", StartIndexButton, async token =>
        {
            // Counting runs inside the operation, so it can be stopped and shows progress.
            long count = await _indexService.CountFilesAsync(folder, options, _progress, token);
            bool split = false;
            // Only a count strictly above the limit asks. With a limit of 100,000, exactly 100,000
            // files go into one file without a prompt.
            if (count > maxPerPart)
            {
                string? answer = await MessageDialog.ShowAsync(this, "Large folder",
                    $"The folder contains {count:N0} files, more than the maximum of {maxPerPart:N0} files per index file.\n\n" +
                    $"Split the index into parts of {maxPerPart:N0} files? A split index is saved after every part and can be " +
                    "paused and resumed on the 'Pending jobs' tab. The parts (_part001, _part002, ...) are used together " +
                    "when comparing.",
                    "Split into parts", "One index file", "Cancel");
                // Cancelling here returns before a job exists, so job and result stay null and no
                // result dialog follows.
                if (answer is null or "Cancel")
                {
                    ResetProgressBar("Canceled.");
                    return;
                }
                // "One index file" keeps split false; the job is still created with maxPerPart.
                split = answer == "Split into parts";
            }

            job = IndexService.CreateJob(folder, diskName, output, options, count, maxPerPart);
            // The pause-after-part box is read once, when the run starts.
            result = await _indexService.RunAsync(job, split, PauseAfterPartCheckBox.IsChecked == true, _progress, token);
        });

        // Both stay null after cancelling at the prompt or after a failure that RunOperationAsync
        // has handled.
        if (result is not null && job is not null)
            await ShowIndexResultAsync(result, job);
    }

    private async Task ShowIndexResultAsync(IndexRunResult result, IndexJobState job)
    {
        // No dialog is shown when the window is to close after the operation.
        if (_closeAfterOperation)
            return;

        switch (result.Outcome)
        {
            case RunOutcome.Completed:
                ResetProgressBar("Indexing complete!");
                string? answer = await MessageDialog.ShowAsync(this, "Indexing complete",
                    $"Indexing complete!\n\nFiles indexed: {result.FilesIndexed:N0}\n" +
                    $"Warnings so far (this session): {AppLog.WarningCount:N0} (see the log)\n\nIndex file(s):\n  " +
                    string.Join("\n  ", result.OutputFiles),
                    "Open folder", "OK");
                // OpenFolder gets the first output file, if any, along with the output folder.
                if (answer == "Open folder")
                    OpenFolder(job.OutputFolder, result.OutputFiles.FirstOrDefault());
                break;
            // The pause message takes its file and part counts from the job, not from the result.
            case RunOutcome.Paused:
                ResetProgressBar("Paused - the index can be resumed on the 'Pending jobs' tab.");
                await MessageDialog.ShowAsync(this, "Indexing paused",
                    $"Indexing '{job.DiskName}' was paused after {job.FilesIndexed:N0} files " +
                    $"({job.CompletedParts.Count} part(s) done).\n\nResume it at any time on the 'Pending jobs' tab.",
                    "OK");
                break;
            // Every outcome other than Completed and Paused is reported as canceled, with no index
            // file written.
            default:
                ResetProgressBar("Canceled.");
                await MessageDialog.ShowAsync(this, "Indexing canceled", "Indexing was canceled. No index file was written.", "OK");
                break;
        }
    }
}
