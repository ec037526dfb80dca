/*
 * Sequential, 8-byte-packed struct of an origin vector, an item count, three unsigned words and a
 * bounds value.
 */
using System.Runtime.InteropServices;
using Vector3d = Clipping.Vector3d2;
using BoundsBox = Clipping.BoundingBoxF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct HeaderBlock
{
    public Vector3d Origin;

    public int ItemCount;

    public uint FlagsA;

    public uint Stride;

    public uint Offset;

    public BoundsBox Bounds;
}
