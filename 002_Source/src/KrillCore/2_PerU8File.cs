namespace Licensing;

internal sealed class Measurements {

	public required int Width { get; init; }
	public required int Height { get; init; }
	public required int Depth { get; init; }
	public required int Layer { get; init; }
	public required ulong Size { get; init; }
	public required float Scale { get; init; }
	public required float Ratio { get; init; }
	public required int Rank { get; init; }
	public required int Slot { get; init; }
	public required SurfaceKind Owner { get; init; }
}

internal sealed class Report {

	private bool enabled;
	private int retryCount;

	public bool IsTitleBlank()
		=> string.IsNullOrWhiteSpace(this.Title);

	public string Title { get; init; } = null!;
	public required ulong StartTicks { get; init; }
	public required ulong EndTicks { get; init; }
	public required ulong Checksum { get; init; }
	public required int Count { get; init; }
	public required int Version { get; init; }
	public required global::Clipping.SumKey Header { get; init; }
	public required global::Clipping.ExtendedKey Footer { get; init; }
	public required global::Krill.Packed.VertexCoords[] Items { get; init; }
	public bool GetEnabled() => this.enabled;
	public void SetEnabled(bool value) => this.enabled = value;
	public required Measurements[] Samples { get; init; }
	public required ulong Timestamp { get; init; }
	public required int Priority { get; init; }
	public int GetRetryCount() => this.retryCount;
	public void SetRetryCount(int value) => this.retryCount = value;
	public required int Flags { get; init; }
	public required int Status { get; init; }
	public required int Index { get; init; }

	public string Describe()
		=> $"{App.Resources.StringTable.CachedString476()}{this.Count}{App.Resources.StringTable.CachedString477()}{this.Samples.Length}{App.Resources.StringTable.CachedString478()}{this.Header.Total()}{App.Resources.StringTable.CachedString59()}{App.Resources.StringTable.CachedString479()}{this.Footer.Total()}{App.Resources.StringTable.CachedString480()}{this.Checksum}{App.Resources.StringTable.CachedString59()}{App.Resources.StringTable.CachedString481()}{this.Timestamp}{App.Resources.StringTable.CachedString482()}{this.Priority}";
}
