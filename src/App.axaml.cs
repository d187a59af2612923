/*
 * Sets up the desktop application: it loads the markup, logs UI-thread exceptions and shows them
 * to the user without closing the app, then creates the main window and logs the exit code.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DiskToolkit.Infrastructure;
using DiskToolkit.Views;

namespace DiskToolkit;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // An unhandled exception on the UI thread is recorded and reported instead of closing the
        // application, so a failure stays contained and visible.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            AppLog.Error("Unhandled exception on the UI thread (the application keeps running).", e.Exception);
            e.Handled = true;
            // The error dialog only appears once a MainWindow has been assigned; before that, or
            // with another lifetime, the error is only logged.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow main })
                main.ShowError("An unexpected error occurred.", e.Exception.ToString());
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.MainWindow = new MainWindow();
            // This handler only logs the code and leaves it unchanged.
            lifetime.Exit += (_, e) => AppLog.Info($"Application exit requested (code {e.ApplicationExitCode}).");
        }

        base.OnFrameworkInitializationCompleted();
    }
}
