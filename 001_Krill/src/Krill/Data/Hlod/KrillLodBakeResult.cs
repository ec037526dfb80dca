using System.Collections.Generic;

namespace Krill.Data.Hlod;

/// <summary>Output of one LOD bake pass (reductions in ascending order).</summary>
public sealed class KrillLodLevelResult(
    int reduction,
    SplatData[] proxies,
    double medianVisibleDiameter,
    float[] proxyVisibleDiameters,
    byte[] proxyShRest = null)
{
    public int Reduction { get; } = reduction;
    public SplatData[] Proxies { get; } = proxies;
    public double MedianVisibleDiameter { get; } = medianVisibleDiameter;
    public float[] ProxyVisibleDiameters { get; } = proxyVisibleDiameters;

    /// <summary>Per-proxy SH-rest coefficients, parallel to
    /// <see cref="Proxies"/> rows; may be null.
    /// </summary>
    public byte[] ProxyShRest { get; } = proxyShRest;
}

/// <summary>
/// Serialized nested-cluster structure as dense cell-index arrays.
/// Null on the result means "no hierarchy" (single-proxy mode).
/// </summary>
public sealed class KrillLodNesting(int cellCount, int[] leafCellId, int[][] clusterCellId)
{
    /// <summary>Total cell count: indices in [0,CellCount) are leaves, the rest
    /// are clusters.</summary>
    public int CellCount { get; } = cellCount;

    /// <summary>One 0-based cell index per leaf.</summary>
    public int[] LeafCellId { get; } = leafCellId;

    /// <summary>Per cluster: the child cell indices.</summary>
    public int[][] ClusterCellId { get; } = clusterCellId;
}

/// <summary>
/// Per-stage seconds for one bake. Setters are public so the bake can fill each bucket as its stage
/// runs.
/// </summary>
public sealed class KrillLodBakeStageTimings
{
    /// <summary>
    /// Each property is one stage. ClusterStages and NestingClusterStages below split
    /// ClusterSeconds and NestingSeconds further.
    /// </summary>
    public double SigmaPrecomputeSeconds { get; set; }
    public double LeafMedianSeconds { get; set; }
    public double BboxSeconds { get; set; }
    public double ClusterSeconds { get; set; }
    public double MergeBucketSeconds { get; set; }
    public double MergeReduceSeconds { get; set; }
    public double ProxyMedianSeconds { get; set; }
    public double NestingSeconds { get; set; }

    /// <summary>
    /// Finer buckets inside <see cref="ClusterSeconds"/>.
    /// </summary>
    public KrillLodClusterStageTimings ClusterStages { get; } = new KrillLodClusterStageTimings();

    /// <summary>Finer buckets inside <see cref="NestingSeconds"/>.</summary>
    public KrillLodClusterStageTimings NestingClusterStages { get; } = new KrillLodClusterStageTimings();
}

/// <summary>
/// Output of a whole bake. Clustering and Nesting are null together on the single-proxy path. A
/// null stageTimings is replaced by an empty instance, so callers never need a null check.
/// </summary>
public sealed class KrillLodBakeResult(
    IReadOnlyList<KrillLodLevelResult> levels,
    double medianLeafVisibleDiameter,
    double elapsedSeconds,
    int[] leafStorageOrder,
    KrillLodNestedClusteringResult clustering = null,
    KrillLodNesting nesting = null,
    KrillLodBakeStageTimings stageTimings = null)
{
    /// <summary>
    /// One entry per baked level, each carrying its own Reduction factor.
    /// </summary>
    public IReadOnlyList<KrillLodLevelResult> Levels { get; } = levels;
    public double MedianLeafVisibleDiameter { get; } = medianLeafVisibleDiameter;
    public double ElapsedSeconds { get; } = elapsedSeconds;

    /// <summary>Optional leaf storage order. Null means no
    /// reordering is necessary.</summary>
    public int[] LeafStorageOrder { get; } = leafStorageOrder;

    /// <summary>Nested-cluster hierarchy; null on the single-proxy fallback path.</summary>
    public KrillLodNestedClusteringResult Clustering { get; } = clustering;

    /// <summary>Dense cell-index hierarchy matching <see cref="Clustering"/>;
    /// null on the single-proxy path.</summary>
    public KrillLodNesting Nesting { get; } = nesting;

    /// <summary>Finer stage timings recorded during the bake. Never null.</summary>
    public KrillLodBakeStageTimings StageTimings { get; } = stageTimings ?? new KrillLodBakeStageTimings();
}
