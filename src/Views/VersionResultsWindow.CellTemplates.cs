using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace DiskToolkit.Views;

public partial class VersionResultsWindow : Window
{
    // ── Latest-version column templates ─────────────────────────────────────

    /// <summary>Items panel for the latest-version column: the cells side by side, under the location headers.</summary>
    public static readonly FuncTemplate<Panel?> LatestCellPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>Item template for the latest-version column.</summary>
    public static readonly FuncDataTemplate<object> LatestCellTemplate =
        new((_, _) => MakeLatestCell());

    // ── Per-cell helpers ─────────────────────────────────────────────────────

    /// <summary>
    /// Creates a single latest-version-column border containing a TextBlock.
    /// Appearance, cursor and tooltip are bound to the row item.
    /// </summary>
    private static Border MakeLatestCell()
    {
        // Width 156 minus 6 px padding on each side leaves 144 px for text, and the 2 px side
        // margins make each cell take 160 px. The fixed width is what lets the ellipsis trimming
        // below cut long text.
        var border = new Border { Width = 156, Margin = new Thickness(2, 1, 2, 1), Padding = new Thickness(6, 1, 6, 1), CornerRadius = new CornerRadius(3) };
        border.Classes.Add("lcell");
        // These paths name no source, so they resolve against the cell's DataContext, the row
        // item, and must match its property names.
        border.Bind(Border.BackgroundProperty, new Binding("Background"));
        border.Bind(Border.BorderBrushProperty, new Binding("BorderBrush"));
        border.Bind(Border.BorderThicknessProperty, new Binding("BorderThickness"));
        border.Bind(InputElement.CursorProperty, new Binding("Cursor"));
        border.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var tb = new TextBlock();
        border.Child = tb;
        tb.Bind(TextBlock.TextProperty, new Binding("Text"));
        tb.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        tb.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        tb.FontSize = 12;
        tb.VerticalAlignment = VerticalAlignment.Center;
        tb.TextTrimming = TextTrimming.CharacterEllipsis;

        return border;
    }
}
