namespace Krill.Data.Hlod;

/// <summary>
/// Per-stage wall-clock breakdown of one LOD bake (the bench's profile path). Stages:
/// sigmaPrecompute is the shared per-splat density + KD cell-sort (each
/// splat's sqrt(det(Σ)) is computed exactly once and reused by the leaf median, the extent
/// cap and the world-space merge volume); leafMedian is the flat med-of-sorted tail; bbox / cluster are the rotation-aware
/// world-space merge; mergeReduce is kept for JSON shape stability. proxyMedian is the per-bucket
/// proxy build; nesting is the widened frustum-stable nesting pass. Times are
/// wall-clock seconds. `clusterStages` and `nestingClusterStages` are the
/// per-cluster-pass breakdowns of the hot KrillLodClusterer.Build call.
/// </summary>
public sealed class KrillLodBakeStageTimings
{
    /// <summary>
    /// Both sub-stage breakdowns are built with this instance and have no setters, so the clusterer
    /// fills them in place and they are never null.
    /// </summary>
    private readonly KrillLodClusterStageTimings _clusterStages = new();
    private readonly KrillLodClusterStageTimings _nestingClusterStages = new();

    /// <summary>
    /// All stage times start at 0, so a stage that did not run in this bake reports 0 seconds.
    /// </summary>
    public double SigmaPrecomputeSeconds { get; set; }
    public double LeafMedianSeconds { get; set; }
    public double BboxSeconds { get; set; }
    public double ClusterSeconds { get; set; }
    public double MergeBucketSeconds { get; set; }
    public double MergeReduceSeconds { get; set; }
    public double ProxyMedianSeconds { get; set; }
    public double NestingSeconds { get; set; }

    /// <summary>The clusterer's own sub-stage breakdown for the main cluster pass.</summary>
    public KrillLodClusterStageTimings ClusterStages
    {
        get { return _clusterStages; }
    }

    /// <summary>The clusterer's own sub-stage breakdown for the (queue-format-only) nesting pass.</summary>
    public KrillLodClusterStageTimings NestingClusterStages
    {
        get { return _nestingClusterStages; }
    }
}
