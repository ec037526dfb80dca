/*
 * Sequential, 8-byte-packed struct of an origin, width, height, mixed signed and unsigned words, a
 * transform and an extent; unlike FrameBlock, Flags comes before Depth.
 */
using System.Runtime.InteropServices;
using Vector3d = Clipping.Vector3d2;
using MatrixPacker = Clipping.MatrixConverter;
using BoundsBox = Clipping.BoundingBoxF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct TextureBlock
{
    public Vector3d Origin;

    public int Width;

    public int Height;

    public uint Flags;

    public int Depth;

    public uint Mask;

    public uint Index;

    public uint Tag;

    public uint Order;

    public MatrixPacker Transform;

    public BoundsBox Extent;
}
