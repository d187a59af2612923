using System;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves the settings when the window closes. While an operation is
    /// running, closing is cancelled and the user is asked whether to stop
    /// the operation and close afterwards.
    /// </summary>
    private async void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // The handler is async void, so any exception not caught here would escape to the UI
        // thread; failures are only logged and closing goes ahead.
        try
        {
            if (_isRunning)
            {
                // Cancel must be set before the first await, because the window reads it as soon
                // as the handler yields.
                e.Cancel = true;
                // A stop is already pending, so a second close request neither asks again nor
                // cancels twice.
                if (_closeAfterOperation)
                {
                    return;
                }

                string? answer = await MessageDialog.ShowAsync(
                    this,
                    "Operation running",
                    "An operation is still running.\n\n" +
                    "Stop it and close the application? Jobs that were split into " +
                    "parts are saved and can be resumed later.",
                    "Stop and close", "Cancel");

                if (answer == "Stop and close")
                {
                    // The operation may have ended while the question was open: then close now.
                    if (!_isRunning)
                    {
                        Close();
                        return;
                    }
                    AppLog.Info("Close requested while running: stopping the operation first.");
                    // Setting this before cancelling means later close attempts return at once
                    // instead of opening another dialog.
                    _closeAfterOperation = true;
                    _cts?.Cancel();
                }

                return;
            }

            SaveSettings();
        }
        catch (Exception exception)
        {
            AppLog.Error("Error while closing.", exception);
        }
    }
}
