/*
 * Packet record with 4-byte packing: asset and block ranges, a source index range, LOD level,
 * axis-aligned and oriented local bounds, an error metric, a sort class, flags, and parent and
 * region ids.
 */
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RuntimePacketRecord
{
    public int PacketId;
    public int AssetIndex;
    public int FirstBlock;
    /// <summary>
    /// BlockCount and LodLevel are 16-bit, so neither can go above 32767.
    /// </summary>
    public short BlockCount;
    public short LodLevel;
    public int SourceStartIndex;
    public int SourceCount;
    public KrillAabb LocalBounds;
    public KrillObb LocalOrientedBounds;
    public float ErrorMetric;
    public KrillSortClass SortClass;
    public KrillPacketFlags Flags;
    public int ParentPacketId;
    public int RegionId;
}
