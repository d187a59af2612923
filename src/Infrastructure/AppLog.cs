using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DiskToolkit.Infrastructure;

/// <summary>
/// Simple thread-safe logging to a file. A log file is written for every session,
/// and files from older sessions are kept for a configured number of days.
/// An unhandled crash ends the application, and by then the log is the only place
/// left where support can find out what happened.
/// </summary>
public static class AppLog
{
    private static readonly object Sync = new();
    private readonly static ConcurrentQueue<string> UiQueue = new();
    private const int MaxUiQueue = 2_000;

    public static string CurrentLogFile { get; private set; } = string.Empty;

    private static StreamWriter? _writer;
    private static long _warnCount, _errorCount;
    public static long WarningCount => Interlocked.Read(in _warnCount);
    public static long ErrorCount => Interlocked.Read(in _errorCount);

    public static void Initialize(int retentionDays = 30)
    {
        lock (Sync)
        {
            // A second call returns here without reopening the file or repeating the cleanup.
            if (_writer != null)
                return;

            // The process id keeps two instances started in the same second from sharing one file.
            CurrentLogFile = Path.Combine(AppPaths.LogsFolder,
                $"Session_{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}.log");

            // AutoFlush puts each line on disk at once, so the last lines before a crash survive.
            // ReadWrite sharing lets the file be opened while it is being written.
            _writer = new StreamWriter(
                new FileStream(CurrentLogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                AutoFlush = true
            };
        }

        // This runs after the new file is opened. Its write time is now, so the current session's
        // log is never old enough to delete.
        CleanupOldLogs(retentionDays);
    }

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message, Exception? ex = null) =>
        Write(LogLevel.Error, ex == null ? message : $"{message}{Environment.NewLine}{ex}");
    public static void Fatal(string message, Exception? ex = null) =>
        Write(LogLevel.Fatal, ex == null ? message : $"{message}{Environment.NewLine}{ex}");

    public static void Write(LogLevel level, string message)
    {
        if (level == LogLevel.Warn)
            Interlocked.Increment(ref _warnCount);
        // Every level ordered at or above Error is counted as an error.
        if (level >= LogLevel.Error)
            Interlocked.Increment(ref _errorCount);

        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level.ToString().ToUpperInvariant(),-5}] " +
                      $"[T{Environment.CurrentManagedThreadId:D2}] {message}";

        lock (Sync)
        {
            try
            {
                // Before Initialize or after Shutdown the writer is null. The line is then lost
                // from the file but still queued for the UI.
                _writer?.WriteLine(line);
            }
            catch
            {
                // Logging must never crash the application
            }
        }

        // Debug lines go to the file only, never to the UI panel.
        if (level >= LogLevel.Info)
        {
            UiQueue.Enqueue(line);
            // The queue is capped at 2,000 lines by dropping the oldest. Under concurrent writes
            // it may briefly exceed the cap.
            while (UiQueue.Count > MaxUiQueue && UiQueue.TryDequeue(out var _))
                ; // discard the oldest
        }
    }

    /// <summary>Lines written since the last call, for the UI log panel.</summary>
    public static string[] DrainUiLines()
    {
        var result = new List<string>();
        while (UiQueue.TryDequeue(out string? line))
            result.Add(line);
        return result.ToArray();
    }

    public static void Shutdown()
    {
        lock (Sync)
        {
            try
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch
            {
                // Nothing is logged if the log itself fails
            }
            // With the writer cleared, later calls to Write only reach the UI queue.
            _writer = null;
        }
    }

    private static void CleanupOldLogs(int retentionDays)
    {
        if (retentionDays <= 0)
            return;

        try
        {
            DateTime limit = DateTime.Now.AddDays(-retentionDays);
            foreach (var file in new DirectoryInfo(AppPaths.LogsFolder).GetFiles("*.log")
                                   .Where(f => f.LastWriteTime < limit))
            {
                try { file.Delete(); }
                catch
                {
                    // A log file still in use is kept until next cleanup
                }
            }
        }
        catch
        {
            // Cleanup must never prevent the application from starting
        }
    }
}
