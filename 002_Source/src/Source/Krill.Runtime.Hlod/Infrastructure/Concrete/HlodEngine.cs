using System.Runtime.InteropServices;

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
