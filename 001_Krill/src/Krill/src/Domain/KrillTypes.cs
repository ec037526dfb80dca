/*
 * Shared domain enums for visibility, asset kind, sorting, packets, volumes and block-edit exit.
 * Each has a fixed underlying type, and the Flags ones combine bit by bit.
 */
using System;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Data.Hlod;
using Krill.Runtime.Scene;

namespace Krill.Domain
{
    /// <summary>
    /// Each member is one bit, so states combine: Visible | Locked is 3, and None (0) means no bit
    /// is set.
    /// </summary>
    [Flags]
    public enum KrillVisibilityFlags : uint
    {
        None = 0,
        Visible = 1u << 0,
        Locked = 1u << 1,
        HiddenByRhino = 1u << 2,
        HiddenByKrill = 1u << 3
    }

    public enum KrillAssetKind : int
    {
        /// <summary>
        /// Only Unknown has an explicit value; Scan through Procedural follow as 1 to 4.
        /// </summary>
        Unknown = 0,
        Scan,
        Prop,
        Vegetation,
        Procedural
    }

    public enum KrillSortClass : ushort
    {
        Default = 0,
        OpaqueLike = 1,
        AlphaWeighted = 2,
        HighImportance = 3
    }

    /// <summary>
    /// A ushort base leaves room for 16 bits; four are defined here.
    /// </summary>
    [Flags]
    public enum KrillPacketFlags : ushort
    {
        None = 0,
        Leaf = 1 << 0,
        Coarse = 1 << 1,
        Streamable = 1 << 2,
        SourceStable = 1 << 3
    }

    [Flags]
    public enum KrillVolumeRuntimeFlags : uint
    {
        None = 0,
        Enabled = 1u << 0,
        InheritToChildren = 1u << 1
    }

    /// <summary>
    /// Explicit uint backing gives the volume enums a fixed four-byte size wherever they are
    /// stored.
    /// </summary>
    public enum KrillVolumeScopeKind : uint
    {
        Global = 0,
        Assembly = 1,
        SubAssembly = 2,
        InstanceGroup = 3,
        Leaf = 4
    }

    public enum KrillVolumeEvalKind : uint
    {
        Aabb = 0,
        Obb = 1,
        Plane = 2,
        ConvexPieceUnion = 3
    }

    public enum KrillVolumeMode : uint
    {
        Cut = 0,
        Crop = 1
    }

    public enum KrillVolumeShapeKind : uint
    {
        Unknown = 0,
        Aabb = 1,
        Obb = 2,
        Brep = 3,
        Mesh = 4,
        Plane = 5,
        ConvexPrism = 6
    }

    public enum KrillBlockEditExitKind
    {
        /// <summary>
        /// None is zero, so an unset exit kind reads as None.
        /// </summary>
        None = 0,
        Apply = 1,
        Cancel = 2,
        Heuristic = 3
    }
}
