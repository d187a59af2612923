/*
 * Builds the entire main window in code as a five-row root grid: a header, a tab control with four
 * pages (index, duplicates, pending jobs, settings), a progress area, a collapsible log and a
 * hidden error panel. Every control that needs to be reached later goes through the local Named
 * helper, which sets its Name and registers it in one NameScope. That scope is attached to the
 * window and completed only after every control exists, so lookups by name work once BuildLayout
 * returns. Button Click events are wired here to the window's On…Clicked handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DiskToolkit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the main window layout: header, the four mode tabs (index, duplicates,
    /// pending jobs, settings), the progress area, the log and the error panel.
    /// Named controls are registered in the window's name scope.
    /// </summary>
    private void BuildLayout()
    {
        // A single scope collects every named control in the window, and it is attached only at
        // the end of the method. Each name passed to Named must be unique within it; all names
        // used below are distinct, and any new control needs a name not already taken.
        var nameScope = new NameScope();

        // Sets the control's Name, registers it in nameScope and returns the same instance typed
        // as T. This lets a call be nested inside an object initializer or a Children.Add call.
        // The helper captures nameScope, which is why it is not static like the helpers below.
        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        // Section headings get no font settings here, only the "section" style class, so their
        // look comes from whatever style targets that class.
        static TextBlock Section(string text)
        {
            var block = new TextBlock { Text = text };
            block.Classes.Add("section");
            return block;
        }

        // Works like Section but adds the "hint" class. The summaryText and memoryHint controls
        // further down rely on this same class; memoryHint adds it by hand because it is created
        // as a bare TextBlock.
        static TextBlock Hint(string text)
        {
            var block = new TextBlock { Text = text };
            block.Classes.Add("hint");
            return block;
        }

        // Puts a field in the star column and its button in the Auto column. The field keeps the
        // default column 0, and the button is pinned to column 1, so the button stays at its
        // natural width while the field takes the rest. Callers give the field a right margin of 8
        // to leave a gap.
        static Grid FieldRow(Control field, Control button)
        {
            Grid.SetColumn(button, 1);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(field);
            grid.Children.Add(button);
            return grid;
        }

        // Stretching lets the buttons stacked in the index-file side column all take the width of
        // that column, which the widest button sets, so they line up.
        static Button StretchButton(string content)
        {
            return new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch };
        }

        // One brush instance is shared by the index-files border and the pending-jobs border, so
        // both frames match.
        var frameBrush = Brush.Parse("#CCCCCC");

        // MinWidth and MinHeight stop the window from shrinking below the size at which the
        // two-column option grids and the fixed-height log still fit.
        Title = "Disk Toolkit - Index & Duplicate Finder";
        Width = 920;
        Height = 860;
        MinWidth = 720;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Row layout: 0 header, 1 tabs (the only star row, so it absorbs any extra height), 2
        // progress, 3 log, 4 error panel. The Auto rows size to their content, so row 4 takes no
        // space while the error border is hidden.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto"),
            Margin = new Thickness(16)
        };
        // Content is set before the children are filled in. Grid.Children is a live collection, so
        // controls added afterwards still show up.
        Content = root;

        // --- Header ---------------------------------------------------------------
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The header has two columns: the title text fills the star column and the two folder
        // buttons sit in the Auto column on the right.
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var titlePanel = new StackPanel();
        titlePanel.Children.Add(new TextBlock { Text = "Disk Toolkit", FontSize = 22, FontWeight = FontWeight.Bold });
        titlePanel.Children.Add(Hint("Create an index of a folder or drive, or find duplicate files across one or more index files."));
        header.Children.Add(titlePanel);

        var headerButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(headerButtons, 1);
        var openLogFolderButton = new Button { Content = "Open log folder" };
        openLogFolderButton.Click += OnOpenLogFolderClicked;
        headerButtons.Children.Add(openLogFolderButton);
        var openDataFolderButton = new Button { Content = "Open data folder" };
        openDataFolderButton.Click += OnOpenDataFolderClicked;
        headerButtons.Children.Add(openDataFolderButton);
        header.Children.Add(headerButtons);

        // --- Tabs -----------------------------------------------------------------
        var modeTabs = Named(new TabControl(), "ModeTabs");
        // Tabs occupy the star row, so the tab pages grow and shrink with the window while the
        // progress, log and error rows keep their content height.
        Grid.SetRow(modeTabs, 1);
        root.Children.Add(modeTabs);

        // Create index
        var indexTab = Named(new TabItem { Header = "Create index" }, "IndexTab");
        modeTabs.Items.Add(indexTab);

        var indexPage = new StackPanel { Spacing = 10, Margin = new Thickness(4, 10, 12, 10) };
        // The page is wrapped in a ScrollViewer so the expanders and option grids can scroll
        // inside the tab's share of the window instead of pushing the rows below.
        indexTab.Content = new ScrollViewer { Content = indexPage };

        // Input controls live in their own named panel, separate from the Start button, which is
        // added to indexPage directly. This keeps the inputs and the button reachable
        // independently by name.
        var indexInputPanel = Named(new StackPanel { Spacing = 10 }, "IndexInputPanel");
        indexPage.Children.Add(indexInputPanel);

        indexInputPanel.Children.Add(Section("Folder or drive to index"));
        var folderTextBox = Named(new TextBox
        {
            Watermark = "Select target folder/drive...",
            Margin = new Thickness(0, 0, 8, 0)
        }, "FolderTextBox");
        var browseFolderButton = new Button { Content = "Browse..." };
        browseFolderButton.Click += OnBrowseFolderClicked;
        indexInputPanel.Children.Add(FieldRow(folderTextBox, browseFolderButton));

        // Two equal star columns: disk name on the left, output folder on the right. The disk name
        // panel's right margin of 12 provides the gap between them.
        var nameAndOutput = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        indexInputPanel.Children.Add(nameAndOutput);

        var diskNamePanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 12, 0) };
        diskNamePanel.Children.Add(Section("Disk name"));
        // MaxLength caps typed input at 16 characters, matching the limit stated in the watermark.
        diskNamePanel.Children.Add(Named(new TextBox
        {
            Watermark = "Disk name (max 16 characters)",
            MaxLength = 16
        }, "DiskNameTextBox"));
        diskNamePanel.Children.Add(Hint("Stored in the index and shown per file in the duplicates report."));
        nameAndOutput.Children.Add(diskNamePanel);

        var outputPanel = new StackPanel { Spacing = 4 };
        Grid.SetColumn(outputPanel, 1);
        outputPanel.Children.Add(Section("Output folder for the index file(s)"));
        var indexOutputTextBox = Named(new TextBox
        {
            Watermark = "Default: data folder\\Indexes",
            Margin = new Thickness(0, 0, 8, 0)
        }, "IndexOutputFolderTextBox");
        var browseIndexOutputButton = new Button { Content = "..." };
        browseIndexOutputButton.Click += OnBrowseIndexOutputClicked;
        outputPanel.Children.Add(FieldRow(indexOutputTextBox, browseIndexOutputButton));
        nameAndOutput.Children.Add(outputPanel);

        var indexOptions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(6)
        };
        // This expander starts open. The Exclusions expander below sets no IsExpanded and so
        // starts collapsed (the default is false).
        indexInputPanel.Children.Add(new Expander
        {
            Header = "Indexing options",
            IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = indexOptions
        });

        // IsChecked is not set on any of these check boxes, so each starts unchecked until other
        // code assigns it.
        var includeOptions = new StackPanel { Spacing = 6 };
        includeOptions.Children.Add(Named(new CheckBox { Content = "Include file size (recommended)" }, "SizeCheckBox"));
        includeOptions.Children.Add(Named(new CheckBox { Content = "Include file attributes" }, "AttrCheckBox"));
        includeOptions.Children.Add(Named(new CheckBox { Content = "Include creation date" }, "CreatedCheckBox"));
        includeOptions.Children.Add(Named(new CheckBox { Content = "Include last modified date" }, "ModifiedCheckBox"));
        includeOptions.Children.Add(Named(new CheckBox { Content = "Calculate checksum (SHA256) - slows down the scan" }, "ChecksumCheckBox"));
        indexOptions.Children.Add(includeOptions);

        // The scan-related options go in column 1 of the same grid, beside the include options in
        // column 0.
        var scanOptions = new StackPanel { Spacing = 6 };
        Grid.SetColumn(scanOptions, 1);
        scanOptions.Children.Add(Named(new CheckBox { Content = "Skip hidden and system files/folders" }, "SkipHiddenCheckBox"));
        scanOptions.Children.Add(Named(new CheckBox { Content = "Follow junctions / symbolic links" }, "FollowLinksCheckBox"));
        scanOptions.Children.Add(Named(new CheckBox { Content = "When split into parts: pause after each part" }, "PauseAfterPartCheckBox"));
        indexOptions.Children.Add(scanOptions);

        var exclusions = new StackPanel { Spacing = 6, Margin = new Thickness(6) };
        // Both exclusion boxes hold raw text with ; as the separator; nothing here splits or
        // checks it. The watermarks are only placeholders, not the Text value, so a box left
        // untouched holds no patterns.
        exclusions.Children.Add(new TextBlock { Text = "Excluded folder names (separated by ;)" });
        exclusions.Children.Add(Named(new TextBox
        {
            Watermark = "$RECYCLE.BIN; System Volume Information; node_modules"
        }, "ExcludedFoldersTextBox"));
        exclusions.Children.Add(new TextBlock { Text = "Excluded file patterns (separated by ;, wildcards * and ? allowed)" });
        exclusions.Children.Add(Named(new TextBox
        {
            Watermark = "*.tmp; Thumbs.db; desktop.ini"
        }, "ExcludedFilesTextBox"));
        indexInputPanel.Children.Add(new Expander
        {
            Header = "Exclusions",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = exclusions
        });

        // The "primary" class marks the main action of the page for styling, as with the Start
        // duplicate search and Resume selected job buttons.
        var startIndexButton = Named(new Button { Content = "Start indexing" }, "StartIndexButton");
        startIndexButton.Classes.Add("primary");
        startIndexButton.Click += OnStartIndexClicked;
        indexPage.Children.Add(startIndexButton);

        // Find duplicates
        var compareTab = Named(new TabItem { Header = "Find duplicates" }, "CompareTab");
        modeTabs.Items.Add(compareTab);

        var comparePage = new StackPanel { Spacing = 10, Margin = new Thickness(4, 10, 12, 10) };
        compareTab.Content = new ScrollViewer { Content = comparePage };

        var compareInputPanel = Named(new StackPanel { Spacing = 10 }, "CompareInputPanel");
        comparePage.Children.Add(compareInputPanel);

        compareInputPanel.Children.Add(Section("Index files to compare (one or more)"));

        // Same star/Auto split as FieldRow: the framed list fills the width and the button column
        // keeps its natural width.
        var indexFilesGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        compareInputPanel.Children.Add(indexFilesGrid);

        // The fixed Height of 150 on the border bounds the list, so a long list scrolls inside the
        // ListBox instead of stretching the page. Multiple selection lets Remove selected act on
        // several entries at once.
        indexFilesGrid.Children.Add(new Border
        {
            BorderBrush = frameBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Height = 150,
            Margin = new Thickness(0, 0, 8, 0),
            Child = Named(new ListBox
            {
                SelectionMode = SelectionMode.Multiple,
                Background = Brushes.Transparent
            }, "IndexFilesListBox")
        });

        var indexFileButtons = new StackPanel { Spacing = 6 };
        Grid.SetColumn(indexFileButtons, 1);
        var addFilesButton = StretchButton("Add files...");
        addFilesButton.Click += OnAddIndexFilesClicked;
        indexFileButtons.Children.Add(addFilesButton);
        var addFolderButton = StretchButton("Add folder...");
        addFolderButton.Click += OnAddIndexFolderClicked;
        indexFileButtons.Children.Add(addFolderButton);
        var removeFilesButton = StretchButton("Remove selected");
        removeFilesButton.Click += OnRemoveIndexFilesClicked;
        indexFileButtons.Children.Add(removeFilesButton);
        var clearFilesButton = StretchButton("Clear");
        clearFilesButton.Click += OnClearIndexFilesClicked;
        indexFileButtons.Children.Add(clearFilesButton);
        indexFilesGrid.Children.Add(indexFileButtons);

        // Starts with the text for the empty list; the control is named so that text can be
        // replaced as entries change.
        var summaryText = Named(Hint("No index files selected."), "IndexFilesSummaryText");
        compareInputPanel.Children.Add(summaryText);

        compareInputPanel.Children.Add(Section("Report file"));
        var reportFileTextBox = Named(new TextBox
        {
            Watermark = "Output file path (e.g. Duplicates_Report.json)",
            Margin = new Thickness(0, 0, 8, 0)
        }, "ReportFileTextBox");
        var browseReportButton = new Button { Content = "Save as..." };
        browseReportButton.Click += OnBrowseReportClicked;
        compareInputPanel.Children.Add(FieldRow(reportFileTextBox, browseReportButton));

        // Matching criteria go in column 0 and report filters in column 1, mirroring the
        // two-column layout of the indexing options.
        var criteria = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(6)
        };
        compareInputPanel.Children.Add(new Expander
        {
            Header = "Comparison criteria",
            IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = criteria
        });

        var matchOptions = new StackPanel { Spacing = 6 };
        matchOptions.Children.Add(Named(new CheckBox { Content = "Match file name (case-insensitive)" }, "MatchNameCheckBox"));
        matchOptions.Children.Add(Named(new CheckBox { Content = "Match file size" }, "MatchSizeCheckBox"));
        matchOptions.Children.Add(Named(new CheckBox { Content = "Match creation date" }, "MatchCreationDateCheckBox"));
        matchOptions.Children.Add(Named(new CheckBox { Content = "Match last modified date" }, "MatchModifiedCheckBox"));
        matchOptions.Children.Add(Named(new CheckBox { Content = "Match SHA256 checksum" }, "MatchChecksumCheckBox"));
        // This hint explains that each selected criterion also acts as a filter: entries lacking a
        // selected value are skipped and counted, not treated as equal.
        matchOptions.Children.Add(Hint("Entries that miss a selected value (e.g. no checksum in the index) are skipped and counted in the report."));
        criteria.Children.Add(matchOptions);

        var reportOptions = new StackPanel { Spacing = 6 };
        Grid.SetColumn(reportOptions, 1);
        reportOptions.Children.Add(Named(new CheckBox { Content = "Only duplicates that exist on different disks" }, "AcrossDisksCheckBox"));
        reportOptions.Children.Add(Named(new CheckBox { Content = "Also write a CSV report (for Excel)" }, "CsvCheckBox"));
        var minSizeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        minSizeRow.Children.Add(new TextBlock { Text = "Ignore files smaller than", VerticalAlignment = VerticalAlignment.Center });
        // The size limit is free text with no numeric restriction, and the watermark "0" is only a
        // placeholder. The unit comes from the KB label beside it, so the number typed is read as
        // kilobytes, not bytes.
        minSizeRow.Children.Add(Named(new TextBox { Width = 80, Watermark = "0" }, "MinSizeTextBox"));
        minSizeRow.Children.Add(new TextBlock { Text = "KB", VerticalAlignment = VerticalAlignment.Center });
        reportOptions.Children.Add(minSizeRow);
        criteria.Children.Add(reportOptions);

        var startCompareButton = Named(new Button { Content = "Start duplicate search" }, "StartCompareButton");
        startCompareButton.Classes.Add("primary");
        startCompareButton.Click += OnStartCompareClicked;
        comparePage.Children.Add(startCompareButton);

        // Unlike the two Start buttons, this one stretches across the page with its label centred.
        var openReportButton = Named(new Button
        {
            Content = "Open results of an existing report...",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        }, "OpenReportButton");
        openReportButton.Click += OnOpenReportClicked;
        // The tooltip carries the full description of the review workflow, which the short button
        // label leaves out.
        ToolTip.SetTip(openReportButton, "Review the duplicates of a report, mark copies to delete and generate a PowerShell delete script");
        comparePage.Children.Add(openReportButton);

        // Pending jobs
        var jobsTab = Named(new TabItem { Header = "Pending jobs" }, "JobsTab");
        modeTabs.Items.Add(jobsTab);

        // Unlike the other tabs, this page is not wrapped in a ScrollViewer. Its star row gives
        // the jobs list all the remaining height, and the list scrolls itself. The hint stays in
        // row 0 because it sets no row.
        var jobsGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(4, 10, 12, 10)
        };
        jobsTab.Content = jobsGrid;

        jobsGrid.Children.Add(Hint("Indexes and comparisons that were split into parts and are not finished yet. Progress is saved after every part, also when the application was stopped or crashed."));

        // The top and bottom margins of 8 separate the framed list from the hint above and the
        // buttons below.
        var jobsBorder = new Border
        {
            BorderBrush = frameBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 8, 0, 8),
            Child = Named(new ListBox { Background = Brushes.Transparent }, "JobsListBox")
        };
        Grid.SetRow(jobsBorder, 1);
        jobsGrid.Children.Add(jobsBorder);

        // The buttons sit in a named panel, so the whole row can be reached as one control as well
        // as button by button.
        var jobsButtons = Named(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }, "JobsButtonPanel");
        Grid.SetRow(jobsButtons, 2);
        var resumeJobButton = Named(new Button { Content = "Resume selected job", Width = 220 }, "ResumeJobButton");
        resumeJobButton.Classes.Add("primary");
        resumeJobButton.Click += OnResumeJobClicked;
        jobsButtons.Children.Add(resumeJobButton);
        var deleteJobButton = Named(new Button { Content = "Delete selected job" }, "DeleteJobButton");
        deleteJobButton.Click += OnDeleteJobClicked;
        jobsButtons.Children.Add(deleteJobButton);
        var refreshJobsButton = new Button { Content = "Refresh" };
        refreshJobsButton.Click += OnRefreshJobsClicked;
        jobsButtons.Children.Add(refreshJobsButton);
        jobsGrid.Children.Add(jobsButtons);

        // Settings
        var settingsTab = Named(new TabItem { Header = "Settings" }, "SettingsTab");
        modeTabs.Items.Add(settingsTab);

        // MaxWidth with left alignment keeps the settings column narrow on a wide window instead
        // of stretching the hint text across it.
        var settingsPanel = Named(new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(4, 10, 12, 10),
            MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left
        }, "SettingsPanel");
        settingsTab.Content = new ScrollViewer { Content = settingsPanel };

        settingsPanel.Children.Add(Section("Maximum files per index file"));
        // The three numeric settings are plain TextBoxes with no input restriction. Their fixed
        // width of 160 and left alignment stop them from stretching to the panel width.
        settingsPanel.Children.Add(Named(new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left }, "MaxFilesPerPartTextBox"));
        settingsPanel.Children.Add(Hint("When a folder contains more files, you are offered to split the index into parts of this size."));
        settingsPanel.Children.Add(Section("Maximum entries compared in memory"));
        settingsPanel.Children.Add(Named(new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left }, "MaxEntriesTextBox"));
        // Starts with no text and is named so its content can be set elsewhere in the window. The
        // hint class is added by hand because this is not built through Hint.
        var memoryHint = Named(new TextBlock(), "MemoryHintText");
        memoryHint.Classes.Add("hint");
        settingsPanel.Children.Add(memoryHint);
        settingsPanel.Children.Add(Section("Keep log files for (days)"));
        settingsPanel.Children.Add(Named(new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left }, "LogRetentionTextBox"));
        settingsPanel.Children.Add(Section("Data folder"));
        // SelectableTextBlock lets the user select and copy the data folder path, which a plain
        // TextBlock does not allow.
        settingsPanel.Children.Add(Named(new SelectableTextBlock(), "DataFolderText"));
        settingsPanel.Children.Add(Hint("Settings, logs, pending jobs, temporary files and (by default) index files and reports are stored here. Nothing is written to the application folder."));
        var saveSettingsButton = new Button { Content = "Save settings", Width = 160 };
        saveSettingsButton.Click += OnSaveSettingsClicked;
        settingsPanel.Children.Add(saveSettingsButton);

        // --- Progress ---------------------------------------------------------------
        var progressPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 10, 0, 6) };
        // The progress area sits in root row 2, below the tabs, so it stays visible whichever tab
        // is active.
        Grid.SetRow(progressPanel, 2);
        // The range 0 to 100 means Value is read as a percentage, and ShowProgressText draws that
        // percentage on the bar.
        progressPanel.Children.Add(Named(new ProgressBar
        {
            Height = 20,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            ShowProgressText = true
        }, "MainProgressBar"));
        progressPanel.Children.Add(Named(new TextBlock
        {
            Text = "Status: Ready",
            HorizontalAlignment = HorizontalAlignment.Center
        }, "ProgressText"));
        // Character-ellipsis trimming keeps a long item name on one line, cut with an ellipsis, so
        // it cannot widen the window or wrap into extra rows.
        progressPanel.Children.Add(Named(new TextBlock
        {
            Text = "",
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center
        }, "CurrentItemText"));
        root.Children.Add(progressPanel);

        // --- Log --------------------------------------------------------------------
        var logExpander = new Expander
        {
            Header = "Log",
            IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = Named(new TextBox
            {
                Height = 130,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                FontSize = 11
            }, "LogTextBox")
        };
        // The log is in an Auto row, so collapsing the expander frees its 130-pixel height for the
        // tab area above.
        Grid.SetRow(logExpander, 3);
        root.Children.Add(logExpander);

        // --- Error panel ------------------------------------------------------------
        var errorGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        // The error title sets no row, so it stays in row 0 of errorGrid.
        errorGrid.Children.Add(Named(new TextBlock
        {
            Text = "An unexpected error occurred:",
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.Red
        }, "ErrorTitleText"));

        // The fixed height with wrapping keeps a long trace inside a bounded, read-only box that
        // the user can still select and copy from.
        var errorTrace = Named(new TextBox
        {
            Height = 90,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 5)
        }, "ErrorTraceTextBox");
        Grid.SetRow(errorTrace, 1);
        errorGrid.Children.Add(errorTrace);

        var errorButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        Grid.SetRow(errorButtons, 2);
        var copyErrorButton = new Button { Content = "Copy error details" };
        copyErrorButton.Click += OnCopyErrorClicked;
        errorButtons.Children.Add(copyErrorButton);
        var dismissErrorButton = new Button { Content = "Dismiss" };
        dismissErrorButton.Click += OnDismissErrorClicked;
        errorButtons.Children.Add(dismissErrorButton);
        errorGrid.Children.Add(errorButtons);

        // The error border starts hidden. Because root row 4 is Auto, it takes no space until
        // IsVisible is turned on.
        var errorBorder = Named(new Border
        {
            Background = Brush.Parse("#FFF0F0"),
            BorderBrush = Brush.Parse("#FFC0C0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
            Child = errorGrid
        }, "ErrorBorder");
        Grid.SetRow(errorBorder, 4);
        root.Children.Add(errorBorder);

        // The scope is attached to the window only after every control is registered. Complete
        // then marks registration as finished, so Register must not be called on this scope
        // afterwards.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
