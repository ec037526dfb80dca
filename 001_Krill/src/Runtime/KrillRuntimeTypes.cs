/*
 * Runtime records for assemblies, assets, convex pieces, instances, packets and planes, each laid
 * out sequentially with Pack = 4. Integer index and count fields link the records to one another.
 */
using System;
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RuntimeAssemblyRecord
    {
        public Guid AssemblyId;
        public Guid RhinoOwnerId;
        public int ParentAssemblyIndex;
        /// <summary>
        /// FirstChild with ChildCount reads as a span: FirstChild 5 and ChildCount 3 would cover
        /// child indices 5, 6 and 7.
        /// </summary>
        public int FirstChild;
        public int ChildCount;
        public int FirstInstance;
        public int InstanceCount;
        public KrillVisibilityFlags VisibilityFlags;
        public uint Reserved0;
        public KrillMatrix4x4 LocalToWorld;
        public KrillAabb WorldBounds;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RuntimeAssetRecord
    {
        public Guid AssetId;
        public int FirstPacket;
        public int PacketCount;
        public uint GlobalSplatOffset;
        public uint Reserved0;
        public KrillAabb LocalBounds;
        /// <summary>
        /// Six floats give the minimum and maximum corners of the quantized position range, and the
        /// next six do the same for scale, stored flat and not as vector types.
        /// </summary>
        public float QuantPosMinX;
        public float QuantPosMinY;
        public float QuantPosMinZ;
        public float QuantPosMaxX;
        public float QuantPosMaxY;
        public float QuantPosMaxZ;
        public float QuantScaleMinX;
        public float QuantScaleMinY;
        public float QuantScaleMinZ;
        public float QuantScaleMaxX;
        public float QuantScaleMaxY;
        public float QuantScaleMaxZ;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RuntimeConvexPieceRecord
    {
        public int FirstPlane;
        public int PlaneCount;
        public KrillAabb WorldBounds;
    }

    /// <summary>
    /// Pack = 4 lets the three doubles start on any four-byte boundary, so no padding is inserted
    /// before WorldOriginX.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RuntimeInstanceRecord
    {
        public Guid InstanceId;
        public Guid AssetId;
        public int AssetIndex;
        public int OwningAssemblyIndex;
        public int VolumeStart;
        public int VolumeCount;
        public KrillVisibilityFlags VisibilityFlags;
        public uint Reserved0;
        public KrillMatrix4x4 LocalToWorld;
        public double WorldOriginX;
        public double WorldOriginY;
        public double WorldOriginZ;
        public KrillAabb WorldBounds;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RuntimePacketRecord
    {
        public int PacketId;
        public int AssetIndex;
        public int FirstBlock;
        /// <summary>
        /// BlockCount and LodLevel are shorts, so each tops out at 32,767.
        /// </summary>
        public short BlockCount;
        public short LodLevel;
        public int SourceStartIndex;
        public int SourceCount;
        public KrillAabb LocalBounds;
        public KrillObb LocalOrientedBounds;
        public float ErrorMetric;
        /// <summary>
        /// Two ushort-backed enums sit side by side and take four bytes together.
        /// </summary>
        public KrillSortClass SortClass;
        public KrillPacketFlags Flags;
        public int ParentPacketId;
        public int RegionId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RuntimePlaneRecord
    {
        /// <summary>
        /// Wraps a single KrillPlane, giving planes their own record type.
        /// </summary>
        public KrillPlane Plane;
    }
}
