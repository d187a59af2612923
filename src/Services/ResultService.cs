using System.Text.Json;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>Loads a duplicates report, filters its groups and applies the auto-mark rules.</summary>
public static class ResultService
{
    /// <summary>The rules in the order the window lists them.</summary>
    public static IReadOnlyList<(string Label, MarkRule Rule)> Rules { get; } = new[]
    {
        ("Mark all copies except the one on disk [X]", MarkRule.MarkKeepingDisk),
        ("Unmark the copies on disk [X]", MarkRule.UnmarkDisk),
        ("Mark the copies whose path contains [text]", MarkRule.MarkPathContains),
        ("Mark all copies except the newest (last modified)", MarkRule.MarkKeepingNewest),
        ("Mark all copies except the oldest (last modified)", MarkRule.MarkKeepingOldest),
        ("Unmark all copies", MarkRule.Unmark),
    };

    /// <summary>Reads a report written by CompareService; FilePath is set to <paramref name="path"/>.</summary>
    public static Task<DuplicateReport> LoadReportAsync(string path, CancellationToken token)
        => Task.Run(() =>
        {
            AppLog.Info($"Loading duplicates report {path} ({new FileInfo(path).Length / 1024 / 1024:N0} MB).");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            var report = JsonSerializer.Deserialize<DuplicateReport>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                         ?? throw new InvalidDataException("The file is not a duplicates report.");
            report.FilePath = path;
            AppLog.Info($"Duplicates report loaded: {report.Duplicates.Count:N0} groups.");
            return report;
        }, token);

    /// <summary>The groups that pass every part of the filter, in report order.</summary>
    public static List<ResultGroup> Filter(ResultSet set, ResultFilter filter)
    {
        string text = filter.Text.Trim();
        return set.Groups.Where(g =>
            (text.Length == 0 || g.Files.Any(f => f.Path.Contains(text, StringComparison.OrdinalIgnoreCase)
                                               || f.Meta.Name.Contains(text, StringComparison.OrdinalIgnoreCase)))
            && (filter.Disk is null || g.Files.Any(f => OnDisk(f, filter.Disk)))
            && filter.Status switch
            {
                GroupStatusFilter.WithMarks => g.Files.Any(f => f.IsMarked),
                GroupStatusFilter.WithoutMarks => !g.Files.Any(f => f.IsMarked),
                GroupStatusFilter.AllCopiesMarked => g.AllMarked,
                _ => true,
            }
            && (filter.MinimumSize <= 0 || (g.Source.FileSize ?? g.Files.Max(f => f.Meta.Size ?? 0)) >= filter.MinimumSize))
            .ToList();
    }

    /// <summary>
    /// Applies <paramref name="rule"/> to <paramref name="groups"/> in one bulk update and returns how many
    /// marks changed. <paramref name="value"/> is the disk [X] or the path [text]; the other rules ignore it.
    /// </summary>
    public static int Apply(ResultSet set, IEnumerable<ResultGroup> groups, MarkRule rule, string? value)
    {
        int changed = 0;
        void Set(ResultFile file, bool marked)
        {
            if (file.IsMarked == marked) return;
            file.IsMarked = marked;
            changed++;
        }

        set.BeginBulkUpdate();
        try
        {
            foreach (ResultGroup group in groups)
            {
                switch (rule)
                {
                    case MarkRule.MarkKeepingDisk:
                        // A group without a copy on [X] is left alone: marking it would mark every copy.
                        if (!group.Files.Any(f => OnDisk(f, value))) break;
                        foreach (ResultFile f in group.Files) Set(f, !OnDisk(f, value));
                        break;
                    case MarkRule.UnmarkDisk:
                        foreach (ResultFile f in group.Files.Where(f => OnDisk(f, value))) Set(f, false);
                        break;
                    case MarkRule.MarkPathContains:
                        foreach (ResultFile f in group.Files.Where(f => !string.IsNullOrEmpty(value) && f.Path.Contains(value, StringComparison.OrdinalIgnoreCase)))
                            Set(f, true);
                        break;
                    case MarkRule.MarkKeepingNewest:
                    case MarkRule.MarkKeepingOldest:
                        // The first copy with the newest (oldest) date is kept; groups without dates are left alone.
                        var dated = group.Files.Where(f => f.Modified.HasValue).ToList();
                        if (dated.Count == 0) break;
                        ResultFile keep = rule == MarkRule.MarkKeepingNewest
                            ? dated.Aggregate((a, b) => b.Modified > a.Modified ? b : a)
                            : dated.Aggregate((a, b) => b.Modified < a.Modified ? b : a);
                        foreach (ResultFile f in group.Files) Set(f, f != keep);
                        break;
                    case MarkRule.Unmark:
                        foreach (ResultFile f in group.Files) Set(f, false);
                        break;
                }
            }
        }
        finally
        {
            set.EndBulkUpdate();
        }
        return changed;
    }

    /// <summary>Disk names compare ignoring case, as ResultSet.DiskNames lists them.</summary>
    private static bool OnDisk(ResultFile file, string? disk) => string.Equals(file.DiskName, disk, StringComparison.OrdinalIgnoreCase);
}
