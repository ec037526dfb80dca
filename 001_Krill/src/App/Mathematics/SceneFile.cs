/*
 * Reads and writes a recorded scene as one binary stream: magic bytes, a fixed header, the scene's
 * descriptor and buffers, then a counted list of frames. Save and Load walk the same layout field
 * by field, so a change to one must be mirrored in the other. Byte arrays carry an Int64 length
 * prefix, and strings carry a UInt32 length prefix over UTF-8. Both readers throw when a length is
 * out of range or the stream ends early. Neither method closes the caller's stream.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Mathematics;

internal sealed class SceneFile
{
    private static readonly Byte[] Magic = Encoding.ASCII.GetBytes(StringTable.Mk());
    public const UInt32 FormatVersion = 1;

    public SceneHeader Header { get; set; } = new();

    public SceneData Scene { get; set; } = new();

    public List<FrameRecord> Frames { get; set; } = new();

    /// <summary>
    /// Writes the magic, then the header fields in declaration order, then the scene, then the
    /// frames. BinaryWriter writes numbers little-endian.
    /// </summary>
    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream, StringTable.Mg());

        // leaveOpen keeps the caller's stream usable after the writer is disposed at the end of
        // the method, which flushes it.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(this.Header.Version);
        writer.Write(this.Header.SectionCount);
        writer.Write(this.Header.SceneDescSize);
        writer.Write(this.Header.FrameDescSize);
        writer.Write(this.Header.SceneFrameSize);
        writer.Write(this.Header.ChannelSize);
        writer.Write(this.Header.ViewSize);
        writer.Write(this.Header.Timestamp);
        writer.Write(this.Header.Flags);
        WriteString(writer, this.Header.Label);
        WriteBytes(writer, this.Scene.Descriptor);
        WriteBuffers(writer, this.Scene.Buffers);
        // The frame count goes before the frames so Load knows how many to read back.
        writer.Write((UInt32) this.Frames.Count);
        foreach (var frame in this.Frames)
        {
            WriteString(writer, frame.Name);
            WriteBytes(writer, frame.Header);
            WriteBuffers(writer, frame.Buffers);
            WriteBytes(writer, frame.Metadata);
        }
    }

    /// <summary>
    /// Checks the magic first, then reads the header. Any version other than 1 is rejected before
    /// the body is read. The scene and frames are then read in the order Save wrote them. A
    /// truncated stream surfaces as EndOfStreamException, raised by the reader or by the length
    /// checks.
    /// </summary>
    public static SceneFile Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream, StringTable.Mg());

        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var magic = reader.ReadBytes(Magic.Length);
        // ReadBytes returns fewer bytes at end of stream, so a short result is rejected before the
        // byte comparison, which would otherwise index past it.
        if (magic.Length != Magic.Length || !MatchesMagic(magic))
            throw new InvalidDataException(StringTable.MH());

        var file = new SceneFile{Header = new SceneHeader(){Version = reader.ReadUInt32(), SectionCount = reader.ReadUInt32(), SceneDescSize = reader.ReadUInt32(), FrameDescSize = reader.ReadUInt32(), SceneFrameSize = reader.ReadUInt32(), ChannelSize = reader.ReadUInt32(), ViewSize = reader.ReadUInt32(), Timestamp = reader.ReadUInt64(), Flags = reader.ReadUInt32(), Label = ReadString(reader)}};
        if (file.Header.Version != 1)
            throw new InvalidDataException(
                $"{StringTable.Mh()}{file.Header.Version}{StringTable.MI()}{1}{StringTable.GetString330()}");

        file.Scene = new SceneData{Descriptor = ReadBytes(reader), Buffers = ReadBuffers(reader)};
        var count = reader.ReadUInt32();
        for (var index = 0; index < count; index++)
            file.Frames.Add(new FrameRecord{Name = ReadString(reader), Header = ReadBytes(reader), Buffers = ReadBuffers(reader), Metadata = ReadBytes(reader)});

        return file;
    }

    private static Boolean MatchesMagic(Byte[] bytes)
    {
        for (var i = 0; i < Magic.Length; i++)
            if (bytes[i] != Magic[i])
                return false;
        return true;
    }

    /// <summary>
    /// Each buffer is written as kind, width, height and recorded byte count, followed by its data
    /// with its own length prefix. ByteCount is stored as given and is not checked against the data
    /// length.
    /// </summary>
    private static void WriteBuffers(BinaryWriter writer, List<BufferRecord> buffers)
    {
        writer.Write((UInt32) buffers.Count);
        foreach (var buffer in buffers)
        {
            writer.Write((UInt32) buffer.Kind);
            writer.Write(buffer.Width);
            writer.Write(buffer.Height);
            writer.Write(buffer.ByteCount);
            WriteBytes(writer, buffer.Data);
        }
    }

    private static List<BufferRecord> ReadBuffers(BinaryReader reader)
    {
        var count = reader.ReadUInt32();
        // Caps the initial capacity at 64 so a large count read from the stream doesn't
        // preallocate a huge list. The loop still reads count entries and fails at end of stream
        // if they aren't there.
        var list = new List<BufferRecord>((Int32) Math.Min(count, 64u));
        for (var i = 0u; i < count; i++)
            list.Add(new BufferRecord{Kind = (ChunkMode) reader.ReadUInt32(), Width = reader.ReadUInt32(), Height = reader.ReadUInt32(), ByteCount = reader.ReadUInt64(), Data = ReadBytes(reader)});

        return list;
    }

    private static void WriteBytes(BinaryWriter writer, Byte[] bytes)
    {
        // A null array is written as length 0, which ReadBytes returns as an empty array.
        bytes ??= Array.Empty<Byte>();
        writer.Write((Int64) bytes.Length);
        writer.Write(bytes);
    }

    private static Byte[] ReadBytes(BinaryReader reader)
    {
        var num = reader.ReadInt64();
        // Rejects negative lengths and lengths above Int32.MaxValue before the Int32 cast.
        if (num < 0 || num > 0x7FFFFFFF)
            throw new InvalidDataException(
                $"{StringTable.Mi()}{num}{StringTable.MJ()}");

        if (num == 0)
            return Array.Empty<Byte>();

        var array = reader.ReadBytes((Int32) num);
        // BinaryReader.ReadBytes returns a shorter array at end of stream instead of throwing, so
        // the length is compared here.
        if (array.Length != num)
            throw new EndOfStreamException(
                $"{StringTable.Mj()}{num}{StringTable.GetText668()}{array.Length}{StringTable.GetString9()}");
        return array;
    }

    private static void WriteString(BinaryWriter writer, String text)
    {
        // Writes a UInt32 byte count followed by the raw UTF-8 bytes, not BinaryWriter's own
        // string format; a null string is written as empty.
        var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        writer.Write((UInt32) bytes.Length);
        writer.Write(bytes);
    }

    private static String ReadString(BinaryReader reader)
    {
        var num = reader.ReadUInt32();
        // A zero length returns an empty string without reading any bytes.
        if (num == 0)
            return string.Empty;

        var array = reader.ReadBytes((Int32) num);
        if (array.Length != num)
            throw new EndOfStreamException(StringTable.MK());

        return Encoding.UTF8.GetString(array);
    }
}
