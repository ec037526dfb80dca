/*
 * Carries a nested clustering's output: for each level, an array of cluster ids with one entry per
 * leaf and the level's cluster count, plus a storage order and an optional Morton basis. A
 * separate mutable class collects per-stage clustering times.
 */
using System.Buffers;

namespace Krill.Data.Hlod;

public sealed class KrillLodClusterStageTimings
{
    public double PrepSeconds { get; set; }
    public double SortSeconds { get; set; }
    public double SubdivideSeconds { get; set; }
    public double SnapshotSeconds { get; set; }
}

public sealed class KrillLodNestedClusteringResult
{
    private readonly int[][] clusterIdsPerLevel;
    private readonly int[] clusterCountPerLevel;
    private readonly int[] storageOrder;
    private readonly KrillLodMortonBasis? mortonBasis;

    public KrillLodNestedClusteringResult(int[][] clusterIdsPerLevel, int[] clusterCountPerLevel, int[] storageOrder, KrillLodMortonBasis? mortonBasis = null)
    {
        // The arrays are stored as passed, not copied, so KrillLodBaker's in-place rewrite of cell
        // ids is visible through these properties.
        this.clusterIdsPerLevel = clusterIdsPerLevel;
        this.clusterCountPerLevel = clusterCountPerLevel;
        this.storageOrder = storageOrder;
        this.mortonBasis = mortonBasis;
    }

    public int[][] ClusterIdsPerLevel => clusterIdsPerLevel;
    public int[] ClusterCountPerLevel => clusterCountPerLevel;
    public int[] StorageOrder => storageOrder;

    /// <summary>The ordering basis, kept for consistent re-clustering of additional
    /// levels.</summary>
    public KrillLodMortonBasis? MortonBasis => mortonBasis;
}
