/*
 * Holds the window's shared state and the machinery all tabs use. That includes settings loaded at
 * construction, one service instance per kind of operation, a ProgressState the services write
 * into, and a background timer that copies the log and progress onto the controls.
 * RunOperationAsync is the single path for long work: it sets _isRunning and a fresh cancellation
 * source, disables the other inputs, awaits the tab's work and restores everything in its finally
 * block. While _isRunning is set, the start handlers call StopRequested instead, which cancels
 * that source. ReadSettingsFromUi and ApplySettingsToUi move values between _settings and the
 * controls, clamping typed numbers and keeping the stored value for unparseable text.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

/// <summary>
/// The window's core: construction, running an operation with its progress, the log panel and the
/// settings.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// True from the start of RunOperationAsync until its finally block. The start buttons test it
    /// to act as Stop, and the timer updates progress only while it is set.
    /// </summary>
    private bool _isRunning;
    /// <summary>Set when the user asked to close while an operation ran; the window closes when it ends.</summary>
    private bool _closeAfterOperation;
    /// <summary>
    /// Exists only during a run; StopRequested does nothing while it is null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Loaded once when the window is created and changed in memory; SaveSettings writes it back.
    /// </summary>
    private AppSettings _settings = SettingsService.Load();
    private readonly IndexService _indexService = new();
    private readonly CompareService _compareService = new();
    private readonly VersionCompareService _versionService = new();
    /// <summary>
    /// The services update it during work, and the UI timer reads it.
    /// </summary>
    private readonly ProgressState _progress = new();
    private readonly DispatcherTimer _uiTimer;

    public MainWindow()
    {
        // Must run first, because every control property looks its control up in the name scope
        // this builds.
        InitializeComponent();
        Closing += OnMainWindowClosing;

        // The index check boxes start from the IndexOptions defaults, not from saved settings.
        var indexDefaults = new IndexOptions();
        SizeCheckBox.IsChecked = indexDefaults.IncludeSize;
        AttrCheckBox.IsChecked = indexDefaults.IncludeAttributes;
        CreatedCheckBox.IsChecked = indexDefaults.IncludeCreationDate;
        ModifiedCheckBox.IsChecked = indexDefaults.IncludeLastModified;
        ChecksumCheckBox.IsChecked = indexDefaults.CalculateChecksum;
        SkipHiddenCheckBox.IsChecked = indexDefaults.SkipHiddenAndSystemFiles;
        FollowLinksCheckBox.IsChecked = indexDefaults.FollowReparsePoints;
        ApplySettingsToUi();
        ShowLocations();
        DataFolderText.Text = AppPaths.Root;

        // The log panel and the progress area are refreshed from the UI thread a few times a second.
        _uiTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, OnUiTimerTick);
        _uiTimer.Start();
        // The first refresh and the previous-session check are deferred until the window has
        // opened.
        Opened += OnWindowOpened;
        RefreshJobs();
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // One tick runs at once, so log lines written during start-up appear without waiting for
        // the timer.
        OnUiTimerTick(this, EventArgs.Empty);
        // Continues only when CrashGuard reports the log of an earlier session.
        if (CrashGuard.PreviousCrashedSessionLog is not { } log)
            return;
        string? answer = await MessageDialog.ShowAsync(this, "Previous session",
            "The previous session of Disk Toolkit did not end normally (crash, power loss or forced end).\n\n" +
            "Its log file:\n" + log + "\n\nSplit jobs that were running can be resumed on the 'Pending jobs' tab.",
            "Open log folder", "OK");
        if (answer == "Open log folder")
            OpenFolder(AppPaths.LogsFolder, log);
    }

    private void OnUiTimerTick(object? sender, EventArgs e)
    {
        var lines = AppLog.DrainUiLines();
        if (lines.Length > 0)
        {
            LogTextBox.Text += string.Join(Environment.NewLine, lines) + Environment.NewLine;
            // Moving the caret to the end keeps the newest lines in view.
            LogTextBox.CaretIndex = LogTextBox.Text.Length;
        }

        // The log keeps updating while idle; the progress area is left as the last run or
        // ResetProgressBar set it.
        if (!_isRunning)
            return;
        long total = _progress.Total, current = _progress.Current;
        MainProgressBar.IsIndeterminate = total <= 0;
        // Example: total 200 and current 50 give 25. A current of 250 is capped at 100. A total of
        // 0 or less shows an indeterminate bar at 0.
        MainProgressBar.Value = total > 0 ? Math.Min(100, current * 100.0 / total) : 0;
        // Three formats: "Phase  50 / 200" with a total, "Phase  50" with only a count, or the
        // phase alone.
        ProgressText.Text = total > 0 ? $"{_progress.Phase}  {current:N0} / {total:N0}"
            : current > 0 ? $"{_progress.Phase}  {current:N0}" : _progress.Phase;
        CurrentItemText.Text = _progress.CurrentItem;
    }

    /// <summary>
    /// Runs one operation at a time: its button becomes the Stop button, the inputs are disabled and
    /// the progress area follows <see cref="_progress"/>. A failure is logged and shown in the error
    /// panel; a stop ends in OperationCanceledException unless the work handles it itself.
    /// </summary>
    private async Task RunOperationAsync(string title, Button button, Func<CancellationToken, Task> work)
    {
        _isRunning = true;
        _cts = new CancellationTokenSource();
        // The original content is kept so the finally block can restore the caption that "Stop"
        // replaces.
        object? content = button.Content;
        button.Content = "Stop";
        // The running button stays enabled so it can be clicked as Stop.
        SetInputsEnabled(false, button);
        _progress.SetPhase(title + "...");
        AppLog.Info(title + " started.");
        try
        {
            await work(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Reached only when the work lets the cancellation escape; work that catches it itself
            // ends normally here.
            AppLog.Info(title + " canceled.");
            ResetProgressBar("Canceled.");
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its exception, and its message and full trace go to
            // the error panel.
            AppLog.Error(title + " failed.", ex);
            ResetProgressBar(title + " failed.");
            ShowError(title + " failed: " + ex.Message, ex.ToString());
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the window never stays in the
            // running state.
            _isRunning = false;
            _cts.Dispose();
            _cts = null;
            button.Content = content;
            // SetInputsEnabled skips the running button, so it is enabled here directly.
            button.IsEnabled = true;
            SetInputsEnabled(true, button);
            // A last tick shows the final log lines; the progress display is skipped because
            // _isRunning is already false.
            OnUiTimerTick(this, EventArgs.Empty);
            // The timer no longer updates the bar, so it must not be left indeterminate.
            MainProgressBar.IsIndeterminate = false;
            // A run may have added, advanced or finished a pending job.
            RefreshJobs();
        }

        // A close requested during the run is carried out only now, after the cleanup.
        if (_closeAfterOperation)
            Close();
    }

    /// <summary>
    /// Enables or disables the listed panels and buttons together, skipping the running operation's
    /// button so it stays usable as Stop.
    /// </summary>
    private void SetInputsEnabled(bool enabled, Button running)
    {
        foreach (Control control in new Control[]
                 {
                     IndexInputPanel, CompareInputPanel, VersionsFilesPanel, VersionsOptionsPanel, ReadLocationsButton,
                     SettingsPanel, StartIndexButton, StartCompareButton, StartVersionsButton, ResumeJobButton,
                     DeleteJobButton, OpenReportButton, OpenVersionReportButton
                 })
        {
            if (control != running)
                control.IsEnabled = enabled;
        }
    }

    private void StopRequested()
    {
        // A click with no run, or after a stop was already requested, does nothing.
        if (_cts is null || _cts.IsCancellationRequested)
            return;
        AppLog.Info("Stop requested by the user.");
        _progress.SetItem("Stopping...");
        // Cancel only signals the token; the run ends when the work observes it, and until then
        // the item line shows "Stopping...".
        _cts.Cancel();
    }

    private void ResetProgressBar(string text)
    {
        // The phase carries the text too, so a running operation's progress display keeps it.
        _progress.SetPhase(text);
        // The bar is set directly, because the timer no longer updates it once the run has ended.
        MainProgressBar.IsIndeterminate = false;
        MainProgressBar.Value = 0;
        ProgressText.Text = text;
        CurrentItemText.Text = string.Empty;
    }

    /// <summary>A deep copy, so a run works on values the UI can no longer change.</summary>
    private static T Clone<T>(T value) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))!;

    // ------------------------------------------------------------------
    // Settings
    // ------------------------------------------------------------------

    private static int ReadInt(TextBox box, int fallback, int minimum, int maximum = int.MaxValue) =>
        int.TryParse(box.Text?.Trim(), out int value)
            ? Math.Clamp(value, minimum, maximum)
            : fallback;

    /// <summary>Reads the Settings tab and the options of the Compare versions tab into _settings.</summary>
    private void ReadSettingsFromUi()
    {
        var general = _settings.General;
        // ReadInt example: "abc" keeps the current value, "0" becomes 1, and "250000" is taken as
        // is.
        general.MaxFilesPerIndexPart = ReadInt(MaxFilesPerPartTextBox, general.MaxFilesPerIndexPart, 1);
        general.MaxEntriesInMemory = ReadInt(MaxEntriesTextBox, general.MaxEntriesInMemory, 1);
        // The number of version locations is clamped between GeneralSettings' lower and upper
        // bounds.
        general.MaxVersionLocations = ReadInt(MaxVersionLocationsTextBox, general.MaxVersionLocations,
            GeneralSettings.MinVersionLocations, GeneralSettings.MaxVersionLocationsLimit);
        // Zero is an allowed retention value.
        general.LogRetentionDays = ReadInt(LogRetentionTextBox, general.LogRetentionDays, 0);

        var versions = _settings.Versions;
        // The file name radio decides; RelativePath applies even if neither radio is checked.
        versions.MatchMode = MatchFileNameRadio.IsChecked == true ? VersionMatchMode.FileName : VersionMatchMode.RelativePath;
        versions.UseChecksum = VersionChecksumCheckBox.IsChecked == true;
        versions.DetectMoved = DetectMovedCheckBox.IsChecked == true;
        versions.IncludeIdentical = IncludeIdenticalCheckBox.IsChecked == true;
        versions.TimeToleranceSeconds = ReadInt(ToleranceTextBox, versions.TimeToleranceSeconds, 0);
        versions.IgnoreOneHourShift = IgnoreHourShiftCheckBox.IsChecked == true;
        // The box holds kilobytes: a stored 2048 bytes gives the fallback 2, and typing "100"
        // stores 102400 bytes.
        versions.MinimumFileSize = ReadInt(VersionMinSizeTextBox, (int)(versions.MinimumFileSize / 1024), 0) * 1024L;
        versions.AlsoWriteCsv = VersionCsvCheckBox.IsChecked == true;
        versions.AlsoWriteHtml = VersionHtmlCheckBox.IsChecked == true;
        // Example: "bin; obj;; .git " becomes bin, obj and .git.
        versions.ExcludedPatterns = SplitList(VersionExcludeTextBox.Text);
        versions.OutputFile = VersionReportTextBox.Text?.Trim() ?? string.Empty;
    }

    private void ApplySettingsToUi()
    {
        var general = _settings.General;
        MaxFilesPerPartTextBox.Text = general.MaxFilesPerIndexPart.ToString();
        MaxEntriesTextBox.Text = general.MaxEntriesInMemory.ToString();
        MaxVersionLocationsTextBox.Text = general.MaxVersionLocations.ToString();
        LogRetentionTextBox.Text = general.LogRetentionDays.ToString();
        // The same estimate as the comparisons use: about 900 bytes per entry.
        long neededMb = general.MaxEntriesInMemory * VersionCompareService.EstimatedBytesPerEntry / 1024 / 1024;
        // The same available-memory figure that the large comparison prompt shows.
        long availableMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;
        MemoryHintText.Text = $"A comparison of more entries is offered to run in parts. This many entries need about " +
                              $"{neededMb:N0} MB of memory; {availableMb:N0} MB are available.";

        var versions = _settings.Versions;
        MatchRelativeRadio.IsChecked = versions.MatchMode == VersionMatchMode.RelativePath;
        MatchFileNameRadio.IsChecked = versions.MatchMode == VersionMatchMode.FileName;
        VersionChecksumCheckBox.IsChecked = versions.UseChecksum;
        DetectMovedCheckBox.IsChecked = versions.DetectMoved;
        IncludeIdenticalCheckBox.IsChecked = versions.IncludeIdentical;
        ToleranceTextBox.Text = versions.TimeToleranceSeconds.ToString();
        IgnoreHourShiftCheckBox.IsChecked = versions.IgnoreOneHourShift;
        // Whole kilobytes are shown, so a stored 1500 bytes displays as 1, which
        // ReadSettingsFromUi would store back as 1024.
        VersionMinSizeTextBox.Text = (versions.MinimumFileSize / 1024).ToString();
        VersionCsvCheckBox.IsChecked = versions.AlsoWriteCsv;
        VersionHtmlCheckBox.IsChecked = versions.AlsoWriteHtml;
        // Joined with "; " so that SplitList splits the text back into the same entries.
        VersionExcludeTextBox.Text = string.Join("; ", versions.ExcludedPatterns ?? new List<string>());
        VersionReportTextBox.Text = versions.OutputFile;
    }

    private void SaveSettings()
    {
        // The controls are read first, so what is on screen is what gets saved.
        ReadSettingsFromUi();
        SettingsService.Save(_settings);
    }

    /// <summary>A "; " separated list of the UI, trimmed, without empty entries.</summary>
    private static List<string> SplitList(string? text) =>
        (text ?? string.Empty).Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
}
