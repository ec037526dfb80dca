using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Krill.Commands;
using Krill.Data.Sog;
using Krill.Diagnostics;
using Krill.Domain;
using Rhino;

namespace Krill.Data
{
    /// <summary>
    /// SOG sidecars: a PLY's splats, already converted to Rhino's frame and model units, stored next to the PLY
    /// (<c>scan.ply.sog</c>, or under %LOCALAPPDATA%\Krill\sog-cache when that folder cannot be written) in
    /// spatial (Morton) order, cut into packets with their bounds and quantisation ranges, and each splat's PLY row.
    /// The file is the V9 layout the SOG reader opens: <see cref="KrillSogHeaderVNext"/>, the stream directory (one
    /// record per <see cref="KrillSogStreamKind"/>), the block and packet directories, then the streams. A sidecar is
    /// up to date when its header hash matches the PLY's length, write time and the two unit systems.
    /// </summary>
    public static class SogSidecarStore
    {
        public enum SidecarLoadSource
        {
            None = 0,
            Ply = 1,
            Sidecar = 2,
            CachedSidecar = 3,
            CachedPly = 4
        }

        public struct SidecarLoadTelemetry
        {
            public SidecarLoadSource Source;
            public string SourcePlyPath;
            public string SidecarPath;
            public int SplatCount;
            public string Detail;
            public DateTime TimestampUtc;
        }

        private const string SidecarExtension = ".sog";
        private const int PacketSplats = 4096;
        private const int ShBytesPerSplat = 45;
        private const int QuantRangeFloats = 12;
        private const int StreamAlignment = 16;

        private static readonly KrillDisplayOptimizationTracker _tracker = new KrillDisplayOptimizationTracker();
        private static readonly object _telemetryLock = new object();
        private static SidecarLoadTelemetry _lastTelemetry;

        public static string CurrentSidecarVersion => $"{KrillSogVNext.VersionMajor}.{KrillSogVNext.VersionMinor}";

        /// <summary>Hash of the format: version, decoder version and record sizes.</summary>
        public static string CurrentSchemaIdHex
        {
            get
            {
                ulong h = Fnv(0xcbf29ce484222325UL, KrillSogVNext.Magic);
                h = Fnv(h, ((ulong)KrillSogVNext.VersionMajor << 16) | KrillSogVNext.VersionMinor);
                h = Fnv(h, (ulong)KrillSogVNext.KrillSogDecoderVersion);
                h = Fnv(h, (ulong)Unsafe.SizeOf<KrillSogHeaderVNext>());
                h = Fnv(h, (ulong)Unsafe.SizeOf<KrillSogStreamDirectoryRecord>());
                h = Fnv(h, (ulong)Unsafe.SizeOf<KrillSogBlockRecord>());
                h = Fnv(h, (ulong)Unsafe.SizeOf<KrillSogPacketRecord>());
                return h.ToString("X16");
            }
        }

        public static bool AnyDisplayOptimizationInFlight => _tracker.AnyInFlight;

        public static bool IsDisplayOptimizationInFlight(string sourcePath) =>
            GetDisplayOptimizationPhase(sourcePath) != KrillDisplayOptimizationPhase.None;

        public static KrillDisplayOptimizationPhase GetDisplayOptimizationPhase(string sourcePath)
        {
            string path = Normalize(sourcePath);
            return path == null ? KrillDisplayOptimizationPhase.None : _tracker.GetPhase(path, Environment.TickCount64);
        }

        public static string GetLoadSourceLabel(SidecarLoadSource source) => source switch
        {
            SidecarLoadSource.Ply => "PLY",
            SidecarLoadSource.Sidecar => "SOG sidecar",
            SidecarLoadSource.CachedSidecar => "cached SOG sidecar",
            SidecarLoadSource.CachedPly => "cached PLY",
            _ => "none",
        };

