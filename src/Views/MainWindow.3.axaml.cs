/*
 * Intercepts window closing. While an operation runs, the close is cancelled and the user is asked
 * whether to stop it; on confirmation a flag is set and the running operation is cancelled.
 * Otherwise settings are saved, and any failure is logged instead of blocking the close.
 */
using Avalonia.Controls;
using DiskToolkit.ViewModels;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Text.Json;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Views;

public partial class MainWindow : Window
{
    // --- Window lifetime ----------------------------------------

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_isRunning)
        {
            // Cancel must be set before the first await, because the handler returns to the caller
            // at that point.
            e.Cancel = true;
            // A repeated close request while stopping shows no second dialog.
            if (_closeAfterOperation) return; // close already requested; running op is being stopped
            var confirm = await MessageDialog.ShowAsync(this, "Operation running",
                "An operation is still running.\n\nStop it and close the application? Jobs that were split into parts are saved and can be resumed later.",
                "Stop and close", "Cancel");
            // Any other answer, including dismissing the dialog, keeps the window open.
            if (confirm != "Stop and close") return;

            AppLog.Info("Close requested while running: stopping the operation first.");
            _closeAfterOperation = true;
            _cts?.Cancel();
            return;
        }
        try { SaveSettings(); }
        catch (Exception ex) { AppLog.Error("Error while closing.", ex); }
    }
}
