using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Input;
using Avalonia.Media;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

/// <summary>
/// The per-location source selection behind the Latest version tab. Every row is
/// identified by its path alone - files included, because the list is a tree now: two same-named
/// files in different folders are different rows and must never share a choice.
/// </summary>
public sealed class LatestSelectionState
{
    /// <summary>
    /// Where "copy from" picks are stored, per folder row, keyed by path. The value is a location index,
    /// or -2 for "do not copy".
    /// Deliberately a path and not the row object, so a pick survives the tree being rebuilt.
    /// </summary>
    public Dictionary<string, int> Folders { get; } = new(StringComparer.Ordinal);

    /// <summary>Same store for files.</summary>
    public Dictionary<string, int> Files { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Every location index stored in the two maps refers to this list.
    /// </summary>
    public LatestSelectionState(IReadOnlyList<VersionLocation> locations) => Locations = locations;

    public IReadOnlyList<VersionLocation> Locations { get; }
    /// <summary>
    /// Counts every stored pick, "do not copy" entries included.
    /// </summary>
    public int Count => Folders.Count + Files.Count;

    public void Clear()
    {
        Folders.Clear();
        Files.Clear();
    }
}

// ============================================================================
//  One row of the latest-version tree = one folder or one file of one version.
//  The node is bound to as a view model and shows the state of the newest version
//  in the locations being compared, and which location this row's files are taken from.
// ============================================================================
public sealed class LatestNodeView : INotifyPropertyChanged
{
    private readonly LatestSelectionState _state;
    private List<LatestCellView>? _cells;
    private bool _isExpanded;

    public LatestNodeView(VersionFolder folder, LatestSelectionState state, LatestNodeView? parent)
    {
        Folder = folder;
        _state = state;
        Parent = parent;
        // Lowercased while the maps compare ordinally, so paths differing only in case share one
        // pick: "Docs/A.txt" and "docs/a.txt" map to the same key.
        Key = folder.Path.ToLowerInvariant();
        Depth = folder.Depth;
        Name = folder.Name;
        // An empty path is the root folder shared by every location.
        PathText = folder.Path.Length == 0 ? "(root of every location)" : folder.Path;

        var at = LatestVersion.FolderNewestAt(folder, state.Locations);
        At = at;
        // With no locations best stays 0, and the date is then left off the text.
        var best = folder.Locations.Count == 0 ? 0 : folder.Locations.Max(s => s.LatestTicks);
        NewestAtText = at.Kind switch
        {
            NewestAtKind.Everywhere => "✓ " + at.Text,
            NewestAtKind.One or NewestAtKind.Several => at.Text + (best > 0 ? "  " + LatestVersion.ShortDate(best, false) : string.Empty),
            _ => at.Text
        };
        NewestAtTip = at.Tip;
        (NewestAtForeground, NewestAtBackground) = AtBrushes(at.Kind);
        NameWeight = folder.AllIdentical ? FontWeight.Normal : FontWeight.SemiBold;
        NameForeground = VersionBrushes.Get(folder.AllIdentical ? "#888780" : "#2C2C2A");
        IconData = VersionBrushes.FolderGeometry;
        IconFill = VersionBrushes.Get(folder.AllIdentical ? VersionBrushes.FolderSameFill : VersionBrushes.FolderFill);
        IconStroke = VersionBrushes.Get(folder.AllIdentical ? "#B4B2A9" : VersionBrushes.FolderStroke);
    }

    public LatestNodeView(VersionRow row, LatestSelectionState state, LatestNodeView? parent = null, bool isFile = false)
    {
        Row = row;
        _state = state;
        Parent = parent;
        Key = row.File.ToLowerInvariant();
        // A file sits one level below its parent folder row; without a parent it is at depth 0.
        Depth = parent == null ? 0 : parent.Depth + 1;
        // In the tree a file is shown by its own name under its folder; a flat row keeps its whole path.
        Name = isFile ? VersionCompareService.LastSegment(row.File) : row.File;
        PathText = row.File;

        var at = LatestVersion.FileNewestAt(row, state.Locations);
        At = at;
        NewestAtText = at.Kind == NewestAtKind.Everywhere ? "= " + at.Text : at.Text;
        NewestAtTip = at.Tip;
        (NewestAtForeground, NewestAtBackground) = AtBrushes(at.Kind == NewestAtKind.One ? NewestAtKind.Several : at.Kind);
        NameWeight = FontWeight.Normal;
        NameForeground = VersionBrushes.Get("#2C2C2A");
        IconData = VersionBrushes.FileGeometry;
        IconFill = Brushes.White;
        IconStroke = VersionBrushes.Get("#888780");
    }

