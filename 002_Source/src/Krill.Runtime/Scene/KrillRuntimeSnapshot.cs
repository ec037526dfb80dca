/*
 * Holds a scene's runtime state as flat, index-addressed tables: asset, assembly, instance,
 * volume, convex-piece, plane and packet records, integer index lists, and per-asset LOD and
 * setting values. Each table is a PooledBuffer exposed directly, so callers fill and read it in
 * place; two List tables hold arrays instead. Clear empties every table and zeroes SceneVersion
 * while the pooled buffers keep their rented capacity, so one snapshot can be refilled repeatedly
 * without new allocations. Dispose hands the pooled arrays back to the shared pool.
 */
using Krill.Data;
using Krill.Domain;

namespace Krill.Runtime.Scene;

public sealed class KrillRuntimeSnapshot : IDisposable
{
    /// <summary>
    /// Nothing in this class checks LOD counts against this limit, so writers of the per-asset LOD
    /// tables must keep to it themselves.
    /// </summary>
    public const int MaxLodLevels = 7;

    /// <summary>
    /// Only code in this assembly can set it, through SceneVersion; Clear resets it to 0, so an
    /// emptied snapshot reports version 0.
    /// </summary>
    private long sceneVersion;

    private readonly PooledBuffer<RuntimeAssetRecord> assets;
    private readonly PooledBuffer<RuntimeAssemblyRecord> assemblies;
    private readonly PooledBuffer<RuntimeInstanceRecord> instances;
    private readonly PooledBuffer<RuntimeVolumeRecord> volumes;
    private readonly PooledBuffer<RuntimeConvexPieceRecord> pieces;
    private readonly PooledBuffer<RuntimePlaneRecord> planes;
    private readonly PooledBuffer<RuntimePacketRecord> packets;
    private readonly PooledBuffer<int> rootAssemblyIndices;
    private readonly PooledBuffer<int> assemblyChildren;
    private readonly PooledBuffer<int> assemblyInstances;
    private readonly PooledBuffer<int> instanceVolumeIndices;
    private readonly PooledBuffer<float> assetCutBoundsExpansions;
    private readonly PooledBuffer<bool> assetForceLeafLevels;
    /// <summary>
    /// A plain list rather than a pooled buffer because each entry is its own array; Clear empties
    /// it, but Dispose leaves it because there is no rented storage to return.
    /// </summary>
    private readonly List<bool[]> assetEditedRegions = [];
    private readonly PooledBuffer<int> assetLodLevelCounts;
    private readonly PooledBuffer<int> assetLodFirstPackets;
    private readonly PooledBuffer<int> assetLodPacketCounts;
    private readonly PooledBuffer<float> assetLodErrorMetrics;

    /// <summary>
    /// Like assetEditedRegions, a managed list of arrays that Clear empties and Dispose leaves as
    /// it is.
    /// </summary>
    private readonly List<SplatQuantRange[]> assetPacketRanges = [];

    /// <summary>
    /// Each buffer starts with no storage and rents its first array, of at least 16 slots, on its
    /// first Add, SetCount or EnsureCapacity.
    /// </summary>
    public KrillRuntimeSnapshot()
    {
        assets = new PooledBuffer<RuntimeAssetRecord>();
        assemblies = new PooledBuffer<RuntimeAssemblyRecord>();
        instances = new PooledBuffer<RuntimeInstanceRecord>();
        volumes = new PooledBuffer<RuntimeVolumeRecord>();
        pieces = new PooledBuffer<RuntimeConvexPieceRecord>();
        planes = new PooledBuffer<RuntimePlaneRecord>();
        packets = new PooledBuffer<RuntimePacketRecord>();
        rootAssemblyIndices = new PooledBuffer<int>();
        assemblyChildren = new PooledBuffer<int>();
        assemblyInstances = new PooledBuffer<int>();
        instanceVolumeIndices = new PooledBuffer<int>();
        assetCutBoundsExpansions = new PooledBuffer<float>();
        assetForceLeafLevels = new PooledBuffer<bool>();
        assetLodLevelCounts = new PooledBuffer<int>();
        assetLodFirstPackets = new PooledBuffer<int>();
        assetLodPacketCounts = new PooledBuffer<int>();
        assetLodErrorMetrics = new PooledBuffer<float>();
    }

