namespace Krill.Rendering;

/// <summary>
/// Packing layout for a cluster of splats within one source object render list.
/// </summary>
public sealed class PerObjectPacketPlan
{
	/// <summary>
	/// Required makes every initializer set all three arrays.
	/// </summary>
	public required int[] LocalStarts { get; init; }
	public required int[] Counts { get; init; }
	public required Krill.Data.SplatQuantRange[] Ranges { get; init; }
}
