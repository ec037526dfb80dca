namespace Krill.Rendering;

/// <summary>
/// Immutable packing layout for per-object splat render lists.
/// </summary>
public sealed class PerObjectPackPlan
{
	/// <summary>
	/// Init-only properties fix the array references after construction, but the array elements can
	/// still be written.
	/// </summary>
	public required int[] Offsets { get; init; }
	public required int[] Counts { get; init; }
	public required Krill.Data.SplatQuantRange[] Ranges { get; init; }

	/// <summary>
	/// Sub-packet plans per source object, or null when none are used.
	/// </summary>
	public PerObjectPacketPlan[] PacketPlans { get; init; }
}
