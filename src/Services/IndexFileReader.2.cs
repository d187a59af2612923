using System.Buffers;
using System.Text.Json;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Streaming parser for DiskToolkit index files.
///
/// Uses System.Text.Json's Utf8JsonReader / JsonSerializer to read a JSON index
/// directly from disk without building the document in memory.
///
/// File layout: { diskName, created, rootPath, volumeId,
///                files: [ { n, k, s, m, a, c, l?, cs? }, ... ] }
/// </summary>
public static class IndexFileReader
{
    // Read in large chunks: a 1 MB buffer needs far fewer refills than a small one,
    // which dominates the cost on multi-GB index files.
    private const int InitialBufferSize = 1 << 20;

    /// <summary>
    /// Reads the index at <paramref name="path"/>, invoking <paramref name="onFile"/>
    /// for each entry as it is parsed. Returns the header (name, root, volume id)
    /// once the stream ends.
    /// </summary>
    public static IndexHeader Read(string path, Action<FileMetaData>? onFile, CancellationToken token)
    {
        var header = new IndexHeader();
        // Dedupe identical attribute strings: a scan emits the same few strings for thousands
        // of entries, so holding one shared reference per distinct value cuts heap dramatically
        // while keeping all entries inspectable.
        var attrIntern = new Dictionary<string, string>(StringComparer.Ordinal);

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan);

        // ArrayPool-backed chunk buffer: the streaming loop reads it each iteration, so
        // renting it reuses one mutable buffer instead of allocating a fresh 1 MB per run.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(InitialBufferSize);
        try
        {
            int filled = 0;           // bytes currently in buffer
            bool isFinal = false;     // true once the underlying stream is exhausted
            bool firstChunk = true;   // strip a leading UTF-8 BOM exactly once

        var options = new JsonReaderOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
            MaxDepth = 64,
        };

        // The state carries nesting depth across chunks. Each new reader resumes from it.
        JsonReaderState state = new JsonReaderState(options);
        string? currentProperty = null;
        bool inFiles = false;
        long entries = 0;

        while (true)
        {
            token.ThrowIfCancellationRequested();

            // Top up the buffer until we have data or the stream is done.
            while (!isFinal && filled < buffer.Length)
            {
                int n = fs.Read(buffer, filled, buffer.Length - filled);
                if (n == 0) { isFinal = true; break; }
                filled += n;
            }

            int offset = 0;
            if (firstChunk)
            {
                firstChunk = false;
                if (filled >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
                    offset = 3;
            }

            var reader = new Utf8JsonReader(
                new ReadOnlySpan<byte>(buffer, offset, filled - offset),
                isFinalBlock: isFinal,
                state: state);

            long consumed = 0;
            JsonReaderState afterState = state;

            while (true)
            {
                // Position and state are captured before each token so an entry split across
                // chunks can be re-read from its StartObject.
                long mark = reader.BytesConsumed;
                var markState = reader.CurrentState;

                if (!reader.Read())
                {
                    consumed = reader.BytesConsumed;
                    afterState = reader.CurrentState;
                    break;
                }

                // ---- inside the files array: deserialize one entry at a time ----
                if (inFiles && reader.TokenType == JsonTokenType.StartObject && reader.CurrentDepth == 2)
                {
                    // The reader is a struct, so this copy can skip ahead to check that the whole
                    // entry is buffered without moving the real reader. Deserializing a partial
                    // entry would fail.
                    var probe = reader;
                    if (!probe.TrySkip())
                    {
                        // Entry incomplete in this chunk — rewind to its start and refill.
                        consumed = mark;
                        // Restoring the earlier state makes the next chunk start at this entry's
                        // opening brace rather than inside it.
                        afterState = markState;
                        break;
                    }

                    if (onFile is null)
                    {
                        reader.TrySkip();
                    }
                    else
                    {
                        var meta = JsonSerializer.Deserialize<FileMetaData>(ref reader);
                        if (meta is not null)
                        {
                            if (meta.Attributes is not null)
                            {
                                if (attrIntern.TryGetValue(meta.Attributes, out var shared))
                                {
                                    meta.Attributes = shared;
                                }
                                else
                                {
                                    // The first occurrence of a value becomes the shared instance
                                    // for every later equal string.
                                    attrIntern[meta.Attributes] = meta.Attributes;
                                }
                            }
                            onFile(meta);
                        }
                    }

                    entries++;
                    // Entries are counted even when skipped or null. Cancellation is checked when
                    // the count is a multiple of 1024, e.g. 1024 or 2048, to keep the per-entry
                    // cost low.
                    if ((entries & 1023) == 0)
                        token.ThrowIfCancellationRequested();
                    continue;
                }

                // ---- top-level metadata ----
                switch (reader.TokenType)
                {
                    case JsonTokenType.PropertyName:
                        // Depth 1 is a property of the root object. Names inside entries are never
                        // tracked here.
                        if (reader.CurrentDepth == 1)
                            currentProperty = reader.GetString();
                        break;

                    case JsonTokenType.String:
                        if (reader.CurrentDepth != 1) break;
                        // Header keys match regardless of case. A key that appears twice keeps its
                        // last value.
                        if (string.Equals(currentProperty, "diskName", StringComparison.OrdinalIgnoreCase))
                            header.DiskName = reader.GetString() ?? string.Empty;
                        else if (string.Equals(currentProperty, "created", StringComparison.OrdinalIgnoreCase))
                            header.Created = reader.GetString() ?? string.Empty;
                        else if (string.Equals(currentProperty, "rootPath", StringComparison.OrdinalIgnoreCase))
                            header.RootPath = reader.GetString();
                        else if (string.Equals(currentProperty, "volumeId", StringComparison.OrdinalIgnoreCase))
                            header.VolumeId = reader.GetString();
                        break;

                    case JsonTokenType.StartArray:
                        if (reader.CurrentDepth == 1 &&
                            string.Equals(currentProperty, "files", StringComparison.OrdinalIgnoreCase))
                            inFiles = true;
                        break;

                    case JsonTokenType.EndArray:
                        // An EndArray at depth 1 closes the files array, so later StartObjects are
                        // not read as entries.
                        if (reader.CurrentDepth == 1)
                            inFiles = false;
                        break;
                }
            }

            state = afterState;

            // With isFinalBlock set, the reader treats the data as complete, so one last pass ends
            // the loop.
            if (isFinal) break;

            // Scrap consumed bytes; carry the incomplete tail to the front of the buffer.
            int start = (int)((offset) + consumed);
            int leftover = filled - start;
            Buffer.BlockCopy(buffer, start, buffer, 0, leftover);
            filled = leftover;

            // A full buffer after compaction means nothing was consumed, so one entry fills the
            // whole buffer. Doubling gives the next pass room, e.g. 1 MB becomes at least 2 MB.
            if (filled == buffer.Length)
            {
                // An entry bigger than the current buffer -> grow so it can be read whole.
                var grown = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                Buffer.BlockCopy(buffer, 0, grown, 0, filled);
                ArrayPool<byte>.Shared.Return(buffer);
                buffer = grown;
            }
        }

            header.Entries = entries;
            return header;
        }
        finally
        {
            // This returns whichever buffer is current. An outgrown one was already returned when
            // it was replaced.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
