/*
 * Builds the main window's tabs, progress, log and error panel in code, registering named controls
 * and wiring button clicks to handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DiskToolkit.Models;

namespace DiskToolkit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The name scope is attached and completed only after every control is registered, so name
    /// lookups work only after this returns.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            names.Register(name, element);
            return element;
        }

        Button Clickable(Button button, EventHandler<RoutedEventArgs> onClick)
        {
            button.Click += onClick;
            return button;
        }

        TextBlock Section(string text) => new TextBlock { Classes = { "section" }, Text = text };

        TextBlock Hint(string text) => new TextBlock { Classes = { "hint" }, Text = text };

        Border ListFrame(Control child) => new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = child
        };

        Title = "Disk Toolkit - Index, Duplicate & Version Finder";
        Width = 920;
        Height = 860;
        MinWidth = 720;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto"),
            Margin = new Thickness(16)
        };
        Content = root;

        // Header
        root.Children.Add(new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = "Disk Toolkit", FontSize = 22, FontWeight = FontWeight.Bold },
                        Hint("Create an index of a folder or drive, find duplicate files, or compare the versions of files on several disks.")
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Clickable(new Button { Content = "Open log folder" }, OnOpenLogFolderClicked),
                        Clickable(new Button { Content = "Open data folder" }, OnOpenDataFolderClicked)
                    }
                }
            }
        });

        var modeTabs = Named(new TabControl { [Grid.RowProperty] = 1 }, "ModeTabs");
        root.Children.Add(modeTabs);

        // Create index
        var indexTab = Named(new TabItem { Header = "Create index" }, "IndexTab");
        indexTab.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(4, 10, 12, 10),
                Children =
                {
                    Named(new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            Section("Folder or drive to index"),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    Named(new TextBox
                                    {
                                        Watermark = "Select target folder/drive...",
                                        Margin = new Thickness(0, 0, 8, 0)
                                    }, "FolderTextBox"),
                                    Clickable(new Button { [Grid.ColumnProperty] = 1, Content = "Browse..." }, OnBrowseFolderClicked)
                                }
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,*"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Spacing = 4,
                                        Margin = new Thickness(0, 0, 12, 0),
                                        Children =
                                        {
                                            Section("Disk name"),
                                            Named(new TextBox
                                            {
                                                Watermark = "Disk name (max 16 characters)",
                                                MaxLength = 16
                                            }, "DiskNameTextBox"),
                                            Hint("Stored in the index and shown per file in the duplicates report.")
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Spacing = 4,
                                        Children =
                                        {
                                            Section("Output folder for the index file(s)"),
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                Children =
                                                {
                                                    Named(new TextBox
                                                    {
                                                        Watermark = "Default: data folder\\Indexes",
                                                        Margin = new Thickness(0, 0, 8, 0)
                                                    }, "IndexOutputFolderTextBox"),
                                                    Clickable(new Button { [Grid.ColumnProperty] = 1, Content = "..." }, OnBrowseIndexOutputClicked)
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new Expander
                            {
                                Header = "Indexing options",
                                IsExpanded = true,
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Content = new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                                    Margin = new Thickness(6),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            Spacing = 6,
                                            Children =
                                            {
                                                Named(new CheckBox { Content = "Include file size (recommended)" }, "SizeCheckBox"),
                                                Named(new CheckBox { Content = "Include file attributes" }, "AttrCheckBox"),
                                                Named(new CheckBox { Content = "Include creation date" }, "CreatedCheckBox"),
                                                Named(new CheckBox { Content = "Include last modified date" }, "ModifiedCheckBox"),
                                                Named(new CheckBox { Content = "Calculate checksum (SHA256) - slows down the scan" }, "ChecksumCheckBox")
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Spacing = 6,
                                            Children =
                                            {
                                                Named(new CheckBox { Content = "Skip hidden and system files/folders" }, "SkipHiddenCheckBox"),
                                                Named(new CheckBox { Content = "Follow junctions / symbolic links" }, "FollowLinksCheckBox"),
                                                Named(new CheckBox { Content = "When split into parts: pause after each part" }, "PauseAfterPartCheckBox")
                                            }
                                        }
                                    }
                                }
                            },
                            new Expander
                            {
                                Header = "Exclusions",
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Content = new StackPanel
                                {
                                    Spacing = 6,
                                    Margin = new Thickness(6),
                                    Children =
                                    {
                                        new TextBlock { Text = "Excluded folder names (separated by ;)" },
                                        Named(new TextBox { Watermark = "$RECYCLE.BIN; System Volume Information; node_modules" }, "ExcludedFoldersTextBox"),
                                        new TextBlock { Text = "Excluded file patterns (separated by ;, wildcards * and ? allowed)" },
                                        Named(new TextBox { Watermark = "*.tmp; Thumbs.db; desktop.ini" }, "ExcludedFilesTextBox")
                                    }
                                }
                            }
                        }
                    }, "IndexInputPanel"),
                    Named(Clickable(new Button { Classes = { "primary" }, Content = "Start indexing" }, OnStartIndexClicked), "StartIndexButton")
                }
            }
        };
        modeTabs.Items.Add(indexTab);

        // Find duplicates
        var compareTab = Named(new TabItem { Header = "Find duplicates" }, "CompareTab");
        compareTab.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(4, 10, 12, 10),
                Children =
                {
                    Named(new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            Section("Index files to compare (one or more)"),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new Border
                                    {
                                        BorderBrush = Brushes.LightGray,
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(4),
                                        Height = 150,
                                        Margin = new Thickness(0, 0, 8, 0),
                                        Child = Named(new ListBox
                                        {
                                            SelectionMode = SelectionMode.Multiple,
                                            Background = Brushes.Transparent
                                        }, "IndexFilesListBox")
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Spacing = 6,
                                        Children =
                                        {
                                            Clickable(new Button { Content = "Add files...", HorizontalAlignment = HorizontalAlignment.Stretch }, OnAddIndexFilesClicked),
                                            Clickable(new Button { Content = "Add folder...", HorizontalAlignment = HorizontalAlignment.Stretch }, OnAddIndexFolderClicked),
                                            Clickable(new Button { Content = "Remove selected", HorizontalAlignment = HorizontalAlignment.Stretch }, OnRemoveIndexFilesClicked),
                                            Clickable(new Button { Content = "Clear", HorizontalAlignment = HorizontalAlignment.Stretch }, OnClearIndexFilesClicked)
                                        }
                                    }
                                }
                            },
                            Named(Hint("No index files selected."), "IndexFilesSummaryText"),
                            Section("Report file"),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    Named(new TextBox
                                    {
                                        Watermark = "Output file path (e.g. Duplicates_Report.json)",
                                        Margin = new Thickness(0, 0, 8, 0)
                                    }, "ReportFileTextBox"),
                                    Clickable(new Button { [Grid.ColumnProperty] = 1, Content = "Save as..." }, OnBrowseReportClicked)
                                }
                            },
                            new Expander
                            {
                                Header = "Comparison criteria",
                                IsExpanded = true,
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Content = new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                                    Margin = new Thickness(6),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            Spacing = 6,
                                            Children =
                                            {
                                                Named(new CheckBox { Content = "Match file name (case-insensitive)" }, "MatchNameCheckBox"),
                                                Named(new CheckBox { Content = "Match file size" }, "MatchSizeCheckBox"),
                                                Named(new CheckBox { Content = "Match creation date" }, "MatchCreationDateCheckBox"),
                                                Named(new CheckBox { Content = "Match last modified date" }, "MatchModifiedCheckBox"),
                                                Named(new CheckBox { Content = "Match SHA256 checksum" }, "MatchChecksumCheckBox"),
                                                Hint("Entries that miss a selected value (e.g. no checksum in the index) are skipped and counted in the report.")
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Spacing = 6,
                                            Children =
                                            {
                                                Named(new CheckBox { Content = "Only duplicates that exist on different disks" }, "AcrossDisksCheckBox"),
                                                Named(new CheckBox { Content = "Also write a CSV report (for Excel)" }, "CsvCheckBox"),
                                                new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 8,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Ignore files smaller than", VerticalAlignment = VerticalAlignment.Center },
                                                        Named(new TextBox { Width = 80, Watermark = "0" }, "MinSizeTextBox"),
                                                        new TextBlock { Text = "KB", VerticalAlignment = VerticalAlignment.Center }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }, "CompareInputPanel"),
                    Named(Clickable(new Button { Classes = { "primary" }, Content = "Start duplicate search" }, OnStartCompareClicked), "StartCompareButton"),
                    Named(Clickable(new Button
                    {
                        Content = "Open results of an existing report...",
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        [ToolTip.TipProperty] = "Review the duplicates of a report, mark copies to delete and generate a PowerShell delete script"
                    }, OnOpenReportClicked), "OpenReportButton")
                }
            }
        };
        modeTabs.Items.Add(compareTab);

        // Compare versions
        var versionsTab = Named(new TabItem { Header = "Compare versions" }, "VersionsTab");
        versionsTab.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(4, 10, 12, 10),
                Children =
                {
                    Hint("Compare the same files on several disks or folders (for example three external backup disks). Per file and per disk you see whether the copy is identical, the newest, newer, older, a conflict or missing. Select the index files of all locations; the parts of one split index (_part001, _part002, ...) are combined into one location automatically."),
                    Named(new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            Section("Index files (all parts of all locations)"),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new Border
                                    {
                                        BorderBrush = Brushes.LightGray,
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(4),
                                        Height = 130,
                                        Margin = new Thickness(0, 0, 8, 0),
                                        Child = Named(new ListBox
                                        {
                                            SelectionMode = SelectionMode.Multiple,
                                            Background = Brushes.Transparent
                                        }, "VersionFilesListBox")
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Spacing = 6,
                                        Children =
                                        {
                                            Clickable(new Button { Content = "Add files...", HorizontalAlignment = HorizontalAlignment.Stretch }, OnAddVersionFilesClicked),
                                            Clickable(new Button { Content = "Add folder...", HorizontalAlignment = HorizontalAlignment.Stretch }, OnAddVersionFolderClicked),
                                            Clickable(new Button { Content = "Remove selected", HorizontalAlignment = HorizontalAlignment.Stretch }, OnRemoveVersionFilesClicked),
                                            Clickable(new Button { Content = "Clear", HorizontalAlignment = HorizontalAlignment.Stretch }, OnClearVersionFilesClicked)
                                        }
                                    }
                                }
                            },
                            Named(Hint("No index files selected."), "VersionFilesSummaryText")
                        }
                    }, "VersionsFilesPanel"),
                    Named(Clickable(new Button
                    {
                        Content = "Read index files and detect locations",
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [ToolTip.TipProperty] = "Optional: shows the locations first, so you can rename them, set a deeper root folder or choose a reference location."
                    }, OnReadLocationsClicked), "ReadLocationsButton"),
                    Named(new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            Section("Locations"),
                            new Border
                            {
                                BorderBrush = Brushes.LightGray,
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(4),
                                Padding = new Thickness(6),
                                MinHeight = 40,
                                Child = Named(new ItemsControl
                                {
                                    ItemTemplate = new FuncDataTemplate<VersionLocation>((_, _) => BuildLocationItem())
                                }, "LocationsItemsControl")
                            },
                            Named(Hint("The locations are detected when the comparison starts, or now with 'Read index files and detect locations'."), "LocationsHintText"),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock { Text = "Compare against:", VerticalAlignment = VerticalAlignment.Center },
                                    Named(new ComboBox
                                    {
                                        Width = 340,
                                        [ToolTip.TipProperty] = "Newest version: per file the copy with the latest date is the reference. Or choose a master location: every other copy is compared with that one."
                                    }, "ReferenceComboBox")
                                }
                            },
                            Section("Report file"),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    Named(new TextBox
                                    {
                                        Watermark = "Output file path (e.g. Versions_Report.json)",
                                        Margin = new Thickness(0, 0, 8, 0)
                                    }, "VersionReportTextBox"),
                                    Clickable(new Button { [Grid.ColumnProperty] = 1, Content = "Save as..." }, OnBrowseVersionReportClicked)
                                }
                            },
                            new Expander
                            {
                                Header = "Comparison options",
                                IsExpanded = true,
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Content = new StackPanel
                                {
                                    Spacing = 8,
                                    Margin = new Thickness(6),
                                    Children =
                                    {
                                        new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitions("*,*"),
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    Spacing = 6,
                                                    Margin = new Thickness(0, 0, 12, 0),
                                                    Children =
                                                    {
                                                        Named(new RadioButton
                                                        {
                                                            GroupName = "VersionMatch",
                                                            Content = "Same file = same path relative to the root (backups, mirrors)"
                                                        }, "MatchRelativeRadio"),
                                                        Named(new RadioButton
                                                        {
                                                            GroupName = "VersionMatch",
                                                            Content = "Same file = same file name, in any folder"
                                                        }, "MatchFileNameRadio"),
                                                        Named(new CheckBox { Content = "Compare SHA256 checksums when available (else size + date)" }, "VersionChecksumCheckBox"),
                                                        Named(new CheckBox { Content = "Detect moved / renamed files (needs checksums)" }, "DetectMovedCheckBox"),
                                                        Named(new CheckBox { Content = "Also list files that are identical everywhere (large report)" }, "IncludeIdenticalCheckBox")
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        new StackPanel
                                                        {
                                                            Orientation = Orientation.Horizontal,
                                                            Spacing = 8,
                                                            Children =
                                                            {
                                                                new TextBlock { Text = "Dates are equal within", VerticalAlignment = VerticalAlignment.Center },
                                                                Named(new TextBox { Width = 60, Watermark = "2" }, "ToleranceTextBox"),
                                                                new TextBlock { Text = "seconds", VerticalAlignment = VerticalAlignment.Center }
                                                            }
                                                        },
                                                        Named(new CheckBox { Content = "Ignore a 1 hour difference (FAT/exFAT disks, daylight saving time)" }, "IgnoreHourShiftCheckBox"),
                                                        new StackPanel
                                                        {
                                                            Orientation = Orientation.Horizontal,
                                                            Spacing = 8,
                                                            Children =
                                                            {
                                                                new TextBlock { Text = "Ignore files smaller than", VerticalAlignment = VerticalAlignment.Center },
                                                                Named(new TextBox { Width = 80, Watermark = "0" }, "VersionMinSizeTextBox"),
                                                                new TextBlock { Text = "KB", VerticalAlignment = VerticalAlignment.Center }
                                                            }
                                                        },
                                                        Named(new CheckBox { Content = "Also write a CSV report (for Excel)" }, "VersionCsvCheckBox"),
                                                        Named(new CheckBox { Content = "Also write an HTML overview (to view, share or print)" }, "VersionHtmlCheckBox")
                                                    }
                                                }
                                            }
                                        },
                                        new TextBlock { Text = "Ignore files (patterns separated by ;  - a pattern with \\ is matched on the relative path, e.g. *node_modules\\*)" },
                                        Named(new TextBox { Watermark = "Thumbs.db; desktop.ini; .DS_Store; *.tmp" }, "VersionExcludeTextBox")
                                    }
                                }
                            }
                        }
                    }, "VersionsOptionsPanel"),
                    Named(Clickable(new Button { Classes = { "primary" }, Content = "Start version comparison" }, OnStartVersionsClicked), "StartVersionsButton"),
                    Named(Clickable(new Button
                    {
                        Content = "Open results of an existing version report...",
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Center
                    }, OnOpenVersionReportClicked), "OpenVersionReportButton")
                }
            }
        };
        modeTabs.Items.Add(versionsTab);

        // Pending jobs
        var jobsTab = Named(new TabItem { Header = "Pending jobs" }, "JobsTab");
        var jobsFrame = ListFrame(Named(new ListBox { Background = Brushes.Transparent }, "JobsListBox"));
        jobsFrame[Grid.RowProperty] = 1;
        jobsFrame.Margin = new Thickness(0, 8, 0, 8);
        jobsTab.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(4, 10, 12, 10),
            Children =
            {
                Hint("Indexes and comparisons that were split into parts and are not finished yet. Progress is saved after every part, also when the application was stopped or crashed."),
                jobsFrame,
                Named(new StackPanel
                {
                    [Grid.RowProperty] = 2,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        Named(Clickable(new Button
                        {
                            Classes = { "primary" },
                            Content = "Resume selected job",
                            Width = 220
                        }, OnResumeJobClicked), "ResumeJobButton"),
                        Named(Clickable(new Button { Content = "Delete selected job" }, OnDeleteJobClicked), "DeleteJobButton"),
                        Clickable(new Button { Content = "Refresh" }, OnRefreshJobsClicked)
                    }
                }, "JobsButtonPanel")
            }
        };
        modeTabs.Items.Add(jobsTab);

        // Settings
        var settingsTab = Named(new TabItem { Header = "Settings" }, "SettingsTab");
        settingsTab.Content = new ScrollViewer
        {
            Content = Named(new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(4, 10, 12, 10),
                MaxWidth = 700,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    Section("Maximum files per index file"),
                    Named(new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left }, "MaxFilesPerPartTextBox"),
                    Hint("When a folder contains more files, you are offered to split the index into parts of this size."),
                    Section("Maximum entries compared in memory"),
                    Named(new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left }, "MaxEntriesTextBox"),
                    Named(new TextBlock { Classes = { "hint" } }, "MemoryHintText"),
                    Section("Maximum locations in a version comparison"),
                    Named(new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left }, "MaxVersionLocationsTextBox"),
                    Hint("Compare versions needs at least 2 locations (disks / folders). Every location is a column in the reports and the results window; above about 10 the overview becomes hard to read and needs more memory. Allowed: 2 - 50, default 10."),
                    Section("Keep log files for (days)"),
                    Named(new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left }, "LogRetentionTextBox"),
                    Section("Data folder"),
                    Named(new SelectableTextBlock(), "DataFolderText"),
                    Hint("Settings, logs, pending jobs, temporary files and (by default) index files and reports are stored here. Nothing is written to the application folder."),
                    Clickable(new Button { Content = "Save settings", Width = 160 }, OnSaveSettingsClicked)
                }
            }, "SettingsPanel")
        };
        modeTabs.Items.Add(settingsTab);

        // Progress
        root.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 2,
            Spacing = 4,
            Margin = new Thickness(0, 10, 0, 6),
            Children =
            {
                Named(new ProgressBar
                {
                    Height = 20,
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0,
                    ShowProgressText = true
                }, "MainProgressBar"),
                Named(new TextBlock
                {
                    Text = "Status: Ready",
                    HorizontalAlignment = HorizontalAlignment.Center
                }, "ProgressText"),
                Named(new TextBlock
                {
                    Text = "",
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center
                }, "CurrentItemText")
            }
        });

        // Log
        root.Children.Add(new Expander
        {
            [Grid.RowProperty] = 3,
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
        });

        // Error panel
        root.Children.Add(Named(new Border
        {
            [Grid.RowProperty] = 4,
            Background = new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0xF0, 0xF0)),
            BorderBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0xC0, 0xC0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    Named(new TextBlock
                    {
                        Text = "An unexpected error occurred:",
                        FontWeight = FontWeight.Bold,
                        Foreground = Brushes.Red
                    }, "ErrorTitleText"),
                    Named(new TextBox
                    {
                        [Grid.RowProperty] = 1,
                        Height = 90,
                        IsReadOnly = true,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 5, 0, 5)
                    }, "ErrorTraceTextBox"),
                    new StackPanel
                    {
                        [Grid.RowProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            Clickable(new Button { Content = "Copy error details" }, OnCopyErrorClicked),
                            Clickable(new Button { Content = "Dismiss" }, OnDismissErrorClicked)
                        }
                    }
                }
            }
        }, "ErrorBorder"));

        NameScope.SetNameScope(this, names);
        names.Complete();
    }
}
