/*
 * Builds version reports from file index files: it groups index files into locations, matches each
 * indexed file across those locations by name or relative path, and classifies every copy as
 * identical, newer, older, conflicting, missing or present elsewhere. InspectAsync turns the
 * selected index files into VersionLocation objects with a root, a label and a position; RunAsync
 * then sends every entry through one shared Context. Context.Prepare filters an entry and derives
 * its key, and Context.BuildRow classifies one key's copies while adding to the totals, the
 * per-location stats and the per-folder accumulators. Keys are grouped either in one dictionary
 * or, in bounded mode, hashed into temporary bucket files that are compared one at a time.
 * WriteReports must run after every BuildRow call, because it reads the accumulated totals and
 * folder tree; LoadReportAsync reads a saved JSON report back.
 */
using System.Globalization;
using System.IO.Enumeration;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Compares file versions between locations (folders, extracted version folders, disks).
/// Unlike <see cref="CompareService"/>, which reports content differences, this reports version differences:
/// which copy is newest, which never reached another location, and which locations are missing files.
/// The bounded-memory mode streams through temporary parts so large indexes can be compared.
/// </summary>
public class VersionCompareService
{
    /// <summary>Estimated heap per indexed entry, used for the memory estimate shown before a large comparison.</summary>
    public const long EstimatedBytesPerEntry = 900;

    /// <summary>Maximum number of rows carried into the HTML overview.</summary>
    public const int HtmlMaxRows = 25000;

    /// <summary>Safety cap on the number of temporary bucket files.</summary>
    private const int MaxBuckets = 1024;

