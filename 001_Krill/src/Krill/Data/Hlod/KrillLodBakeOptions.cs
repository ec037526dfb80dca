using System.Collections.Generic;

namespace Krill.Data.Hlod;

/// <summary>
/// Tunable, shared parts of the LOD bake: which reductions to emit, and how
/// proxy extents are clamped.
/// </summary>
public sealed class KrillLodBakeOptions
{
    /// <summary>
    /// Has no initializer, so it stays 0.0 unless set in an object initializer, unlike the other
    /// options.
    /// </summary>
    private readonly double _extentAnisotropyRatioCap;

    /// <summary>Reduction factors of the LOD levels to bake, in ascending order.</summary>
    public IReadOnlyList<int> Reductions { get; init; } = new[] { 2, 4, 8, 16, 32, 64 };

    /// <summary>Multiplier on the containing cell's extent that bounds proxy extents.</summary>
    public double ExtentCapMultiplier { get; init; } = 32.0;

    /// <summary>Anisotropy ratio cap applied after the absolute extent cap above.</summary>
    public double ExtentAnisotropyRatioCap
    {
        get => _extentAnisotropyRatioCap;
        init => _extentAnisotropyRatioCap = value;
    }

    /// <summary>Maximum Morton-code spatial cells per batch.</summary>
    public int CellReduction { get; init; } = 8192;
}
