/*
 * Holds the result of a planning step as immutable data: a per-group entry type and a plan that
 * records the memory and packet budgets, the ordered slots, the groups and the largest group. Most
 * values are fixed by object initializers through required init-only properties. Two values, the
 * single-group flag and the total source count, stay writable through setter methods. Describe
 * turns the plan into a one-line text summary.
 */
namespace Licensing;

/// <summary>
/// Each entry records one group: its slot and packet counts, its byte size, its near-to-far depth
/// span, its level span and its surface kind.
/// </summary>
internal sealed class ChunkPlanEntry {

	public required int GroupIndex { get; init; }
	public required int FirstSlot { get; init; }
	public required int PacketCount { get; init; }
	public required int SourceCount { get; init; }
	public required ulong Bytes { get; init; }
	public required float NearDepth { get; init; }
	public required float FarDepth { get; init; }
	public required int FirstLevel { get; init; }
	public required int LastLevel { get; init; }
	public required SurfaceKind Kind { get; init; }
}

internal sealed class ChunkPlan {

	/// <summary>
	/// These are the only fields that can change after construction; callers set them with
	/// SetSingleGroup and SetTotalSourceCount.
	/// </summary>
	private bool singleGroup;
	private int totalSourceCount;

	/// <summary>
	/// Returns true for null, empty or whitespace-only text, so a plan built without a StopReason
	/// counts as blank.
	/// </summary>
	public bool IsStopReasonBlank()
		=> string.IsNullOrWhiteSpace(this.StopReason);

	public string StopReason { get; init; } = null!;
	public required ulong MemoryBudgetBytes { get; init; }
	public required ulong ReservedBytes { get; init; }
	public required ulong PacketByteBudget { get; init; }
	public required int CandidateCount { get; init; }
	public required int MaximumPacketCount { get; init; }
	public required global::Clipping.SumKey SceneMemory { get; init; }
	public required global::Clipping.ExtendedKey GridMemory { get; init; }
	public required global::Krill.Packed.VertexCoords[] OrderedSlots { get; init; }
	public bool IsSingleGroup() => this.singleGroup;
	public void SetSingleGroup(bool value) => this.singleGroup = value;
	public required ChunkPlanEntry[] Groups { get; init; }
	public required ulong LargestGroupBytes { get; init; }
	public required int LargestGroupSourceCount { get; init; }
	public int GetTotalSourceCount() => this.totalSourceCount;
	public void SetTotalSourceCount(int value) => this.totalSourceCount = value;
	public required int SharedGroupCount { get; init; }
	public required int DepthGroupCount { get; init; }
	public required int RetiredGroupCount { get; init; }

	/// <summary>
	/// Interleaves string-table fragments with the counts and totals. SceneMemory.Total() and
	/// GridMemory.Total() run again on every call.
	/// </summary>
	public string Describe()
		=> $"{App.Resources.StringTable.CachedString476()}{this.CandidateCount}{App.Resources.StringTable.CachedString477()}{this.Groups.Length}{App.Resources.StringTable.CachedString478()}{this.SceneMemory.Total()}{App.Resources.StringTable.CachedString59()}{App.Resources.StringTable.CachedString479()}{this.GridMemory.Total()}{App.Resources.StringTable.CachedString480()}{this.PacketByteBudget}{App.Resources.StringTable.CachedString59()}{App.Resources.StringTable.CachedString481()}{this.LargestGroupBytes}{App.Resources.StringTable.CachedString482()}{this.LargestGroupSourceCount}";
}