        public static void RecordLoadTelemetry(SidecarLoadSource source, string sourcePlyPath, string sidecarPath, int splatCount, string detail)
        {
            lock (_telemetryLock)
            {
                _lastTelemetry = new SidecarLoadTelemetry
                {
                    Source = source,
                    SourcePlyPath = sourcePlyPath ?? string.Empty,
                    SidecarPath = sidecarPath ?? string.Empty,
                    SplatCount = splatCount,
                    Detail = detail ?? string.Empty,
                    TimestampUtc = DateTime.UtcNow,
                };
            }
        }

        public static SidecarLoadTelemetry GetLastLoadTelemetry()
        {
            lock (_telemetryLock) return _lastTelemetry;
        }

        /// <summary>
        /// Where the sidecar of <paramref name="sourcePath"/> is (next to it or in the cache folder), or else where it
        /// would be written. True when a sidecar file exists.
        /// </summary>
        public static bool ResolveSidecarPath(string sourcePath, out string sidecarPath)
        {
            sidecarPath = string.Empty;
            string path = Normalize(sourcePath);
            if (path == null) return false;
            if (TryGetPreparedSidecarPath(path, out sidecarPath) || TryGetCachedSidecarPath(path, out sidecarPath)) return true;
            sidecarPath = path + SidecarExtension;
            return false;
        }

        /// <summary>The sidecar next to the PLY, when one with a valid header is there.</summary>
        public static bool TryGetPreparedSidecarPath(string sourcePath, out string sidecarPath)
        {
            string path = Normalize(sourcePath);
            sidecarPath = path == null ? string.Empty : path + SidecarExtension;
            return path != null && TryReadHeader(sidecarPath, out _);
        }

        /// <summary>The sidecar in the per-user cache folder; true when one with a valid header is there.</summary>
        public static bool TryGetCachedSidecarPath(string sourcePath, out string sidecarPath)
        {
            string path = Normalize(sourcePath);
            sidecarPath = path == null ? string.Empty : CachePath(path);
            return path != null && TryReadHeader(sidecarPath, out _);
        }

        public static bool TryGetUpToDateSidecarPath(string sourcePath, UnitSystem sourceUnits, UnitSystem targetUnits,
            DateTime lastWriteUtc, long sourceLength, out string sidecarPath)
        {
            string path = Normalize(sourcePath);
            ulong hash = SourceHash(sourceLength, lastWriteUtc, sourceUnits, targetUnits);
            if (path != null)
            {
                foreach (string candidate in new[] { path + SidecarExtension, CachePath(path) })
                {
                    if (TryReadHeader(candidate, out KrillSogHeaderVNext header) && header.SourceContentHash64 == hash)
                    {
                        sidecarPath = candidate;
                        return true;
                    }
                }
            }
            sidecarPath = string.Empty;
            return false;
        }

