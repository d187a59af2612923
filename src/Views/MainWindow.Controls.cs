/*
 * Gives the partial MainWindow typed access to the named controls of its layout, each property
 * resolving its control by name from the window's name scope. Every property does the lookup again
 * on each access, so nothing is cached. A name missing from the layout fails when the property is
 * first read at run time, instead of yielding null. The other parts of the window read and write
 * the tabs' inputs, the shared progress area, the log box and the error panel through these
 * properties.
 */
using Avalonia.Controls;

namespace DiskToolkit.Views;

/// <summary>
/// The named controls of the layout that InitializeComponent builds in code (nothing generates fields
/// for them), looked up in the window's name scope.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The TabItem properties name the tab pages. The StackPanel properties group each tab's
    /// inputs, and SetInputsEnabled switches those panels off as a whole while an operation runs.
    /// </summary>
    TabControl ModeTabs => this.Get<TabControl>(nameof(ModeTabs));
    TabItem IndexTab => this.Get<TabItem>(nameof(IndexTab));
    /// <summary>
    /// Disabling this panel during a run disables every input inside it at once, so its children
    /// need not be listed separately.
    /// </summary>
    StackPanel IndexInputPanel => this.Get<StackPanel>(nameof(IndexInputPanel));
    TextBox FolderTextBox => this.Get<TextBox>(nameof(FolderTextBox));
    TextBox DiskNameTextBox => this.Get<TextBox>(nameof(DiskNameTextBox));
    TextBox IndexOutputFolderTextBox => this.Get<TextBox>(nameof(IndexOutputFolderTextBox));
    /// <summary>
    /// The constructor seeds these index check boxes from a fresh IndexOptions, and
    /// ReadIndexOptions reads them back at each start.
    /// </summary>
    CheckBox SizeCheckBox => this.Get<CheckBox>(nameof(SizeCheckBox));
    CheckBox AttrCheckBox => this.Get<CheckBox>(nameof(AttrCheckBox));
    CheckBox CreatedCheckBox => this.Get<CheckBox>(nameof(CreatedCheckBox));
    CheckBox ModifiedCheckBox => this.Get<CheckBox>(nameof(ModifiedCheckBox));
    CheckBox ChecksumCheckBox => this.Get<CheckBox>(nameof(ChecksumCheckBox));
    CheckBox SkipHiddenCheckBox => this.Get<CheckBox>(nameof(SkipHiddenCheckBox));
    CheckBox FollowLinksCheckBox => this.Get<CheckBox>(nameof(FollowLinksCheckBox));
    CheckBox PauseAfterPartCheckBox => this.Get<CheckBox>(nameof(PauseAfterPartCheckBox));
    /// <summary>
    /// Both exclusion boxes take a "; " separated list, which SplitList turns into trimmed,
    /// non-empty entries.
    /// </summary>
    TextBox ExcludedFoldersTextBox => this.Get<TextBox>(nameof(ExcludedFoldersTextBox));
    TextBox ExcludedFilesTextBox => this.Get<TextBox>(nameof(ExcludedFilesTextBox));
    /// <summary>
    /// The start buttons double as Stop buttons: RunOperationAsync swaps their content to "Stop"
    /// and restores the original content afterwards.
    /// </summary>
    Button StartIndexButton => this.Get<Button>(nameof(StartIndexButton));
    TabItem CompareTab => this.Get<TabItem>(nameof(CompareTab));
    StackPanel CompareInputPanel => this.Get<StackPanel>(nameof(CompareInputPanel));
    ListBox IndexFilesListBox => this.Get<ListBox>(nameof(IndexFilesListBox));
    TextBlock IndexFilesSummaryText => this.Get<TextBlock>(nameof(IndexFilesSummaryText));
    TextBox ReportFileTextBox => this.Get<TextBox>(nameof(ReportFileTextBox));
    /// <summary>
    /// These check boxes become the DuplicateSearchOptions criteria. At least one must be checked,
    /// or the search does not start.
    /// </summary>
    CheckBox MatchNameCheckBox => this.Get<CheckBox>(nameof(MatchNameCheckBox));
    CheckBox MatchSizeCheckBox => this.Get<CheckBox>(nameof(MatchSizeCheckBox));
    CheckBox MatchCreationDateCheckBox => this.Get<CheckBox>(nameof(MatchCreationDateCheckBox));
    CheckBox MatchModifiedCheckBox => this.Get<CheckBox>(nameof(MatchModifiedCheckBox));
    CheckBox MatchChecksumCheckBox => this.Get<CheckBox>(nameof(MatchChecksumCheckBox));
    CheckBox AcrossDisksCheckBox => this.Get<CheckBox>(nameof(AcrossDisksCheckBox));
    CheckBox CsvCheckBox => this.Get<CheckBox>(nameof(CsvCheckBox));
    /// <summary>
    /// This box and VersionMinSizeTextBox take kilobytes, which are multiplied by 1024 when read.
    /// </summary>
    TextBox MinSizeTextBox => this.Get<TextBox>(nameof(MinSizeTextBox));
    Button StartCompareButton => this.Get<Button>(nameof(StartCompareButton));
    Button OpenReportButton => this.Get<Button>(nameof(OpenReportButton));
    TabItem VersionsTab => this.Get<TabItem>(nameof(VersionsTab));
    StackPanel VersionsFilesPanel => this.Get<StackPanel>(nameof(VersionsFilesPanel));
    ListBox VersionFilesListBox => this.Get<ListBox>(nameof(VersionFilesListBox));
    TextBlock VersionFilesSummaryText => this.Get<TextBlock>(nameof(VersionFilesSummaryText));
    Button ReadLocationsButton => this.Get<Button>(nameof(ReadLocationsButton));
    StackPanel VersionsOptionsPanel => this.Get<StackPanel>(nameof(VersionsOptionsPanel));
    ItemsControl LocationsItemsControl => this.Get<ItemsControl>(nameof(LocationsItemsControl));
    TextBlock LocationsHintText => this.Get<TextBlock>(nameof(LocationsHintText));
    ComboBox ReferenceComboBox => this.Get<ComboBox>(nameof(ReferenceComboBox));
    TextBox VersionReportTextBox => this.Get<TextBox>(nameof(VersionReportTextBox));
    /// <summary>
    /// VersionMatchMode becomes FileName when MatchFileNameRadio is checked and RelativePath in
    /// every other case.
    /// </summary>
    RadioButton MatchRelativeRadio => this.Get<RadioButton>(nameof(MatchRelativeRadio));
    RadioButton MatchFileNameRadio => this.Get<RadioButton>(nameof(MatchFileNameRadio));
    CheckBox VersionChecksumCheckBox => this.Get<CheckBox>(nameof(VersionChecksumCheckBox));
    CheckBox DetectMovedCheckBox => this.Get<CheckBox>(nameof(DetectMovedCheckBox));
    CheckBox IncludeIdenticalCheckBox => this.Get<CheckBox>(nameof(IncludeIdenticalCheckBox));
    /// <summary>
    /// Holds seconds; a negative value is clamped to 0 by ReadInt.
    /// </summary>
    TextBox ToleranceTextBox => this.Get<TextBox>(nameof(ToleranceTextBox));
    CheckBox IgnoreHourShiftCheckBox => this.Get<CheckBox>(nameof(IgnoreHourShiftCheckBox));
    TextBox VersionMinSizeTextBox => this.Get<TextBox>(nameof(VersionMinSizeTextBox));
    CheckBox VersionCsvCheckBox => this.Get<CheckBox>(nameof(VersionCsvCheckBox));
    CheckBox VersionHtmlCheckBox => this.Get<CheckBox>(nameof(VersionHtmlCheckBox));
    TextBox VersionExcludeTextBox => this.Get<TextBox>(nameof(VersionExcludeTextBox));
    Button StartVersionsButton => this.Get<Button>(nameof(StartVersionsButton));
    Button OpenVersionReportButton => this.Get<Button>(nameof(OpenVersionReportButton));
    TabItem JobsTab => this.Get<TabItem>(nameof(JobsTab));
    ListBox JobsListBox => this.Get<ListBox>(nameof(JobsListBox));
    StackPanel JobsButtonPanel => this.Get<StackPanel>(nameof(JobsButtonPanel));
    Button ResumeJobButton => this.Get<Button>(nameof(ResumeJobButton));
    Button DeleteJobButton => this.Get<Button>(nameof(DeleteJobButton));
    TabItem SettingsTab => this.Get<TabItem>(nameof(SettingsTab));
    StackPanel SettingsPanel => this.Get<StackPanel>(nameof(SettingsPanel));
    /// <summary>
    /// The Settings boxes are written by ApplySettingsToUi and parsed back by ReadSettingsFromUi,
    /// which keeps the stored value when the text does not parse.
    /// </summary>
    TextBox MaxFilesPerPartTextBox => this.Get<TextBox>(nameof(MaxFilesPerPartTextBox));
    TextBox MaxEntriesTextBox => this.Get<TextBox>(nameof(MaxEntriesTextBox));
    /// <summary>
    /// Shows the estimated megabytes for MaxEntriesInMemory entries next to the memory the runtime
    /// reports as available.
    /// </summary>
    TextBlock MemoryHintText => this.Get<TextBlock>(nameof(MemoryHintText));
    TextBox MaxVersionLocationsTextBox => this.Get<TextBox>(nameof(MaxVersionLocationsTextBox));
    TextBox LogRetentionTextBox => this.Get<TextBox>(nameof(LogRetentionTextBox));
    SelectableTextBlock DataFolderText => this.Get<SelectableTextBlock>(nameof(DataFolderText));
    /// <summary>
    /// OnUiTimerTick fills the bar and its two text lines from the shared ProgressState, but only
    /// while a run is active.
    /// </summary>
    ProgressBar MainProgressBar => this.Get<ProgressBar>(nameof(MainProgressBar));
    TextBlock ProgressText => this.Get<TextBlock>(nameof(ProgressText));
    TextBlock CurrentItemText => this.Get<TextBlock>(nameof(CurrentItemText));
    /// <summary>
    /// Only grows: each timer tick appends the newly drained log lines and moves the caret to the
    /// end.
    /// </summary>
    TextBox LogTextBox => this.Get<TextBox>(nameof(LogTextBox));
    Border ErrorBorder => this.Get<Border>(nameof(ErrorBorder));
    TextBlock ErrorTitleText => this.Get<TextBlock>(nameof(ErrorTitleText));
    TextBox ErrorTraceTextBox => this.Get<TextBox>(nameof(ErrorTraceTextBox));
}
