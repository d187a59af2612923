using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DiskToolkit.Views;

/// <summary>
/// A minimal modal dialog: a message text and a row of buttons.
/// </summary>
public static class MessageDialog
{
    /// <summary>
    /// Shows a modal dialog over the owner window and returns the text of
    /// the clicked button (or null if the window is closed).
    /// </summary>
    public static Task<string?> ShowAsync(
        Window owner,
        string title,
        string message,
        params string[] buttons)
    {
        // An empty list would leave the dialog without a way to answer except the title bar, so
        // one OK button is supplied.
        if (buttons.Length == 0)
        {
            buttons = new[] { "OK" };
        }

        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380,
            MaxWidth = 640,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        // The first button is the default (Enter) and the last becomes the cancel button (Escape)
        // only when its label is Cancel, No or OK. Closing any other way returns null.
        for (int i = 0; i < buttons.Length; i++)
        {
            // Copied into a local so each click handler closes the dialog with its own label.
            string label = buttons[i];
            var button = new Button
            {
                Content = label,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = i == 0,
                IsCancel = i == buttons.Length - 1 &&
                           (label == "Cancel" || label == "No" || label == "OK")
            };

            if (i == 0)
            {
                // The first button (the main action) stands out with the
                // accent color.
                button.Background = new SolidColorBrush(Color.Parse("#007ACC"));
                button.Foreground = Brushes.White;
            }

            button.Click += (_, _) => dialog.Close(label);
            buttonRow.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new SelectableTextBlock
                {
                    Text = message,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    MaxWidth = 600
                },
                buttonRow
            }
        };

        // The task completes with the label passed to Close, or null when the window is closed
        // without a click.
        return dialog.ShowDialog<string?>(owner);
    }
}