        public static bool TryLoadUpToDateSidecarSplats(string sourcePath, UnitSystem sourceUnits, UnitSystem targetUnits,
            DateTime lastWriteUtc, long sourceLength, out SplatData[] splats, out int leafCount, out byte[] shRest,
            out string sidecarPath, out string detail, out KrillPacketRangeSet packetRanges, out uint[] sourceIndices)
        {
            splats = null;
            leafCount = 0;
            shRest = null;
            detail = string.Empty;
            packetRanges = null;
            sourceIndices = null;
            if (!TryGetUpToDateSidecarPath(sourcePath, sourceUnits, targetUnits, lastWriteUtc, sourceLength, out sidecarPath))
                return false;
            try
            {
                Read(sidecarPath, out splats, out shRest, out packetRanges, out sourceIndices);
                leafCount = splats.Length;
                detail = $"Loaded {splats.Length:N0} splats from {Path.GetFileName(sidecarPath)} (SOG {CurrentSidecarVersion}).";
                return true;
            }
            catch (Exception ex)
            {
                detail = "SOG sidecar unreadable, decoding the PLY instead: " + ex.Message;
                KrillLogger.Warn($"SOG sidecar {sidecarPath}: {ex.Message}");
                splats = null;
                shRest = null;
                packetRanges = null;
                sourceIndices = null;
                sidecarPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Builds the sidecar of a PLY on a background task unless an up-to-date one exists or one is being built.
        /// When it is written, the import cache switches to the sidecar's order.
        /// </summary>
        public static void QueueBuildIfNeeded(string sourcePath, SplatData[] splats, UnitSystem sourceUnits, UnitSystem targetUnits,
            DateTime lastWriteUtc, byte[] shRest)
        {
            string path = Normalize(sourcePath);
            if (path == null || splats == null || splats.Length == 0) return;
            if (IsDisplayOptimizationInFlight(path)) return;
            long length;
            try { length = new FileInfo(path).Length; } catch { return; }
            if (TryGetUpToDateSidecarPath(path, sourceUnits, targetUnits, lastWriteUtc, length, out _)) return;

            var copy = (SplatData[])splats.Clone();
            var shCopy = (byte[])shRest?.Clone();
            _tracker.Begin(path, Environment.TickCount64);
            Task.Run(() =>
            {
                try
                {
                    var built = Build(path, copy, shCopy, SourceHash(length, lastWriteUtc, sourceUnits, targetUnits));
                    _tracker.Advance(path, KrillDisplayOptimizationPhase.Activating, Environment.TickCount64);
                    EventHandler activate = null;
                    activate = (sender, e) =>
                    {
                        RhinoApp.Idle -= activate;
                        try
                        {
                            ImportPlyCommand.RefreshImportCacheAfterBake(path, sourceUnits, targetUnits, built.Splats, built.Splats.Length,
                                built.Path, built.ShRest, built.PacketRanges, built.SourceIndices);
                            // In-memory activation: loaded objects of this PLY switch to the sidecar's stored order.
                            foreach (RhinoDoc doc in RhinoDoc.OpenDocuments())
                            {
                                foreach (SplatObject splat in SplatObjectManager.ForDoc(doc).GetAllObjects().ToList())
                                {
                                    if (!splat.IsDeleted && string.Equals(Normalize(splat.FilePath), path, StringComparison.OrdinalIgnoreCase))
                                        ImportPlyCommand.ImportPlyFile(path, doc, splat.ProxyObjectId, splat.IsEnabled, skipAutoFolder: true, skipAutoZoom: true);
                                }
                            }
                        }
                        finally
                        {
                            _tracker.MarkDone(path);
                        }
                    };
                    RhinoApp.Idle += activate;
                }
                catch (Exception ex)
                {
                    _tracker.MarkDone(path);
                    KrillLogger.Warn($"SOG sidecar build for {Path.GetFileName(path)} failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Writes the sidecar of an exported PLY now, from the model-unit splats, so that re-importing the PLY from
        /// <paramref name="exportUnits"/> into <paramref name="modelUnits"/> loads the sidecar.
        /// </summary>
        public static string BuildSidecarForExport(string exportedPlyPath, SplatData[] splats, UnitSystem exportUnits, UnitSystem modelUnits,
            byte[] shRest)
        {
            string path = Normalize(exportedPlyPath) ?? throw new ArgumentException("No export path.", nameof(exportedPlyPath));
            if (splats == null || splats.Length == 0) throw new ArgumentException("No splats to write.", nameof(splats));
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Exported PLY not found.", path);
            return Build(path, splats, shRest, SourceHash(info.Length, info.LastWriteTimeUtc, exportUnits, modelUnits)).Path;
        }

        private sealed class BuiltSidecar
        {
            public string Path;
            public SplatData[] Splats;
            public byte[] ShRest;
            public KrillPacketRangeSet PacketRanges;
            public uint[] SourceIndices;
        }

        private static BuiltSidecar Build(string sourcePath, SplatData[] input, byte[] shInput, ulong hash)
        {
            int n = input.Length;
            bool hasSh = shInput != null && shInput.LongLength == (long)n * ShBytesPerSplat;
            uint[] order = MortonOrder(input, out KrillAabb root);
            var splats = new SplatData[n];
            byte[] sh = hasSh ? new byte[shInput.Length] : null;
            for (int i = 0; i < n; i++)
            {
                splats[i] = input[order[i]];
                if (hasSh) Buffer.BlockCopy(shInput, (int)order[i] * ShBytesPerSplat, sh, i * ShBytesPerSplat, ShBytesPerSplat);
            }

            int packetCount = (n + PacketSplats - 1) / PacketSplats;
            var blocks = new KrillSogBlockRecord[packetCount];
            var packets = new KrillSogPacketRecord[packetCount];
            var quant = new float[packetCount * QuantRangeFloats];
            var ranges = new SplatQuantRange[packetCount];
            var starts = new int[packetCount];
            var counts = new int[packetCount];
            for (int p = 0; p < packetCount; p++)
            {
                int start = p * PacketSplats;
                int count = Math.Min(PacketSplats, n - start);
                starts[p] = start;
                counts[p] = count;
                ranges[p] = SplatQuantRange.Compute(splats, start, count);
                WriteQuant(quant, p, ranges[p]);
                blocks[p] = new KrillSogBlockRecord { SourceStartIndex = start, SourceCount = count };
                packets[p] = new KrillSogPacketRecord
                {
                    PacketId = p,
                    FirstBlock = p,
                    BlockCount = 1,
                    LodLevel = 0,
                    SourceStartIndex = start,
                    SourceCount = count,
                    ParentPacketId = -1,
                    RegionId = p,
                    SortClass = KrillSortClass.Default,
                    Flags = KrillPacketFlags.Leaf | KrillPacketFlags.SourceStable,
                    LocalBounds = Bounds(splats, start, count),
                    ErrorMetric = 0f,
                };
            }

            var streams = new byte[KrillSogVNext.StreamDirectoryRecordCount][];
            var strides = new int[streams.Length];
            streams[(int)KrillSogStreamKind.Positions] = Gather(splats, 3, 0, strides, KrillSogStreamKind.Positions);
            streams[(int)KrillSogStreamKind.Rotations] = Gather(splats, 4, 3, strides, KrillSogStreamKind.Rotations);
            streams[(int)KrillSogStreamKind.Scales] = Gather(splats, 3, 7, strides, KrillSogStreamKind.Scales);
            streams[(int)KrillSogStreamKind.Colors] = Gather(splats, 3, 10, strides, KrillSogStreamKind.Colors);
            streams[(int)KrillSogStreamKind.Opacity] = Gather(splats, 1, 13, strides, KrillSogStreamKind.Opacity);
            streams[(int)KrillSogStreamKind.SourceIndex] = MemoryMarshal.AsBytes(order.AsSpan()).ToArray();
            strides[(int)KrillSogStreamKind.SourceIndex] = sizeof(uint);
            streams[(int)KrillSogStreamKind.ShRest] = sh ?? Array.Empty<byte>();
            strides[(int)KrillSogStreamKind.ShRest] = sh != null ? ShBytesPerSplat : 0;
            streams[(int)KrillSogStreamKind.PacketQuantRanges] = MemoryMarshal.AsBytes(quant.AsSpan()).ToArray();
            strides[(int)KrillSogStreamKind.PacketQuantRanges] = QuantRangeFloats * sizeof(float);

            long streamDirOffset = Align(Unsafe.SizeOf<KrillSogHeaderVNext>());
            long blockDirOffset = Align(streamDirOffset + (long)streams.Length * Unsafe.SizeOf<KrillSogStreamDirectoryRecord>());
            long packetDirOffset = Align(blockDirOffset + (long)packetCount * Unsafe.SizeOf<KrillSogBlockRecord>());
            long offset = Align(packetDirOffset + (long)packetCount * Unsafe.SizeOf<KrillSogPacketRecord>());
            var directory = new KrillSogStreamDirectoryRecord[streams.Length];
            for (int s = 0; s < streams.Length; s++)
            {
                directory[s] = new KrillSogStreamDirectoryRecord
                {
                    OffsetBytes = offset,
                    LengthBytes = streams[s].LongLength,
                    ElementStrideBytes = strides[s],
                };
                offset = Align(offset + streams[s].LongLength);
            }
            var header = new KrillSogHeaderVNext(Guid.NewGuid(), hash, n, packetCount, packetCount,
                blockDirOffset, packetDirOffset, streamDirOffset, root, 0u);

            string target = sourcePath + SidecarExtension;
            try
            {
                WriteFile(target, header, directory, blocks, packets, streams);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                target = CachePath(sourcePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                WriteFile(target, header, directory, blocks, packets, streams);
            }
            KrillLogger.Info($"SOG sidecar written: {target} ({n:N0} splats, {packetCount:N0} packets).");

            var sourceIndices = new uint[n];
            Array.Copy(order, sourceIndices, n);
            return new BuiltSidecar
            {
                Path = target,
                Splats = splats,
                ShRest = sh,
                PacketRanges = new KrillPacketRangeSet { Starts = starts, Counts = counts, Ranges = ranges },
                SourceIndices = sourceIndices,
            };
        }

        private static void WriteFile(string path, KrillSogHeaderVNext header, KrillSogStreamDirectoryRecord[] directory,
            KrillSogBlockRecord[] blocks, KrillSogPacketRecord[] packets, byte[][] streams)
        {
            string temp = path + ".tmp";
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<KrillSogHeaderVNext>(in header)));
                fs.Position = header.StreamDirectoryOffset;
                fs.Write(MemoryMarshal.AsBytes(directory.AsSpan()));
                fs.Position = header.BlockDirectoryOffset;
                fs.Write(MemoryMarshal.AsBytes(blocks.AsSpan()));
                fs.Position = header.PacketDirectoryOffset;
                fs.Write(MemoryMarshal.AsBytes(packets.AsSpan()));
                for (int s = 0; s < streams.Length; s++)
                {
                    fs.Position = directory[s].OffsetBytes;
                    fs.Write(streams[s]);
                }
                fs.SetLength(Math.Max(fs.Length, fs.Position));
            }
            File.Move(temp, path, true);
        }

        private static void Read(string path, out SplatData[] splats, out byte[] shRest, out KrillPacketRangeSet packetRanges,
            out uint[] sourceIndices)
        {
            byte[] file = File.ReadAllBytes(path);
            var header = MemoryMarshal.Read<KrillSogHeaderVNext>(file);
            int n = header.SplatCount;
            if (n <= 0) throw new InvalidDataException("no splats");
            var directory = MemoryMarshal.Cast<byte, KrillSogStreamDirectoryRecord>(
                Slice(file, header.StreamDirectoryOffset, (long)KrillSogVNext.StreamDirectoryRecordCount * Unsafe.SizeOf<KrillSogStreamDirectoryRecord>()));
            var packets = MemoryMarshal.Cast<byte, KrillSogPacketRecord>(
                Slice(file, header.PacketDirectoryOffset, (long)header.PacketCount * Unsafe.SizeOf<KrillSogPacketRecord>()));

            splats = new SplatData[n];
            Span<float> fields = MemoryMarshal.Cast<SplatData, float>(splats.AsSpan());
            Scatter(fields, Stream(file, directory, KrillSogStreamKind.Positions, n, 12), 3, 0);
            Scatter(fields, Stream(file, directory, KrillSogStreamKind.Rotations, n, 16), 4, 3);
            Scatter(fields, Stream(file, directory, KrillSogStreamKind.Scales, n, 12), 3, 7);
            Scatter(fields, Stream(file, directory, KrillSogStreamKind.Colors, n, 12), 3, 10);
            Scatter(fields, Stream(file, directory, KrillSogStreamKind.Opacity, n, 4), 1, 13);
            sourceIndices = MemoryMarshal.Cast<byte, uint>(Stream(file, directory, KrillSogStreamKind.SourceIndex, n, 4)).ToArray();
            var sh = directory[(int)KrillSogStreamKind.ShRest];
            shRest = sh.LengthBytes == 0 ? null : Stream(file, directory, KrillSogStreamKind.ShRest, n, ShBytesPerSplat).ToArray();

            var quant = MemoryMarshal.Cast<byte, float>(
                Stream(file, directory, KrillSogStreamKind.PacketQuantRanges, packets.Length, QuantRangeFloats * sizeof(float)));
            var starts = new int[packets.Length];
            var counts = new int[packets.Length];
            var ranges = new SplatQuantRange[packets.Length];
            for (int p = 0; p < packets.Length; p++)
            {
                starts[p] = packets[p].SourceStartIndex;
                counts[p] = packets[p].SourceCount;
                ReadOnlySpan<float> q = quant.Slice(p * QuantRangeFloats, QuantRangeFloats);
                ranges[p] = new SplatQuantRange(q.Slice(0, 3).ToArray(), q.Slice(3, 3).ToArray(), q.Slice(6, 3).ToArray(), q.Slice(9, 3).ToArray());
            }
            packetRanges = new KrillPacketRangeSet { Starts = starts, Counts = counts, Ranges = ranges };
        }

        private static ReadOnlySpan<byte> Stream(byte[] file, ReadOnlySpan<KrillSogStreamDirectoryRecord> directory, KrillSogStreamKind kind,
            int count, int stride)
        {
            var record = directory[(int)kind];
            if (record.ElementStrideBytes != stride || record.LengthBytes != (long)count * stride)
                throw new InvalidDataException($"{kind} stream holds {record.LengthBytes} bytes, expected {(long)count * stride}");
            return Slice(file, record.OffsetBytes, record.LengthBytes);
        }

        private static ReadOnlySpan<byte> Slice(byte[] file, long offset, long length)
        {
            if (offset < 0 || length < 0 || offset + length > file.LongLength) throw new InvalidDataException("range beyond the end of the file");
            return new ReadOnlySpan<byte>(file, (int)offset, (int)length);
        }

        private static bool TryReadHeader(string path, out KrillSogHeaderVNext header)
        {
            header = default;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                Span<byte> buffer = stackalloc byte[Unsafe.SizeOf<KrillSogHeaderVNext>()];
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length < buffer.Length) return false;
                    fs.ReadExactly(buffer);
                }
                header = MemoryMarshal.Read<KrillSogHeaderVNext>(buffer);
                return header.Magic == KrillSogVNext.Magic && header.VersionMajor == KrillSogVNext.VersionMajor;
            }
            catch
            {
                return false;
            }
        }

        // Splat order along a 63-bit Morton curve over the root bounds; also returns those bounds.
        private static uint[] MortonOrder(SplatData[] splats, out KrillAabb root)
        {
            int n = splats.Length;
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (var s in splats)
            {
                minX = Math.Min(minX, s.PositionX); maxX = Math.Max(maxX, s.PositionX);
                minY = Math.Min(minY, s.PositionY); maxY = Math.Max(maxY, s.PositionY);
                minZ = Math.Min(minZ, s.PositionZ); maxZ = Math.Max(maxZ, s.PositionZ);
            }
            root = new KrillAabb(new KrillVector3(minX, minY, minZ), new KrillVector3(maxX, maxY, maxZ));
            double scale = 2097151.0 / Math.Max(1e-12, Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)));
            var keys = new ulong[n];
            var order = new uint[n];
            for (int i = 0; i < n; i++)
            {
                keys[i] = Spread((ulong)((splats[i].PositionX - minX) * scale))
                    | (Spread((ulong)((splats[i].PositionY - minY) * scale)) << 1)
                    | (Spread((ulong)((splats[i].PositionZ - minZ) * scale)) << 2);
                order[i] = (uint)i;
            }
            Array.Sort(keys, order);
            return order;
        }

