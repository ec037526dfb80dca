using Krill.Data;

namespace Krill.Rendering;

/// <summary>
/// Prepared pack layout for one merge generation: per-object offsets,
/// counts, quantization ranges and optional packet plans.
/// </summary>
public sealed class PerObjectPackPlan
{
    /// <summary>
    /// Offsets, Counts and Ranges are indexed by object. PacketPlans and their entries may be null.
    /// </summary>
    public required int[] Offsets { get; init; }
    public required int[] Counts { get; init; }
    public required SplatQuantRange?[] Ranges { get; init; }
    public PerObjectPacketPlan?[]? PacketPlans { get; init; }
}
