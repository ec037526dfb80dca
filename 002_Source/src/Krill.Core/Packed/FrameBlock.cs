/*
 * Sequential, 8-byte-packed struct holding an origin and direction vector, three signed
 * dimensions, three unsigned words, then a transform and an extent, in that order.
 */
using System.Runtime.InteropServices;
using Vector3d = Clipping.Vector3d2;
using MatrixPacker = Clipping.MatrixConverter;
using BoundsBox = Clipping.BoundingBoxF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct FrameBlock
{
    public Vector3d Origin;

    public Vector3d Direction;

    public int Width;

    public int Height;

    public int Depth;

    public uint Flags;

    public uint Mask;

    public uint Index;

    public MatrixPacker Transform;

    public BoundsBox Extent;
}