        private static ulong Spread(ulong v)
        {
            v &= 0x1FFFFF;
            v = (v | (v << 32)) & 0x1F00000000FFFFUL;
            v = (v | (v << 16)) & 0x1F0000FF0000FFUL;
            v = (v | (v << 8)) & 0x100F00F00F00F00FUL;
            v = (v | (v << 4)) & 0x10C30C30C30C30C3UL;
            v = (v | (v << 2)) & 0x1249249249249249UL;
            return v;
        }

        private static KrillAabb Bounds(SplatData[] splats, int start, int count)
        {
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            for (int i = start; i < start + count; i++)
            {
                minX = Math.Min(minX, splats[i].PositionX); maxX = Math.Max(maxX, splats[i].PositionX);
                minY = Math.Min(minY, splats[i].PositionY); maxY = Math.Max(maxY, splats[i].PositionY);
                minZ = Math.Min(minZ, splats[i].PositionZ); maxZ = Math.Max(maxZ, splats[i].PositionZ);
            }
            return new KrillAabb(new KrillVector3(minX, minY, minZ), new KrillVector3(maxX, maxY, maxZ));
        }

        // SplatData is 14 consecutive floats: position 0-2, rotation 3-6, scale 7-9, colour 10-12, opacity 13.
        private static byte[] Gather(SplatData[] splats, int width, int first, int[] strides, KrillSogStreamKind kind)
        {
            ReadOnlySpan<float> fields = MemoryMarshal.Cast<SplatData, float>(splats.AsSpan());
            int perSplat = Unsafe.SizeOf<SplatData>() / sizeof(float);
            var values = new float[splats.Length * width];
            for (int i = 0; i < splats.Length; i++)
                fields.Slice(i * perSplat + first, width).CopyTo(values.AsSpan(i * width, width));
            strides[(int)kind] = width * sizeof(float);
            return MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
        }

