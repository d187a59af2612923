namespace DiskToolkit.Infrastructure;

/// <summary>Severity of a log line; AppLog compares levels with >=, so the order matters.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}
