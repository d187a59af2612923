/*
 * Places text cells in LocationsGrid and gathers folder nodes to display by walking the folder
 * tree depth-first.
 */
namespace DiskToolkit.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
public partial class VersionResultsWindow:Window{
 void Cell(int row, int col, string text, bool bold=false, bool alignRight=false, string? tooltip=null){
var tb=new TextBlock{Text=text};
tb.FontWeight=bold?FontWeight.SemiBold:FontWeight.Normal;
tb.Margin=new Thickness(0,1,16,1);
tb.HorizontalAlignment=alignRight?HorizontalAlignment.Right:HorizontalAlignment.Left;
// Only column 1 is capped at 260 units, so its long text ends in an ellipsis.
tb.MaxWidth=col==1?260: double.PositiveInfinity;
tb.TextTrimming=TextTrimming.CharacterEllipsis;
if(tooltip!=null){ToolTip.SetTip(tb,tooltip);}
Grid.SetRow(tb,row);Grid.SetColumn(tb,col);
LocationsGrid.Children.Add(tb);
}
 void CollectVisible(FolderNodeView node, List<FolderNodeView> list){
 // A node FolderShown rejects is dropped with its whole subtree.
 if(!FolderShown(node))return;
list.Add(node);
// Children of collapsed nodes are skipped, so nodes arrive in display order.
if(node.IsExpanded)foreach(var c in node.Children)CollectVisible(c,list);
 }
 /// <summary>
 /// Applies the same filter and expansion rules as CollectVisible.
 /// </summary>
 void CollectInserted(FolderNodeView n, List<FolderNodeView> insert){if(!FolderShown(n))return;insert.Add(n);if(n.IsExpanded)foreach(var c in n.Children)CollectInserted(c,insert);}
}
