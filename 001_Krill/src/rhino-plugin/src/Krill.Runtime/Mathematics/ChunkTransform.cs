using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkTransform
{
    public int X;
    public int Y;
    public int Z;
    public uint Id;
    public uint Group;
    public int Row;
    public int Col;
    public uint Flags;
    public uint Mask;
    public uint Order;
    public BoundingBoxF Table;
    public float M11;
    public float M12;
    public float M13;
    public float M14;
    public float M21;
    public float M22;
    public float M23;
    public float M24;
    public float M31;
    public float M32;
    public float M33;
    public float M34;
    public float M41;
    public float M42;
}
