/*
 * Drives the latest-version tab of the results window. A flat list of folder and file nodes acts
 * as a tree: toggle buttons insert or remove a node's descendants in _latestVisible, while skip
 * buttons and location cells set a node's Choice. Every change of choices goes through
 * ChoicesChanged, which calls RefreshLatestChoices and updates the count text. 'Select newest'
 * replaces the choices with LatestVersion.AutoSelect, opens the folders that hold them and
 * rebuilds the list. The script button maps choice keys back to report folders and rows, asks for
 * confirmation and a target, and writes a PowerShell copy script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

public partial class VersionResultsWindow
{
    // De uit-/inklapknop in de eerste kolom klapt de map open of dicht, de knop in de keuzekolom
    // zet 'niet kopiëren' aan of weer uit.
    private void OnLatestButtonClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only buttons whose DataContext is a LatestNodeView are handled; any other source returns
        // with the event left unhandled.
        if (e.Source is not Button button || button.DataContext is not LatestNodeView node)
        {
            return;
        }

        if (button.Classes.Contains("toggle"))
        {
            // The event is marked handled before the checks below, so a toggle click on a leaf or
            // on a node that is not listed is still consumed.
            e.Handled = true;
            if (!node.HasChildren)
            {
                return;
            }

            // A node that is not in the visible list gets -1 here, and nothing is changed.
            var index = _latestVisible.IndexOf(node);
            if (index < 0)
            {
                return;
            }

            if (node.IsExpanded)
            {
                node.IsExpanded = false;
                // Collapsing removes rows after the node until the first row that is not a
                // descendant, so it relies on a node's visible descendants following it directly.
                // Example: node at 3 with descendants at 4 and 5 removes index 4 twice and stops
                // once the row now at 4 is outside the node.
                var removeFrom = index + 1;
                while (removeFrom < _latestVisible.Count && IsBelow(_latestVisible[removeFrom], node))
                {
                    _latestVisible.RemoveAt(removeFrom);
                }
            }
            else
            {
                node.IsExpanded = true;
                // Sub folders come first, via AddLatest, and then the node's files; entry i goes
                // to index+1+i, so the block keeps this order directly under the node.
                var below = new List<LatestNodeView>();
                foreach (var child in node.SubFolders)
                {
                    AddLatest(below, child);
                }
                below.AddRange(FileNodesOf(node));
                for (var i = 0; i < below.Count; i++)
                {
                    _latestVisible.Insert(index + 1 + i, below[i]);
                }
                foreach (var shown in below)
                {
                    shown.Refresh();
                }
            }
        }
        else if (button.Classes.Contains("skip"))
        {
            e.Handled = true;
            // The skip button is a toggle: SkipChoice goes back to -1 (no choice), and any other
            // value, a chosen location included, becomes SkipChoice.
            node.Choice = node.Choice == LatestVersion.SkipChoice ? -1 : LatestVersion.SkipChoice;
            ChoicesChanged();
        }
    }

    /// <summary>
    /// Walks the parent chain from the node's parent, so it is true for an ancestor at any depth
    /// and false for the node itself; nodes are compared by reference.
    /// </summary>
    private static bool IsBelow(LatestNodeView node, LatestNodeView ancestor)
    {
        for (var parent = node.Parent; parent is not null; parent = parent.Parent)
        {
            if (ReferenceEquals(parent, ancestor))
            {
                return true;
            }
        }
        return false;
    }

    // Een klik op een cel van een locatie kiest die locatie als bron; nog een klik heft de keuze op.
    private void OnLatestPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only the left button counts, and the source must be a Visual so the visual tree can be
        // climbed.
        if (!e.GetCurrentPoint(LatestListBox).Properties.IsLeftButtonPressed
            || e.Source is not Avalonia.Visual visual)
        {
            return;
        }

        // Climbs Border ancestors until one carries the lcell class, so a click on an inner border
        // of a cell still reaches the cell; with no such border the click is ignored.
        var border = visual as Border ?? visual.FindAncestorOfType<Border>();
        while (border is not null && !border.Classes.Contains("lcell"))
        {
            border = border.FindAncestorOfType<Border>();
        }
        if (border?.DataContext is not LatestCellView cell || !cell.CanBeSource)
        {
            return;
        }

        var node = cell.Node;
        // Clicking the chosen location again clears the choice to -1; another location replaces
        // the current choice, a skip choice included.
        node.Choice = node.Choice == cell.Location ? -1 : cell.Location;
        ChoicesChanged();
    }

    private void ChoicesChanged()
    {
        RefreshLatestChoices();
        // The count is formatted with group separators, for example 1234 becomes "1,234 choice(s)"
        // in an English culture.
        LatestInfoText.Text = _choices.Count == 0 ? "No choices." : $"{_choices.Count:N0} choice(s).";
    }

    // De details van de gekozen rij of map onder de boom.
    private void OnLatestSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Folder nodes have no Row and get the summary below; a file node shows RowDetails of its
        // row; with nothing selected the text stays as it was.
        if (LatestListBox.SelectedItem is not LatestNodeView { Row: null } chosen)
        {
            if (LatestListBox.SelectedItem is LatestNodeView { Row: { } row })
            {
                LatestDetailsText.Text = RowDetails(row);
            }
            return;
        }

        var folder = chosen.Folder;
        var sb = new System.Text.StringBuilder();
        sb.Append(chosen.PathText)
          .Append("   [")
          .Append(folder.Files.ToString("N0"))
          .Append(" file(s) in this folder and below]  newest version on: ")
          .Append(chosen.At.Text)
          .AppendLine();
        // The label column is as wide as the longest location label but at least 10;
        // DefaultIfEmpty keeps Max from throwing when there are no locations. Labels of 1 and 13
        // characters give a width of 13.
        var width = Math.Max(10, _report.Locations.Select(l => l.Label.Length).DefaultIfEmpty(0).Max());
        for (var i = 0; i < folder.Locations.Count; i++)
        {
            var s = folder.Locations[i];
            // Index i picks both the folder's statistics and the label from the report's
            // locations, so both lists are read in the same location order.
            sb.Append(LatestVersion.Label(_report.Locations, i).PadRight(width))
              .Append($"  present {s.Present,7:N0}  up to date {s.UpToDate,7:N0}  newest {s.Newest,6:N0}  older {s.Older,6:N0}  newer {s.Newer,6:N0}  conflict {s.Different,5:N0}  missing {s.Missing,6:N0}  moved {s.Elsewhere,5:N0}")
              .Append("  latest change ").Append(LatestVersion.ShortDate(s.LatestTicks, true))
              .AppendLine();
        }
        LatestDetailsText.Text = sb.ToString();
    }

    private void OnClearChoicesClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _choices.Clear();
        ChoicesChanged();
    }

    private void OnSelectNewestClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var result = LatestVersion.AutoSelect(_report.Folders, _report.Rows);
        // Earlier manual choices are discarded; only the automatic result remains, copied key by
        // key.
        _choices.Clear();
        foreach (var (key, location) in result.Folders)
        {
            _choices.Folders[key] = location;
        }
        foreach (var (key, location) in result.Files)
        {
            _choices.Files[key] = location;
        }

        // De keuzes staan ook in mappen die nog dicht staan: meteen openklappen, dan ziet iedereen wat er staat.
        if (_latestTree)
        {
            // Folder nodes are looked up by key with ordinal comparison; ToDictionary throws if
            // two nodes share a key.
            var byKey = _latestFolders.ToDictionary(n => n.Key, StringComparer.Ordinal);
            foreach (var key in result.Folders.Keys)
            {
                if (byKey.TryGetValue(key, out var node))
                {
                    // For a chosen folder only its ancestors are opened, which is enough to make
                    // the folder's own row visible.
                    for (var parent = node.Parent; parent is not null; parent = parent.Parent)
                    {
                        parent.IsExpanded = true;
                    }
                }
            }
            // For a chosen file its parent folder itself is opened as well, because the file row
            // only appears inside an expanded folder.
            foreach (var parentKey in result.Files.Keys.Select(LatestVersion.ParentKey))
            {
                if (byKey.TryGetValue(parentKey, out var node))
                {
                    for (var open = node; open is not null; open = open.Parent)
                    {
                        open.IsExpanded = true;
                    }
                }
            }
        }
        // The list is rebuilt as a whole rather than toggled node by node, so all expansions set
        // above take effect at once.
        RebuildLatest();
        // The conflict sentence is appended only when AutoSelect reported at least one conflict.
        LatestInfoText.Text = $"Selected the newest version: {result.Folders.Count:N0} folder choice(s), {result.Files.Count:N0} file choice(s)."
            + (result.Conflicts > 0 ? $" {result.Conflicts:N0} conflict(s): the version of the first location was taken - check them (Per location tab, filter 'Conflicts only')." : string.Empty);
        AppLog.Info($"Latest version: automatic selection - {result.Folders.Count:N0} folder(s), {result.Files.Count:N0} file(s), {result.Conflicts:N0} conflict(s).");
    }

    private async void OnGenerateLatestScriptClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            if (_choices.Count == 0)
            {
                await MessageDialog.ShowAsync(this, "Copy script", "Nothing has been chosen yet. Click the cells of the locations to copy from, or use 'Select newest'.", "OK");
                return;
            }

            // The lookups are built on first use and kept in fields; keys are lowercased paths.
            // For rows, GroupBy keeps the first row of names that differ only in case, so
            // ToDictionary meets no duplicate key.
            _foldersByKey ??= _report.Folders.ToDictionary(f => f.Path.ToLowerInvariant(), StringComparer.Ordinal);
            _rowsByKey ??= _report.Rows.GroupBy(r => r.File.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Choices whose key no longer matches a report folder or row are dropped without
            // notice; both queries run lazily inside BuildItems.
            var folders = _choices.Folders
                .Where(kv => _foldersByKey.ContainsKey(kv.Key))
                .Select(kv => new KeyValuePair<string, int>(_foldersByKey[kv.Key].Path, kv.Value));
            var files = _choices.Files
                .Where(kv => _rowsByKey.ContainsKey(kv.Key))
                .Select(kv => new KeyValuePair<VersionRow, int>(_rowsByKey[kv.Key], kv.Value));

            var items = LatestVersion.BuildItems(_report.Locations, _report.MatchMode, folders, files);
            if (items.Count == 0)
            {
                await MessageDialog.ShowAsync(this, "Copy script", "Only 'do not copy' choices: there is nothing to copy.", "OK");
                return;
            }

            // Collects the labels of the distinct source locations whose root path is blank, so
            // the dialog can tell which Root entries must be filled in by hand.
            var unknownRoots = items.Select(i => i.Source).Distinct().Where(i => string.IsNullOrWhiteSpace(_report.Locations[i].RootPath)).Select(i => _report.Locations[i].Label).ToList();
            // Four-space indents in the summary are halved to keep the dialog text narrow.
            var summary = LatestCopyScriptWriter.Summary(_report.Locations, items).Replace("    ", "  ");
            var question = "The script copies:\n\n" + summary
                + "\n\nFolders are copied with everything below them (also the files that are identical everywhere), except the sub folders and files with a choice of their own."
                + "\n\nSave the script in a NEW, empty folder: it copies into the folder it is saved in."
                + (unknownRoots.Count > 0 ? "\n\nThe root folder of " + string.Join(", ", unknownRoots) + " is unknown: fill in 'Root' at the top of the script." : string.Empty);
            // Any answer other than the save button, closing the dialog included, cancels.
            if (await MessageDialog.ShowAsync(this, "Copy script - latest version", question, "Save script...", "Cancel") != "Save script...")
            {
                return;
            }

            var reportFolder = Path.GetDirectoryName(_report.FilePath);
            // The picker starts in the report's folder when that folder exists, otherwise in the
            // default report folder.
            var folder = !string.IsNullOrEmpty(reportFolder) && Directory.Exists(reportFolder) ? reportFolder : AppPaths.DefaultReportFolder;
            var picked = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save the copy script in the (new) target folder",
                SuggestedFileName = $"Copy_latest_version_{DateTime.Now:yyyyMMdd_HHmm}.ps1",
                DefaultExtension = "ps1",
                ShowOverwritePrompt = true,
                SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(folder),
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("PowerShell script") { Patterns = new[] { "*.ps1" } }
                }
            });
            if (picked is null)
            {
                return;
            }

            var result = LatestCopyScriptWriter.Write(picked.Path.LocalPath, _report.Locations, items, _report.FilePath);
            // The script path is quoted so a path with spaces stays one argument; -WhatIf makes
            // the first run a dry run.
            var dryRun = "powershell -ExecutionPolicy Bypass -File \"" + result.ScriptPath + "\" -WhatIf";
            var next = await MessageDialog.ShowAsync(this, "Copy script saved",
                $"The copy script has been saved:\n{result.ScriptPath}\n\n{result.Folders:N0} folder(s) and {result.Files:N0} file(s) will be copied into:\n{Path.GetDirectoryName(result.ScriptPath)}\n\n"
                + "NOTHING has been copied yet. Run it first as a dry run:\n\n" + dryRun
                + "\n\nThen run it without -WhatIf (add -Verify to check every copy with SHA256). If a disk now has another drive letter, change 'Root' at the top of the script.",
                "Copy dry-run command", "Open folder", "OK");
            // Clipboard can be null, in which case the copy request is ignored.
            if (next == "Copy dry-run command" && Clipboard is not null)
            {
                await Clipboard.SetTextAsync(dryRun);
            }
            if (next == "Open folder")
            {
                // Falls back to the picker's start folder when the script path has no directory
                // part.
                OpenWithShell(Path.GetDirectoryName(result.ScriptPath) ?? folder);
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so every failure is caught here, logged and shown instead
            // of escaping the event.
            AppLog.Error("Latest-version copy script could not be written.", ex);
            await MessageDialog.ShowAsync(this, "Copy script", "The copy script could not be written:\n" + ex.Message, "OK");
        }
    }

    // Filters op de toestand van een kopie.
    private static readonly (string Name, Func<VersionCopy, bool> Match)[] StateFilters =
    {
        ("in any state", _ => true),
        ("is not up to date (missing/older)", c => c.State is CopyState.Missing or CopyState.Older),
        ("is missing", c => c.State == CopyState.Missing),
        ("is elsewhere (moved)", c => c.State == CopyState.Elsewhere),
        ("is older", c => c.State == CopyState.Older),
        ("is newer", c => c.State == CopyState.Newer),
        ("has a conflict", c => c.State == CopyState.Different),
        ("is identical", c => c.State == CopyState.Identical),
        ("is the newest / reference", c => c.State is CopyState.Newest or CopyState.Reference),
        ("exists", c => c.Exists)
    };

    // Filters op de status van een rij.
    private static readonly (string Name, Func<VersionRow, bool> Match)[] StatusFilters =
    {
        ("All rows", _ => true),
        ("Different versions or conflict", r => r.Status is VersionRowStatus.Conflict or VersionRowStatus.Differs),
        ("Conflicts only", r => r.Status == VersionRowStatus.Conflict),
        ("Missing on some location", r => r.Copies.Any(c => !c.Exists)),
        ("Only on one location", r => r.Status == VersionRowStatus.OnlyOne),
        ("Not identical everywhere", r => r.Status != VersionRowStatus.Identical),
        ("Identical everywhere", r => r.Status == VersionRowStatus.Identical)
    };
}