    // The newest version's column - blue where one location is newest, grey for a split,
    // red to point at a conflict.
    private static (IBrush Text, IBrush Background) AtBrushes(NewestAtKind kind) => kind switch
    {
        NewestAtKind.One => (VersionBrushes.Get("#0C447C"), VersionBrushes.Get("#E6F1FB")),
        NewestAtKind.Several => (VersionBrushes.Get("#0C447C"), Brushes.Transparent),
        NewestAtKind.Split => (VersionBrushes.Get("#5F5E5A"), VersionBrushes.Get("#F1EFE8")),
        NewestAtKind.Conflict => (VersionBrushes.Get("#A32D2D"), Brushes.Transparent),
        _ => (VersionBrushes.Get("#888780"), Brushes.Transparent)
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public VersionFolder? Folder { get; }
    public VersionRow? Row { get; }
    public bool IsFolder => Folder != null;
    public LatestNodeView? Parent { get; }
    public string Key { get; }
    public int Depth { get; }
    public NewestAt At { get; }

    public List<LatestNodeView>? FileNodes { get; set; }

    public List<LatestNodeView> SubFolders { get; } = [];
    public List<VersionRow> FileRows { get; } = [];
    /// <summary>
    /// Counts FileRows, so the triangle does not depend on FileNodes being filled.
    /// </summary>
    public bool HasChildren => SubFolders.Count > 0 || FileRows.Count > 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Setting the same value raises nothing.
            if (_isExpanded == value) return;
            _isExpanded = value;
            Raise(nameof(IsExpanded));
            // Glyph is derived from _isExpanded, so its binding must be told too.
            Raise(nameof(Glyph));
        }
    }

    /// <summary>The disclosure triangle: down when expanded, right when collapsed, none for a file or an empty folder.</summary>
    public string Glyph => IsFolder && HasChildren ? (_isExpanded ? "▾" : "▸") : string.Empty;

    /// <summary>
    /// How far the icon-and-text block steps right for this depth. Files step further so they sit where
    /// a folder's icon is, and a folder's children line up under the folder's name.
    /// </summary>
    public Avalonia.Thickness Indent => new(Depth * 16 + (IsFolder ? 0 : 22), 0, 0, 0);

    public string Name { get; }
    public string PathText { get; }
    public FontWeight NameWeight { get; }
    public IBrush NameForeground { get; }
    public Geometry? IconData { get; }
    public IBrush IconFill { get; }
    public IBrush IconStroke { get; }
    public string NewestAtText { get; }
    public string NewestAtTip { get; }
    public IBrush NewestAtForeground { get; }
    public IBrush NewestAtBackground { get; }
    public bool IsHotspot { get; set; }

    // ---- the location this row's files should be copied from -----------------------
    //
    // Folder picks and file picks are kept in separate stores.
    private Dictionary<string,int> Choices => IsFolder ? _state.Folders : _state.Files;

    /// <summary>The location the user has picked here; -1 means no pick at all, -2 means do not copy.</summary>
    public int Choice { get => Choices.TryGetValue(Key, out var location) ? location : -1; set { if (value == -1) Choices.Remove(Key); else Choices[Key] = value; } }

    /// <summary>This row's own pick, or else the nearest pick of a folder above it; -1 when there is none.</summary>
    public int Effective
    {
        get
        {
            // Walks up from this row; the first node with any pick, -2 included, wins, so "do not
            // copy" on a folder hides picks further up and a child's own pick overrides it.
            for (LatestNodeView? node = this; node != null; node = node.Parent)
            {
                var pick = node.Choice;
                if (pick != -1) return pick;
            }
            return -1;
        }
    }

    /// <summary>
    /// Negative values such as -2 and indexes past the last location are never a source. Reading
    /// Cells here builds them if needed.
    /// </summary>
    public bool CanBeSource(int location) => location >= 0 && location < Cells.Count && Cells[location].CanBeSource;

    /// <summary>
    /// What the copy-from column says: this row's own pick, or else the one inherited from a folder above.
    /// </summary>
    public string CopyFromText
    {
        get
        {
            var picked = Choice;
            var effective = Effective;
            // Order: own location, own "do not copy", inherited "do not copy", inherited location,
            // then nothing.
            var text = picked >= 0 ? LatestVersion.Label(_state.Locations, picked)
                : picked == LatestVersion.SkipChoice ? "✕ do not copy" : effective == LatestVersion.SkipChoice ? "not copied" : effective >= 0 ? LatestVersion.Label(_state.Locations, effective) : string.Empty;
            // A pick (or one inherited from a folder above) whose location does not have this row is still shown, but marked.
            if (effective >= 0 && !CanBeSource(effective)) text += "  (not there!)";
            return text;
        }
    }

