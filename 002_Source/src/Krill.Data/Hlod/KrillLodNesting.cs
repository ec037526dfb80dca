namespace Krill.Data.Hlod;

/// <summary>
/// The frustum-stable nesting relation, computed once over the WALKABLE partition cells,
/// used by both .lod writers (the queue format and the packet format). Cell indices refer to KrillWalkableKdBuilder storage order (the same space as the header's
/// CellIndex/UnitCellIndex/UnitSplatCounts). Every coarser unit's CellId is the UNION
/// of every finer unit nested inside it: the cell-granularity rules (coarse cell ⊃ the
/// unit, or coarse cell inside it after a per-axis refine) plus the in-level partition
/// boundary rule sphere ⊂ level cell, so no leaf escapes cell coverage and each cell has
/// O(1) coarse members - the query cost guarantee.
/// </summary>
public sealed class KrillLodNesting
{
    private readonly int _cellCount;
    private readonly int[] _leafCellId;
    /// <summary>
    /// Values are stored +1 so that 0 can mark the root. For example, a stored 5 refers to walkable
    /// cell 4 in storage order.
    /// </summary>
    private readonly int[][] _clusterCellId;

    /// <summary>
    /// All three arguments are stored as given with no validation or copy. Cell ids are expected to
    /// fall below cellCount.
    /// </summary>
    public KrillLodNesting(int cellCount, int[] leafCellId, int[][] clusterCellId)
    {
        _cellCount = cellCount;
        _leafCellId = leafCellId;
        _clusterCellId = clusterCellId;
    }

    /// <summary>The walkable partition's non-empty cell count (the CellId width).</summary>
    public int CellCount
    {
        get { return _cellCount; }
    }

    /// <summary>Per-leaf finest CellId, indexed by leaf storage-order position.</summary>
    public int[] LeafCellId
    {
        get { return _leafCellId; }
    }

    /// <summary>Per clustered level (1-based), per cluster, with positions already offset by +1 (0 is the root).</summary>
    public int[][] ClusterCellId
    {
        get { return _clusterCellId; }
    }
}
