/*
 * Instance record with 4-byte packing: two ids, asset and owning-assembly indices, a volume range,
 * visibility flags, two reserved words, a transform and world bounds.
 */
using System;
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RuntimeInstanceRecord
{
    public Guid InstanceId;
    public Guid AssetId;
    public int AssetIndex;
    public int OwningAssemblyIndex;
    /// <summary>
    /// VolumeStart and VolumeCount form a start/count range, the same shape as the one in
    /// VisiblePacketRecord.
    /// </summary>
    public int VolumeStart;
    public int VolumeCount;
    public KrillVisibilityFlags VisibilityFlags;
    public uint Reserved0;
    public uint Reserved1;
    public KrillMatrix4x4 LocalToWorld;
    // Per-instance world-space origin in double precision.
    public double WorldOriginX;
    public double WorldOriginY;
    public double WorldOriginZ;
    public KrillAabb WorldBounds;
}
