/*
 * Turns version-comparison results into view objects for a grid. Each file row becomes a
 * VersionRowView with a status label and one VersionCellView per copy. Each folder becomes a
 * FolderNodeView with summed counts, colours and per-location cells built on first access. A cell
 * finds its location label by index into the locations list. Callers fill Parent and Children.
 * Toggling IsExpanded raises change events so a bound tree can redraw its arrow.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

/// <summary>One row grid: the fixed filename column plus one cell per location.</summary>
public class VersionRowView
{
    public const double FileWidth = 420;
    public const double StatusWidth = 130;
    public const double CellWidth = 180;

    public VersionRowView(VersionRow row, IReadOnlyList<VersionLocation> locations)
    {
        Row = row;
        File = row.File;
        StatusText = VersionStyle.StatusGlyph(row.Status) + " " + VersionCompareService.StatusText(row.Status);
        StatusForeground = StatusBrush(row.Status);
        // A copy's Location index selects its entry in locations; an index past the end gives
        // null, so that cell's tooltip has no location label on its first line.
        Cells = row.Copies.Select(c => Cell(c, c.Location < locations.Count ? locations[c.Location] : null)).ToList();
    }

    public VersionRow Row { get; }
    public string File { get; }
    public string StatusText { get; }
    public IBrush StatusForeground { get; }
    public List<VersionCellView> Cells { get; }

    /// <summary>
    /// Detail parts are joined with two spaces. For example, an existing copy with two other copies
    /// ends with "+2 more". A missing copy gets an empty detail unless its state is Elsewhere.
    /// </summary>
    private static VersionCellView Cell(VersionCopy c, VersionLocation? loc)
    {
        var lines = new List<string>();
        if (c.Exists)
        {
            var date = VersionCompareService.FormatDate(c.LastModified, false);
            // FormatDate can return an empty string, and only a non-empty date is added, so the
            // detail never starts with a blank gap.
            if (date.Length > 0) lines.Add(date);
            if (c.Size != null) lines.Add(CompareService.FormatBytes(c.Size.Value));
            if (c.OtherCopies > 0) lines.Add($"+{c.OtherCopies} more");
        }
        else if (c.State == CopyState.Elsewhere)
        {
            lines.Add("same content at another path");
        }

        // The tooltip is built in order: the location label, then the path or a fallback message,
        // then the SHA256 line if a checksum exists.
        var tip = c.Path ?? (c.State == CopyState.Elsewhere
            ? "Not at this path, but a file with the same SHA256 exists elsewhere on this location."
            : "Not on this location.");
        if (c.Checksum != null) tip += "\nSHA256 " + c.Checksum;
        if (loc != null) tip = loc.Label + "\n" + tip;

        var style = VersionStyle.For(c.State);
        return new VersionCellView
        {
            Title = style.Glyph + " " + VersionCompareService.StateText(c.State),
            Detail = string.Join("  ", lines),
            Background = VersionBrushes.Get(style.Background),
            Foreground = VersionBrushes.Get(style.Foreground),
            Tooltip = tip,
        };
    }

    /// <summary>Colour of a row's verdict label.</summary>
    public static IBrush StatusBrush(VersionRowStatus s) => VersionBrushes.Get(VersionStyle.StatusColor(s));
}

/// <summary>A folder row, with its children beneath it.</summary>
public class FolderNodeView(VersionFolder folder, IReadOnlyList<VersionLocation> locations) : System.ComponentModel.INotifyPropertyChanged
{
    private readonly IReadOnlyList<VersionLocation> _locations = locations;
    private List<VersionCellView>? _cells;
    private bool _isExpanded;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public VersionFolder Folder { get; } = folder;
    public FolderNodeView? Parent { get; set; }
    public List<FolderNodeView> Children { get; } = [];

    public int Depth => Folder.Depth;
    public Avalonia.Thickness Indent => new(Folder.Depth * 16, 0, 0, 0);
    public string Name => Folder.Name;
    public string PathText => Folder.Path.Length > 0 ? Folder.Path : "(root of every location)";
    /// <summary>
    /// The two count lines become empty strings when their count is zero, and the filter drops
    /// them. For example, 10 files with Differs 2, Conflict 1 and nothing missing gives "10
    /// file(s)\n3 differ".
    /// </summary>
    public string Summary { get; } = string.Join("\n", new List<string>
    {
        $"{folder.Files:N0} file(s)",
        ((folder.Totals.Differs + folder.Totals.Conflict) > 0 ? $"{folder.Totals.Differs + folder.Totals.Conflict:N0} differ" : null)
            ?? "",
        ((folder.Totals.Missing + folder.Totals.OnlyOne) > 0 ? $"{folder.Totals.Missing + folder.Totals.OnlyOne:N0} not everywhere" : null)
            ?? "",
    }.Where(s => s.Length > 0));
    /// <summary>
    /// Conflict takes precedence over Differs, and Differs over Identical. A folder that has none
    /// of these but is not all identical falls back to Other.
    /// </summary>
    public IBrush SummaryForeground { get; } = VersionRowView.StatusBrush(
        folder.Totals.Conflict > 0 ? VersionRowStatus.Conflict
        : folder.Totals.Differs > 0 ? VersionRowStatus.Differs
        : folder.AllIdentical ? VersionRowStatus.Identical
        : VersionRowStatus.Other);
    public FontWeight NameWeight { get; } = folder.AllIdentical ? FontWeight.Normal : FontWeight.SemiBold;
    public IBrush NameForeground { get; } = VersionBrushes.Get(folder.AllIdentical ? "#888780" : "#2C2C2A");

    public Geometry IconData => VersionBrushes.FolderGeometry;
    public IBrush IconFill { get; } = VersionBrushes.Get(folder.AllIdentical ? VersionBrushes.FolderSameFill : VersionBrushes.FolderFill);
    public IBrush IconStroke { get; } = VersionBrushes.Get(folder.AllIdentical ? "#B4B2A9" : VersionBrushes.FolderStroke);

    public bool HasChildren => Children.Count > 0;
    /// <summary>
    /// A folder with no children gets an empty glyph, so leaf folders show no arrow.
    /// </summary>
    public string Glyph => Children.Count == 0 ? string.Empty : (_isExpanded ? "▾" : "▸");

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Setting the same value returns early, so bindings get no redundant change events.
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded)));
            // Glyph is computed from _isExpanded, so it needs its own notification to refresh.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Glyph)));
        }
    }

    /// <summary>Cells built on first need.</summary>
    public List<VersionCellView> Cells => _cells ??= Folder.Locations.Select((s, i) =>
    {
        var (cellState, title, detail) = VersionCompareService.FolderCell(s, Folder.Files);
        // The cell's position i in Folder.Locations is matched to the locations list. If the list
        // is shorter, the tooltip shows "#i" instead of a label. The list is cached after first
        // access, so later changes to Folder.Locations are not reflected.
        var loc = i < _locations.Count ? _locations[i].Label : $"#{i}";
        var style = VersionStyle.For(cellState);
        return new VersionCellView
        {
            Title = style.Glyph + " " + title,
            Detail = detail,
            Background = VersionBrushes.Get(style.Background),
            Foreground = VersionBrushes.Get(style.Foreground),
            Tooltip = $"{loc}\n{PathText}\n{title}: {s.Present:N0} of {Folder.Files:N0} file(s) present" +
                      $"\nidentical {s.Identical:N0}, newest {s.Newest:N0}, newer {s.Newer:N0}, older {s.Older:N0}, " +
                      $"conflict {s.Different:N0}, missing {s.Missing:N0}, moved {s.Elsewhere:N0}",
        };
    }).ToList();
}

/// <summary>
/// A plain data holder for one grid cell, set once through init. By default it has a transparent
/// background and a black foreground.
/// </summary>
public class VersionCellView
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public IBrush Background { get; init; } = Brushes.Transparent;
    public IBrush Foreground { get; init; } = Brushes.Black;
    public string Tooltip { get; init; } = "";
}
