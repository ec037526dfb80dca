/*
 * Holds one captured buffer: its chunk kind, two dimensions, a recorded byte count and the copied
 * bytes.
 */
using System;

namespace App.Mathematics;

internal sealed class BufferRecord
{
    public ChunkMode Kind { get; set; }

    public UInt32 Width { get; set; }

    public UInt32 Height { get; set; }

    public UInt64 ByteCount { get; set; }

    public Byte[] Data { get; set; } = Array.Empty<Byte>();
}
