/*
 * Sequential per-packet record with identifiers, start-and-count ranges for blocks and sources, a
 * level-of-detail value, sort class, flags and order, local bounds, an error metric, and a run of
 * float fields named like matrix entries.
 */
using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkTransform
{
    public int PacketId;
    public int AssetIndex;
    public int FirstBlock;
    public uint BlockCount;
    public uint LodLevel;
    /// <summary>
    /// SourceStartIndex and SourceCount are both signed, unlike BlockCount, which is unsigned.
    /// </summary>
    public int SourceStartIndex;
    public int SourceCount;
    public uint SortClass;
    public uint PacketFlags;
    public uint Order;
    public BoundingBoxF LocalBounds;
    public float ErrorMetric;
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
