/*
 * Sequential struct padded to at least 144 bytes, holding a transform, two bounds values, a plane
 * and four unsigned words.
 */
using System.Runtime.InteropServices;
using MatrixPacker = Clipping.MatrixConverter;
using BoundsBox = Clipping.BoundingBoxF;
using PlaneData = Clipping.PlaneF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 144)]
internal struct MaterialBlock
{
    public MatrixPacker Transform;

    public BoundsBox Center;

    public BoundsBox Radius;

    public PlaneData Basis;

    public uint Kind;

    public uint Level;

    public uint Extra;

    public uint Tag;
}