    public long SceneVersion { get => sceneVersion; internal set => sceneVersion = value; }
    /// <summary>
    /// These properties return the buffers themselves, not copies, so Add, SetCount and ref
    /// indexing through them change the snapshot directly.
    /// </summary>
    public PooledBuffer<RuntimeAssetRecord> Assets => assets;
    public PooledBuffer<RuntimeAssemblyRecord> Assemblies => assemblies;
    public PooledBuffer<RuntimeInstanceRecord> Instances => instances;
    public PooledBuffer<RuntimeVolumeRecord> Volumes => volumes;
    public PooledBuffer<RuntimeConvexPieceRecord> ConvexPieces => pieces;
    public PooledBuffer<RuntimePlaneRecord> Planes => planes;
    public PooledBuffer<RuntimePacketRecord> Packets => packets;
    public PooledBuffer<int> RootAssemblyIndices => rootAssemblyIndices;
    public PooledBuffer<int> AssemblyChildren => assemblyChildren;
    public PooledBuffer<int> AssemblyInstances => assemblyInstances;
    public PooledBuffer<int> InstanceVolumeIndices => instanceVolumeIndices;
    public PooledBuffer<float> AssetCutBoundsExpansions => assetCutBoundsExpansions;
    public PooledBuffer<bool> AssetForceLeafLevels => assetForceLeafLevels;
    public List<bool[]> AssetEditedRegions => assetEditedRegions;
    public PooledBuffer<int> AssetLodLevelCounts => assetLodLevelCounts;
    public PooledBuffer<int> AssetLodFirstPackets => assetLodFirstPackets;
    public PooledBuffer<int> AssetLodPacketCounts => assetLodPacketCounts;
    public PooledBuffer<float> AssetLodErrorMetrics => assetLodErrorMetrics;
    public List<SplatQuantRange[]> AssetPacketRanges => assetPacketRanges;

    /// <summary>
    /// Only counts are reset: the pooled arrays keep their capacity and their old element values,
    /// which stay hidden behind Count until overwritten.
    /// </summary>
    public void Clear()
    {
        SceneVersion = 0;
        Assets.Clear();
        Assemblies.Clear();
        Instances.Clear();
        Volumes.Clear();
        ConvexPieces.Clear();
        Planes.Clear();
        Packets.Clear();
        RootAssemblyIndices.Clear();
        AssemblyChildren.Clear();
        AssemblyInstances.Clear();
        InstanceVolumeIndices.Clear();
        AssetCutBoundsExpansions.Clear();
        AssetForceLeafLevels.Clear();
        AssetEditedRegions.Clear();
        AssetLodLevelCounts.Clear();
        AssetLodFirstPackets.Clear();
        AssetLodPacketCounts.Clear();
        AssetLodErrorMetrics.Clear();
        AssetPacketRanges.Clear();
    }

    /// <summary>
    /// Returns each pooled array to ArrayPool.Shared and zeroes its count. A buffer used after this
    /// rents a fresh array the next time it grows.
    /// </summary>
    public void Dispose()
    {
        Assets.Dispose();
        Assemblies.Dispose();
        Instances.Dispose();
        Volumes.Dispose();
        ConvexPieces.Dispose();
        Planes.Dispose();
        Packets.Dispose();
        RootAssemblyIndices.Dispose();
        AssemblyChildren.Dispose();
        AssemblyInstances.Dispose();
        InstanceVolumeIndices.Dispose();
        AssetCutBoundsExpansions.Dispose();
        AssetForceLeafLevels.Dispose();
        AssetLodLevelCounts.Dispose();
        AssetLodFirstPackets.Dispose();
        AssetLodPacketCounts.Dispose();
        AssetLodErrorMetrics.Dispose();
    }
}
