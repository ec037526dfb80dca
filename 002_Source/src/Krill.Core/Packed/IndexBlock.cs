/*
 * Sequential struct with the same field types as ChunkBlock, but without its fixed 96-byte size.
 */
using System.Runtime.InteropServices;
using MatrixPacker = Clipping.MatrixConverter;
using BoundsBox = Clipping.BoundingBoxF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct IndexBlock
{
    public MatrixPacker Transform;

    public BoundsBox Pivot;

    public uint Tag;

    public uint Stamp;
}
