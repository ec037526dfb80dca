using System;

namespace Krill.Rendering;

/// <summary>
/// Asset provenance row: asset id, legacy object index and splat count.
/// </summary>
public sealed class KrillAssetSourceMap
{
    /// <summary>
    /// All three members are required, so every row must set them when created.
    /// </summary>
    public required Guid AssetId { get; init; }
    public required int LegacyObjectIndex { get; init; }
    public required int SplatCount { get; init; }
}
