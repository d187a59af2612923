using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using DiskToolkit.Services;

namespace DiskToolkit.Models;

/// <summary>
/// Everything the grouped result view needs, computed once when the report is loaded.
/// </summary>
public class ResultSet
{
    public string ReportPath { get; }
    public List<ResultGroup> Groups { get; } = new();
    public List<string> DiskNames { get; }

    public long MarkedCount { get; private set; }
    public long MarkedBytes { get; private set; }

    /// <summary>
    /// Raised after the totals above change. The window needs this to update the
    /// count without scanning the whole tree on every individual tick.
    /// </summary>
    public event System.Action? MarksChanged;

    // Suppresses expensive totals math while the window is doing bulk changes
    // (tick all, untick all). Totals are recomputed once when the bulk block ends.
    private int _bulk;

    /// <summary>
    /// Groups with fewer than two files are skipped before numbering, so group numbers stay
    /// consecutive from 1 with no gaps.
    /// </summary>
    public ResultSet(DuplicateReport report)
    {
        ReportPath = report.FilePath;

        int number = 0;
        foreach (var dup in report.Duplicates)
        {
            if (dup.Files.Count < 2)
                continue;

            var group = new ResultGroup(++number, dup);
            foreach (var meta in dup.Files)
                group.Files.Add(new ResultFile(this, group, meta));

            Groups.Add(group);
        }

        // Disk names that differ only in case count as one disk, and the list is sorted the same
        // case-insensitive way.
        DiskNames = Groups
            .SelectMany(g => g.Files)
            .Select(f => f.DiskName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Every file currently ticked, across all groups.</summary>
    public IEnumerable<ResultFile> MarkedFiles =>
        Groups.SelectMany(g => g.Files).Where(f => f.IsMarked);

    public void BeginBulkUpdate() => _bulk++;

    public void EndBulkUpdate()
    {
        // Bulk blocks may nest. Only the outermost EndBulkUpdate recalculates; inner ones just
        // lower the depth.
        if (--_bulk > 0)
            return;

        // Resetting to zero keeps an extra EndBulkUpdate from leaving the depth negative. A
        // negative depth would stop the next BeginBulkUpdate from suppressing anything.
        _bulk = 0;
        Recalculate();
    }

    internal void OnMarkChanged(ResultFile file, bool marked)
    {
        // During a bulk block the totals and MarksChanged stay stale until the final EndBulkUpdate
        // rescans.
        if (_bulk > 0)
            return; // Recalculate () at the end of bulk covers this

        MarkedCount += marked ? 1 : -1;
        // A file of unknown size counts as 0 bytes both when ticked and unticked, so the byte
        // total stays balanced.
        MarkedBytes += (marked ? 1 : -1) * (file.Meta.Size ?? 0);
        MarksChanged?.Invoke();
    }

    public void Recalculate()
    {
        MarkedCount = 0;
        MarkedBytes = 0;
        foreach (var f in MarkedFiles)
        {
            MarkedCount++;
            MarkedBytes += f.Meta.Size ?? 0;
        }
        MarksChanged?.Invoke();
    }
}

public class ResultGroup
{
    public ResultGroup(int number, DuplicateGroup source)
    {
        Number = number;
        Source = source;
    }

    public int Number { get; }
    public DuplicateGroup Source { get; }
    public List<ResultFile> Files { get; } = new();

    public string Title =>
        $"Group {Number:N0}  -  {Files.Count} copies" +
        (Source.FileSize.HasValue ? "  -  " + CompareService.FormatBytes(Source.FileSize.Value) + " each" : string.Empty);

    public string Details
    {
        get
        {
            var parts = new List<string>();
            if (Source.WastedBytes.HasValue)
                parts.Add("reclaimable " + CompareService.FormatBytes(Source.WastedBytes.Value));

            var disks = Files.Select(f => f.DiskName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            parts.Add(disks.Count == 1 ? "disk " + disks[0] : "disks " + string.Join(", ", disks));
            return string.Join("  -  ", parts);
        }
    }

    public bool AllMarked => Files.All(f => f.IsMarked);
}

/// <summary>
/// A file row. Raises INotifyPropertyChanged for IsMarked so checking one file can
/// refresh its group's checkbox (go indeterminate or all the way checked).
/// </summary>
public class ResultFile : INotifyPropertyChanged
{
    public ResultFile(ResultSet owner, ResultGroup group, FileMetaData meta)
    {
        _owner = owner;
        Group = group;
        Meta = meta;
    }

    private readonly ResultSet _owner;
    private bool _isMarked;

    public ResultGroup Group { get; }
    public FileMetaData Meta { get; }

    public bool IsMarked
    {
        get => _isMarked;
        set
        {
            // This early return keeps the totals honest: setting true twice would otherwise add
            // the same file twice.
            if (_isMarked == value)
                return;
            _isMarked = value;
            // Totals are updated before PropertyChanged, so a handler reacting to the tick already
            // reads the new count.
            _owner.OnMarkChanged(this, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMarked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// All files without a disk name share one "(unknown)" disk in DiskNames and group details.
    /// </summary>
    public string DiskName => string.IsNullOrEmpty(Meta.DiskName) ? "(unknown)" : Meta.DiskName;
    public string Path => Meta.Path;

    /// <summary>Pre-formatted for display; the column then sorts on the text, which is fine.</summary>
    public string SizeText => Meta.Size.HasValue ? CompareService.FormatBytes(Meta.Size.Value) : string.Empty;

    /// <summary>
    /// RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts real UTC stamps. A value
    /// that cannot be parsed shows as empty.
    /// </summary>
    public string ModifiedText =>
        DateTime.TryParse(Meta.LastModified, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : string.Empty;

    /// <summary>
    /// Unlike ModifiedText, this is not converted to local time.
    /// </summary>
    public DateTime? Modified =>
        DateTime.TryParse(Meta.LastModified, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var d)
            ? d
            : null;
}
