using System;
using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DiskToolkit.Views;

public static class VersionBrushes
{
    // shared folder icon colors
    public const string FolderFill = "#E9C46A";
    public const string FolderStroke = "#B8892B";
    public const string FolderSameFill = "#EEEDE8";

    // parsed once on first use; reused by every place that shows a version color
    private static readonly ConcurrentDictionary<string, IBrush> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys ignore case, so "#e9c46a" and "#E9C46A" share one brush. A code that Color.Parse
    /// rejects throws and caches nothing, so the next call parses it again.
    /// </summary>
    public static IBrush Get(string color) => Cache.GetOrAdd(color, c =>
        c is "transparent" ? Brushes.Transparent : new ImmutableSolidColorBrush(Color.Parse(c)));

    // parsed once and reused
    public static readonly Geometry FolderGeometry = Geometry.Parse("M1,2.5 C1,1.7 1.7,1 2.5,1 L6,1 L7.5,2.5 L13.5,2.5 C14.3,2.5 15,3.2 15,4 L15,10.5 C15,11.3 14.3,12 13.5,12 L2.5,12 C1.7,12 1,11.3 1,10.5 Z");
    public static readonly Geometry FileGeometry   = Geometry.Parse("M4,0.5 L9,0.5 L12,3.5 L12,12.5 L4,12.5 Z");
}
