/*
 * Builds the location summary cards and the "latest version" tab of the results window.
 * BuildLatest turns the report's folders into a tree of LatestNodeView nodes linked to their
 * parents, hangs each file row on its folder, marks hotspot folders and wires one click and one
 * pointer handler on the list box. RebuildLatest then flattens the expanded and filtered part of
 * that tree, or of the plain file list, into _latestVisible, which the list box shows. Nodes
 * persist between rebuilds in _latestFolders, each folder's FileNodes and _flatNodes, and all of
 * them share the one _choices object made from the locations.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiskToolkit.Views;

/// <summary>
/// "Latest version" tab: the files of every scanned location as a folder tree
/// (or a flat list when no folders were scanned), with the location that holds
/// the newest version of each file.
/// </summary>
public partial class VersionResultsWindow
{
    /// <summary>
    /// Fills the location cards above the comparison results. Each card says
    /// how up to date that location is.
    /// </summary>
    private void BuildLocationCards()
    {
        IReadOnlyList<VersionLocation> locations = _report.Locations;
        long allFiles = _report.Totals.Files;
        // The highest number of newest versions on one location; the location(s) with it lead.
        long mostNewest = locations.Count == 0 ? 0 : locations.Max(l => l.Stats.Newest);
        LocationCardsPanel.Children.Clear();
        foreach (VersionLocation loc in locations)
        {
            VersionLocationStats stats = loc.Stats;
            // The check for mostNewest > 0 matters. When no location holds any newest version,
            // every Newest is 0 and would equal mostNewest, but no card is highlighted.
            bool leads = mostNewest > 0 && stats.Newest == mostNewest;
            // Everything that keeps this location from having the current version counts as
            // behind; newer copies and conflicts are not included.
            long behind = stats.Older + stats.Missing + stats.Elsewhere;
            StackPanel card = new()
            {
                Spacing = 1
            };
            card.Children.Add(new TextBlock
            {
                Text = loc.Label,
                FontWeight = FontWeight.SemiBold,
                FontSize = 14
            });
            string headline;
            string headlineColor;
            // Holding any newest version comes first; otherwise a location with nothing behind and
            // no conflict counts as up to date, and every other location as behind.
            if (stats.Newest > 0)
            {
                headline = $"★ newest version of {stats.Newest:N0} file(s)";
                headlineColor = "#0C447C";
            }
            else if (behind == 0 && stats.Different == 0)
            {
                headline = "= up to date";
                headlineColor = "#5F5E5A";
            }
            else
            {
                headline = "▼ behind";
                headlineColor = "#854F0B";
            }
            card.Children.Add(new TextBlock
            {
                Text = headline,
                FontSize = 12,
                Foreground = VersionBrushes.Get(headlineColor)
            });
            List<string> parts = [];
            if (stats.Older > 0)
            {
                parts.Add($"{stats.Older:N0} older");
            }
            if (stats.Missing > 0)
            {
                parts.Add($"{stats.Missing:N0} missing");
            }
            if (stats.Elsewhere > 0)
            {
                parts.Add($"{stats.Elsewhere:N0} moved");
            }
            if (stats.Newer > 0)
            {
                parts.Add($"{stats.Newer:N0} newer");
            }
            if (stats.Different > 0)
            {
                parts.Add($"{stats.Different:N0} conflict");
            }
            // With no count to list, the share of up-to-date files is shown with at most one
            // decimal, so 2 of 3 files gives 66.7%, and the zero check avoids dividing by zero for
            // an empty report; otherwise the counts are joined and the bytes behind appended when
            // there are any.
            string detail = parts.Count == 0
                ? $"{(allFiles == 0 ? 0 : stats.UpToDate * 100.0 / allFiles):0.#}% of all files up to date"
                : string.Join(" · ", parts) + (stats.BytesBehind > 0 ? " · " + CompareService.FormatBytes(stats.BytesBehind) + " behind" : string.Empty);
            card.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = VersionBrushes.Get(stats.Different > 0 ? "#A32D2D" : "#5F5E5A")
            });
            card.Children.Add(new TextBlock
            {
                Text = "latest change " + LatestVersion.ShortDate(stats.LatestTicks, true),
                FontSize = 12,
                Foreground = VersionBrushes.Get("#5F5E5A")
            });
            card.Children.Add(new TextBlock
            {
                Text = loc.RootPath,
                FontSize = 11,
                Foreground = VersionBrushes.Get("#888780"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 280
            });
            // A leading location gets a thicker blue border and a white background; ties give
            // several leading cards.
            Border border = new()
            {
                Child = card,
                Padding = new(10, 7),
                Margin = new(0, 0, 8, 6),
                CornerRadius = new(6),
                MinWidth = 200,
                BorderThickness = new(leads ? 2 : 1),
                BorderBrush = VersionBrushes.Get(leads ? "#185FA5" : "#E1DFD8"),
                Background = VersionBrushes.Get(leads ? "#FFFFFF" : "#FAFAF8")
            };
            // The tooltip puts the location's info and its tooltip text on separate lines.
            ToolTip.SetTip(border, loc.Info + Environment.NewLine + loc.Tooltip);
            LocationCardsPanel.Children.Add(border);
        }
    }

    // --- the latest-version tree ----------------------------------------------

    private void BuildLatest()
    {
        // A fresh choice set for the locations; every node built below refers to this one object.
        _choices = new(_report.Locations);
        // Without scanned folders the tab falls back to a flat list of file names.
        _latestTree = _report.Folders.Count > 0;
        LatestHeaderPanel.Children.Clear();
        LatestHeaderPanel.Children.Add(new TextBlock
        {
            Text = _latestTree ? "Folder / file" : "File",
            Width = 386,
            FontWeight = FontWeight.SemiBold
        });
        LatestHeaderPanel.Children.Add(new TextBlock
        {
            Text = "Newest version on",
            Width = 210,
            FontWeight = FontWeight.SemiBold
        });
        // One header column per location sits between the newest-version and copy-from columns, in
        // the order of _report.Locations.
        foreach (VersionLocation loc in _report.Locations)
        {
            TextBlock header = new()
            {
                Text = loc.Label,
                Width = 160,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Padding = new(6, 0, 0, 0)
            };
            ToolTip.SetTip(header, loc.Label + "\n" + loc.RootPath);
            LatestHeaderPanel.Children.Add(header);
        }
        LatestHeaderPanel.Children.Add(new TextBlock
        {
            Text = "Copy from",
            Width = 150,
            FontWeight = FontWeight.SemiBold,
            Padding = new(8, 0, 0, 0)
        });
        if (_latestTree)
        {
            // Folder paths are matched exactly and case-sensitively.
            Dictionary<string, LatestNodeView> byPath = new(StringComparer.Ordinal);
            foreach (VersionFolder folder in _report.Folders)
            {
                string parentKey = LatestVersion.ParentKey(folder.Path);
                // A parent is found only if its folder came earlier in _report.Folders; a folder
                // met before its parent gets no parent and joins no sub-folder list. The empty
                // path marks the root, which never has a parent.
                LatestNodeView? parent = folder.Path.Length == 0 ? null : byPath.GetValueOrDefault(parentKey);
                LatestNodeView node = new(folder, _choices, parent);
                byPath[node.Key] = node;
                _latestFolders.Add(node);
                if (folder.Path.Length == 0)
                {
                    _latestRoot = node;
                }
                else
                {
                    parent?.SubFolders.Add(node);
                }
            }
            // Without a folder of empty path, the first folder becomes the root.
            _latestRoot ??= _latestFolders.FirstOrDefault();
            foreach (VersionRow row in _report.Rows)
            {
                // Each file row joins the folder named by its parent key; a row whose folder is
                // unknown does not appear in the tree.
                if (byPath.TryGetValue(LatestVersion.ParentKey(row.File), out LatestNodeView? folderNode))
                {
                    folderNode.FileRows.Add(row);
                }
            }
            foreach (LatestNodeView node in _latestFolders)
            {
                // A folder is a hotspot when its newest versions lie on one location and that
                // location differs from its parent's leader. Example: parent leader 0 and child
                // kind One with leader 2 gives a hotspot; a child of any other kind gets -1 and
                // never is one.
                int leader = node.At.Kind == NewestAtKind.One ? node.At.Leader : -1;
                int parentLeader = node.Parent is { At.Kind: NewestAtKind.One or NewestAtKind.Everywhere or NewestAtKind.Conflict } parent ? parent.At.Leader : -1;
                node.IsHotspot = leader >= 0 && parentLeader >= 0 && leader != parentLeader;
            }
        }
        // One container handler for all choice buttons in every row.
        LatestListBox.ItemsSource = _latestVisible;
        // The list shows _latestVisible, which RebuildLatest refills in place; clicks from the
        // buttons inside the rows bubble up to this single handler, so rows need no handlers of
        // their own.
        LatestListBox.AddHandler(Button.ClickEvent, OnLatestButtonClicked, RoutingStrategies.Bubble, handledEventsToo: false);
        // The pointer handler tunnels and also receives handled events, so it sees every press
        // even when the item or a control inside it handles it.
        LatestListBox.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, OnLatestPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Opens the top two levels, which also fills the list for the first time.
        LatestExpandLevels(2);
    }

    /// <summary>
    /// With "only show folders that are not fully up to date" a folder that is
    /// identical from end to end is filtered out of the tree, except the root.
    /// </summary>
    private bool LatestFolderShown(LatestNodeView node) =>
        !LatestOnlyDiffCheckBox.IsChecked.GetValueOrDefault() || node == _latestRoot || !node.Folder.AllIdentical;

    /// <summary>
    /// The file rows of one folder as nodes, built on demand (see MaxFileNodes).
    /// </summary>
    private List<LatestNodeView> FileNodesOf(LatestNodeView folder)
    {
        // File nodes are made once per folder and cached, at most MaxFileNodes of them; reusing
        // them keeps the choices made on them across rebuilds.
        folder.FileNodes ??= [.. folder.FileRows.Take(MaxFileNodes).Select(row => new LatestNodeView(row, _choices, folder, isFile: true))];
        return folder.FileNodes;
    }

    private void AddLatest(List<LatestNodeView> list, LatestNodeView node)
    {
        // A hidden folder also hides everything below it.
        if (!LatestFolderShown(node))
        {
            return;
        }
        list.Add(node);
        // A collapsed folder shows only its own line.
        if (!node.IsExpanded)
        {
            return;
        }
        // Depth first: sub-folders come before the folder's own files, as in a tree view.
        foreach (LatestNodeView child in node.SubFolders)
        {
            AddLatest(list, child);
        }
        list.AddRange(FileNodesOf(node));
    }

    private void RebuildLatest()
    {
        List<LatestNodeView> list = [];
        // The list is built in one of three modes: flat file list, whole tree, or tree filtered by
        // this search text.
        string search = LatestSearchTextBox.Text?.Trim() ?? string.Empty;
        int files = 0;
        bool capped = false;
        if (!_latestTree)
        {
            // No folders were scanned: only filenames. The nodes themselves are
            // kept because choices are on them.
            _flatNodes ??= [];
            foreach (VersionRow row in _report.Rows)
            {
                // A flat search matches anywhere in the file name, ignoring case.
                if (search.Length > 0 && !row.File.Contains(search, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // In the flat list the cap counts all files together, and capped is set only when
                // a further matching row exists beyond it.
                if (files >= MaxFileNodes)
                {
                    capped = true;
                    break;
                }
                if (!_flatNodes.TryGetValue(row, out LatestNodeView? node))
                {
                    _flatNodes[row] = node = new(row, _choices);
                }
                list.Add(node);
                files++;
            }
        }
        else if (_latestRoot != null && search.Length == 0)
        {
            // Files are counted after the walk; capped is set if any expanded folder has more rows
            // than its cached file nodes can show.
            AddLatest(list, _latestRoot);
            files = list.Count(node => !node.IsFolder);
            capped = list.Any(node => node.IsFolder && node.IsExpanded && node.FileRows.Count > MaxFileNodes);
        }
        else if (_latestRoot != null)
        {
            // With a search term: only the matching folders and files, with their parent folders.
            HashSet<LatestNodeView> needed = [];
            Dictionary<LatestNodeView, List<LatestNodeView>> matchedFiles = [];
            // Walk keeps the tree order but emits only folders marked as needed, each followed by
            // its matching files; it ignores expansion and the "only differences" filter.
            void Walk(LatestNodeView node)
            {
                if (!needed.Contains(node))
                {
                    return;
                }
                list.Add(node);
                foreach (LatestNodeView child in node.SubFolders)
                {
                    Walk(child);
                }
                if (matchedFiles.TryGetValue(node, out List<LatestNodeView>? matched))
                {
                    list.AddRange(matched);
                }
            }
            foreach (LatestNodeView folderNode in _latestFolders)
            {
                // Folders match on their whole relative path, files only on their last segment; a
                // matching folder is marked with its ancestors without its files.
                if (folderNode.Folder.Path.Contains(search, StringComparison.OrdinalIgnoreCase))
                {
                    // A matching folder is shown with its parent folders.
                    for (LatestNodeView? q = folderNode; q != null && needed.Add(q); q = q.Parent)
                    {
                    }
                }
                foreach (VersionRow row in folderNode.FileRows)
                {
                    if (!VersionCompareService.LastSegment(row.File).Contains(search, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The cap is shared by all folders: once reached, each later folder stops at
                    // its first matching file, while folder matches are still marked.
                    if (files >= MaxFileNodes)
                    {
                        capped = true;
                        break;
                    }
                    // A file within a folder's cached first MaxFileNodes reuses its node; one
                    // further down gets a new node.
                    LatestNodeView fileNode = FileNodesOf(folderNode).FirstOrDefault(n => n.Row == row) ?? new LatestNodeView(row, _choices, folderNode, isFile: true);
                    if (!matchedFiles.TryGetValue(folderNode, out List<LatestNodeView>? fileNodes))
                    {
                        matchedFiles[folderNode] = fileNodes = [];
                    }
                    fileNodes.Add(fileNode);
                    files++;
                    // Marks the folder and its ancestors for Walk; the loop stops at the first one
                    // already marked, because its ancestors were marked together with it.
                    for (LatestNodeView? q = folderNode; q != null && needed.Add(q); q = q.Parent)
                    {
                    }
                }
            }
            // Nothing is listed if the root was never marked, that is when nothing matched.
            Walk(_latestRoot);
        }
        // The selection is read before the list is cleared and restored only if the same node is
        // still shown.
        object? previous = LatestListBox.SelectedItem;
        _latestVisible.Clear();
        foreach (LatestNodeView n in list)
        {
            _latestVisible.Add(n);
        }
        if (previous is LatestNodeView previousNode && list.Contains(previousNode))
        {
            LatestListBox.SelectedItem = previous;
        }
        // Only the visible nodes are refreshed, which keeps a rebuild cheap in large trees.
        RefreshLatestChoices();
        LatestCountText.Text = $"{files:N0} file(s) shown" + (capped ? $" (at most {MaxFileNodes:N0} per folder - use the search)" : string.Empty);
    }

    private void RefreshLatestChoices()
    {
        foreach (LatestNodeView node in _latestVisible)
        {
            node.Refresh();
        }
    }

    private void LatestExpandLevels(int levels)
    {
        foreach (LatestNodeView node in _latestFolders)
        {
            // Folders with Depth below levels are opened and all others closed, so levels 2 opens
            // depths 0 and 1.
            node.IsExpanded = node.Depth < levels;
        }
        RebuildLatest();
    }

    private void OnLatestCollapseClicked(object? sender, RoutedEventArgs args) => LatestExpandLevels(1);

    private void OnLatestExpandClicked(object? sender, RoutedEventArgs args) => LatestExpandLevels(3);

    private void OnLatestOnlyDiffChanged(object? sender, RoutedEventArgs args) => RebuildLatest();

    /// <summary>
    /// The list is rebuilt on every key release in the search box.
    /// </summary>
    private void OnLatestSearchKeyUp(object? sender, Avalonia.Input.KeyEventArgs args) => RebuildLatest();
}
