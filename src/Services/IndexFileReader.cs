using System.Buffers;
using System.Text.Json;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Reads an index file.
///
/// Only the small header is materialized; the "files" array is streamed one element at a time and handed
/// to the caller, so memory use does not grow with the number of indexed files. Comments and trailing
/// commas in the file are accepted by the reader.
/// </summary>
public static class IndexFileReader
{
    /// <summary>
    /// This is the starting size only; it doubles whenever one file record does not fit.
    /// </summary>
    private const int InitialBufferSize = 1024 * 1024;

    /// <summary>
    /// Streams the index at <paramref name="path"/>. <paramref name="onFile"/> receives every file record in
    /// file order; the returned header also carries the total entry count.
    /// </summary>
    public static IndexHeader Read(string path, Action<FileMetaData>? onFile, CancellationToken token)
    {
        var header = new IndexHeader();
        // Attribute strings cycle over a handful of distinct values; interning them keeps the per-file
        // dictionary entries cheap when a disk has hundreds of thousands of files.
        var internedAttrs = new Dictionary<string, string>(StringComparer.Ordinal);

        // Data is read front to back once, so sequential-scan caching fits the access pattern.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);

        byte[] buffer = ArrayPool<byte>.Shared.Rent(InitialBufferSize);
        try
        {
            int filled = 0;     // number of meaningful bytes at the start of the buffer
            bool eof = false;   // true once the file is exhausted

            bool firstRead = true;
            // The reader takes its options from this state, and the state carries the parse
            // position across buffer refills, so the options are set only here.
            var state = new JsonReaderState(new JsonReaderOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 64,
            });
            // Holds the last top-level property name, so a following string or array can be
            // matched to it. Nested names never overwrite it.
            string? property = null;
            bool inFiles = false;
            long total = 0;

            while (true)
            {
                token.ThrowIfCancellationRequested();

                // Top up the buffer: every read request gets as many complete tokens as possible.
                while (!eof && filled < buffer.Length)
                {
                    int n = stream.Read(buffer, filled, buffer.Length - filled);
                    if (n == 0) { eof = true; break; }
                    filled += n;
                }

                // A UTF-8 BOM is skipped once, at the first read; once the buffer has been compacted its
                // start is no longer the start of the file.
                int offset = 0;
                if (firstRead)
                {
                    firstRead = false;
                    if (filled >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF) offset = 3;
                }

                // isFinalBlock is true only after end of file. Before that, a token cut off at the
                // buffer end is left for the next pass instead of failing.
                var reader = new Utf8JsonReader(buffer.AsSpan(offset, filled - offset), isFinalBlock: eof, state);
                long consumed = 0;        // bytes consumed in this pass, counted from offset
                JsonReaderState recordedState = state;

                while (true)
                {
                    // Remember the last complete token before asking for the next one.
                    long before = reader.BytesConsumed;
                    JsonReaderState beforeState = reader.CurrentState;
                    if (!reader.Read())
                    {
                        consumed = reader.BytesConsumed;
                        recordedState = reader.CurrentState;
                        break;
                    }

                    // Stream the array contents one element at a time instead of materializing it.
                    if (inFiles && reader.TokenType == JsonTokenType.StartObject && reader.CurrentDepth == 2)
                    {
                        // If the record is not complete in the buffer yet, wait for more data and revisit it;
                        // the check runs on a copy, so nothing of it has been consumed or deserialized yet.
                        var probe = reader;
                        // Rewinding to the state before StartObject makes the next pass read this
                        // record again from its start.
                        if (!probe.TrySkip()) { consumed = before; recordedState = beforeState; break; }

                        if (onFile == null)
                        {
                            // This cannot fail: the probe has already skipped the same record in
                            // the same buffer.
                            reader.TrySkip();
                        }
                        else
                        {
                            // Reading from the reader moves it past the record's EndObject, so the
                            // loop continues after the object.
                            var entry = JsonSerializer.Deserialize<FileMetaData>(ref reader);
                            if (entry != null)
                            {
                                if (entry.Attributes != null)
                                {
                                    // The first occurrence of a value becomes the shared instance;
                                    // later equal strings are replaced by it.
                                    if (!internedAttrs.TryGetValue(entry.Attributes, out string? canon)) internedAttrs[entry.Attributes] = entry.Attributes;
                                    else entry.Attributes = canon;
                                }
                                onFile(entry);
                            }
                        }
                        // Records that are skipped, or that deserialize to null, still count
                        // toward Entries.
                        total++;
                        // Checks for cancellation every 1024 records (at totals 1024, 2048, ...),
                        // not on every record.
                        if ((total & 1023) == 0) token.ThrowIfCancellationRequested();
                        continue;
                    }

                    switch (reader.TokenType)
                    {
                        case JsonTokenType.PropertyName:
                            if (reader.CurrentDepth == 1) property = reader.GetString();
                            break;

                        case JsonTokenType.String:
                            if (reader.CurrentDepth == 1)
                            {
                                if (string.Equals(property, "diskName", StringComparison.OrdinalIgnoreCase)) header.DiskName = reader.GetString() ?? string.Empty;
                                else if (string.Equals(property, "created", StringComparison.OrdinalIgnoreCase)) header.Created = reader.GetString() ?? string.Empty;
                                else if (string.Equals(property, "rootPath", StringComparison.OrdinalIgnoreCase)) header.RootPath = reader.GetString();
                                else if (string.Equals(property, "volumeId", StringComparison.OrdinalIgnoreCase)) header.VolumeId = reader.GetString();
                            }
                            break;

                        case JsonTokenType.StartArray:
                            if (reader.CurrentDepth == 1 && string.Equals(property, "files", StringComparison.OrdinalIgnoreCase)) inFiles = true;
                            break;

                        case JsonTokenType.EndArray:
                            if (reader.CurrentDepth == 1) inFiles = false;
                            break;
                    }
                }

                // The saved state matches the last consumed byte, so parsing resumes exactly at
                // the kept tail.
                state = recordedState;

                if (eof) break;

                // Slide the unconsumed tail (an incomplete file record) to the front and read more.
                int keep = (int)(filled - offset - consumed);
                Buffer.BlockCopy(buffer, offset + (int)consumed, buffer, 0, keep);
                filled = keep;

                // A single file record larger than the buffer - grow it and go back for the rest.
                if (filled == buffer.Length)
                {
                    // Rent may return a larger array than requested; the loop fills whatever
                    // length it gets.
                    byte[] bigger = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                    Buffer.BlockCopy(buffer, 0, bigger, 0, filled);
                    ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
                    buffer = bigger;
                }
            }

            header.Entries = total;
            return header;
        }
        finally
        {
            // This returns the current buffer, which may be the grown one; the smaller one was
            // already returned when it was replaced.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
        }
    }
}
