/*
 * Decides which location of a version comparison holds the newest valid version, builds short
 * labels and tooltips for folder and file rows, and turns the chosen locations into copy items.
 * AutoSelect walks the folder tree from the root and passes each folder's chosen location down to
 * its children. When that location is already complete in a child, the child records nothing. File
 * choices are made only where a folder has no complete location. BuildItems then gives each folder
 * item an exclude for every chosen path below it. Label, Percent, ShortDate and Age supply the
 * text shared by the display methods.
 */
using System.Globalization;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Determines which location of a version comparison holds the latest, valid version, across the whole
/// comparison (folders above and files within them) and for one selected folder.
/// </summary>
public static class LatestVersion
{
    /// <summary>'Do not copy', chosen directly on a folder or file row.</summary>
    public const int SkipChoice = -2;

    /// <summary>The automatic choices: source location per folder and per file (lowercase keys), and the number of conflicts.</summary>
    public sealed class AutoSelectResult
    {
        /// <summary>
        /// With no folders, only conflict rows that received a file choice are counted; otherwise
        /// every conflict row of the input is counted.
        /// </summary>
        public int Conflicts { get; set; }

        /// <summary>
        /// Values are indexes into the location list, and keys are lowercase relative paths.
        /// </summary>
        public Dictionary<string, int> Folders { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, int> Files { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the indexes of locations where every file below the folder is up to date, for
    /// example Files 5 with UpToDate [5, 3, 5] gives [0, 2]. A folder without files yields an empty
    /// list, so it is never complete anywhere.
    /// </summary>
    public static List<int> CompleteLocations(VersionFolder f)
    {
        var r = new List<int>();
        if (f.Files == 0) { return r; }
        for (int i = 0; i < f.Locations.Count; i++)
        {
            if (f.Locations[i].UpToDate == f.Files) { r.Add(i); }
        }
        return r;
    }

    /// <summary>The location with the most up to date files; ties go to <paramref name="prefer"/>, then to the most recent change.</summary>
    public static int Best(VersionFolder f, int prefer = -1)
    {
        // Stays -1 when no location holds any file of the folder; such locations are skipped.
        int best = -1;
        for (int i = 0; i < f.Locations.Count; i++)
        {
            VersionLocationStats s = f.Locations[i];
            if (s.Present == 0) { continue; }
            if (best < 0) { best = i; continue; }
            VersionLocationStats b = f.Locations[best];
            if (s.UpToDate > b.UpToDate) { best = i; continue; }
            if (s.UpToDate < b.UpToDate) { continue; }
            // On equal up to date counts, a best that already equals prefer is never displaced;
            // otherwise prefer wins, or a strictly later change, so equal timestamps keep the
            // lower index. Example: UpToDate [4, 4] with prefer 1 gives 1.
            if (best != prefer && (i == prefer || s.LatestTicks > b.LatestTicks)) { best = i; }
        }
        return best;
    }

    /// <summary>What the version counts show: which location holds the newest versions.</summary>
    public static NewestAt FolderNewestAt(VersionFolder f, IReadOnlyList<VersionLocation> locs)
    {
        int n = f.Locations.Count;
        // Newest change over all locations; with no locations the ticks are 0 and the date text is
        // empty.
        string date = ShortDate(f.Locations.Count == 0 ? 0 : f.Locations.Max(s => s.LatestTicks));
        // Reports a conflict only when no location is complete and every file below is a conflict.
        if (f.Totals.Conflict > 0 && CompleteLocations(f).Count == 0 && f.Totals.Conflict == f.Files)
        {
            return new("Conflict", "Every file below this folder has a conflict (different content, same date).",
                NewestAtKind.Conflict, -1);
        }

        List<int> comp = CompleteLocations(f);
        // Because CompleteLocations is empty for a folder without files, such a folder never
        // reports equal everywhere and falls through to the split case.
        if (comp.Count == n && n > 0)
        {
            return new("equal everywhere", "Every location holds the same (newest) version of every file.",
                NewestAtKind.Everywhere, -1);
        }
        if (comp.Count == 1)
        {
            int i = comp[0];
            return new(Label(locs, i), $"Only {Label(locs, i)} holds the newest version of every file below this folder. Latest change {date}.",
                NewestAtKind.One, i);
        }
        if (comp.Count > 1)
        {
            string names = string.Join(", ", comp.Select(i => Label(locs, i)));
            // The location passed on is the lowest complete index.
            return new(names, "These locations hold the newest version of every file below this folder: " + names + ".",
                NewestAtKind.Several, comp[0]);
        }

        // Lists up to three locations that hold newest or up to date files, ranked by up to date
        // count. Example: 150 of 200 gives "75%", and 3 of 200 gives "1.5%".
        List<string> parts = Enumerable.Range(0, n)
            .Where(i => f.Locations[i].Newest > 0 || f.Locations[i].UpToDate > 0)
            .OrderByDescending(i => f.Locations[i].UpToDate)
            .Select(i => Label(locs, i) + " " + Percent(f.Locations[i].UpToDate, f.Files))
            .Take(3)
            .ToList();
        return new(
            "split: " + string.Join(" · ", parts),
            "No location holds the newest version of everything below this folder. " +
            "Percentages: share of the files that are up to date there." +
            (f.Totals.Conflict > 0 ? $" {f.Totals.Conflict:N0} conflict(s)." : string.Empty),
            NewestAtKind.Split, Best(f));
    }

    /// <summary>One location's status within a folder.</summary>
    public static LatestCell FolderCell(VersionFolder f, int i, IReadOnlyList<VersionLocation> locs)
    {
        VersionLocationStats s = f.Locations[i];
        string label = Label(locs, i);
        // Overall newest change, used to say how far this location lags behind.
        long newest = f.Locations.Max(x => x.LatestTicks);
        string tip =
            $"{label}: {s.Present:N0} of {f.Files:N0} file(s) present, {s.UpToDate:N0} up to date" +
            (s.LatestTicks > 0 ? ", latest change " + ShortDate(s.LatestTicks, true) : string.Empty) +
            $"\nnewest {s.Newest:N0}, identical {s.Identical:N0}, older {s.Older:N0}, newer {s.Newer:N0}, " +
            $"conflict {s.Different:N0}, missing {s.Missing:N0}, moved {s.Elsewhere:N0}";

        if (s.Present == 0)
        {
            return new(LatestCellKind.Absent, "—", label + ": this folder does not exist here.");
        }

        // Older, missing and moved files all count as behind here.
        long behindFiles = s.Older + s.Missing + s.Elsewhere;
        // The age is shown only when something is behind and this location's latest change
        // predates the overall newest. Example: 3 days earlier gives " · 3 days".
        string age = behindFiles > 0 && s.LatestTicks > 0 && newest > s.LatestTicks ? " · " + Age(newest - s.LatestTicks) : string.Empty;
        // The order of checks is: any conflict, then complete, then newer with nothing behind,
        // then holding some newest files, and otherwise behind.
        if (s.Different > 0)
        {
            return new(LatestCellKind.Conflict, $"≠ {s.Different:N0} conflict" + (behindFiles > 0 ? $" · ▼ {behindFiles:N0}" : string.Empty), tip);
        }
        // A complete location leads when it holds newest files or is the only complete one;
        // otherwise it is shown as equal.
        if (s.UpToDate == f.Files)
        {
            if (s.Newest > 0) { return new(LatestCellKind.Lead, $"★ {s.Newest:N0} newest", tip); }
            if (CompleteLocations(f).Count == 1) { return new(LatestCellKind.Lead, "★ only complete", tip); }
            return new(LatestCellKind.Equal, "= up to date", tip);
        }
        if (s.Newer > 0 && behindFiles == 0) { return new(LatestCellKind.Newer, $"▲ {s.Newer:N0} newer", tip); }
        if (s.Newest > 0) { return new(LatestCellKind.Partial, $"★ {s.Newest:N0} · ▼ {behindFiles + s.Newer:N0}", tip); }
        return new(LatestCellKind.Behind, $"▼ {behindFiles:N0} behind" + age, tip);
    }

    /// <summary>What one file's version tells.</summary>
    public static NewestAt FileNewestAt(VersionRow r, IReadOnlyList<VersionLocation> locs)
    {
        // A conflict still reports the reference location.
        if (r.Status == VersionRowStatus.Conflict)
        {
            return new("Conflict", "Different content with the same date: which version is right cannot be decided automatically.",
                NewestAtKind.Conflict, r.ReferenceLocation);
        }
        // Collects the Location of each copy that holds the newest content, not the copy's
        // position in the list.
        List<int> newest = r.Copies.Where(c => c.State is CopyState.Newest or CopyState.Reference or CopyState.Identical)
            .Select(c => c.Location).ToList();
        if (newest.Count == r.Copies.Count)
        {
            return new("equal everywhere", "The same version on every location.", NewestAtKind.Everywhere, -1);
        }
        // The reference date is shown only when the reference index lies within Copies.
        string date = r.ReferenceLocation >= 0 && r.ReferenceLocation < r.Copies.Count
            ? VersionCompareService.FormatDate(r.Copies[r.ReferenceLocation].LastModified)
            : string.Empty;
        string names = string.Join(", ", newest.Select(i => Label(locs, i)));
        return new(names + (date.Length > 0 ? "  " + date : string.Empty),
            "Newest version on: " + names + ".", newest.Count == 1 ? NewestAtKind.One : NewestAtKind.Several,
            r.ReferenceLocation);
    }

    /// <summary>One file's version status per location.</summary>
    public static LatestCell FileCell(VersionRow r, int i, IReadOnlyList<VersionLocation> locs)
    {
        VersionCopy c = r.Copies[i];
        string label = Label(locs, i);
        // Stays 0 without a valid reference, and then the age text of older or newer copies is
        // omitted.
        long reference = r.ReferenceLocation >= 0 && r.ReferenceLocation < r.Copies.Count
            ? VersionCompareService.ParseTicks(r.Copies[r.ReferenceLocation].LastModified)
            : 0;
        long t = VersionCompareService.ParseTicks(c.LastModified);
        string tip = label + ": " + VersionCompareService.StateText(c.State) +
            (c.Exists ? "\n" + VersionCompareService.FormatDate(c.LastModified, true) +
                (c.Size.HasValue ? " · " + CompareService.FormatBytes(c.Size.Value) : string.Empty) + "\n" + c.Path +
                (c.OtherCopies > 0 ? $"\n+{c.OtherCopies} other file(s) with this name on this location" : string.Empty) : string.Empty);
        // When exactly one copy exists, an identical copy is labelled as the only one.
        bool onlyHere = r.Copies.Count(x => x.Exists) == 1;
        return c.State switch
        {
            CopyState.Missing => new(LatestCellKind.Absent, "—", label + ": not on this location."),
            CopyState.Elsewhere => new(LatestCellKind.Moved, "↪ moved", label + ": not at this path, but the same content exists elsewhere on this location."),
            CopyState.Newest or CopyState.Reference => new(LatestCellKind.Lead, "★ newest", tip),
            CopyState.Identical => onlyHere ? new(LatestCellKind.Lead, "★ only here", tip) : new(LatestCellKind.Equal, "=", tip),
            CopyState.Older => new(LatestCellKind.Behind, "▼ " + (reference > 0 && t > 0 ? Age(reference - t) + " older" : "older"), tip),
            CopyState.Newer => new(LatestCellKind.Newer, "▲ " + (reference > 0 && t > 0 ? Age(t - reference) + " newer" : "newer"), tip),
            _ => new(LatestCellKind.Conflict, "≠ same date", tip)
        };
    }

    /// <summary>
    /// The automatic part of a selection: per folder the copy that holds newer versions of everything
    /// below, and per file version the newest copy, wherever folder arbitration gives no counting verdict.
    /// </summary>
    public static AutoSelectResult AutoSelect(IReadOnlyList<VersionFolder> folders, IEnumerable<VersionRow> rows)
    {
        var result = new AutoSelectResult();
        // Materialised once because the rows are enumerated several times.
        IReadOnlyList<VersionRow> data = rows as IReadOnlyList<VersionRow> ?? rows.ToList();
        // Without folders, each row that has a status and an existing reference copy simply picks
        // that reference.
        if (folders.Count == 0)
        {
            foreach (VersionRow r in data)
            {
                if (r.Status == VersionRowStatus.None || r.ReferenceLocation < 0 || r.ReferenceLocation >= r.Copies.Count ||
                    !r.Copies[r.ReferenceLocation].Exists) { continue; }
                result.Files[r.File.ToLowerInvariant()] = r.ReferenceLocation;
                if (r.Status == VersionRowStatus.Conflict) { result.Conflicts++; }
            }
            return result;
        }
        // The root, with its empty path, is left out of the children so it is never visited as its
        // own child. ParentKey("a\b") is "a", and ParentKey("a") is "".
        var children = folders.Where(f => f.Path.Length > 0).GroupBy(f => ParentKey(f.Path))
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var rowsByFolder = data.GroupBy(r => ParentKey(r.File))
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // Uses the folder with the empty path, or else the first folder.
        VersionFolder? root = folders.FirstOrDefault(f => f.Path.Length == 0) ?? folders[0];
        // -1 means no location is inherited.
        Visit(root, -1);

        void Visit(VersionFolder f, int inherited)
        {
            string key = f.Path.ToLowerInvariant();
            List<int> complete = CompleteLocations(f);
            // The parent's chosen location already holds everything here, so its copy covers this
            // folder.
            if (inherited >= 0 && complete.Contains(inherited)) { return; }
            if (complete.Count > 0)
            {
                // The newest complete copy decides.
                int pick = complete.OrderByDescending(i => f.Locations[i].Newest)
                    .ThenByDescending(i => f.Locations[i].LatestTicks).First();
                result.Folders[key] = pick;
                return; // Copied as a whole, the files below follow the folder.
            }
            if (f.Files == 0) { return; } // Empty folder: nothing to follow.
            // Preferring the inherited location keeps it on ties. A choice is recorded only when
            // it differs from the inherited location, because the parent's copy already delivers
            // that location.
            int best = Best(f, inherited);
            if (best < 0) { return; }
            if (best != inherited) { result.Folders[key] = best; }
            if (children.TryGetValue(key, out List<VersionFolder>? kids))
            {
                // Children inherit this folder's location, so they skip or record against it.
                foreach (VersionFolder child in kids) { Visit(child, best); }
            }
            if (rowsByFolder.TryGetValue(key, out List<VersionRow>? files))
            {
                foreach (VersionRow r in files)
                {
                    // A file that is already valid there must not be overwritten.
                    if (best >= r.Copies.Count) { continue; }
                    CopyState state = r.Copies[best].State;
                    if (state is CopyState.Newest or CopyState.Reference or CopyState.Identical) { continue; }
                    if (r.ReferenceLocation < 0 || r.ReferenceLocation >= r.Copies.Count ||
                        !r.Copies[r.ReferenceLocation].Exists) { continue; }
                    // The file comes from its reference copy wherever the folder's location holds
                    // an older, missing, moved or conflicting version.
                    result.Files[r.File.ToLowerInvariant()] = r.ReferenceLocation;
                }
            }
        }
        // Overwrites the count with every conflict row, chosen or not.
        result.Conflicts = data.Count(r => r.Status == VersionRowStatus.Conflict);
        return result;
    }

    /// <summary>Turns choices into copy items; folder items exclude the chosen paths below them.</summary>
    public static List<LatestCopyItem> BuildItems(
        IReadOnlyList<VersionLocation> locs,
        VersionMatchMode mode,
        IEnumerable<KeyValuePair<string, int>> folderChoices,
        IEnumerable<KeyValuePair<VersionRow, int>> fileChoices)
    {
        // A null Item marks a path that is only excluded from folder copies and never copied
        // itself.
        var items = new List<(string Key, LatestCopyItem? Item)>();
        foreach ((string id, int f) in folderChoices)
        {
            // Normalises separators and edges, for example "/Docs/Old/" becomes "Docs\Old".
            string key = id.Trim('\\', '/').Replace('/', '\\');
            // An out of range location, such as SkipChoice, produces no item, but its path still
            // serves as an exclude.
            items.Add((key.ToLowerInvariant(), f < 0 || f >= locs.Count
                ? null
                : new LatestCopyItem { IsFolder = true, Source = f, RelativePath = key }));
        }
        foreach ((VersionRow r, int t) in fileChoices)
        {
            if (t >= 0 && t < r.Copies.Count && r.Copies[t] is { Exists: true, Path: { } path })
            {
                // In FileName mode the copy may sit in another folder, so the path comes from its
                // real location under the root.
                string rel = mode == VersionMatchMode.FileName
                    ? VersionCompareService.RelativeTo(path, locs[t].RootPath).Replace('/', '\\')
                    : r.File;
                items.Add((rel.ToLowerInvariant(), new LatestCopyItem
                {
                    IsFolder = false, Source = t, RelativePath = rel, Size = r.Copies[t].Size,
                }));
            }
            else
            {
                // Not copied, but still kept out of a folder copy above it.
                items.Add((r.File.ToLowerInvariant(), null));
            }
        }
        // A sorted, distinct key list lets each folder find its subpaths by binary search.
        var paths = items.Select(i => i.Key).Distinct().ToList();
        paths.Sort(StringComparer.Ordinal);
        var result = new List<LatestCopyItem>();
        foreach ((string key, LatestCopyItem? item) in items)
        {
            if (item is null) { continue; }
            if (item.IsFolder)
            {
                // The root folder has an empty prefix, so every other path lies below it.
                string prefix = key.Length == 0 ? string.Empty : key + "\\";
                // The complement of a miss is the insertion point. Example: for folder "docs", the
                // scan over ["docs", "docs\a.txt", "docs\old", "docsx"] starts at index 1 and
                // stops at "docsx", because '\' sorts before 'x'.
                int i = paths.BinarySearch(prefix, StringComparer.Ordinal);
                if (i < 0) { i = ~i; }
                for (; i < paths.Count && paths[i].StartsWith(prefix, StringComparison.Ordinal); i++)
                {
                    // This skips the root's own empty key. Paths at every depth below the folder
                    // are excluded, including nested chosen folders.
                    if (paths[i].Length > prefix.Length) { item.Excludes.Add(paths[i]); }
                }
            }
            result.Add(item);
        }
        // Folders come first, then items sorted by path ignoring case.
        return result.OrderBy(i => i.IsFolder ? 0 : 1).ThenBy(i => i.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// An out of range index is shown as "#" plus the number.
    /// </summary>
    public static string Label(IReadOnlyList<VersionLocation> locs, int i) =>
        i >= 0 && i < locs.Count ? locs[i].Label : $"#{i}";

    public static string ParentKey(string path)
    {
        // Both separators are accepted; a path without one belongs to the root key "".
        int i = path.LastIndexOfAny(['\\', '/']);
        return i >= 0 ? path[..i].ToLowerInvariant() : string.Empty;
    }

    /// <summary>
    /// Shows one decimal below 10%, and "0%" for a zero total.
    /// </summary>
    private static string Percent(long part, long total) =>
        total > 0 ? (part * 100d / total).ToString(part * 100 / total >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture) + "%" : "0%";

    /// <summary>
    /// Ticks are taken as UTC and shown in local time; zero or negative ticks give an empty string.
    /// </summary>
    public static string ShortDate(long ticks, bool time = false) =>
        ticks <= 0 ? string.Empty : new DateTime(ticks, DateTimeKind.Utc).ToLocalTime().ToString(time ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The sign is ignored. Under an hour the result is minutes, at least 1; under 48 hours it is
    /// hours; under 60 days it is days; under 730 days it is months of 30.44 days, so 90 days gives
    /// "2 mo"; otherwise it is years.
    /// </summary>
    public static string Age(long ticks)
    {
        TimeSpan span = TimeSpan.FromTicks(Math.Abs(ticks));
        if (span.TotalHours < 1) { return $"{Math.Max(1, (int)span.TotalMinutes)} min"; }
        if (span.TotalHours < 48) { return $"{(int)span.TotalHours} h"; }
        if (span.TotalDays < 60) { return $"{(int)span.TotalDays} days"; }
        if (span.TotalDays < 730) { return $"{(int)(span.TotalDays / 30.44)} mo"; }
        // The current culture formats the decimal, and the Replace turns a decimal comma into a
        // point.
        return $"{span.TotalDays / 365.25:0.#} yr".Replace(',', '.');
    }
}
