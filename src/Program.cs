using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using DiskToolkit.Infrastructure;
using DiskToolkit.Services;

namespace DiskToolkit;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The logger and the crash guard come up before anything else so that even a startup failure
        // is recorded to the log instead of only flashing on screen.
        AppLog.Initialize(SettingsService.Load().General.LogRetentionDays);
        CrashGuard.Install();

        try
        {
            var code = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            // Reached only when the desktop lifetime returns without throwing; a fatal exception
            // skips it.
            CrashGuard.MarkCleanExit();
            return code;
        }
        catch (Exception ex)
        {
            AppLog.Fatal("Fatal error, the application stops.", ex);
            // A fatal error ends the process with exit code 1.
            return 1;
        }
        finally
        {
            // Runs on both paths, after any fatal entry has been written.
            AppLog.Shutdown();
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