        private static void Scatter(Span<float> fields, ReadOnlySpan<byte> stream, int width, int first)
        {
            ReadOnlySpan<float> values = MemoryMarshal.Cast<byte, float>(stream);
            int perSplat = Unsafe.SizeOf<SplatData>() / sizeof(float);
            int n = values.Length / width;
            for (int i = 0; i < n; i++)
                values.Slice(i * width, width).CopyTo(fields.Slice(i * perSplat + first, width));
        }

        private static void WriteQuant(float[] quant, int packet, SplatQuantRange range)
        {
            int o = packet * QuantRangeFloats;
            range.PosMin.CopyTo(quant, o);
            range.PosMax.CopyTo(quant, o + 3);
            range.ScaleMin.CopyTo(quant, o + 6);
            range.ScaleMax.CopyTo(quant, o + 9);
        }

        private static ulong SourceHash(long length, DateTime lastWriteUtc, UnitSystem sourceUnits, UnitSystem targetUnits)
        {
            ulong h = Fnv(0xcbf29ce484222325UL, (ulong)length);
            h = Fnv(h, (ulong)lastWriteUtc.ToUniversalTime().Ticks);
            h = Fnv(h, ((ulong)(uint)(int)sourceUnits << 32) | (uint)(int)targetUnits);
            return Fnv(h, (ulong)KrillSogVNext.KrillSogDecoderVersion);
        }

        private static ulong Fnv(ulong hash, ulong value)
        {
            for (int i = 0; i < 8; i++)
            {
                hash ^= (value >> (8 * i)) & 0xFF;
                hash *= 0x100000001b3UL;
            }
            return hash;
        }

        private static long Align(long offset) => (offset + StreamAlignment - 1) / StreamAlignment * StreamAlignment;

        private static string CachePath(string normalizedSourcePath)
        {
            ulong h = 0xcbf29ce484222325UL;
            foreach (byte b in Encoding.UTF8.GetBytes(normalizedSourcePath.ToUpperInvariant()))
                h = (h ^ b) * 0x100000001b3UL;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Krill", "sog-cache",
                Path.GetFileNameWithoutExtension(normalizedSourcePath) + "-" + h.ToString("x16") + SidecarExtension);
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return Path.GetFullPath(path.Trim()); } catch { return null; }
        }
    }
}
