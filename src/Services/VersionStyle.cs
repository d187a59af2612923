using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>What one cell of the latest-version view tells about a location.</summary>
public enum LatestCellKind
{
    /// <summary>Not there.</summary>
    Absent,
    /// <summary>Decided by the reference location: not a source to copy from.</summary>
    ByReference,
    /// <summary>Different content, same date.</summary>
    Conflict,
    /// <summary>The newest version.</summary>
    Lead,
    /// <summary>Up to date.</summary>
    Equal,
    /// <summary>Newer than the reference.</summary>
    Newer,
    /// <summary>Partly newest.</summary>
    Partial,
    /// <summary>Behind: older or missing versions.</summary>
    Behind,
    /// <summary>The same content at another path.</summary>
    Moved
}

/// <summary>Where the newest versions of a folder or file are.</summary>
public enum NewestAtKind
{
    Conflict,
    /// <summary>On one location.</summary>
    One,
    /// <summary>On several locations.</summary>
    Several,
    /// <summary>Spread over the locations: none holds all of them.</summary>
    Split,
    /// <summary>The same everywhere.</summary>
    Everywhere
}

/// <summary>The look of a state: its style name (the CSS class k-Name of the HTML overview), glyph and colours ("#RRGGBB" or "transparent").</summary>
public sealed record VersionSwatch(string Name, string Glyph, string Background, string Foreground);

/// <summary>The styles shared by the HTML overview and the results window, as the HTML legend names them.</summary>
public static class VersionStyle
{
    public static readonly VersionSwatch Lead = new("lead", "★", "#E6F1FB", "#0C447C");
    public static readonly VersionSwatch Equal = new("equal", "=", "#F1EFE8", "#5F5E5A");
    public static readonly VersionSwatch Partial = new("partial", "★", "#EEF3F8", "#185FA5");
    public static readonly VersionSwatch Behind = new("behind", "▼", "#FAEEDA", "#854F0B");
    public static readonly VersionSwatch Newer = new("newer", "▲", "#EAF3DE", "#3B6D11");
    public static readonly VersionSwatch Conflict = new("conflict", "≠", "#FCEBEB", "#A32D2D");
    public static readonly VersionSwatch Moved = new("moved", "↪", "#EEEDFE", "#534AB7");
    public static readonly VersionSwatch Absent = new("absent", "—", "transparent", "#B4B2A9");
    public static readonly VersionSwatch Incomplete = new("incomplete", "◐", "#FBF3E4", "#854F0B");

    /// <summary>Every style once (the HTML overview writes a class for each).</summary>
    public static IReadOnlyList<VersionSwatch> All { get; } = [Lead, Equal, Partial, Behind, Newer, Conflict, Moved, Absent, Incomplete];

    public static VersionSwatch For(LatestCellKind kind) => kind switch
    {
        LatestCellKind.Lead => Lead,
        LatestCellKind.Equal => Equal,
        LatestCellKind.Partial => Partial,
        LatestCellKind.Behind => Behind,
        LatestCellKind.Newer => Newer,
        LatestCellKind.Conflict => Conflict,
        LatestCellKind.Moved => Moved,
        _ => Absent
    };

    public static VersionSwatch For(FolderCellState state) => state switch
    {
        FolderCellState.Identical => Equal,
        FolderCellState.Newest => Lead,
        FolderCellState.Newer => Newer,
        FolderCellState.Older => Behind,
        FolderCellState.Incomplete => Incomplete,
        FolderCellState.Conflict => Conflict,
        _ => Absent
    };

    public static VersionSwatch For(CopyState state) => state switch
    {
        CopyState.Identical => Equal,
        CopyState.Newest or CopyState.Reference => Lead,
        CopyState.Newer => Newer,
        CopyState.Older => Behind,
        CopyState.Different => Conflict,
        CopyState.Elsewhere => Moved,
        _ => Absent
    };

    /// <summary>The glyph of a verdict, as the HTML filter shows it.</summary>
    public static string StatusGlyph(VersionRowStatus status) => status switch
    {
        VersionRowStatus.Identical => "=",
        VersionRowStatus.Missing => "◐",
        VersionRowStatus.OnlyOne => "◇",
        VersionRowStatus.Differs => "▼",
        VersionRowStatus.Conflict => "≠",
        _ => "·"
    };

    /// <summary>The text colour of a verdict, as the HTML overview's st- classes give it.</summary>
    public static string StatusColor(VersionRowStatus status) => status switch
    {
        VersionRowStatus.Conflict => "#A32D2D",
        VersionRowStatus.Differs => "#854F0B",
        VersionRowStatus.Identical => "#888780",
        _ => "#5F5E5A"
    };
}
