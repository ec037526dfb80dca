using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using App.Resources;
using SceneFrameInput = Licensing.SceneRenderParams;

namespace Licensing
{
    internal sealed class FrameRecord
    {
        public string Name { get; set; } = string.Empty;

        public byte[] Header { get; set; } = Array.Empty<byte>();

        public List<Block> Entries { get; set; } = new List<Block>();

        public byte[] Payload { get; set; } = Array.Empty<byte>();
    }

    internal sealed class SceneHeader
    {
        public uint Version { get; set; }

        public uint Width { get; set; }

        public uint Height { get; set; }

        public uint Depth { get; set; }

        public uint ChannelCount { get; set; }

        public uint BitsPerSample { get; set; }

        public uint Flags { get; set; }

        public ulong Timestamp { get; set; }

        public uint Checksum { get; set; }

        public string Label { get; set; } = string.Empty;
    }

    internal sealed class SceneArchive
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes(StringTable.CachedString216());
        public const uint ExpectedVersion = 1u;

        public SceneHeader Header { get; set; } = new SceneHeader();

        public Section Record { get; set; } = new Section();

        public List<FrameRecord> Frames { get; set; } = new List<FrameRecord>();

        public void Save(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream, StringTable.CachedString208());
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(this.Header.Version);
                writer.Write(this.Header.Width);
                writer.Write(this.Header.Height);
                writer.Write(this.Header.Depth);
                writer.Write(this.Header.ChannelCount);
                writer.Write(this.Header.BitsPerSample);
                writer.Write(this.Header.Flags);
                writer.Write(this.Header.Timestamp);
                writer.Write(this.Header.Checksum);
                WriteString(writer, this.Header.Label);
                WriteBuffer(writer, this.Record.Data);
                WriteBlocks(writer, this.Record.Blocks);
                writer.Write((uint)this.Frames.Count);
                foreach (FrameRecord frame in this.Frames)
                {
                    WriteString(writer, frame.Name);
                    WriteBuffer(writer, frame.Header);
                    WriteBlocks(writer, frame.Entries);
                    WriteBuffer(writer, frame.Payload);
                }
            }
        }

        public static SceneArchive Load(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream, StringTable.CachedString208());
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                byte[] magic = reader.ReadBytes(Magic.Length);
                if (magic.Length != Magic.Length || !HasMagic(magic))
                {
                    throw new InvalidDataException(StringTable.CachedString209());
                }

                SceneArchive archive = new SceneArchive();
                SceneHeader header = new SceneHeader();
                header.Version = reader.ReadUInt32();
                header.Width = reader.ReadUInt32();
                header.Height = reader.ReadUInt32();
                header.Depth = reader.ReadUInt32();
                header.ChannelCount = reader.ReadUInt32();
                header.BitsPerSample = reader.ReadUInt32();
                header.Flags = reader.ReadUInt32();
                header.Timestamp = reader.ReadUInt64();
                header.Checksum = reader.ReadUInt32();
                header.Label = ReadString(reader);
                archive.Header = header;
                if (header.Version != ExpectedVersion)
                {
                    throw new InvalidDataException($"{StringTable.CachedString210()}{header.Version}{StringTable.CachedString211()}{ExpectedVersion}{StringTable.CachedString49()}");
                }

                Section record = new Section();
                record.Data = ReadBuffer(reader);
                record.Blocks = ReadBlocks(reader);
                archive.Record = record;
                uint frameCount = reader.ReadUInt32();
                for (uint index = 0u; index < frameCount; index++)
                {
                    FrameRecord frame = new FrameRecord();
                    frame.Name = ReadString(reader);
                    frame.Header = ReadBuffer(reader);
                    frame.Entries = ReadBlocks(reader);
                    frame.Payload = ReadBuffer(reader);
                    archive.Frames.Add(frame);
                }

                return archive;
            }
        }

        private static bool HasMagic(byte[] bytes)
        {
            for (int index = 0; index < Magic.Length; index++)
            {
                if (bytes[index] != Magic[index])
                {
                    return false;
                }
            }

            return true;
        }

        private static void WriteBlocks(BinaryWriter writer, List<Block> blocks)
        {
            writer.Write((uint)blocks.Count);
            foreach (Block block in blocks)
            {
                writer.Write((uint)block.Owner);
                writer.Write(block.Flags);
                writer.Write(block.Version);
                writer.Write(block.Hash);
                WriteBuffer(writer, block.Payload);
            }
        }

        private static List<Block> ReadBlocks(BinaryReader reader)
        {
            uint count = reader.ReadUInt32();
            List<Block> blocks = new List<Block>((int)Math.Min(count, 64u));
            for (uint index = 0u; index < count; index++)
            {
                Block block = new Block();
                block.Owner = (ExtendedResultCode)reader.ReadUInt32();
                block.Flags = reader.ReadUInt32();
                block.Version = reader.ReadUInt32();
                block.Hash = reader.ReadUInt64();
                block.Payload = ReadBuffer(reader);
                blocks.Add(block);
            }

            return blocks;
        }

        private static void WriteBuffer(BinaryWriter writer, byte[]? buffer)
        {
            if (buffer == null)
            {
                buffer = Array.Empty<byte>();
            }

            writer.Write((long)buffer.Length);
            writer.Write(buffer);
        }

        private static byte[] ReadBuffer(BinaryReader reader)
        {
            long length = reader.ReadInt64();
            byte[] buffer;
            if (length < 0L || length > int.MaxValue)
            {
                throw new InvalidDataException($"{StringTable.CachedString212()}{length}{StringTable.CachedString213()}");
            }

            if (length == 0L)
            {
                return Array.Empty<byte>();
            }

            buffer = reader.ReadBytes((int)length);
            if (buffer.Length != length)
            {
                throw new EndOfStreamException($"{StringTable.CachedString214()}{length}{StringTable.CachedString117()}{buffer.Length}{StringTable.CachedString45()}");
            }

            return buffer;
        }

        private static void WriteString(BinaryWriter writer, string? value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            uint length = reader.ReadUInt32();
            if (length == 0u)
            {
                return string.Empty;
            }

            byte[] bytes = reader.ReadBytes((int)length);
            if (bytes.Length != (long)(ulong)length)
            {
                throw new EndOfStreamException(StringTable.CachedString215());
            }

            return Encoding.UTF8.GetString(bytes);
        }
    }

    internal static class CaptureSession
    {
        private sealed class FrameSample
        {
            public FrameRecord Frame { get; set; } = null!;

            public double PositionX { get; set; }

            public double PositionY { get; set; }

            public double PositionZ { get; set; }
        }

        private static readonly object sync = new object();

        private static Section? scene;

        private static string sceneName = string.Empty;

        private static bool pickNearest;

        private static double targetX;

        private static double targetY;

        private static double targetZ;

        private static readonly List<FrameSample> pendingSamples = new List<FrameSample>();

        private static readonly List<FrameRecord> committedFrames = new List<FrameRecord>();

        public static bool IsActive { get; private set; }

        public static bool HasRecord
        {
            get
            {
                lock (sync)
                {
                    return scene != null;
                }
            }
        }

        public static int FrameCount
        {
            get
            {
                lock (sync)
                {
                    return committedFrames.Count;
                }
            }
        }

        public static void Begin()
        {
            lock (sync)
            {
                scene = null;
                sceneName = string.Empty;
                pickNearest = false;
                pendingSamples.Clear();
                committedFrames.Clear();
                IsActive = true;
            }
        }

        public static void End()
        {
            lock (sync)
            {
                IsActive = false;
                sceneName = string.Empty;
                pickNearest = false;
                pendingSamples.Clear();
            }
        }

        public static void SetScene(string name, double x, double y, double z, bool nearest)
        {
            lock (sync)
            {
                sceneName = name ?? string.Empty;
                targetX = x;
                targetY = y;
                targetZ = z;
                pickNearest = nearest;
                pendingSamples.Clear();
            }
        }

        public static bool Commit()
        {
            lock (sync)
            {
                if (pendingSamples.Count == 0)
                {
                    return false;
                }

                FrameSample chosen = pendingSamples[pendingSamples.Count - 1];
                if (pickNearest)
                {
                    double best = double.MaxValue;
                    foreach (FrameSample sample in pendingSamples)
                    {
                        double dx = sample.PositionX - targetX;
                        double dy = sample.PositionY - targetY;
                        double dz = sample.PositionZ - targetZ;
                        double distance = (dx * dx) + (dy * dy) + (dz * dz);
                        if (distance <= best)
                        {
                            best = distance;
                            chosen = sample;
                        }
                    }
                }

                chosen.Frame.Name = sceneName;
                committedFrames.Add(chosen.Frame);
                pendingSamples.Clear();
                return true;
            }
        }

        public static void RecordScene(in global::Krill.Packed.RenderState sceneDesc)
        {
            if (!IsActive)
            {
                return;
            }

            Section section = new Section();
            section.Data = ToBytes<global::Krill.Packed.RenderState>(in sceneDesc);
            section.Blocks = new List<Block>(8)
            {
                CaptureSurface(ExtendedResultCode.Success, in sceneDesc.PackedSplats),
                CaptureSurface(ExtendedResultCode.Retry, in sceneDesc.ShCoefficients),
                CaptureSurface(ExtendedResultCode.BadHandle, in sceneDesc.ObjectRecords),
                CaptureSurface(ExtendedResultCode.BadState, in sceneDesc.SceneDescs),
                CaptureSurface(ExtendedResultCode.BadSize, in sceneDesc.ChunkHeaders),
                CaptureSurface(ExtendedResultCode.BadFormat, in sceneDesc.ChunkDescriptors),
                CaptureSurface(ExtendedResultCode.BadIndex, in sceneDesc.ChunkTags),
                CaptureSurface(ExtendedResultCode.BadCount, in sceneDesc.ChunkRefs),
            };
            lock (sync)
            {
                scene = section;
            }
        }

        public static unsafe void RecordFrame(in global::Krill.Packed.ViewState frameInput, in SceneFrameInput sceneFrameInput)
        {
            if (!IsActive)
            {
                return;
            }

            FrameRecord record = new FrameRecord();
            record.Header = ToBytes<global::Krill.Packed.ViewState>(in frameInput);
            record.Payload = ToBytes<SceneFrameInput>(in sceneFrameInput);
            record.Entries = new List<Block>(4)
            {
                CaptureSurface(ExtendedResultCode.Degraded, in frameInput.ChunkRecords),
                CaptureSurface(ExtendedResultCode.DegradedRetry, in frameInput.ChunkBlocks),
                CaptureSurface(ExtendedResultCode.Fatal, in frameInput.ChunkMetas),
                CaptureSurface(ExtendedResultCode.FatalRetry, in frameInput.ChunkKeys),
            };
            SceneFrameInput input = sceneFrameInput;
            float* position = &input.CameraPosition.X;
            double x = *position;
            double y = position[1];
            double z = position[2];
            lock (sync)
            {
                FrameSample sample = new FrameSample();
                sample.Frame = record;
                sample.PositionX = x;
                sample.PositionY = y;
                sample.PositionZ = z;
                pendingSamples.Add(sample);
            }
        }

        public static SceneArchive Build(string label, ulong timestamp, uint checksum)
        {
            lock (sync)
            {
                if (scene == null)
                {
                    throw new InvalidOperationException(StringTable.CachedString217());
                }

                if (committedFrames.Count == 0)
                {
                    throw new InvalidOperationException(StringTable.CachedString218());
                }

                SceneArchive archive = new SceneArchive();
                SceneHeader header = new SceneHeader();
                header.Version = SceneArchive.ExpectedVersion;
                header.Width = 11u;
                header.Height = (uint)Unsafe.SizeOf<global::Krill.Packed.RenderState>();
                header.Depth = (uint)Unsafe.SizeOf<global::Krill.Packed.ViewState>();
                header.ChannelCount = (uint)Unsafe.SizeOf<SceneFrameInput>();
                header.BitsPerSample = (uint)Unsafe.SizeOf<App.Mathematics.ChunkCounts>();
                header.Flags = (uint)Unsafe.SizeOf<NativeSurfaceInfo>();
                header.Timestamp = timestamp;
                header.Checksum = checksum;
                header.Label = label ?? string.Empty;
                archive.Header = header;
                archive.Record = scene;
                archive.Frames = new List<FrameRecord>(committedFrames);
                return archive;
            }
        }

        private static unsafe Block CaptureSurface(ExtendedResultCode kind, in NativeSurfaceInfo view)
        {
            long size = view.Width * (long)view.Height;
            byte[] payload;
            if (size > int.MaxValue)
            {
                throw new InvalidOperationException($"{StringTable.CachedString219()}{kind}{StringTable.CachedString220()}{size}{StringTable.CachedString221()}" + StringTable.CachedString222());
            }

            if (view.Data == null || size <= 0L)
            {
                payload = Array.Empty<byte>();
            }
            else
            {
                payload = new ReadOnlySpan<byte>(view.Data, (int)size).ToArray();
            }

            Block block = new Block();
            block.Owner = kind;
            block.Flags = view.Width;
            block.Version = view.Height;
            block.Hash = view.Cookie;
            block.Payload = payload;
            return block;
        }

        private static byte[] ToBytes<T>(in T value)
            where T : unmanaged
        {
            return MemoryMarshal
                .AsBytes(MemoryMarshal.CreateReadOnlySpan(in Unsafe.AsRef(in value), 1))
                .ToArray();
        }
    }
}
