/*
 * Holds progress counters and texts that one thread writes while others read them. The counters go
 * through Interlocked, and the strings are held in volatile fields.
 */
namespace DiskToolkit.Services;

/// <summary>Thread-safe progress.</summary>
public class ProgressState
{
    private long _current;
    private long _total;
    private volatile string _phase = "Ready";
    private volatile string _currentItem = string.Empty;

    public long Current => Interlocked.Read(ref _current);
    public long Total => Interlocked.Read(ref _total);
    public string Phase => _phase;
    public string CurrentItem => _currentItem;

    /// <summary>
    /// The phase is written first, then the total, counter and item are reset. A reader between
    /// these writes can see the new phase with the old numbers.
    /// </summary>
    public void SetPhase(string phase, long total = 0)
    {
        _phase = phase;
        Interlocked.Exchange(ref _total, total);
        Interlocked.Exchange(ref _current, 0);
        _currentItem = string.Empty;
    }

    public void SetCurrent(long value) => Interlocked.Exchange(ref _current, value);
    public void Increment() => Interlocked.Increment(ref _current);
    public void SetItem(string item) => _currentItem = item;
    public void SetTotal(long total) => Interlocked.Exchange(ref _total, total);
}
