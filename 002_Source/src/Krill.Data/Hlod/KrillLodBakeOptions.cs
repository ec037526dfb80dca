namespace Krill.Data.Hlod;

/// <summary>
/// Bake parameters for the generalized multi-level LOD. A LOD level set is user-configurable: the
/// reductions list defines how many levels the .lod file holds and the reduction factor for each. A 2-reduction
/// set reproduces the old two-level bake; a larger set gives a finer ladder of simplification tiers.
/// </summary>
public sealed class KrillLodBakeOptions
{
    /// <summary>
    /// Default ladder of six levels, each factor double the one before. The init accessor stores
    /// whatever list it is given as is, so the at-least-one-entry, factor-of-at-least-2 and
    /// ascending rules rest with the caller.
    /// </summary>
    private readonly IReadOnlyList<int> _reductions = new[] { 2, 4, 8, 16, 32, 64 };
    /// <summary>
    /// Worked example: with a median leaf visible diameter of 0.05, the default 32x bounds the
    /// merge reach at 1.6 in the same units.
    /// </summary>
    private readonly double _extentCapMultiplier = 32.0;
    /// <summary>
    /// No initializer, so this stays at the field default of 0.0 unless an init sets it.
    /// </summary>
    private readonly double _extentAnisotropyRatioCap;
    /// <summary>
    /// With 10,000,000 source splats, the default 8192 gives about 1,220 leaf cells (10,000,000 /
    /// 8192 ≈ 1220.7), each one a task.
    /// </summary>
    private readonly int _cellReduction = 8192;

    /// <summary>
    /// Reduction factor for each LOD level, by bake order. Must have at least one entry. Each factor must be at
    /// least 2 (a factor of 1 is no reduction - the model index already holds the base) and the set is expected
    /// to be strictly ascending; the default gives six levels with factors 2, 4, 8, 16, 32, 64.
    /// </summary>
    public IReadOnlyList<int> Reductions
    {
        get => _reductions;
        init => _reductions = value;
    }

    /// <summary>
    /// Neighbor-discovery cap for the ROTATION-AWARE merge step: a LOD
    /// packet is never merged across more than this multiple of the median leaf visible diameter, regardless
    /// of orientation. Defaults to 32x; the bigger the value, the faster the per-packet
    /// neighbor scan but the looser the merge (the earlier SPHERE cap was twice this value each step).
    /// </summary>
    public double ExtentCapMultiplier
    {
        get => _extentCapMultiplier;
        init => _extentCapMultiplier = value;
    }

    /// <summary>
    /// Max anisotropy ratio for accepting a merge candidate:
    /// max(semi-axes) / min(semi-axes) of the merged splat must stay strictly below this value.
    /// Rejects cross-surface blobs that the sphere-planarity test lets through (a 50 cm thin wall
    /// has planarity 0.5 < 0.8, yet merging it with its own 2 m tabletop floor neighbor yields a
    /// 50 x 200 x 200 cm blob). Has no built-in default (0 unless set); pass e.g. 64 to be
    /// conservative on elongated features.
    /// </summary>
    public double ExtentAnisotropyRatioCap
    {
        get => _extentAnisotropyRatioCap;
        init => _extentAnisotropyRatioCap = value;
    }

    /// <summary>
    /// Approximate leaf-splat count per spatial bucket for the LOD bake. The walkable KD partition
    /// that the cluster step reuses has about (source splats / CellReduction) leaf cells, and each
    /// is its own bounded task. Larger values mean fewer, fatter tasks; smaller mean more, thinner
    /// tasks. Changing this rebuilds a different partition, so the built model cannot be reused;
    /// the default suits the multi-million-splat scale.
    /// </summary>
    public int CellReduction
    {
        get => _cellReduction;
        init => _cellReduction = value;
    }
}
