using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkHeader
{
    public Vector3d2 PrimaryHandle;
    public Vector3d2 SecondaryHandle;
    public int FirstCount;
    public int SecondCount;
    public int Flags;
    public uint Offset;
    public uint Size;
    public uint Stride;
    public MatrixConverter Bounds;
    public BoundingBoxF Table;
}
