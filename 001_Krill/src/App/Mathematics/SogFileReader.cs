/*
 * Loads the fixed directories of a binary SOG file into native buffers, and keeps one open reader
 * per file path until the file's size or last write time changes. SogFileCache.TryOpen normalizes
 * the path and checks the file on disk. It then either returns the cached reader or error, or
 * calls SogFileReader.Open and caches the outcome, failures included. Open reads and validates the
 * header, then reads and validates the stream, block and packet directories in that order, each
 * check relying on counts already checked. It then derives one render packet per packet record.
 * The cache owns every reader it stores and disposes it on eviction, replacement or Clear.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using App.Resources;
using Krill.Data.Sog;
using Microsoft.Win32.SafeHandles;

namespace App.Mathematics;

sealed class SogFileCache : IDisposable
{
    /// <summary>
    /// Returns true with a live reader, or false with a message. A failed open is cached too, so
    /// later calls for an unchanged file get the same error back without the file being read again.
    /// </summary>
    public bool TryOpen(string path, out SogFileReader handle, out string error)
    {
        handle = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(path)) { error = StringTable.GetEmptyPathMessage(); return false; }
        var fullPath = NormalizePath(path);
        // A missing file drops any cached entry so that its reader's native buffers are released.
        if (!File.Exists(fullPath)) { this.Evict(fullPath); error = StringTable.GetFileNotFoundPrefix() + fullPath + StringTable.GetString124(); return false; }
        System.IO.FileInfo info;
        long length, lastWriteTicks;
        try { info = new System.IO.FileInfo(fullPath); }
        catch (Exception ex) { this.Evict(fullPath); error = StringTable.GetFileInfoErrorPrefix() + fullPath + StringTable.GetString89() + ex.Message; return false; }
        length = info.Length;
        lastWriteTicks = info.LastWriteTimeUtc.Ticks;
        if (this.entries.TryGetValue(fullPath, out var entry))
        {
            // A cache hit needs both the length and the last write ticks to match. A successful
            // entry stores an empty error, so the result depends only on whether a reader was
            // stored.
            if (entry.GetLength() == length && entry.GetLastWriteTicks() == lastWriteTicks) { handle = entry.Handle; error = entry.GetError(); return entry.Handle is not null; }
            // A changed file invalidates the old reader, so anyone still holding it gets
            // ObjectDisposedException from PacketSpan or RenderPacketSpan.
            entry.Handle?.Dispose();
            this.entries.Remove(fullPath);
        }
        try
        {
            // Length and ticks come from the same FileInfo snapshot used to validate the cache, so
            // the entry records the file state the reader was opened against.
            var reader = SogFileReader.Open(fullPath, length, lastWriteTicks);
            this.entries[fullPath] = new CacheEntry(length, lastWriteTicks, reader, string.Empty);
            handle = reader;
            return true;
        }
        catch (Exception ex)
        {
            error = StringTable.GetOpenErrorPrefix() + fullPath + StringTable.GetString89() + ex.Message;
            this.entries[fullPath] = new CacheEntry(length, lastWriteTicks, null, error);
            return false;
        }
    }

    /// <summary>
    /// Disposes and removes the entry for a path; blank paths and paths not in the cache are
    /// ignored.
    /// </summary>
    public void Evict(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var fullPath = NormalizePath(path);
        if (this.entries.TryGetValue(fullPath, out var entry)) { entry.Handle?.Dispose(); this.entries.Remove(fullPath); }
    }

    public void Clear()
    {
        foreach (var entry in this.entries.Values) entry.Handle?.Dispose();
        this.entries.Clear();
    }

    /// <summary>
    /// Disposing the cache disposes every reader it holds, so readers handed out earlier must not
    /// be used afterwards.
    /// </summary>
    public void Dispose() => this.Clear();

    private static string NormalizePath(string path)
    {
        // GetFullPath lets relative and absolute spellings share one key. If it throws on a
        // malformed path, the trimmed input becomes the key instead.
        try { return Path.GetFullPath(path).Trim(); } catch { return path.Trim(); }
    }

    /// <summary>
    /// Keys compare ignoring case, so paths differing only in letter case map to one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Immutable record of the length and last write ticks seen at open time, plus either a reader
    /// or an error message.
    /// </summary>
    sealed class CacheEntry
    {
        private readonly long length;
        private readonly long lastWriteTicks;
        private readonly SogFileReader handle;
        private readonly string error;
        public CacheEntry(long length, long lastWriteTicks, SogFileReader? handle, string error) { this.length = length; this.lastWriteTicks = lastWriteTicks; this.handle = handle; this.error = error ?? string.Empty; }
        public long GetLength() => this.length;
        public long GetLastWriteTicks() => this.lastWriteTicks;
        public SogFileReader? Handle => this.handle;
        public string GetError() => this.error;
    }
}

/// <summary>
/// Holds the header and directory arrays of one file in native memory; no file handle stays open
/// after Open returns.
/// </summary>
sealed class SogFileReader : IDisposable
{
    /// <summary>
    /// Set by Dispose; it guards the span properties and makes a second Dispose a no-op.
    /// </summary>
    private bool disposed;
    private readonly string path;
    private readonly long fileLength;
    private readonly long lastWriteTicks;
    private readonly KrillSogHeaderVNext header;
    private readonly NativeBuffer<KrillSogStreamDirectoryRecord> streamDirectory;
    private readonly NativeBuffer<KrillSogBlockRecord> blockDirectory;
    private readonly NativeBuffer<KrillSogPacketRecord> packetDirectory;
    private readonly NativeBuffer<ChunkTransform> renderPackets;

    private SogFileReader(string path, long fileLength, long lastWriteTicks, KrillSogHeaderVNext header, NativeBuffer<KrillSogStreamDirectoryRecord> streamDirectory, NativeBuffer<KrillSogBlockRecord> blockDirectory, NativeBuffer<KrillSogPacketRecord> packetDirectory, NativeBuffer<ChunkTransform> renderPackets)
    {
        this.path = path; this.fileLength = fileLength; this.lastWriteTicks = lastWriteTicks; this.header = header; this.streamDirectory = streamDirectory; this.blockDirectory = blockDirectory; this.packetDirectory = packetDirectory; this.renderPackets = renderPackets;
    }

    public string GetPath() => this.path;
    public long GetFileLength() => this.fileLength;
    public long GetLastWriteTicks() => this.lastWriteTicks;
    public KrillSogHeaderVNext GetHeader() => this.header;
    public NativeBuffer<KrillSogStreamDirectoryRecord> GetStreamDirectory() => this.streamDirectory;
    public NativeBuffer<KrillSogBlockRecord> GetBlockDirectory() => this.blockDirectory;
    public NativeBuffer<KrillSogPacketRecord> GetPacketDirectory() => this.packetDirectory;
    public NativeBuffer<ChunkTransform> GetRenderPackets() => this.renderPackets;
    /// <summary>
    /// The span properties check for disposal first, unlike the Get accessors, which return the
    /// buffer objects as they are.
    /// </summary>
    public ReadOnlySpan<KrillSogPacketRecord> PacketSpan { get { this.ThrowIfDisposed(); return this.GetPacketDirectory().AsSpan(); } }
    public ReadOnlySpan<ChunkTransform> RenderPacketSpan { get { this.ThrowIfDisposed(); return this.GetRenderPackets().AsSpan(); } }

    public static SogFileReader Open(string path, long fileLength, long lastWriteTicks)
    {
        // The handle lets others read, write or delete the file meanwhile. It is closed when Open
        // returns, since all needed data is copied into buffers.
        using var fileHandle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess, preallocationSize: 0L);
        var header = ReadStruct<KrillSogHeaderVNext>(fileHandle, 0L);
        // The header must pass before any directory is read, because its counts size the buffers
        // and its offsets direct the reads.
        ValidateHeader(in header, fileLength);

        NativeBuffer<KrillSogStreamDirectoryRecord>? streams = null;
        NativeBuffer<KrillSogBlockRecord>? blocks = null;
        NativeBuffer<KrillSogPacketRecord>? packets = null;
        NativeBuffer<ChunkTransform>? renderPackets = null;
        try
        {
            // The stream directory length comes from the number of stream kinds, not from the
            // header.
            streams = ReadArray<KrillSogStreamDirectoryRecord>(fileHandle, header.StreamDirectoryOffset, KrillSogVNext.StreamDirectoryRecordCount);
            ValidateStreamDirectory(streams.AsSpan(), fileLength);
            blocks = ReadArray<KrillSogBlockRecord>(fileHandle, header.BlockDirectoryOffset, header.BlockCount);
            ValidateBlocks(blocks.AsSpan(), header.SplatCount);
            packets = ReadArray<KrillSogPacketRecord>(fileHandle, header.PacketDirectoryOffset, header.PacketCount);
            // Packets are checked against the header's block and splat counts and against each
            // other before they are converted.
            ValidatePackets(packets.AsSpan(), header.BlockCount, header.SplatCount);
            renderPackets = BuildRenderPackets(packets.AsSpan());
            return new SogFileReader(path, fileLength, lastWriteTicks, header, streams, blocks, packets, renderPackets);
        }
        catch
        {
            // Any failure frees the buffers created so far, in reverse order, and rethrows so
            // TryOpen can record the message.
            renderPackets?.Dispose();
            packets?.Dispose();
            blocks?.Dispose();
            streams?.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (this.disposed) return;
        this.disposed = true;
        // Buffers are released in reverse of their creation order; spans obtained earlier must not
        // be used after this.
        this.GetRenderPackets().Dispose();
        this.GetPacketDirectory().Dispose();
        this.GetBlockDirectory().Dispose();
        this.GetStreamDirectory().Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (this.disposed) throw new ObjectDisposedException(StringTable.GetReaderObjectName());
    }

    private static void ValidateHeader(in KrillSogHeaderVNext header, long fileLength)
    {
        if (fileLength < Unsafe.SizeOf<KrillSogHeaderVNext>()) throw new InvalidDataException(StringTable.GetFileTooSmallMessage());
        if (header.Magic != KrillSogVNext.Magic) throw new InvalidDataException(StringTable.GetBadMagicPrefix() + header.Magic.ToString(StringTable.GetString341()) + StringTable.GetString9());
        // Only the major version must match; any minor version is accepted.
        if (header.VersionMajor != KrillSogVNext.VersionMajor) throw new InvalidDataException(StringTable.GetUnsupportedVersionPrefix() + header.VersionMajor + StringTable.GetString9() + header.VersionMinor + StringTable.GetString9());
        // Negative counts are rejected here so the size products below and ReadArray only see
        // non-negative values.
        if (header.BlockCount < 0 || header.PacketCount < 0 || header.SplatCount < 0) throw new InvalidDataException(StringTable.GetNegativeCountsMessage());
        // Each directory's byte size is the record count times the struct size, computed in long.
        // For example, 1,000 block records of 48 bytes would need 48,000 bytes from
        // BlockDirectoryOffset.
        ValidateRange(header.StreamDirectoryOffset, (long)KrillSogVNext.StreamDirectoryRecordCount * Unsafe.SizeOf<KrillSogStreamDirectoryRecord>(), fileLength, StringTable.GetStreamDirectoryLabel());
        ValidateRange(header.BlockDirectoryOffset, (long)header.BlockCount * Unsafe.SizeOf<KrillSogBlockRecord>(), fileLength, StringTable.GetBlockDirectoryLabel());
        ValidateRange(header.PacketDirectoryOffset, (long)header.PacketCount * Unsafe.SizeOf<KrillSogPacketRecord>(), fileLength, StringTable.GetPacketDirectoryLabel());
    }

    private static void ValidateStreamDirectory(ReadOnlySpan<KrillSogStreamDirectoryRecord> records, long fileLength)
    {
        for (var index = 0; index < records.Length; index++)
        {
            var record = records[index];
            if (record.LengthBytes < 0 || record.OffsetBytes < 0) throw new InvalidDataException(StringTable.GetStreamRecordPrefix() + index + StringTable.GetNegativeFieldSuffix());
            // A non-empty stream needs a nonzero element stride; an empty stream may have any
            // stride.
            if (record.LengthBytes > 0 && record.ElementStrideBytes == 0) throw new InvalidDataException(StringTable.GetStreamRecordPrefix() + index + StringTable.GetZeroStrideSuffix());
            ValidateRange(record.OffsetBytes, record.LengthBytes, fileLength, StringTable.GetStreamRangeLabel() + index);
        }
    }

    private static void ValidateBlocks(ReadOnlySpan<KrillSogBlockRecord> blocks, int splatCount)
    {
        for (var index = 0; index < blocks.Length; index++)
        {
            var block = blocks[index];
            if (block.SourceStartIndex < 0 || block.SourceCount < 0) throw new InvalidDataException(StringTable.GetBlockRecordPrefix() + index + StringTable.GetNegativeSourceSuffix());
            // The long sum avoids int overflow. For example, start 10 with count 5 passes when
            // splatCount is 15 and fails when it is 14.
            if ((long)block.SourceStartIndex + block.SourceCount > splatCount) throw new InvalidDataException(StringTable.GetBlockRecordPrefix() + index + StringTable.GetSourceRangeSuffix());
        }
    }

    private static void ValidatePackets(ReadOnlySpan<KrillSogPacketRecord> packets, int blockCount, int splatCount)
    {
        for (var index = 0; index < packets.Length; index++)
        {
            var packet = packets[index];
            if (packet.FirstBlock < 0 || packet.BlockCount < 0 || packet.SourceStartIndex < 0 || packet.SourceCount < 0) throw new InvalidDataException(StringTable.GetPacketRecordPrefix() + index + StringTable.GetNegativeFieldSuffix());
            if ((long)packet.FirstBlock + packet.BlockCount > blockCount) throw new InvalidDataException(StringTable.GetPacketRecordPrefix() + index + StringTable.GetBlockRangeSuffix());
            if ((long)packet.SourceStartIndex + packet.SourceCount > splatCount) throw new InvalidDataException(StringTable.GetPacketRecordPrefix() + index + StringTable.GetSourceRangeSuffix());
            // -1 means no parent; any other value must index a packet in this same directory.
            if (packet.ParentPacketId < -1 || packet.ParentPacketId >= packets.Length) throw new InvalidDataException(StringTable.GetPacketRecordPrefix() + index + StringTable.GetInvalidParentText() + packet.ParentPacketId + StringTable.GetString9());
            // Region -1 is accepted, along with any non-negative region.
            if (packet.RegionId < -1) throw new InvalidDataException(StringTable.GetPacketRecordPrefix() + index + StringTable.GetInvalidRegionText() + packet.RegionId + StringTable.GetString9());
            if (packet.ParentPacketId >= 0)
            {
                // Indexing is in range because the parent id was checked just above.
                var parent = packets[packet.ParentPacketId];
                // A parent must be in the same region and exactly one LOD level higher. For
                // example, a level-2 packet may have a level-3 parent but not a level-4 one.
                if (parent.RegionId != packet.RegionId || parent.LodLevel != packet.LodLevel + 1) throw new InvalidDataException(StringTable.GetPacketRecordPrefix() + index + StringTable.GetParentMismatchText() + packet.ParentPacketId + StringTable.GetParentMismatchSeparator() + StringTable.GetRegionLabel() + packet.RegionId + StringTable.CachedString945() + parent.RegionId + StringTable.GetLodLabel() + packet.LodLevel + StringTable.CachedString945() + parent.LodLevel + StringTable.GetString330());
            }
        }
    }

    /// <summary>
    /// Produces one ChunkTransform per packet at the same index, so packet indices and render
    /// packet indices coincide.
    /// </summary>
    private static NativeBuffer<ChunkTransform> BuildRenderPackets(ReadOnlySpan<KrillSogPacketRecord> packets)
    {
        var renderPackets = new NativeBuffer<ChunkTransform>(packets.Length, 16);
        var target = renderPackets.AsSpan();
        for (var index = 0; index < packets.Length; index++)
        {
            var packet = packets[index];
            // AssetIndex is always 0 here. A negative BlockCount or LodLevel is clamped to 0
            // before the unsigned cast.
            target[index] = new ChunkTransform
            {
                PacketId = packet.PacketId,
                AssetIndex = 0,
                FirstBlock = packet.FirstBlock,
                BlockCount = (uint)Math.Max(0, packet.BlockCount),
                LodLevel = (uint)Math.Max(0, packet.LodLevel),
                SourceStartIndex = packet.SourceStartIndex,
                SourceCount = packet.SourceCount,
                SortClass = (ushort)packet.SortClass,
                PacketFlags = (ushort)packet.Flags,
                LocalBounds = Clipping.BoundingBoxF.FromAabb(in packet.LocalBounds),
                ErrorMetric = packet.ErrorMetric,
            };
        }
        return renderPackets;
    }

    private static T ReadStruct<T>(SafeFileHandle fileHandle, long offset) where T : unmanaged
    {
        // Reads exactly the struct's size into a stack buffer and reinterprets those bytes with
        // T's in-memory layout, so the file bytes must follow that layout.
        Span<byte> buffer = stackalloc byte[Unsafe.SizeOf<T>()];
        ReadExactly(fileHandle, offset, buffer);
        return MemoryMarshal.Read<T>(buffer);
    }

    private static NativeBuffer<T> ReadArray<T>(SafeFileHandle fileHandle, long offset, int count) where T : unmanaged
    {
        if (count < 0) throw new InvalidDataException(StringTable.GetNegativeCountPrefix() + typeof(T).Name + StringTable.GetNegativeCountSuffix());
        var buffer = new NativeBuffer<T>(count, 16);
        // An empty array skips reading, so its offset is never touched.
        if (count == 0) return buffer;
        // Records are read straight into the buffer's bytes, count times the record size.
        ReadExactly(fileHandle, offset, MemoryMarshal.AsBytes(buffer.AsSpan()));
        return buffer;
    }

    private static void ReadExactly(SafeFileHandle fileHandle, long offset, Span<byte> destination)
    {
        var total = 0;
        // RandomAccess.Read may return fewer bytes than asked for, so reading continues at offset
        // plus total until the span is full.
        while (total < destination.Length)
        {
            var read = RandomAccess.Read(fileHandle, destination.Slice(total), offset + total);
            // A zero-byte read means the file ended before the requested range did.
            if (read <= 0) throw new EndOfStreamException(StringTable.GetUnexpectedEndMessage());
            total += read;
        }
    }

    private static void ValidateRange(long offset, long length, long fileLength, string label)
    {
        if (offset < 0 || length < 0) throw new InvalidDataException(StringTable.GetRangePrefix() + label + StringTable.GetNegativeRangeSuffix());
        // checked throws OverflowException if offset plus length exceeds the long range.
        var end = checked(offset + length);
        // A range may end exactly at fileLength. For example, offset 100 with length 40 passes for
        // a 140-byte file and fails for a 139-byte one.
        if (offset > fileLength || end > fileLength) throw new InvalidDataException(StringTable.GetRangePrefix() + label + StringTable.GetRangeBeyondFileSuffix());
    }
}
