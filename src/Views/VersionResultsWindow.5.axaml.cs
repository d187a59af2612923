/*
 * Defines the code-behind for a window that shows per-version results and exports the view model's
 * table to a tab-separated text file. Loading the XAML triggers BuildMatrix, which assigns a
 * horizontal item template to the header ItemsControl when the DataContext is a
 * VersionResultsViewModel. Static builders create header and row controls whose content comes
 * entirely from bindings to the bound item. The export handler chains a save picker, a file writer
 * and a fault-only continuation that reports errors in a dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace DiskToolkit.Views;

public partial class VersionResultsWindow : Window
{
    public VersionResultsWindow()
    {
        InitializeComponent();
    }

    public void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);

        // Dynamically build column headers and rows
        BuildMatrix();
    }

    private void BuildMatrix()
    {
        // Nothing is set up unless a VersionResultsViewModel is already the DataContext when this
        // runs.
        var vm = DataContext as VersionResultsViewModel;
        if (vm == null) return;

        // Create header template once
        var headerTemplate = new DataTemplate
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal
            }
        };

        // Apply header template
        var itemsControl = HeaderColumns.Children.OfType<ItemsControl>().FirstOrDefault();
        // Only the first ItemsControl inside HeaderColumns receives the template; without one, the
        // method does nothing.
        if (itemsControl != null)
        {
            itemsControl.ItemTemplate = headerTemplate;
        }
    }

    // Version header: coloured box with title and subtitle
    private static Control BuildVersionHeader()
    {
        var border = new Border
        {
            Width = 176,
            Margin = new Thickness(2, 1, 2, 1),
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(3)
        };
        // Background, tooltip, title and subtitle all come from bindings, so the returned control
        // shows data only once it receives a DataContext with HeaderBrush, Description, Title,
        // Subtitle and TextBrush.
        border.Bind(Border.BackgroundProperty, new Binding("HeaderBrush"));
        border.Bind(ToolTip.TipProperty, new Binding("Description"));

        var panel = new StackPanel();
        border.Child = panel;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
        panel.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.8,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
        panel.Children.Add(subtitle);

        return border;
    }

    // Result row: file path, status and one cell per version
    private static Control BuildResultRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        // The fixed path and status widths keep the columns aligned from row to row, because every
        // row is built with the same sizes.
        var path = new TextBlock
        {
            Width = 420,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        path.Bind(TextBlock.TextProperty, new Binding("FilePath"));
        path.Bind(ToolTip.TipProperty, new Binding("FilePath"));
        row.Children.Add(path);

        var status = new TextBlock
        {
            Width = 130,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        row.Children.Add(status);

        // Each item in the row's Cells collection becomes one cell from BuildVersionCell, and
        // BuildCellsPanel lays the cells out left to right after the status column.
        var cells = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildCellsPanel),
            ItemTemplate = new FuncDataTemplate<VersionCellView>((_, _) => BuildVersionCell())
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        row.Children.Add(cells);

        return row;
    }

    private static Panel BuildCellsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
    }

    public void btnExport_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Export df to a file
        var topLevel = TopLevel.GetTopLevel(this);
        // Without a top-level window there is no storage provider to open the save picker from.
        if (topLevel is null)
            return;

        var vm = DataContext as VersionResultsViewModel;
        DataTable df;

        if (vm == null)
            return;

        // The table is captured before the picker opens, so the export writes the table as it is
        // at this point.
        df = vm.df;

        StorageProviderExtensions.SaveFilePickerAsync(topLevel.StorageProvider, new FilePickerSaveOptions
        {
            DefaultExtension = "txt",
            Title = "Save File",
            FileTypeChoices = new[] {
            new FilePickerFileType("Unicode Text (tab-separated)") { Patterns = new[] { "*.txt" } }
        }
        }).ContinueWith(task =>
        {
            // A picker failure is rethrown here so that the fault-only continuation below shows
            // the error dialog.
            if (task.IsFaulted)
            {
                throw new InvalidOperationException("An error occurred while saving the file.", task.Exception);
            }

            var file = task.Result;
            // A null result means the picker was closed without choosing a file, and nothing is
            // written.
            if (file != null)
            {
                var filepath = file.Path.LocalPath;
                
                // Write to filepath
                using (var stream = file.OpenWriteAsync().Result)
                {
                    // Default Excel encoding: UTF-16 LE with BOM (for clean import)
                    using var writer = new StreamWriter(stream, Encoding.GetEncoding("UTF-16"));

                    // Write headers
                    for (int i = 0; i < df.Columns.Count; i++)
                    {
                        // The header line holds the column names separated by tabs, with no tab
                        // after the last one; columns A and B give "A\tB".
                        writer.Write(df.Columns[i].ColumnName);
                        if (i < df.Columns.Count - 1)
                            writer.Write("\t");  // tab-delimited
                    }
                    writer.WriteLine();

                    // Write rows
                    for (int r = 0; r < df.Rows.Count; r++)
                    {
                        for (int c = 0; c < df.Columns.Count; c++)
                        {
                            // A null value becomes an empty field, and so does a DBNull value,
                            // because its ToString returns an empty string.
                            var value = df.Rows[r][c]?.ToString() ?? "";

                            // Escape tabs or newlines
                            value = value.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

                            writer.Write(value);

                            // Separators go only between fields, so each line has one fewer tab
                            // than there are columns.
                            if (c < df.Columns.Count - 1)
                                writer.Write("\t");
                        }
                        writer.WriteLine();
                    }
                }
            }
        }).ContinueWith(failed => Dispatcher.UIThread.Post(() =>
            _ = MessageDialog.ShowAsync(this, "Export", "The file could not be saved: " + failed.Exception!.GetBaseException().Message, "OK")),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
