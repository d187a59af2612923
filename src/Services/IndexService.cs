/*
 * Walks a folder tree depth-first and streams one JSON metadata entry per file into a single index
 * file, or into numbered part files for split runs. CountFilesAsync does a separate counting pass
 * that supplies the progress total. CreateJob seeds a job whose frontier holds only the root, and
 * RunAsync runs Run, which pops directories from PendingDirectories, sorts each directory's files
 * by name and writes entries through IndexPartWriter. Each part is written under a ".partial" name
 * and moved into place on completion, after which the job's CompletedParts, NextPartNumber and
 * FilesIndexed are updated. The count and the index pass share the same filters for hidden or
 * system attributes, excluded names and reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Recursively indexes a folder tree into a JSON index file.
///
/// Memory discipline: entries are serialized straight to a buffered output
/// file as they are produced instead of being held in memory.
///
/// Resume model: a "frontier" of directories not yet walked. A part closes at
/// any file boundary. A directory that gets paused *inside* is re-walked on
/// resume; its files are sorted by name and those up to the stored name are
/// skipped.
/// </summary>
public class IndexService
{
    /// <summary>
    /// Used by IndexPartWriter.Write for every entry it serializes.
    /// </summary>
    private static readonly JsonSerializerOptions EntryOptions = new() { WriteIndented = false };
    /// <summary>
    /// Sorting and the resume-name check both use this ordinal, case-insensitive comparer, so both
    /// agree on which files come before the stored name.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Counting pass only: it passes logErrors false so unreadable folders are not warned about
    /// twice, and its stack order need not be alphabetical because only the total matters.
    /// </summary>
    public Task<long> CountFilesAsync(string rootPath, IndexOptions options,
        ProgressState progress, CancellationToken token) =>
        Task.Run(() =>
        {
            progress.SetPhase("Counting files...", 0);
            long files = 0, folders = 0;
            var stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(rootPath));
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var dir = stack.Pop();
                folders++;
                progress.SetItem(dir.FullName);

                foreach (var file in SafeEnumerateFiles(dir, options, false))
                {
                    if (!IsFileExcluded(file, options))
                        files++;
                    // True whenever the count is a multiple of 4096, including 0, so progress and
                    // cancellation are checked about every 4096 counted files instead of on every
                    // file.
                    if ((files & 0xFFF) == 0)
                    {
                        progress.SetCurrent(files);
                        token.ThrowIfCancellationRequested();
                    }
                }
                // Reports the exact count once the directory is done, so the total between the
                // 4096-file updates is not lost.
                progress.SetCurrent(files);

                foreach (var sub in GetSubDirectories(dir, options, false))
                    stack.Push(sub);
            }
            AppLog.Info($"Counted {files:N0} files in {folders:N0} folders under {rootPath}.");
            return files;
        }, token);

    /// <summary>
    /// The new job starts with the root as its only pending directory and no current directory, so
    /// the first Run expands the root.
    /// </summary>
    public static IndexJobState CreateJob(string rootPath, string diskName, string outputFolder,
        IndexOptions options, long totalFiles, int maxFilesPerPart) =>
        new()
        {
            RootPath = rootPath,
            DiskName = diskName,
            VolumeId = VolumeInfo.GetVolumeId(rootPath),
            OutputFolder = outputFolder,
            Options = options,
            TotalFilesEstimate = totalFiles,
            MaxFilesPerPart = maxFilesPerPart,
            PendingDirectories = new List<string> { rootPath },
        };

    public Task<IndexRunResult> RunAsync(IndexJobState job, bool split, bool pauseAfterEachPart,
        ProgressState progress, CancellationToken token) =>
        Task.Run(() => Run(job, split, pauseAfterEachPart, progress, token));

    private IndexRunResult Run(IndexJobState job, bool split, bool pauseAfterEachPart,
        ProgressState progress, CancellationToken token)
    {
        var result = new IndexRunResult();
        var options = job.Options;
        // Split runs get at least one file per part even if MaxFilesPerPart is 0 or negative; an
        // unsplit run uses int.MaxValue, so its only part is never closed early.
        int limit = split ? Math.Max(1, job.MaxFilesPerPart) : int.MaxValue;
        string safeName = AppPaths.SafeFileName(job.DiskName);
        Directory.CreateDirectory(job.OutputFolder);

        progress.SetPhase(split ? $"Indexing (part {job.NextPartNumber})..." : "Indexing...",
            job.TotalFilesEstimate);
        progress.SetCurrent(job.FilesIndexed);
        // Only split jobs are saved to JobStore; an unsplit run leaves no job file and cannot be
        // resumed.
        if (split)
            JobStore.Save(job); // record the Indexing state

        IndexPartWriter? part = null;
        int filesInPart = 0;
        // Starts from the stored count, so a resumed job continues its numbering and progress
        // instead of restarting at zero.
        long indexed = job.FilesIndexed;

        // Split runs write numbered parts; an unsplit run writes a single file.
        string PartPath(int number) => split
            ? Path.Combine(job.OutputFolder, $"{safeName}_part{number:D3}.json")
            : Path.Combine(job.OutputFolder, safeName + ".json");

        // The part number is passed only for split runs, so only numbered parts get a "part" field
        // in their header.
        IndexPartWriter OpenPart()
        {
            var writer = new IndexPartWriter(PartPath(job.NextPartNumber), job,
                split ? job.NextPartNumber : null);
            AppLog.Info("Writing index file " + writer.FinalPath);
            return writer;
        }

        // The file is renamed into place before it is recorded as completed. FilesIndexed is
        // updated here (and on completion), so the saved count always matches the completed parts.
        void ClosePart()
        {
            if (part is null) return;
            part.Complete();
            result.OutputFiles.Add(part.FinalPath);
            job.CompletedParts.Add(part.FinalPath);
            AppLog.Info($"Index file completed: {part.FinalPath} ({part.Count:N0} files).");
            part = null;
            filesInPart = 0;
            // Incremented after the finished path has been recorded, so the next OpenPart gets a
            // new file name.
            job.NextPartNumber++;
            job.FilesIndexed = indexed;
        }

        // A failed part-finish/job-save must not end the job: the worst
        // consequence is resuming from the previous checkpoint (a few
        // re-indexed folders), far better than losing a multi-hour job.
        void Checkpoint()
        {
            try
            {
                // A part that holds entries is finished as a normal part; an empty one is deleted,
                // so a file with no entries is never added to CompletedParts.
                if (part is not null && part.Count > 0)
                    ClosePart();
                else
                {
                    part?.Abort();
                    part = null;
                }
                JobStore.Save(job);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the job progress; it will resume from the last completed part.", ex);
                part?.Abort();
                part = null;
            }
        }

        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();

                string dirPath;
                string? resumeAfter;
                // A non-null CurrentDirectory means a directory was stopped partway through; its
                // subfolders were already pushed when it was first expanded, so only its files are
                // walked again.
                if (job.CurrentDirectory is not null)
                {
                    dirPath = job.CurrentDirectory;
                    resumeAfter = job.CurrentDirectoryResumeAfter;
                }
                else
                {
                    if (job.PendingDirectories.Count == 0) break;
                    dirPath = job.PendingDirectories[^1];
                    // Expand the deepest-left directory first; children pushed
                    // in reverse order so traversal stays alphabetical.
                    var children = GetSubDirectories(new DirectoryInfo(dirPath), options, true)
                        .Select(d => d.FullName).Reverse().ToList();
                    // The parent is removed before its children are appended. For example, with
                    // children A and B the list ends [..., B, A], and A is taken next from the
                    // end.
                    job.PendingDirectories.RemoveAt(job.PendingDirectories.Count - 1);
                    job.PendingDirectories.AddRange(children);
                    // Marked as current before any file is written, so a checkpoint taken inside
                    // this folder resumes it instead of skipping it.
                    job.CurrentDirectory = dirPath;
                    job.CurrentDirectoryResumeAfter = null;
                    resumeAfter = null;
                }

                // The listing is materialized and sorted so the file order is the same on every
                // run, which the name-based resume skip depends on.
                var files = SafeEnumerateFiles(new DirectoryInfo(dirPath), options, true).ToList();
                files.Sort((a, b) => NameComparer.Compare(a.Name, b.Name));
                foreach (var file in files)
                {
                    // Skips every name up to and including the stored one. With resumeAfter
                    // "b.txt" and files a.txt, b.txt, c.txt, work restarts at c.txt.
                    if (resumeAfter is not null && NameComparer.Compare(file.Name, resumeAfter) <= 0)
                        continue;

                    token.ThrowIfCancellationRequested();

                    if (IsFileExcluded(file, options))
                    {
                        // Excluded files still move the resume marker forward, so they are not
                        // checked again after a resume.
                        job.CurrentDirectoryResumeAfter = file.Name;
                        continue; // skipped files cost no budget
                    }

                    // A full part is closed only when another file is about to be written, so no
                    // empty part is ever produced. With a limit of 2, the third file closes part 1
                    // and opens part 2.
                    if (part is not null && filesInPart >= limit)
                    {
                        ClosePart();
                        // The save happens while the resume marker still names the previous file,
                        // so a resume from this checkpoint starts with the current file, which is
                        // in no completed part.
                        JobStore.Save(job);
                        if (pauseAfterEachPart)
                        {
                            AppLog.Info("Part completed, job " + job.Id + " paused as requested.");
                            result.Outcome = RunOutcome.Paused;
                            result.FilesIndexed = indexed;
                            return result;
                        }
                        progress.SetPhase($"Indexing (part {job.NextPartNumber})...", job.TotalFilesEstimate);
                        progress.SetCurrent(indexed);
                    }
                    // Opened lazily, so a run that finds no files until the end creates no part
                    // here.
                    part ??= OpenPart();

                    progress.SetItem(file.FullName);
                    var entry = CreateEntry(file, options, token);
                    // A null entry means reading the metadata failed. The file is not counted, but
                    // the marker below still moves past it, so it is not retried on resume.
                    if (entry is not null)
                    {
                        part.Write(entry);
                        filesInPart++;
                        indexed++;
                        progress.SetCurrent(indexed);
                    }
                    job.CurrentDirectoryResumeAfter = file.Name;
                }

                // The directory is finished; clearing both fields lets the next loop take a new
                // directory from the frontier.
                job.CurrentDirectory = null;
                job.CurrentDirectoryResumeAfter = null;
            }

            // Always write at least one (possibly empty) index file.
            if (part is null && job.CompletedParts.Count == 0)
                part = OpenPart();
            // Finishes the last part; if it is still null, ClosePart returns without doing
            // anything.
            ClosePart();

            job.IsCompleted = true;
            job.FilesIndexed = indexed;
            // A finished split job no longer needs its state file, so its job folder is removed.
            if (split)
                JobStore.Delete(job.Id);
            AppLog.Info($"Indexing completed: {indexed:N0} files in {job.CompletedParts.Count} file(s). " +
                        $"Warnings so far: {AppLog.WarningCount:N0}.");
            result.Outcome = RunOutcome.Completed;
            result.FilesIndexed = indexed;
            // Replaces the list built in this run with all completed parts, so parts written
            // before a pause are included too.
            result.OutputFiles = job.CompletedParts.ToList();
            return result;
        }
        catch (OperationCanceledException)
        {
            // For a split run, cancelling becomes a pause: the current part is finished if it has
            // entries and the job is saved. An unsplit run deletes its partial file.
            if (split)
            {
                Checkpoint(); // keep the part in progress
                AppLog.Info($"Indexing paused by user. Job {job.Id}: {indexed:N0} files done, can be resumed.");
                result.Outcome = RunOutcome.Paused;
            }
            else
            {
                part?.Abort();
                AppLog.Info("Indexing canceled by user. No index file was written.");
                result.Outcome = RunOutcome.Cancelled;
            }
            result.FilesIndexed = indexed;
            return result;
        }
        catch (Exception ex)
        {
            // The error is logged and, for split runs, progress is checkpointed before the
            // exception is rethrown to the caller.
            AppLog.Error("Indexing failed.", ex);
            if (split)
                Checkpoint();
            else
                part?.Abort();
            throw;
        }
        finally
        {
            // Releases any part that is still open; after Complete or Abort, Dispose does nothing
            // because _done is set.
            part?.Dispose();
        }
    }

    /// <summary>
    /// Fills only the fields enabled in options, with dates in UTC round-trip format. It returns
    /// null if reading the metadata fails, and only cancellation is passed on to the caller.
    /// </summary>
    private static FileMetaData? CreateEntry(FileInfo file, IndexOptions options, CancellationToken token)
    {
        try
        {
            return new FileMetaData
            {
                Name = file.Name,
                Path = file.FullName,
                Size = options.IncludeSize ? file.Length : null,
                CreationDate = options.IncludeCreationDate ? file.CreationTimeUtc.ToString("o") : null,
                LastModified = options.IncludeLastModified ? file.LastWriteTimeUtc.ToString("o") : null,
                Attributes = options.IncludeAttributes ? file.Attributes.ToString() : null,
                Checksum = options.CalculateChecksum ? ComputeSha256(file.FullName, token) : null,
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Metadata errors (file removed/locked mid-scan): warn and skip
            // the file.
            AppLog.Warn("Skipped file " + file.FullName + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads the file in 1 MiB chunks and checks for cancellation after each read. It shares
    /// ReadWrite and Delete so files other programs have open can still be hashed. An I/O failure
    /// returns null, so the entry is still written without a checksum.
    /// </summary>
    private static string? ComputeSha256(string filePath, CancellationToken token)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1 << 20];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Checksum not available for " + filePath + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// C# does not allow a yield return inside a try block that has a catch, so only GetEnumerator
    /// and MoveNext are wrapped. Files already yielded before an error are kept.
    /// </summary>
    private static IEnumerable<FileInfo> SafeEnumerateFiles(DirectoryInfo dir, IndexOptions options, bool logErrors)
    {
        // IgnoreInaccessible is false so access errors surface here and can be logged. With
        // SkipHiddenAndSystemFiles, a file with either the Hidden or the System attribute is skipped.
        var enumOptions = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = options.SkipHiddenAndSystemFiles
                ? FileAttributes.Hidden | FileAttributes.System
                : 0,
        };
        IEnumerator<FileInfo> enumerator;
        try
        {
            enumerator = dir.EnumerateFiles("*", enumOptions).GetEnumerator();
        }
        catch (Exception ex)
        {
            if (logErrors)
                AppLog.Warn("Cannot read files in " + dir.FullName + ": " + ex.Message);
            // If the directory cannot be opened, it yields nothing.
            yield break;
        }

        using (enumerator)
        {
            while (true)
            {
                FileInfo current;
                try
                {
                    if (!enumerator.MoveNext()) break;
                    current = enumerator.Current;
                }
                catch (Exception ex)
                {
                    if (logErrors)
                        AppLog.Warn("Cannot read files in " + dir.FullName + ": " + ex.Message);
                    // An error partway through the listing ends this directory's enumeration; the
                    // remaining files are not retried.
                    break;
                }
                yield return current;
            }
        }
    }

    /// <summary>
    /// Returns the subfolders of dir, minus excluded names and, unless allowed, reparse points. If
    /// listing fails partway, the folders gathered so far are still returned, sorted.
    /// </summary>
    private static List<DirectoryInfo> GetSubDirectories(DirectoryInfo dir, IndexOptions options, bool logErrors)
    {
        var result = new List<DirectoryInfo>();
        try
        {
            var enumOptions = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = false,
                ReturnSpecialDirectories = false,
                AttributesToSkip = options.SkipHiddenAndSystemFiles
                    ? FileAttributes.Hidden | FileAttributes.System
                    : 0,
            };
            foreach (var sub in dir.EnumerateDirectories("*", enumOptions))
            {
                // Folder names match only as a whole name, ignoring case; they are not wildcard
                // patterns.
                if (options.ExcludedFolderNames.Any(x =>
                        sub.Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                {
                    if (logErrors)
                        AppLog.Debug("Excluded folder skipped: " + sub.FullName);
                    continue;
                }
                // Junction / symlink loop protection: a reparse point that is
                // a directory is not traversed unless explicitly allowed.
                if (!options.FollowReparsePoints && sub.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    if (logErrors)
                        AppLog.Info("Junction/symbolic link skipped: " + sub.FullName);
                    continue;
                }
                result.Add(sub);
            }
        }
        catch (Exception ex)
        {
            if (logErrors)
                AppLog.Warn("Cannot read sub-folders of " + dir.FullName + ": " + ex.Message);
        }
        // Sorted with the same ordinal, case-insensitive rule as files, so the walk order stays
        // the same across resumes.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>
    /// Shell-style wildcard exclusion (*, ?) with backslash escaping, tested
    /// against the file name only, case-insensitively.
    /// </summary>
    private static bool IsFileExcluded(FileInfo file, IndexOptions options)
    {
        foreach (var raw in options.ExcludedFilePatterns)
        {
            // Blank patterns are ignored, and the rest are trimmed so " *.tmp" still matches.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var pattern = raw.Trim();
            if (FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), file.Name.AsSpan(), ignoreCase: true))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Streams each metadata entry straight into a part file as a JSON
    /// object, so memory stays flat regardless of file count.
    /// </summary>
    private sealed class IndexPartWriter : IDisposable
    {
        /// <summary>
        /// Owned by the writer and released by Complete or Dispose, whichever runs first.
        /// </summary>
        private readonly FileStream _stream;
        private readonly Utf8JsonWriter _writer;
        private readonly string _tempPath;
        private bool _done;

        public string FinalPath { get; }
        public int Count { get; private set; }

        /// <summary>
        /// Creates the temporary file and writes the header fields at once, leaving the "files"
        /// array open for Write.
        /// </summary>
        public IndexPartWriter(string finalPath, IndexJobState job, int? partNumber)
        {
            FinalPath = finalPath;
            // Entries go to this temporary path; FinalPath only ever appears through the move in
            // Complete.
            _tempPath = finalPath + ".partial";
            // FileShare.Read lets other readers open the partial file while it is being written.
            _stream = new FileStream(_tempPath, FileMode.Create, FileAccess.Write,
                FileShare.Read, 65536);
            _writer = new Utf8JsonWriter(_stream, new JsonWriterOptions { Indented = true });
            _writer.WriteStartObject();
            _writer.WriteString("diskName", job.DiskName);
            _writer.WriteString("created", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            _writer.WriteString("rootPath", job.RootPath);
            if (!string.IsNullOrEmpty(job.VolumeId))
                _writer.WriteString("volumeId", job.VolumeId);
            if (partNumber is int pn)
                _writer.WriteNumber("part", pn);
            _writer.WriteStartArray("files");
        }

        public void Write(FileMetaData entry)
        {
            JsonSerializer.Serialize(_writer, entry, EntryOptions);
            Count++;
            // Flushes the JSON writer every 1024 entries so its buffered output does not keep
            // growing.
            if ((Count & 1023) == 0)
                _writer.Flush();
        }

        /// <summary>
        /// Closes the array and object, flushes to disk and releases both handles before the move,
        /// so FinalPath receives a whole document. With overwrite set, a same-named file from an
        /// earlier attempt is replaced.
        /// </summary>
        public void Complete()
        {
            _writer.WriteEndArray();
            _writer.WriteEndObject();
            _writer.Flush();
            _stream.Flush(flushToDisk: true);
            _writer.Dispose();
            _stream.Dispose();
            File.Move(_tempPath, FinalPath, overwrite: true);
            // Set so the Dispose that follows in Run's finally block does nothing.
            _done = true;
        }

        /// <summary>Discards the in-progress part (cancel before completion).</summary>
        public void Abort()
        {
            // Releases the handles before deleting, since an open stream would block the delete; a
            // failed delete is ignored.
            Dispose();
            try { File.Delete(_tempPath); } catch { /* best effort */ }
        }

        public void Dispose()
        {
            // Guarded by _done, so repeated calls, or a call after Complete, do nothing.
            if (_done) return;
            _done = true;
            try { _writer.Dispose(); } catch { }
            try { _stream.Dispose(); } catch { }
        }
    }
}
