/*
 * Builds a modal, non-resizable dialog centred on its owner, with a wrapping, selectable message
 * above a right-aligned row of buttons. The returned task completes with the label of the clicked
 * button, so callers compare it against the strings they passed in.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace DiskToolkit.Views;

/// <summary>Simple themed modal dialog.</summary>
public static class MessageDialog
{
    public static Task<string> ShowAsync(Window owner, string title, string message,
        params string[] buttons)
    {
        // With no labels given, a single "OK" button is used; it is both the default and the
        // cancel button.
        if (buttons.Length == 0) buttons = new[] { "OK" };
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380,
            MaxWidth = 640,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var row = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        for (int i = 0; i < buttons.Length; i++)
        {
            // Declared inside the loop so each click handler captures its own label rather than a
            // shared variable.
            var label = buttons[i];
            // Enter triggers the first button. Escape triggers the last button only if it is
            // labelled Cancel, No or OK; for example, with ("Stop and close", "Cancel"), Escape
            // returns "Cancel".
            var btn = new Button
            {
                Content = label,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = i == 0,
                IsCancel = i == buttons.Length - 1 &&
                           (label is "Cancel" or "No" or "OK"),
            };
            if (i == 0)
            {
                btn.Background = new SolidColorBrush(Color.Parse("#007ACC"));
                btn.Foreground = Brushes.White;
            }
            btn.Click += (_, _) => dialog.Close(label);
            row.Children.Add(btn);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children =
            {
                new SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 600 },
                row,
            },
        };

        // Closing via the title bar supplies no result, so the task completes with the default
        // value.
        return dialog.ShowDialog<string>(owner);
    }
}
