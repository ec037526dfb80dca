/*
 * Plain structs and enums for the Clipping interop layer: a raw frame view, a per-record entry and
 * a per-scene descriptor. Sequential layout keeps the fields in the order they are written.
 */
using System.Runtime.InteropServices;

namespace Clipping;

/// <summary>
/// Holds a raw void pointer, so it can be used only from unsafe code. Nothing in it frees what Data
/// points to.
/// </summary>
internal unsafe struct SurfaceFrame
{
    public void* Data;
    public uint Width;
    public uint Height;
    public uint Stride;
    public ulong Timestamp;
}

internal struct Vector3d2
{
    public double X;
    public double Y;
    public double Z;
}

/// <summary>
/// Pack = 8 lets the doubles in Header keep their 8-byte alignment, with the later fields following
/// in declared order.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct RecordEntry
{
    public Vector3d2 Header;
    public int FirstPacket;
    public uint PacketCount;
    public uint GlobalSplatOffset;
    public uint SourceSplatEnd;
    public BoundingBoxF LocalBounds;
}

/// <summary>
/// Explicit uint backing fixes this enum at four bytes.
/// </summary>
internal enum RenderVariant : uint
{
    Default = 0,
    Alternate = 1,
    Extended = 2,
    Legacy = 3
}

internal enum ShadowMode
{
    Off = 0,
    Low = 1,
    High = 2,
    Ultra = 3
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct SceneDesc
{
    public Vector3d2 WorldOrigin;
    public int VisibilityFlags;
    public int OwningAssemblyIndex;
    public uint Reserved0;
    public int AssetIndex;
    public uint VolumeStart;
    public uint VolumeCount;
    public uint PacketCount;
    public uint GlobalSplatOffset;
    public MatrixConverter LocalToWorld;
    public BoundingBoxF WorldBounds;
}