    public IBrush CopyFromForeground
    {
        get
        {
            var picked = Choice;
            var effective = Effective;
            // A pick whose location does not have this row is shown in amber.
            if (effective >= 0 && !CanBeSource(effective)) return VersionBrushes.Get("#854F0B");
            // "Do not copy" picked on this row is shown in red.
            if (picked == LatestVersion.SkipChoice) return VersionBrushes.Get("#A32D2D");
            // Blue for an own location pick; an inherited pick or none stays grey.
            return VersionBrushes.Get(picked >= 0 ? "#0C447C" : "#888780");
        }
    }

    public FontWeight CopyFromWeight => Choice >= 0 ? FontWeight.SemiBold : FontWeight.Normal;

    /// <summary>The latest-version column itself - one cell per location, built on first use.</summary>
    public List<LatestCellView> Cells => _cells ??= Enumerable.Range(0, _state.Locations.Count).Select(i =>
        {
            // A node without a folder was made by the row constructor, so Row is set.
            var c = Folder != null ? LatestVersion.FolderCell(Folder, i, _state.Locations) : LatestVersion.FileCell(Row!, i, _state.Locations);
            var swatch = VersionStyle.For(c.Kind);
            return new LatestCellView(this, i, c.Text, c.Tip + (c.CanBeSource ? "\n\nClick: copy from here (click again to undo)." : string.Empty),
                VersionBrushes.Get(swatch.Background), VersionBrushes.Get(swatch.Foreground), c.CanBeSource);
        }).ToList();

    /// <summary>
    /// Tells the bindings that the pick may have changed and updates the marks on the cells.
    /// </summary>
    public void Refresh()
    {
        Raise(nameof(CopyFromText));
        Raise(nameof(CopyFromForeground));
        Raise(nameof(CopyFromWeight));
        // Unbuilt cells are skipped; cells built afterwards start unmarked until the next call.
        if (_cells == null) return;
        var picked = Choice;
        var effective = Effective;
        foreach (var c in _cells)
        {
            // 2 marks this row's own pick, 1 a pick inherited from a folder above.
            c.SetMark(picked == c.Location ? 2 : picked == -1 && effective == c.Location ? 1 : 0);
        }
    }
}

/// <summary>
/// One cell of the latest-version column - the per-location part of a row: the state of the newest
/// version in that one location, and whether the row can be copied from there at all.
/// </summary>
public sealed class LatestCellView : INotifyPropertyChanged
{
    /// <summary>
    /// One cursor instance is shared by all cells.
    /// </summary>
    private static readonly Cursor Hand = new(StandardCursorType.Hand);

    public LatestCellView(LatestNodeView node, int location, string text, string tooltip, IBrush background, IBrush foreground, bool canBeSource)
    {
        Node = node;
        Location = location;
        Text = text;
        Tooltip = tooltip;
        Background = background;
        Foreground = foreground;
        CanBeSource = canBeSource;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public LatestNodeView Node { get; }
    public int Location { get; }
    public string Text { get; }
    public string Tooltip { get; }
    public IBrush Background { get; }
    public IBrush Foreground { get; }
    public bool CanBeSource { get; }
    public Cursor? Cursor => CanBeSource ? Hand : null;

    private int _mark;
    /// <summary>Placed by LatestNodeView.Refresh. 0 = none, 1 = inherited pick, 2 = own pick.</summary>
    public void SetMark(int mark)
    {
        // An unchanged mark raises no notifications.
        if (_mark == mark) return;
        _mark = mark;
        PropertyChanged?.Invoke(this, new(nameof(BorderBrush)));
        PropertyChanged?.Invoke(this, new(nameof(BorderThickness)));
        PropertyChanged?.Invoke(this, new(nameof(Weight)));
    }
    public IBrush BorderBrush => _mark switch
    {
        2 => VersionBrushes.Get("#185FA5"),
        1 => VersionBrushes.Get("#B5D4F4"),
        _ => Brushes.Transparent
    };
    /// <summary>
    /// Unmarked and inherited cells keep a 1-pixel border, transparent when unmarked, so only an
    /// own pick widens it.
    /// </summary>
    public Avalonia.Thickness BorderThickness => new(_mark == 2 ? 2 : 1);
    public FontWeight Weight => _mark == 2 ? FontWeight.SemiBold : FontWeight.Normal;
}