    /// <summary>Suffix of index files that hold one part of a disk (name_part1, name_part2).</summary>
    private static readonly Regex PartSuffix = new(@"_part\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Both option sets are configured alike. LineOptions serializes the temporary bucket and row
    /// lines, where VEntry's single-letter property names keep each line short; ReportOptions
    /// serializes the objects inside the final report.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions = new() { WriteIndented = false };
    private static readonly JsonSerializerOptions ReportOptions = new() { WriteIndented = false };

    /// <summary>Reads every selected index file and describes the locations (disk/folder) each one stands for.</summary>
    public Task<List<VersionLocation>> InspectAsync(IReadOnlyList<string> files, ProgressState progress, CancellationToken token)
        => Task.Run(() =>
        {
            // The progress maximum is the number of index files, not entries, because entry counts
            // are only known after each file has been read.
            progress.SetPhase("Reading index files...", files.Count);

            // The location key ignores case and combines the index file's folder, the disk name
            // and the file name without its part suffix. For example, "X:\idx\Photos_part1.json"
            // and "X:\idx\Photos_part2.json" both reduce to "X:\idx|Photos|Photos" and so join one
            // location.
            var byLocationKey = new Dictionary<string, VersionLocation>(StringComparer.OrdinalIgnoreCase);
            var locations = new List<VersionLocation>();
            // Collects every root candidate per location, one per index file; they are narrowed to
            // a single root only after all files have been read.
            var roots = new Dictionary<VersionLocation, List<string>>();
            int done = 0;

            foreach (string file in files)
            {
                token.ThrowIfCancellationRequested();
                progress.SetItem(file);

                try
                {
                    // These counters cover only the current file and are added to the location
                    // only after Read returns, so a file that throws partway through adds nothing.
                    long withChecksum = 0, withSize = 0, withDate = 0;
                    string? commonFolder = null;
                    IndexHeader header = IndexFileReader.Read(file, entry =>
                    {
                        if (!string.IsNullOrWhiteSpace(entry.Checksum)) withChecksum++;
                        if (entry.Size is not null) withSize++;
                        if (!string.IsNullOrEmpty(entry.LastModified)) withDate++;
                        // The first entry sets the common folder to its parent, and every later
                        // entry narrows it. For example, "C:\a\b\x.txt" followed by "C:\a\c\y.txt"
                        // gives "C:\a\b", then CommonFolder("C:\a\b", "C:\a\c") = "C:\a".
                        commonFolder = commonFolder is null ? ParentFolder(entry.Path) : CommonFolder(commonFolder, ParentFolder(entry.Path));
                    }, token);

                    // Parts of one disk come as several files (name_part1, name_part2): one location.
                    string fileDisk = PartSuffix.Replace(Path.GetFileNameWithoutExtension(file), string.Empty);
                    // A disk name from the header wins; the file name without its part suffix is
                    // used only when the header has none.
                    string diskName = string.IsNullOrWhiteSpace(header.DiskName) ? fileDisk : header.DiskName;
                    // Including the index file's folder means equally named disks whose index
                    // files sit in different folders stay separate locations.
                    string locationKey = $"{Path.GetDirectoryName(file)}|{diskName}|{fileDisk}";

                    // Only the first file for a key creates the location; later part files for
                    // that key only add their counts, files and roots to it.
                    if (!byLocationKey.TryGetValue(locationKey, out VersionLocation? loc))
                    {
                        loc = new VersionLocation
                        {
                            DiskName = diskName,
                            Label = diskName,
                            VolumeId = header.VolumeId,
                            IndexCreated = FormatDate(header.Created)
                        };
                        byLocationKey[locationKey] = loc;
                        locations.Add(loc);
                        roots[loc] = [];
                    }

                    loc.IndexFiles.Add(file);
                    // Entries comes from the header's own count, not from the callback. RunAsync
                    // sums these counts as its progress maximum.
                    loc.Entries += header.Entries;
                    loc.EntriesWithChecksum += withChecksum;
                    loc.EntriesWithSize += withSize;
                    loc.EntriesWithDate += withDate;
                    // The first non-null VolumeId among the parts is kept, so a later part without
                    // one does not erase it.
                    loc.VolumeId ??= header.VolumeId;

                    // A root written in the header is preferred over the common folder found among
                    // the entries.
                    string? root = !string.IsNullOrWhiteSpace(header.RootPath) ? header.RootPath : commonFolder;
                    if (!string.IsNullOrEmpty(root)) roots[loc].Add(root);

                    AppLog.Info($"Index file {file}: disk '{diskName}', {header.Entries:N0} entries, root {root ?? "(unknown)"}.");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown before the general catch below, which would
                    // otherwise swallow it as an unreadable file and carry on.
                    throw;
                }
                catch (Exception ex)
                {
                    // A file that fails is left out entirely: no location is created or updated
                    // for it, because that code runs only after Read returns a header.
                    AppLog.Error($"Index file '{file}' cannot be read and is skipped: {ex.Message}", null);
                }

                // Skipped files also advance the progress, so the bar still reaches the file
                // count.
                progress.SetCurrent(++done);
            }

            // Disks without a header root (early index files) track their files' common folder instead.
            foreach (VersionLocation loc in locations)
            {
                // A location whose files all failed to yield a root ends with an empty root, and
                // Prepare then takes each path below its drive root.
                List<string> discovered = roots[loc];
                // Aggregate narrows the roots of all parts. For example, parts rooted at
                // "D:\Data\A" and "D:\Data\B" give "D:\Data", while roots on different drives give
                // an empty string.
                string root = discovered.Count == 0 ? string.Empty : discovered.Aggregate(CommonFolder);
                // A bare drive such as "D:" becomes "D:\", so it reads as the drive's root and not
                // as a relative drive reference.
                if (root.Length == 2 && root[1] == ':') root += "\\";
                // OriginalRootPath keeps the root as found here, alongside RootPath, which the
                // Context later reads.
                loc.RootPath = loc.OriginalRootPath = root;
                loc.IndexFiles.Sort(StringComparer.OrdinalIgnoreCase);
            }

            // Locations that share a name are told apart by when their index was written.
            foreach (IGrouping<string, VersionLocation> duplicates in locations.GroupBy(static l => l.Label, StringComparer.OrdinalIgnoreCase)
                                                                               .Where(static g => g.Count() > 1))
            {
                // n numbers the locations within one group of equal labels, in the order they were
                // first found.
                int n = 0;
                foreach (VersionLocation loc in duplicates)
                {
                    n++;
                    // When an index creation time is known it becomes the distinguishing part;
                    // otherwise the position in the group is used, giving "Name #1", "Name #2".
                    loc.Label = string.IsNullOrEmpty(loc.IndexCreated)
                        ? $"{loc.DiskName} #{n}"
                        : $"{loc.DiskName} ({loc.IndexCreated})";
                }

                // FormatDate shows only minutes, so two indexes written within the same minute
                // would still share a label. In that case every member of the group gets a running
                // number appended, for example "Name (t) #1" and "Name (t) #2".
                if (duplicates.Select(static l => l.Label).Distinct(StringComparer.OrdinalIgnoreCase).Count() < duplicates.Count())
                {
                    n = 0;
                    foreach (VersionLocation loc in duplicates) loc.Label = $"{loc.Label} #{++n}";
                }
            }

            // Index is each location's position in the list. Prepare, VEntry.Loc, the stats arrays
            // and each row's copies all rely on this position.
            for (int i = 0; i < locations.Count; i++) locations[i].Index = i;

            AppLog.Info($"{files.Count} index file(s) form {locations.Count} location(s): {string.Join(", ", locations.Select(
                static l => $"'{l.Label}' ({l.IndexFiles.Count} file(s), root {l.RootPath})"))}.");
            return locations;
        }, token);

    /// <summary>How many temporary parts keep one part's entries within the memory ceiling.</summary>
    public static int SuggestBucketCount(long totalEntries, int maxEntriesInMemory)
        => (int)Math.Clamp((long)Math.Ceiling(totalEntries * 1.25 / Math.Max(1, maxEntriesInMemory)), 2, MaxBuckets);

    /// <summary>Why <paramref name="count"/> locations cannot be compared (too few, or more than <paramref name="maximum"/>); null when they can.</summary>
    public static string? LocationCountProblem(int count, int maximum)
        => count < GeneralSettings.MinVersionLocations
            ? $"The index files form {count} location(s) with entries. A version comparison needs at least {GeneralSettings.MinVersionLocations}:\n" +
              "add the index files of another disk or folder."
            : count > maximum
                ? $"The index files form {count} locations; at most {maximum} can be compared at once.\n" +
                  "Remove index files, or raise the maximum number of locations on the Settings tab."
                : null;

    /// <summary>
    /// Runs the comparison. Pass <c>bucketCount = 0</c> to compare entirely in memory.
    /// Otherwise every indexed line is routed to a temporary part keyed by name or path, and the parts
    /// are compared one at a time, so only a single part's entries are ever resident in memory.
    /// </summary>
    public Task<VersionCompareSummary> RunAsync(VersionCompareRequest request, int bucketCount, ProgressState progress, CancellationToken token)
        => Task.Run(() =>
        {
            // A fresh Context per run holds this run's totals, counters and folder accumulators;
            // nothing carries over between runs.
            var ctx = new Context(request);
            // The header entry counts serve only as the progress maximum. Entries that get
            // filtered out still count here.
            long total = request.Locations.Sum(static l => l.Entries);

            AppLog.Info($"Version comparison of {request.Locations.Count} location(s), {total:N0} entries, " +
                        $"{(bucketCount > 0 ? $"in {bucketCount} parts" : "in memory")}. " +
                        $"Reference: {(request.ReferenceLocation >= 0 ? request.Locations[request.ReferenceLocation].Label : "newest version")}. " +
                        $"Criteria: {string.Join(", ", DescribeCriteria(request.Options))}");

            // Resets the per-location stats, so running again on the same location objects does
            // not add to the previous run; BuildRow writes into these objects.
            foreach (VersionLocation loc in request.Locations) loc.Stats = new VersionLocationStats();

            // Any bucket count of zero or less, including negative values, selects the in-memory
            // path.
            return bucketCount <= 0
                ? RunInMemory(ctx, total, progress, token)
                : RunInParts(ctx, bucketCount, total, progress, token);
        }, token);

    // ------------------------------------------------------------------ In memory

    private VersionCompareSummary RunInMemory(Context ctx, long total, ProgressState progress, CancellationToken token)
    {
        // Loads every entry into one dictionary; memory therefore grows with the total number of
        // kept entries.
        progress.SetPhase("Loading entries...", total);

        // An ordinal comparer is enough because Prepare already lowercases every key.
        var groups = new Dictionary<string, List<VEntry>>(StringComparer.Ordinal);
        long processed = 0;

        foreach (VersionLocation loc in ctx.Locations)
        {
            foreach (string file in loc.IndexFiles)
            {
                token.ThrowIfCancellationRequested();
                progress.SetItem(file);

                IndexFileReader.Read(file, entry =>
                {
                    // Masking with 16383 reports progress once every 16384 entries, which keeps
                    // the progress calls out of the per-entry cost.
                    if ((++processed & 16383) == 0) progress.SetCurrent(processed);

                    // Prepare returns null for entries that are outside the root or filtered out,
                    // and counts them itself, so a null result is simply dropped here.
                    VEntry? versioned = ctx.Prepare(entry, loc.Index, out string key);
                    if (versioned is null) return;

                    if (!groups.TryGetValue(key, out List<VEntry>? list))
                    {
                        // The capacity equals the number of locations, because a key usually has
                        // one copy per location.
                        list = new List<VEntry>(ctx.Locations.Count);
                        groups[key] = list;
                    }
                    list.Add(versioned);
                }, token);
            }
        }

        // Reports the exact final count, because the masked updates above can stop up to 16383
        // entries short.
        progress.SetCurrent(processed);
        progress.SetPhase("Comparing versions...", groups.Count);

        var rows = new List<VersionRow>();
        long done = 0;
        foreach (List<VEntry> entries in groups.Values)
        {
            // Cancellation and progress are checked every 4096 keys rather than on each one.
            if ((++done & 4095) == 0)
            {
                token.ThrowIfCancellationRequested();
                progress.SetCurrent(done);
            }

            // BuildRow adds to the totals and stats even when it returns null for an identical row
            // that is left out, so those counts stay complete.
            VersionRow? row = ctx.BuildRow(entries);
            if (row is not null) rows.Add(row);
        }
        // Releases the grouped entries before the sort and the report writing.
        groups.Clear();

        // The in-memory rows are sorted once globally, and their count is known exactly.
        SortRows(rows);
        return WriteReports(ctx, rows, rows.Count, inParts: false, progress, token);
    }

    // ------------------------------------------------------------------ Bounded memory

    private VersionCompareSummary RunInParts(Context ctx, int bucketCount, long total, ProgressState progress, CancellationToken token)
    {
        // Each run gets its own folder, named with the first 10 hex digits of a new GUID, so runs
        // cannot overwrite each other's parts.
        string folder = AppPaths.Ensure(Path.Combine(AppPaths.Root, "Temp", "versions_" + Guid.NewGuid().ToString("N")[..10]));
        AppLog.Info($"Temporary folder for the version comparison: {folder}");

        try
        {
            progress.SetPhase($"Part 1 of 2: distributing entries over {bucketCount} parts...", total);

            // All bucket writers stay open for the whole distribution pass, because any entry can
            // go to any bucket.
            var writers = new StreamWriter[bucketCount];
            try
            {
                // The "bucket_0000" style names with four digits must match the names the
                // comparison loop builds below.
                for (int i = 0; i < bucketCount; i++)
                    writers[i] = new StreamWriter(Path.Combine(folder, $"bucket_{i:D4}.jsonl"), false,
                                                  new UTF8Encoding(false), 32 * 1024);

                long processed = 0;
                foreach (VersionLocation loc in ctx.Locations)
                {
                    foreach (string file in loc.IndexFiles)
                    {
                        token.ThrowIfCancellationRequested();
                        progress.SetItem(file);

                        IndexFileReader.Read(file, entry =>
                        {
                            // The same 16384-entry progress step as the in-memory path.
                            if ((++processed & 16383) == 0) progress.SetCurrent(processed);

                            VEntry? versioned = ctx.Prepare(entry, loc.Index, out string key);
                            if (versioned is null) return;

                            // The key is written into the line because the bucket file does not
                            // keep the dictionary grouping, and rebuilding the key later would
                            // need the path, root and options again.
                            versioned.Key = key;
                            // Equal keys always hash to the same bucket, so every copy of a key,
                            // from every location, ends up in one file and each part can be
                            // compared alone. For example, a hash of 10 with 4 buckets goes to
                            // bucket 2.
                            int bucket = (int)(StableHash(key) % (uint)bucketCount);
                            // One JSON object per line, so the comparison pass can read the file
                            // line by line.
                            writers[bucket].WriteLine(JsonSerializer.Serialize(versioned, LineOptions));
                        }, token);
                    }
                }

                progress.SetCurrent(processed);
            }
            finally
            {
                // Writers are disposed even when distribution fails. Slots are null if a writer
                // could not be created, hence the null check.
                foreach (StreamWriter? writer in writers) writer?.Dispose();
            }

            // Compare one part at a time: at most its own keys are resident in memory.
            progress.SetPhase("Part 2 of 2: comparing parts...", bucketCount);

            // Counts the rows actually written, which WriteReports receives as the row count.
            long totalRows = 0;
            for (int bucket = 0; bucket < bucketCount; bucket++)
            {
                token.ThrowIfCancellationRequested();
                progress.SetItem($"Part {bucket + 1} of {bucketCount}");

                string path = Path.Combine(folder, $"bucket_{bucket:D4}.jsonl");
                // A new dictionary per part keeps only that part's keys in memory at once.
                var groups = new Dictionary<string, List<VEntry>>(StringComparer.Ordinal);
                foreach (string line in File.ReadLines(path))
                {
                    // Blank lines are skipped instead of being passed to the deserializer.
                    if (line.Length == 0) continue;
                    VEntry? e = JsonSerializer.Deserialize<VEntry>(line, LineOptions);
                    if (e is null) continue;

                    // The key only serves to group the entries; it is not kept afterwards.
                    if (!groups.TryGetValue(e.Key, out List<VEntry>? list))
                    {
                        list = new List<VEntry>(ctx.Locations.Count);
                        groups[e.Key] = list;
                    }
                    // The key is only needed for grouping; clearing it frees the string for the
                    // rest of the part's comparison.
                    e.Key = string.Empty;
                    list.Add(e);
                }

                // Rows are built exactly as in memory, so totals and folder accumulators grow
                // across all parts.
                var rows = new List<VersionRow>();
                foreach (List<VEntry> entries in groups.Values)
                {
                    VersionRow? row = ctx.BuildRow(entries);
                    if (row is not null) rows.Add(row);
                }
                // Drops the part's entries before its rows are sorted and written.
                groups.Clear();

                // Sorting each part keeps its rows ordered even when the global sort below is not
                // done.
                SortRows(rows);

                // Each part's rows keep a stable name so they can be merged/re-read without holding them all.
                using (var partial = new StreamWriter(Path.Combine(folder, $"rows_{bucket:D4}.jsonl"), false,
                                                      new UTF8Encoding(false), 64 * 1024))
                {
                    // Each row goes on its own line, so ReadRowsPerPart can stream it back.
                    foreach (VersionRow row in rows) partial.WriteLine(JsonSerializer.Serialize(row, LineOptions));
                }

                // totalRows counts the kept rows only, since suppressed identical rows never reach
                // the list.
                totalRows += rows.Count;
                // The bucket file is deleted as soon as its part is done, to free disk space. A
                // failed delete is ignored because the whole folder is removed in the finally
                // block.
                try { File.Delete(path); }
                catch { }
                // Progress here counts finished parts.
                progress.SetCurrent(bucket + 1);
            }

            // MaxRowsToSortInMemory defaults to 2,000,000. Above it, rows come out part after
            // part, each sorted only within its part, so the file order is no longer global.
            bool sortPerPart = totalRows > ctx.MaxRowsToSortInMemory;
            if (sortPerPart)
                AppLog.Warn("The result is larger than the memory limit; rows are sorted per part instead of globally.");

            // This reader is lazy: it opens the row files only while the rows are being
            // enumerated.
            IEnumerable<VersionRow> rowSource = ReadRowsPerPart();
            if (!sortPerPart)
            {
                // Materializing every row here is what the row limit above protects against.
                var all = rowSource.ToList();
                SortRows(all);
                rowSource = all;
            }

            // WriteReports enumerates the lazy reader inside this try block, so the row files
            // still exist; the finally block removes them only after the reports are written.
            return WriteReports(ctx, rowSource, totalRows, inParts: true, progress, token);

            // The local iterator captures folder and bucketCount and reads the parts in bucket
            // order.
            IEnumerable<VersionRow> ReadRowsPerPart()
            {
                for (int part = 0; part < bucketCount; part++)
                {
                    string rowsPath = Path.Combine(folder, $"rows_{part:D4}.jsonl");
                    // A row file that does not exist is passed over, and the remaining parts are
                    // still read.
                    if (!File.Exists(rowsPath)) continue;
                    foreach (string line in File.ReadLines(rowsPath))
                    {
                        if (line.Length == 0) continue;
                        VersionRow? row = JsonSerializer.Deserialize<VersionRow>(line, LineOptions);
                        if (row is not null) yield return row;
                    }
                }
            }
        }
        finally
        {
            // Removes the folder and everything left in it. A failure is only logged, so cleanup
            // problems never replace the comparison's own result or exception.
            try { Directory.Delete(folder, true); }
            catch (Exception ex) { AppLog.Warn($"Temporary folder {folder} could not be removed: {ex.Message}"); }
        }
    }

    private static void SortRows(List<VersionRow> rows) => rows.Sort(static (a, b) =>
    {
        // Sorts case-insensitively first; the ordinal comparison breaks ties, so "a.txt" and
        // "A.txt" always come out in the same order.
        int byName = StringComparer.OrdinalIgnoreCase.Compare(a.File, b.File);
        return byName != 0 ? byName : string.CompareOrdinal(a.File, b.File);
    });

    public static List<string> DescribeCriteria(VersionCompareOptions o)
    {
        // The same strings appear in the log, the JSON "criteria" array and the HTML overview.
        var list = new List<string>
        {
            o.MatchMode == VersionMatchMode.FileName ? "match on file name" : "match on relative path",
            o.UseChecksum ? "content: SHA256 when available, else size + date" : "content: size + date",
            $"time tolerance {o.TimeToleranceSeconds}s"
        };
        if (o.IgnoreOneHourShift) list.Add("ignore 1 hour time shift");
        // The condition matches the one in the Context constructor, so "detect moved files" is
        // listed only when moved detection actually runs.
        if (o.DetectMoved && o.UseChecksum && o.MatchMode == VersionMatchMode.RelativePath) list.Add("detect moved files");
        if (o.MinimumFileSize > 0) list.Add("minimum size " + CompareService.FormatBytes(o.MinimumFileSize));
        // A null pattern list makes the comparison false, so nothing is added.
        if (o.ExcludedPatterns?.Count > 0) list.Add("excluded: " + string.Join("; ", o.ExcludedPatterns));
        return list;
    }

    // ------------------------------------------------------------------ Export

    private static VersionCompareSummary WriteReports(Context ctx, IEnumerable<VersionRow> rows, long rowCount, bool inParts,
                                                      ProgressState progress, CancellationToken token)
    {
        string reportFile = ctx.OutputFile;
        string? dir = Path.GetDirectoryName(reportFile);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The other outputs sit beside the report: "out\r.json" gives "out\r.csv",
        // "out\r_folders.csv" and "out\r.html".
        string csvFile = Path.ChangeExtension(reportFile, ".csv");
        string foldersFile = Path.Combine(dir ?? string.Empty, Path.GetFileNameWithoutExtension(reportFile) + "_folders.csv");
        string html = Path.ChangeExtension(reportFile, ".html");

        VersionCompareOptions opt = ctx.Options;
        // A null reference means each row's reference copy is its newest copy.
        string? reference = ctx.Reference >= 0 ? ctx.Locations[ctx.Reference].Label : null;
        List<string> criteria = DescribeCriteria(opt);

        progress.SetPhase("Building folder structure...", 0);
        // BuildFolders reads the folder accumulators that BuildRow filled, so it must run after
        // every row has been built, which both run modes ensure before calling here.
        List<VersionFolder> folderTree = ctx.BuildFolders();
        AppLog.Info($"Folder structure: {folderTree.Count:N0} folder(s).");

        var htmlRows = new List<VersionRow>();

        progress.SetPhase("Writing report...", rowCount);

        // The report is written to a ".partial" file and moved into place at the end, so an
        // existing report of the same name is replaced only by a completed one.
        using (var stream = new FileStream(reportFile + ".partial", FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024))
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        using (StreamWriter? csvWriter = opt.AlsoWriteCsv
                   ? new StreamWriter(csvFile + ".partial", false, new UTF8Encoding(true)) : null)
        {
            json.WriteStartObject();
            json.WriteString("reportType", "versionCompare");
            // The generation time is written in UTC with an invariant format, independent of the
            // machine's culture.
            json.WriteString("generatedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            json.WriteString("matchMode", opt.MatchMode.ToString());
            // "reference" is always written, with an explicit null when the newest copy decides.
            if (reference is not null) json.WriteString("reference", reference);
            else json.WriteNull("reference");

            json.WriteStartArray("criteria");
            foreach (string c in criteria) json.WriteStringValue(c);
            json.WriteEndArray();

            json.WriteBoolean("processedInParts", inParts);

            json.WritePropertyName("locations");
            // The locations are serialized with their stats, which BuildRow has already completed
            // by now.
            JsonSerializer.Serialize(json, ctx.Locations, ReportOptions);

            json.WritePropertyName("totals");
            JsonSerializer.Serialize(json, ctx.Totals, ReportOptions);

            json.WriteNumber("entriesCompared", ctx.EntriesCompared);
            json.WriteNumber("entriesSkipped", ctx.EntriesSkipped);
            json.WriteNumber("entriesOutsideRoot", ctx.EntriesOutsideRoot);
            // Written as the inverse of IncludeIdentical, so a reader knows identical rows may be
            // absent from "rows" while still counted in "totals".
            json.WriteBoolean("identicalOmitted", !opt.IncludeIdentical);

            json.WriteStartArray("folders");
            foreach (VersionFolder f in folderTree) JsonSerializer.Serialize(json, f, ReportOptions);
            json.WriteEndArray();

            json.WriteStartArray("rows");

            // One pass over the rows feeds JSON, CSV and HTML together. rows may be a reader
            // over the part files, so it is enumerated only once.
            if (csvWriter is not null) WriteCsvHeader(csvWriter, ctx.Locations);

            long written = 0;
            foreach (VersionRow row in rows)
            {
                token.ThrowIfCancellationRequested();
                written++;

                JsonSerializer.Serialize(json, row, ReportOptions);
                // Flushing every 256 rows keeps the JSON writer's buffer small and lets progress
                // advance during long writes.
                if ((written & 255) == 0)
                {
                    json.Flush();
                    progress.SetCurrent(written);
                }

                // CSV rows follow the same order as the JSON rows.
                if (csvWriter is not null) WriteCsvRow(csvWriter, row);
                // The HTML overview receives at most the first HtmlMaxRows rows in output order;
                // TotalRows tells it how many exist in all.
                if (opt.AlsoWriteHtml && written <= HtmlMaxRows) htmlRows.Add(row);
            }

            // Reports the final count, because the masked updates can stop up to 255 rows short.
            progress.SetCurrent(written);

            json.WriteEndArray();
            json.WriteEndObject();
        }

        // Moving with overwrite replaces an older report only after the new one is complete.
        File.Move(reportFile + ".partial", reportFile, true);
        if (opt.AlsoWriteCsv)
        {
            File.Move(csvFile + ".partial", csvFile, true);
            // The folder CSV is written only together with the CSV and only when a tree exists; in
            // file-name mode no folders are accumulated, so the tree is empty.
            if (folderTree.Count > 0) WriteFoldersCsv(foldersFile, ctx.Locations, folderTree);
        }

        if (opt.AlsoWriteHtml)
        {
            progress.SetPhase("Writing HTML overview...", 0);
            // The HTML writer gets the same locations, totals and folder tree as the JSON, but
            // only the collected subset of rows.
            VersionHtmlWriter.Write(html, new VersionHtmlWriter.Input
            {
                Locations = ctx.Locations,
                Totals = ctx.Totals,
                Criteria = criteria,
                Reference = reference,
                IdenticalOmitted = !opt.IncludeIdentical,
                MatchMode = opt.MatchMode,
                ReportPath = reportFile,
                Folders = folderTree,
                Rows = htmlRows,
                TotalRows = rowCount
            });
        }

        // The totals cover every row, including identical rows that were left out of the output.
        VersionTotals t = ctx.Totals;
        AppLog.Info($"Version comparison complete: {t.Files:N0} files - identical {t.Identical:N0}, different versions {t.Differs:N0}, " +
                    $"conflicts {t.Conflict:N0}, missing somewhere {t.Missing:N0}, on one location only {t.OnlyOne:N0}. " +
                    $"Compared {ctx.EntriesCompared:N0} entries, skipped {ctx.EntriesSkipped:N0}, outside root {ctx.EntriesOutsideRoot:N0}. " +
                    $"Report: {reportFile}");
        // Writes one log line per location with its final counters.
        foreach (VersionLocation loc in ctx.Locations)
        {
            VersionLocationStats s = loc.Stats;
            AppLog.Info($"  {loc.Label}: present {s.Present:N0}, identical {s.Identical:N0}, newest/reference {s.Newest:N0}, newer {s.Newer:N0}, " +
                        $"older {s.Older:N0}, different {s.Different:N0}, missing {s.Missing:N0}, elsewhere {s.Elsewhere:N0}, only here {s.OnlyHere:N0}.");
        }

        // Each optional path is set only when that file was written, otherwise it is null.
        return new VersionCompareSummary
        {
            ReportPath = reportFile,
            CsvPath = opt.AlsoWriteCsv ? csvFile : null,
            FoldersCsvPath = opt.AlsoWriteCsv && folderTree.Count > 0 ? foldersFile : null,
            HtmlPath = opt.AlsoWriteHtml ? html : null,
            Folders = folderTree.Count,
            Totals = ctx.Totals,
            Locations = ctx.Locations,
            RowsWritten = rowCount,
            EntriesCompared = ctx.EntriesCompared,
            EntriesSkipped = ctx.EntriesSkipped,
            EntriesOutsideRoot = ctx.EntriesOutsideRoot
        };
    }

    /// <summary>How one location reads for a single folder, with the sentence shown on the card.</summary>
    public static (FolderCellState State, string Status, string Detail) FolderCell(VersionLocationStats s, long files)
    {
        // The checks run in priority order, and the first match wins. For example, Present 10,
        // Older 2, Missing 1 gives Older, not Incomplete, because Older is checked first.
        FolderCellState state = s.Present == 0 ? FolderCellState.Absent
                              : s.Different > 0 ? FolderCellState.Conflict
                              : s.Older > 0 ? FolderCellState.Older
                              : s.Missing + s.Elsewhere > 0 ? FolderCellState.Incomplete
                              : s.Newer > 0 ? FolderCellState.Newer
                              : s.Newest > 0 ? FolderCellState.Newest
                              : FolderCellState.Identical;

        // The status text follows only from the chosen state.
        string status = state switch
        {
            FolderCellState.Absent => "Folder missing",
            FolderCellState.Conflict => "Conflicts",
            FolderCellState.Older => "Older versions",
            FolderCellState.Incomplete => "Incomplete",
            FolderCellState.Newer => "Newer versions",
            FolderCellState.Newest => "Complete, newest",
            _ => "Identical"
        };

        // The detail always starts with present/total; with 12 files, Present 10, Older 2 and
        // Missing 1 give "10/12 · 2 older · 1 missing".
        var facts = new List<string> { $"{s.Present:N0}/{files:N0}" };
        if (s.Older > 0) facts.Add($"{s.Older:N0} older");
        if (s.Newer > 0) facts.Add($"{s.Newer:N0} newer");
        if (s.Different > 0) facts.Add($"{s.Different:N0} conflict");
        // Missing is left out for an absent folder, because the "0/N" fraction already says every
        // file is missing.
        if (s.Missing > 0 && state != FolderCellState.Absent) facts.Add($"{s.Missing:N0} missing");
        // Elsewhere counts are shown with the word "moved".
        if (s.Elsewhere > 0) facts.Add($"{s.Elsewhere:N0} moved");

        return (state, status, string.Join(" · ", facts));
    }

    private static void WriteFoldersCsv(string file, IReadOnlyList<VersionLocation> locations, List<VersionFolder> folders)
    {
        // Written to ".partial" and moved at the end, like the main report.
        using var writer = new StreamWriter(file + ".partial", false, new UTF8Encoding(true));

        var header = new List<string>
        {
            "Folder", "Depth", "Files", "Identical", "Different versions", "Conflicts", "Missing somewhere", "Only on one"
        };
        // Each location adds six columns, in the same order as the values appended per location
        // below.
        foreach (VersionLocation l in locations)
        {
            header.Add(l.Label + " - state");
            header.Add(l.Label + " - files");
            header.Add(l.Label + " - older");
            header.Add(l.Label + " - newer");
            header.Add(l.Label + " - conflict");
            header.Add(l.Label + " - missing");
        }
        // Header cells go through Csv because labels may contain semicolons or quotes.
        writer.WriteLine(string.Join(";", header.Select(static v => Csv(v))));

        foreach (VersionFolder f in folders)
        {
            var cell = new StringBuilder();
            // The root folder has an empty path and is written as "(root)"; the numbers need no
            // quoting.
            cell.Append(Csv(f.Path.Length == 0 ? "(root)" : f.Path)).Append(';').Append(f.Depth).Append(';')
                .Append(f.Files).Append(';').Append(f.Totals.Identical).Append(';').Append(f.Totals.Differs).Append(';')
                .Append(f.Totals.Conflict).Append(';').Append(f.Totals.Missing).Append(';').Append(f.Totals.OnlyOne);

            // f.Locations follows the order of the locations list, because each accumulator was
            // built from Locations.Select.
            for (int i = 0; i < f.Locations.Count; i++)
            {
                VersionLocationStats s = f.Locations[i];
                (_, string status, _) = FolderCell(s, f.Files);
                // The status is one of the fixed FolderCell texts and is not quoted. Missing and
                // Elsewhere together fill the single "missing" column.
                cell.Append(';').Append(status).Append(';').Append(s.Present).Append(';').Append(s.Older).Append(';')
                    .Append(s.Newer).Append(';').Append(s.Different).Append(';').Append(s.Missing + s.Elsewhere);
            }
            writer.WriteLine(cell.ToString());
        }

        // The writer is closed explicitly because "using var" would dispose it only at the end of
        // the method, after the File.Move that needs the file released.
        writer.Close();
        File.Move(file + ".partial", file, true);
    }

    /// <summary>Orders two paths folder by folder, so every file directly in a folder comes before the folders inside it.</summary>
    public static int ComparePaths(string a, string b)
    {
        // Both separators split, so "a/b" and "a\b" order the same way.
        string[] x = a.Split('\\', '/'), y = b.Split('\\', '/');
        // The empty path, which is the root folder, sorts before everything else.
        if (a.Length == 0) return b.Length == 0 ? 0 : -1;
        if (b.Length == 0) return 1;

        // Segments compare one by one and case-insensitively, so "docs\z" still comes before
        // "docs2\a", because "docs" < "docs2".
        for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            int compare = StringComparer.OrdinalIgnoreCase.Compare(x[i], y[i]);
            if (compare != 0) return compare;
        }
        // When one path is a prefix of the other, the shorter one comes first: "docs" sorts before
        // "docs\old".
        return x.Length.CompareTo(y.Length);
    }

    /// <summary>Writes the CSV for an in-memory result (used by tools that already hold the rows).</summary>
    public static void WriteCsv(string file, IReadOnlyList<VersionLocation> locations, IEnumerable<VersionRow> rows)
    {
        // Unlike the report path, this writes straight to the target file without a ".partial"
        // step.
        using var writer = new StreamWriter(file, false, new UTF8Encoding(true));
        WriteCsvHeader(writer, locations);
        foreach (VersionRow row in rows) WriteCsvRow(writer, row);
    }

    private static void WriteCsvHeader(TextWriter csv, IReadOnlyList<VersionLocation> locations)
    {
        // Every location's state, date and size come first; all the path columns follow at the
        // end.
        var header = new List<string> { "Status", "File" };
        foreach (VersionLocation l in locations)
        {
            header.Add(l.Label + " - state");
            header.Add(l.Label + " - last modified");
            header.Add(l.Label + " - size");
        }
        foreach (VersionLocation l in locations) header.Add(l.Label + " - path");
        csv.WriteLine(string.Join(";", header.Select(static v => Csv(v))));
    }

    private static void WriteCsvRow(TextWriter csv, VersionRow r)
    {
        var columns = new StringBuilder(256);
        // The row must list one copy per location in location order, as BuildRow produces, so each
        // value lines up with its header column.
        columns.Append(StatusText(r.Status)).Append(';').Append(Csv(r.File));

        foreach (VersionCopy c in r.Copies)
        {
            columns.Append(';').Append(StateText(c.State));
            // Dates include seconds here; an unknown or unparsable date gives an empty cell.
            columns.Append(';').Append(FormatDate(c.LastModified, seconds: true));
            // Sizes use the invariant culture, so no thousands separators appear; an unknown size
            // gives an empty cell.
            columns.Append(';').Append(c.Size?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }
        foreach (VersionCopy c in r.Copies) columns.Append(';').Append(Csv(c.Path));

        csv.WriteLine(columns.ToString());
    }

    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Only values containing a quote, semicolon or line break get quoted, with inner quotes
        // doubled: a"b;c becomes "a""b;c".
        return value.IndexOfAny(['"', ';', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // ------------------------------------------------------------------ Reports

    /// <summary>Reads a saved version report back so it can be browsed, filtered and searched.</summary>
    public static Task<VersionReport> LoadReportAsync(string path, CancellationToken token)
        => Task.Run(() =>
        {
            // The size is logged in whole megabytes, and integer division rounds it down.
            AppLog.Info($"Loading version report {path} ({new FileInfo(path).Length / 1024 / 1024:N0} MB).");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                                              FileOptions.SequentialScan);
            // Property names match case-insensitively. A null result, for example from a JSON
            // "null" document, becomes an InvalidDataException.
            var report = JsonSerializer.Deserialize<VersionReport>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new InvalidDataException("The file is not a version report.");

            // Files that are valid JSON but carry another reportType are rejected with a message
            // naming the feature that makes version reports.
            if (!string.Equals(report.ReportType, "versionCompare", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The file is not a version report (made with 'Compare versions').");

            // Missing arrays become empty lists, so callers can iterate without null checks.
            report.Rows ??= [];
            report.Locations ??= [];
            // FilePath records where the report came from; it is not part of the JSON.
            report.FilePath = path;

            AppLog.Info($"Version report loaded: {report.Rows.Count:N0} rows, {report.Locations.Count} locations.");
            return report;
        }, token);

    /// <summary>Locale-independent, readable state name (never changes with UI language).</summary>
    public static string StateText(CopyState s) => s switch
    {
        CopyState.Missing => "Missing",
        CopyState.Elsewhere => "Elsewhere",
        CopyState.Identical => "Identical",
        CopyState.Newest => "Newest",
        CopyState.Reference => "Reference",
        CopyState.Newer => "Newer",
        CopyState.Older => "Older",
        CopyState.Different => "Conflict",
        _ => s.ToString()
    };

    /// <summary>Locale-independent, readable status name (never changes with UI language).</summary>
    public static string StatusText(VersionRowStatus s) => s switch
    {
        VersionRowStatus.Identical => "Identical",
        VersionRowStatus.Missing => "Missing somewhere",
        VersionRowStatus.OnlyOne => "Only on one",
        VersionRowStatus.Differs => "Different versions",
        VersionRowStatus.Conflict => "Conflict",
        _ => s.ToString()
    };

    // ------------------------------------------------------------------ Helpers

    // A date that cannot be parsed reads as 0 (unknown), so it loses its ordering instead of failing the whole report.
    public static long ParseTicks(string? iso)
        => string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime utc) ? 0 : utc.Ticks;

    public static string FormatDate(string? iso, bool seconds = false)
    {
        // A date that is empty or cannot be parsed comes back as an empty string instead of an
        // error.
        long ticks = ParseTicks(iso);
        if (ticks == 0) return string.Empty;
        // The UTC instant is shown in the machine's local time, to the minute by default or to the
        // second when seconds is set.
        return new DateTime(ticks, DateTimeKind.Utc).ToLocalTime()
            .ToString(seconds ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Path below a root (falls back to the path below its drive), for display and columns.</summary>
    public static string RelativeTo(string path, string root)
    {
        // Surrounding spaces and trailing separators are removed, so "C:\Data\" and "C:\Data" act
        // alike.
        root = (root ?? string.Empty).Trim().TrimEnd('\\', '/');
        // A separator must follow the root, so root "C:\Data" matches "C:\Data\x.txt" but not
        // "C:\Data2\x.txt" or "C:\Data" itself.
        bool inside = root.Length > 0 && path.Length > root.Length && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                      && (path[root.Length] is '/' or '\\');
        // Outside the root, the prefix whose length VolumeInfo.GetDriveRoot returns is cut off
        // instead.
        string relative = inside ? path[(root.Length + 1)..] : path[VolumeInfo.GetDriveRoot(path).Length..];
        return relative.TrimStart('\\', '/');
    }

    public static string LastSegment(string path)
    {
        // A path without a separator is returned whole; a trailing separator gives an empty
        // string.
        int slash = path.LastIndexOfAny(['\\', '/']);
        return slash < 0 ? path : path[(slash + 1)..];
    }

    private static string ParentFolder(string path)
    {
        // "C:\a\b.txt" gives "C:\a". When there is no separator, or only one at index 0, the path
        // comes back unchanged.
        int slash = path.LastIndexOfAny(['\\', '/']);
        return slash <= 0 ? path : path[..slash];
    }

    public static string CommonFolder(string a, string b)
    {
        // An empty input on either side means there is no common folder.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return string.Empty;
        // Trailing separators are removed first, so "C:\a\" and "C:\a" compare as the same folder.
        a = a.TrimEnd('\\', '/'); b = b.TrimEnd('\\', '/');

        // lastSlash remembers the last position where both strings had a separator, which is the
        // most recent whole folder they share.
        int n = Math.Min(a.Length, b.Length), lastSlash = -1, i = 0;
        for (; i < n; i++)
        {
            // '/' and '\' count as the same character when both strings have a separator at that
            // position.
            bool sa = a[i] is '/' or '\\', sb = b[i] is '/' or '\\';
            if (sa && sb) { lastSlash = i; continue; }
            // Letters compare case-insensitively; the first real difference ends the scan.
            if (char.ToUpperInvariant(a[i]) != char.ToUpperInvariant(b[i]) && !(sa && sb)) break;
        }

        string result;
        // A full match of the shorter string counts only when the longer one continues with a
        // separator. "C:\ab" and "C:\abc" fail this, fall back to the shared "C:" and leave with
        // "C:\".
        if (i == n && (a.Length == b.Length || ((a.Length > n ? a[n] : b[n]) is '/' or '\\')))
            result = a[..n];
        else
            result = lastSlash < 0 ? string.Empty : a[..lastSlash];

        // A result that is just a drive letter becomes the drive root.
        if (result.Length == 2 && result[1] == ':') result += "\\";
        // Two rooted '/' paths that share no folder still share the root "/".
        if (result.Length == 0 && a.StartsWith('/') && b.StartsWith('/')) result = "/";
        return result;
    }

    /// <summary>
    /// Used only to choose a bucket. Equal keys always give equal hashes; a collision just puts
    /// different keys into the same part, where they are still grouped by their exact key.
    /// </summary>
    internal static uint StableHash(string text)
    {
        // FNV-1a, stable across languages/systems (string.GetHashCode is randomized per process in .NET).
        uint h = 2166136261;
        foreach (char c in text)
        {
            // Each UTF-16 character is mixed in as one value, so the result depends on the
            // characters and not on an encoding.
            h ^= c;
            h *= 16777619;
        }
        return h;
    }

    /// <summary>
    /// The 64-bit variant stores each checksum as a number in the per-location content sets and
    /// compares rows by that number instead of by checksum strings.
    /// </summary>
    private static ulong Fnv64(string text)
    {
        ulong h = 14695981039346656037;
        foreach (char c in text)
        {
            h ^= c;
            h *= 1099511628211;
        }
        return h;
    }

    // ------------------------------------------------------------------

    /// <summary>One versioned index entry as it travels through the temporary bucket files.</summary>
    internal sealed class VEntry
    {
        /// <summary>
        /// The key is set only in bounded mode, where it travels with the line to its bucket file
        /// and is cleared after grouping.
        /// </summary>
        [JsonPropertyName("k")] public string Key { get; set; } = string.Empty;
        /// <summary>
        /// Position of the owning location in the Locations list.
        /// </summary>
        [JsonPropertyName("l")] public int Loc { get; set; }
        [JsonPropertyName("p")] public string Path { get; set; } = string.Empty;
        [JsonPropertyName("s")] public long? Size { get; set; }
        /// <summary>
        /// Last-modified time as UTC ticks; 0 means unknown or unparsable.
        /// </summary>
        [JsonPropertyName("t")] public long Ticks { get; set; }
        /// <summary>
        /// The original date text is kept unchanged for the report and the CSV.
        /// </summary>
        [JsonPropertyName("m")] public string? Modified { get; set; }
        /// <summary>
        /// A trimmed, uppercased checksum, or null when checksums are off or the entry has none.
        /// </summary>
        [JsonPropertyName("h")] public string? Hash { get; set; }
    }

    /// <summary>Everything derived from the request once, shared by both passes.</summary>
    internal sealed class Context
    {
        public readonly List<VersionLocation> Locations;
        public readonly VersionCompareOptions Options;
        /// <summary>
        /// -1, or any value that is not a valid position, means each row picks its newest copy as
        /// reference.
        /// </summary>
        public readonly int Reference;
        public readonly string OutputFile;
        /// <summary>
        /// Filled by BuildRow for every row, including identical rows that are left out.
        /// </summary>
        public readonly VersionTotals Totals = new();

        /// <summary>
        /// Prepare updates these three counters; each entry lands in at most one of them.
        /// </summary>
        public long EntriesCompared, EntriesSkipped, EntriesOutsideRoot;
        /// <summary>
        /// Above this many rows, the bounded mode keeps each part's own sort instead of sorting all
        /// rows together.
        /// </summary>
        public int MaxRowsToSortInMemory = 2_000_000;

        /// <summary>
        /// The location roots, normalized the same way as in RelativeTo and indexed by location
        /// position.
        /// </summary>
        private readonly string[] _roots;
        /// <summary>
        /// Time tolerance in ticks; used both for picking the newest copy and for judging dates
        /// equal.
        /// </summary>
        private readonly long _tolerance;
        // Distinct contents of every location, for "moved" detection (one set of content hashes per location).
        private readonly HashSet<ulong>[]? _contentPerLocation;
        /// <summary>
        /// Each exclusion pattern, with a flag saying whether it is matched against the relative
        /// path or the file name.
        /// </summary>
        private readonly (string Pattern, bool IsPath)[] _patterns;

        /// <summary>
        /// Per-folder accumulators keyed by lowercased relative folder path; filled only in
        /// relative-path mode.
        /// </summary>
        private readonly Dictionary<string, FolderAcc> _folders = new(StringComparer.Ordinal);

        public Context(VersionCompareRequest r)
        {
            Locations = r.Locations;
            Options = r.Options;
            Reference = r.ReferenceLocation;
            OutputFile = r.OutputFile;

            // Trailing separators are removed, so the prefix test in Prepare can require the
            // separator right after the root.
            _roots = [.. Locations.Select(static l => (l.RootPath ?? string.Empty).Trim().TrimEnd('\\', '/'))];
            // A negative tolerance is treated as zero.
            _tolerance = TimeSpan.FromSeconds(Math.Max(0, Options.TimeToleranceSeconds)).Ticks;

            // Moved detection needs checksums and path matching, so the content sets exist only
            // when all three options are on.
            if (Options.DetectMoved && Options.UseChecksum && Options.MatchMode == VersionMatchMode.RelativePath)
                _contentPerLocation = [.. Locations.Select(static _ => new HashSet<ulong>())];

            // A pattern containing a backslash is matched against the relative path, otherwise
            // against the file name. Example: "*.tmp" matches names, while "cache\*" matches
            // paths. MatchesSimpleExpression reads '\' as an escape, so path patterns and paths are
            // matched with '/' as the separator.
            _patterns = [.. (Options.ExcludedPatterns ?? []).Where(static p => !string.IsNullOrWhiteSpace(p))
                                        .Select(static p => p.Trim().Replace('/', '\\'))
                                        .Select(static p => (p.Replace('\\', '/'), IsPath: p.Contains('\\')))];
        }

        /// <summary>Filters an entry, computes its comparison key and returns its versioned form (null when skipped).</summary>
        public VEntry? Prepare(FileMetaData f, int loc, out string key)
        {
            // The key is meaningful only when a VEntry is returned; callers never read it after a
            // null.
            key = null!;
            string path = f.Path ?? string.Empty;
            string root = _roots[loc];

            string relative;
            // With root "D:\Photos", "D:\Photos\a.jpg" becomes "a.jpg", while "D:\Photos" itself
            // and "D:\Photos2\b.jpg" count as outside the root. An empty root keeps everything
            // below the drive root.
            if (root.Length == 0)
                relative = path[VolumeInfo.GetDriveRoot(path).Length..];
            else if (path.Length > root.Length + 1 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                     && (path[root.Length] is '/' or '\\'))
                relative = path[(root.Length + 1)..];
            else
            {
                // Entries outside the root are counted separately from filtered ones and are not
                // compared.
                EntriesOutsideRoot++;
                return null;
            }
            // Separators are turned into backslashes, so paths written with '/' or '\' produce the
            // same key.
            relative = relative.TrimStart('\\', '/').Replace('/', '\\');
            // An entry that is the root itself has no relative path and is skipped.
            if (relative.Length == 0) { EntriesSkipped++; return null; }

            // The indexed name is preferred; the last path segment is used only when the name is
            // empty.
            string name = string.IsNullOrEmpty(f.Name) ? LastSegment(relative) : f.Name;

            // An entry with an unknown size is never excluded by the minimum size.
            if (Options.MinimumFileSize > 0 && f.Size.HasValue && f.Size.Value < Options.MinimumFileSize) { EntriesSkipped++; return null; }
            // The first matching pattern excludes the entry. Path patterns are tested against the
            // relative path with '/' separators, the same form the patterns were given in the
            // constructor.
            foreach ((string pattern, bool isPath) in _patterns)
                if (FileSystemName.MatchesSimpleExpression(pattern, isPath ? relative.Replace('\\', '/') : name, ignoreCase: true)) { EntriesSkipped++; return null; }

            // Keys are lowercased, so matching ignores case. In file-name mode, files with the
            // same name in different folders share one key.
            key = Options.MatchMode == VersionMatchMode.FileName ? name.ToLowerInvariant() : relative.ToLowerInvariant();
            string? hash = Options.UseChecksum && !string.IsNullOrWhiteSpace(f.Checksum) ? f.Checksum.Trim().ToUpperInvariant() : null;
            // Records this location's content for moved detection, even when the entry is later
            // compared under its own key.
            if (hash is not null) _contentPerLocation?[loc].Add(Fnv64(hash));
            // Counted only once the entry has passed every filter.
            EntriesCompared++;

            return new VEntry
            {
                Loc = loc,
                Path = path,
                Size = f.Size,
                Modified = f.LastModified,
                Ticks = ParseTicks(f.LastModified),
                Hash = hash
            };
        }

        /// <summary>Compares one key. Returns null when the row is suppressed (identical and identical not asked for).</summary>
        public VersionRow? BuildRow(List<VEntry> entries)
        {
            int n = Locations.Count;
            // Holds at most one chosen copy per location; othersAtLoc counts how many further
            // paths there were.
            var atLoc = new VEntry?[n];
            var othersAtLoc = new int[n];

            // An entry with the same path as the one already kept, for example listed again in
            // another part file, is ignored rather than counted as an extra copy.
            foreach (VEntry e in entries)
            {
                VEntry? existing = atLoc[e.Loc];
                if (existing is null) atLoc[e.Loc] = e;
                else if (!string.Equals(existing.Path, e.Path, StringComparison.OrdinalIgnoreCase))
                {
                    // One location holds the key under several paths: count the extra copies and keep the newest.
                    othersAtLoc[e.Loc]++;
                    // Of several paths at one location, the newer one is kept; on equal ticks the
                    // first one found stays.
                    if (e.Ticks > existing.Ticks) atLoc[e.Loc] = e;
                }
            }

            int reference = -1;
            // An explicit reference applies only to rows where that location has a copy; otherwise
            // the row falls back to its newest copy.
            bool haveReference = Reference >= 0 && Reference < n && atLoc[Reference] is not null;
            if (haveReference) reference = Reference;
            else
            {
                // A later location replaces the current pick only when it is newer by more than
                // the tolerance. With a 2-second tolerance, copies 1 second apart keep the lower
                // location, and unknown dates (0) never win against a known date.
                for (int i = 0; i < n; i++)
                    if (atLoc[i] is not null && (reference < 0 || atLoc[i]!.Ticks > atLoc[reference]!.Ticks + _tolerance))
                        reference = i;
            }

            // The entry list always holds at least one entry, so some location has a copy and
            // reference is always set here.
            VEntry? refEntry = atLoc[reference];

            var states = new CopyState[n];
            int exists = 0;
            bool anyDifferentContent = false;
            bool anyDatedDifference = false;

            for (int i = 0; i < n; i++)
            {
                VEntry? e = atLoc[i];
                // Locations without a copy start as Missing; moved detection below may turn them
                // into Elsewhere.
                if (e is null) { states[i] = CopyState.Missing; continue; }
                exists++;

                if (i == reference) continue;

                // Same content counts as identical whatever the dates say.
                if (SameContent(e, refEntry!))
                {
                    states[i] = CopyState.Identical;
                    continue;
                }

                // Different content with a newer or older date becomes Newer or Older. Equal
                // dates, dates within tolerance, or an unknown date become Different, which marks
                // the row as a conflict.
                int dateOrder = CompareDates(e, refEntry!);
                states[i] = dateOrder > 0 ? CopyState.Newer : dateOrder < 0 ? CopyState.Older : CopyState.Different;
                if (dateOrder == 0) anyDifferentContent = true; else anyDatedDifference = true;
            }

            // The reference reads as identical when every other copy matches it.
            states[reference] = anyDifferentContent || anyDatedDifference
                ? (haveReference ? CopyState.Reference : CopyState.Newest)
                : CopyState.Identical;

            // A copy whose content turned up under a different name somewhere else is flagged, not silently counted missing.
            if (_contentPerLocation is not null && exists < n)
            {
                // The distinct content hashes of the copies that exist in this row.
                var present = atLoc.Where(static e => e?.Hash is not null)
                                   .Select(static e => Fnv64(e!.Hash!)).Distinct().ToList();
                // A location missing this key but holding one of these contents under another key
                // is marked Elsewhere instead of Missing.
                if (present.Count > 0)
                    for (int i = 0; i < n; i++)
                        if (states[i] == CopyState.Missing && present.Any(_contentPerLocation[i].Contains))
                            states[i] = CopyState.Elsewhere;
            }

            // The status follows a fixed priority: conflict, then dated difference, then identical
            // on every location, then present on only one location, then missing from some
            // location.
            VersionRowStatus status = anyDifferentContent ? VersionRowStatus.Conflict
                                    : anyDatedDifference ? VersionRowStatus.Differs
                                    : exists == n ? VersionRowStatus.Identical
                                    : exists == 1 ? VersionRowStatus.OnlyOne
                                    : VersionRowStatus.Missing;

            // The row's file name comes from the reference copy's path.
            string file = RelativeName(refEntry!);

            // Totals include rows that may be left out below, so the report totals cover every
            // key.
            Totals.Count(status);
            FolderAcc? folder = null;
            if (Options.MatchMode == VersionMatchMode.RelativePath)
            {
                // The folder is derived from the row's relative file name, so every row adds to
                // exactly one folder accumulator.
                folder = Folder(ParentOf(file));
                folder.Totals.Count(status);
            }

            // The reference copy's size is counted as bytes behind for locations where the file is
            // missing or older; an unknown size counts as 0.
            long refSize = refEntry!.Size ?? 0;
            for (int i = 0; i < n; i++)
            {
                bool hasCopy = atLoc[i] is not null;
                // OnlyHere is set only for the single location holding a copy of a row whose
                // status is OnlyOne.
                bool onlyHere = hasCopy && status == VersionRowStatus.OnlyOne;
                long ticks = atLoc[i]?.Ticks ?? 0;

                CountState(Locations[i].Stats, states[i], hasCopy, onlyHere, refSize, ticks);
                if (folder is not null) CountState(folder.Locations[i], states[i], hasCopy, onlyHere, refSize, ticks);
            }

            // Identical rows are dropped only after all counting is done.
            if (status == VersionRowStatus.Identical && !Options.IncludeIdentical) return null;

            var row = new VersionRow { Status = status, ReferenceLocation = reference, File = file };
            for (int i = 0; i < n; i++)
            {
                VEntry? e = atLoc[i];
                // Exactly one copy per location, in location order, so the copy at position i
                // always belongs to location i.
                row.Copies.Add(e is null
                    ? new VersionCopy { Location = i, State = states[i] }
                    : new VersionCopy
                    {
                        Location = i,
                        State = states[i],
                        Path = e.Path,
                        Size = e.Size,
                        LastModified = e.Modified,
                        Checksum = e.Hash,
                        OtherCopies = othersAtLoc[i]
                    });
            }
            return row;
        }

        private static void CountState(VersionLocationStats s, CopyState state, bool exists, bool onlyHere, long refSize, long ticks)
        {
            // LatestTicks keeps the newest date seen among this location's own copies.
            if (exists && ticks > s.LatestTicks) s.LatestTicks = ticks;
            switch (state)
            {
                // Missing and Older copies add the reference's size to BytesBehind; Elsewhere
                // copies do not.
                case CopyState.Missing: s.Missing++; s.BytesBehind += refSize; break;
                case CopyState.Elsewhere: s.Elsewhere++; break;
                case CopyState.Identical: s.Identical++; break;
                case CopyState.Newest:
                // Newest and Reference both count as the copy that others are compared against.
                case CopyState.Reference: s.Newest++; break;
                case CopyState.Newer: s.Newer++; break;
                case CopyState.Older: s.Older++; s.BytesBehind += refSize; break;
                case CopyState.Different: s.Different++; break;
            }
            // Present counts actual copies, whatever their state.
            if (exists) s.Present++;
            if (onlyHere) s.OnlyHere++;
        }

        private FolderAcc Folder(string path)
        {
            // Lookup ignores case, while the Path keeps the spelling of the first row that created
            // the folder.
            string key = path.ToLowerInvariant();
            if (!_folders.TryGetValue(key, out FolderAcc? folder))
            {
                folder = new FolderAcc
                {
                    Path = path,
                    Locations = [.. Locations.Select(static _ => new VersionLocationStats())]
                };
                _folders[key] = folder;
            }
            return folder;
        }

        private static string ParentOf(string relative)
        {
            // Relative paths already use only backslashes, so only '\' is searched; no separator
            // means the root.
            int i = relative.LastIndexOf('\\');
            return i < 0 ? string.Empty : relative[..i];
        }

        internal sealed class FolderAcc
        {
            public string Path = string.Empty;
            /// <summary>
            /// DirectFiles is filled in BuildFolders from the folder's own totals, before any
            /// rollup.
            /// </summary>
            public long DirectFiles;
            public VersionTotals Totals = new();
            public VersionLocationStats[] Locations = [];
        }

        /// <summary>Builds the folder tree: every folder that matters, independent of how deep its files sit.</summary>
        public List<VersionFolder> BuildFolders()
        {
            // In file-name mode no folders are accumulated, so the tree is empty.
            if (_folders.Count == 0) return [];

            // Saves each folder's own file count before child totals are rolled into it.
            foreach (FolderAcc f in _folders.Values) f.DirectFiles = f.Totals.Files;

            // Folders holding no files of their own still need a place in the tree.
            foreach (FolderAcc f in _folders.Values.ToList())
            {
                // The loop walks a ToList snapshot because Folder adds entries to _folders while
                // it runs.
                string path = f.Path;
                while (path.Length > 0)
                {
                    path = ParentOf(path);
                    if (_folders.ContainsKey(path.ToLowerInvariant())) break;
                    // Adds each missing ancestor up to the root. The climb stops at the first
                    // ancestor that already exists, because that ancestor's own chain is filled by
                    // its own pass; "a\b\c" alone adds "a\b", "a" and the root "".
                    Folder(path);
                }
            }

            // Depth counts the segments: the root is 0, "a" is 1 and "a\b" is 2.
            var flat = _folders.Values.Select(static a => new VersionFolder
            {
                Path = a.Path,
                Depth = a.Path.Length == 0 ? 0 : a.Path.Count(static c => c == '\\') + 1,
                DirectFiles = a.DirectFiles,
                Totals = a.Totals,
                Locations = [.. a.Locations]
            }).ToList();

            // Roll child folders into their parents, deepest first, so each folder counts everything inside it once.
            var byPath = flat.ToDictionary(static f => f.Path.ToLowerInvariant(), StringComparer.Ordinal);
            // Deepest folders are handled first, so a child already holds its descendants when it
            // is added to its parent: "a\b\c" goes into "a\b", then "a\b" into "a", then "a" into
            // the root.
            foreach (VersionFolder folder in flat.OrderByDescending(static f => f.Depth).ToList())
            {
                if (folder.Path.Length == 0) continue;
                // A parent always exists, because the ancestor pass above added every missing
                // level.
                VersionFolder parent = byPath[ParentOf(folder.Path).ToLowerInvariant()];
                parent.Totals.Add(folder.Totals);
                // Stats are added location by location; both lists follow the order of the
                // locations.
                for (int i = 0; i < parent.Locations.Count; i++) parent.Locations[i].Add(folder.Locations[i]);
            }

            // Files counts everything inside the folder, subfolders included (DirectFiles keeps only its own).
            foreach (VersionFolder f in flat)
            {
                // Files is taken after the rollup, so it includes every subfolder.
                f.Files = f.Totals.Files;
            }

            // ComparePaths puts the root first and each folder before the folders inside it.
            flat.Sort(static (a, b) => ComparePaths(a.Path, b.Path));
            return flat;
        }

        private string RelativeName(VEntry e)
        {
            string root = _roots[e.Loc];
            // This mirrors the path handling in Prepare. The entry passed Prepare, so it lies
            // below its root and the cut after the root and its separator is valid.
            string relative = root.Length == 0
                ? e.Path[VolumeInfo.GetDriveRoot(e.Path).Length..]
                : e.Path.Length > root.Length ? e.Path[(root.Length + 1)..] : e.Path;
            relative = relative.TrimStart('\\', '/').Replace('/', '\\');

            // In file-name mode only the name is shown, matching how rows were keyed.
            return Options.MatchMode == VersionMatchMode.FileName ? LastSegment(relative) : relative;
        }

        private bool SameContent(VEntry a, VEntry b)
        {
            // When both copies have checksums, the checksums alone decide. They were trimmed and
            // uppercased in Prepare, so a case difference in the index does not count.
            if (a.Hash is not null && b.Hash is not null) return a.Hash == b.Hash;
            // Two known sizes that differ mean different content.
            if (a.Size is not null && b.Size is not null && a.Size != b.Size) return false;
            // With no checksums and no conflicting size, the dates decide; an unknown date on
            // either side counts as the same content.
            return a.Ticks == 0 || b.Ticks == 0 || DatesEqual(a.Ticks, b.Ticks);
        }

        /// <summary>-1 when <paramref name="a"/> is older, 1 when newer, 0 when a date is unknown or they differ only by the allowed tolerance.</summary>
        private int CompareDates(VEntry a, VEntry b)
        {
            // Unknown dates or dates within tolerance give 0, which BuildRow reads as a conflict
            // when the content differs.
            if (a.Ticks == 0 || b.Ticks == 0 || DatesEqual(a.Ticks, b.Ticks)) return 0;
            return a.Ticks.CompareTo(b.Ticks);
        }

        private bool DatesEqual(long a, long b)
        {
            // With a 2-second tolerance and IgnoreOneHourShift on, a gap of one hour and one
            // second still counts as equal, since it is within 2 seconds of an hour.
            long gap = Math.Abs(a - b);
            if (gap <= _tolerance) return true;
            // When asked for, a shift of exactly one hour (daylight saving) also counts as equal.
            return Options.IgnoreOneHourShift && Math.Abs(gap - TimeSpan.TicksPerHour) <= _tolerance;
        }
    }
}
