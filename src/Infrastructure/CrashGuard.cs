using System;
using System.IO;
using System.Threading.Tasks;

namespace DiskToolkit.Infrastructure;

/// <summary>
/// Catches crashes that would otherwise just end the application on the user's
/// machine with nothing recorded. Support cannot start without a log.
/// </summary>
public static class CrashGuard
{
    /// <summary>
    /// Set when the previous session did not end normally, so the UI can tell the
    /// user something went quiet last time.
    /// </summary>
    public static string? PreviousCrashedSessionLog { get; private set; }

    public static void Install()
    {
        // This must run before WriteMarker, or every start would find its own marker and report a
        // crash.
        DetectPreviousSession();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            AppLog.Fatal($"Unhandled exception (terminating: {e.IsTerminating})", e.ExceptionObject as Exception);
            // Only on termination is the log closed; otherwise the process goes on and keeps
            // logging.
            if (e.IsTerminating)
            {
                AppLog.Fatal("The application is terminating because of the exception above.");
                AppLog.Shutdown();
            }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("Unobserved task exception", e.Exception);
            e.SetObserved();
        };

        // ProcessExit also fires after a normal close. Shutdown is harmless to repeat because the
        // writer is cleared.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            AppLog.Info("Process exit.");
            AppLog.Shutdown();
        };

        // Cleared when the application shuts down normally, so an abrupt end
        // (Task Manager, power loss, native crash) is detected next start.
        WriteMarker();

        AppLog.Info($"{AppPaths.AppName} started. Version {typeof(CrashGuard).Assembly.GetName().Version}, " +
                    $".NET {Environment.Version}, OS {Environment.OSVersion}, 64-bit: {Environment.Is64BitProcess}, " +
                    $"Data folder: {AppPaths.Root}");
        AppLog.Info($"Memory available to process: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024:N0} MB, " +
                    $"Server GC: {System.Runtime.GCSettings.IsServerGC}");
    }

    /// <summary>Call when the application is closing on purpose.</summary>
    public static void MarkCleanExit()
    {
        try
        {
            // This should run before ProcessExit closes the log, or the line below never reaches
            // the file.
            if (File.Exists(AppPaths.SessionMarkerFile))
                File.Delete(AppPaths.SessionMarkerFile);
        }
        catch
        {
            // If it cannot be removed, the next start will report a false crash,
            // which is better than missing a real one.
        }
        AppLog.Info("Session ended normally.");
    }

    private static void DetectPreviousSession()
    {
        try
        {
            if (!File.Exists(AppPaths.SessionMarkerFile))
                return;

            string[] lines = File.ReadAllLines(AppPaths.SessionMarkerFile);
            // Only the second line, the log path, is read. The process id and time on the first
            // line are not used here.
            string? logFile = lines.Length > 1 ? lines[1] : null;
            // The property stays null when there was no marker, and "(unknown)" when the marker
            // was too short.
            PreviousCrashedSessionLog = string.IsNullOrWhiteSpace(logFile) ? "(unknown)" : logFile;
            AppLog.Warn($"The previous session did not end normally. " +
                        $"Its log file: {PreviousCrashedSessionLog}");
        }
        catch
        {
            // A damaged marker file is not worth reporting
        }
    }

    private static void WriteMarker()
    {
        try
        {
            File.WriteAllLines(AppPaths.SessionMarkerFile,
                new[] { $"{Environment.ProcessId} {DateTime.Now:o}", AppLog.CurrentLogFile });
        }
        catch
        {
            // Crash detection is a convenience, not something to stop starting on
        }
    }
}
