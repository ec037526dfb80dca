namespace Krill.Data.Hlod;

/// <summary>
/// One LOD bake's outputs. Levels carries one KrillLodLevelResult per configured reduction, in ascending reduction
/// order; the x1 base is the original .sog leaf set and is never stored in the .lod file. LeafStorageOrder maps
/// the two-pass geometry work queue's wall position to the leaf's .sog storage position - the geometry queue is
/// ordered spatial-first (cell enumeration, then visible size within cell) for cache locality, and the .lod
/// writer uses this to reflect the leaf proxies into storage order so walk-back resolves by direct index.
/// </summary>
public sealed class KrillLodBakeResult
{
    private readonly IReadOnlyList<KrillLodLevelResult> _levels;
    private readonly double _medianLeafVisibleDiameter;
    private readonly double _elapsedSeconds;
    private readonly int[] _leafStorageOrder;
    private readonly KrillLodNestedClusteringResult? _clustering;
    private readonly KrillLodNesting? _nesting;
    private readonly KrillLodBakeStageTimings _stageTimings;

    /// <summary>
    /// Every argument is stored by reference with no copy, so later writes to the passed arrays or
    /// lists show through this result.
    /// </summary>
    public KrillLodBakeResult(IReadOnlyList<KrillLodLevelResult> levels, double medianLeafVisibleDiameter, double elapsedSeconds, int[] leafStorageOrder, KrillLodNestedClusteringResult? clustering = null, KrillLodNesting? nesting = null, KrillLodBakeStageTimings? stageTimings = null)
    {
        _levels = levels;
        _medianLeafVisibleDiameter = medianLeafVisibleDiameter;
        _elapsedSeconds = elapsedSeconds;
        _leafStorageOrder = leafStorageOrder;
        _clustering = clustering;
        _nesting = nesting;
        // Null timings become a fresh zeroed instance, so StageTimings is never null, while
        // Clustering and Nesting keep whatever null they were given.
        _stageTimings = stageTimings ?? new KrillLodBakeStageTimings();
    }

    /// <summary>
    /// The x1 base is excluded, so Levels[0] holds the smallest configured reduction (2 with the
    /// default options).
    /// </summary>
    public IReadOnlyList<KrillLodLevelResult> Levels
    {
        get { return _levels; }
    }

    public double MedianLeafVisibleDiameter
    {
        get { return _medianLeafVisibleDiameter; }
    }

    public double ElapsedSeconds
    {
        get { return _elapsedSeconds; }
    }

    /// <summary>
    /// Index is the geometry-queue position and the value is the .sog storage position. This
    /// returns the live array, so writes change the result itself.
    /// </summary>
    public int[] LeafStorageOrder
    {
        get { return _leafStorageOrder; }
    }

    /// <summary>
    /// The shared nested-cluster hierarchy the ladder levels were mapped from. Null when the source model's
    /// density was not baked (the bake falls back to the per-level scalar path) or the source has no walkable partition.
    /// </summary>
    public KrillLodNestedClusteringResult? Clustering
    {
        get { return _clustering; }
    }

    /// <summary>
    /// The queue-format nesting relation over the WALKABLE partition cells of the SOURCE model. Null when the
    /// source is non-walkable.
    /// </summary>
    public KrillLodNesting? Nesting
    {
        get { return _nesting; }
    }

    public KrillLodBakeStageTimings StageTimings
    {
        get { return _stageTimings; }
    }
}
