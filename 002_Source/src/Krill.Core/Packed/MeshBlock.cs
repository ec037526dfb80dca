/*
 * Sequential, 8-byte-packed struct combining two vectors, eight 32-bit dimension and tag words, a
 * 64-bit key, an extent, a plane and four float tuning values.
 */
using System.Runtime.InteropServices;
using Vector3d = Clipping.Vector3d2;
using BoundsBox = Clipping.BoundingBoxF;
using PlaneData = Clipping.PlaneF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct MeshBlock
{
    public Vector3d Origin;

    public Vector3d Direction;

    public uint Width;

    public uint Height;

    public uint Depth;

    public uint Flags;

    public uint Mask;

    /// <summary>
    /// Index is signed, unlike the unsigned words around it, so it can hold negative values.
    /// </summary>
    public int Index;

    public uint Tag;

    public uint Order;

    public ulong Key;

    public BoundsBox Extent;

    public PlaneData Basis;

    public float Weight;

    public float Scale;

    public float Bias;

    public float Gain;
}
