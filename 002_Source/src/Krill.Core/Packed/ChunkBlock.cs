/*
 * Sequential struct padded to at least 96 bytes, pairing a transform and bounds with two unsigned
 * words.
 */
using System.Runtime.InteropServices;
using MatrixPacker = Clipping.MatrixConverter;
using BoundsBox = Clipping.BoundingBoxF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 96)]
internal struct ChunkBlock
{
    public MatrixPacker Transform;

    public BoundsBox Pivot;

    public uint Flags;

    public uint Stamp;
}
