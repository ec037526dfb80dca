namespace Krill.Rendering;

/// <summary>
/// A row of the <see cref="KrillSceneSubmitResult.AssetSourceMaps"/> table: one submitted
/// asset's resident .NET asset id, the legacy packed-buffer object-source index assigned at
/// submit time, and its actual uploaded splat count.
/// </summary>
public sealed class KrillAssetSourceMap
{
    public required System.Guid AssetId { get; init; }
    /// <summary>
    /// Index into the legacy packed buffer's object sources, fixed at submit time.
    /// </summary>
    public required int LegacyObjectIndex { get; init; }
    public required int SplatCount { get; init; }
}
