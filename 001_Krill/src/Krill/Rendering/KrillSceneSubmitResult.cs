using System;
using System.Collections.Generic;
using Krill.Rendering;

namespace Krill.Rendering;

/// <summary>
/// The scene-submit result handed to <c>OnFrame</c>: the per-source-asset identity map
/// (asset id ↔ legacy packed-buffer object-source index ↔ actual uploaded splat count),
/// the per-source metadata-path map, and the frame's slot table for live-preview routing.
/// </summary>
public sealed class KrillSceneSubmitResult
{
    public required IReadOnlyList<KrillAssetSourceMap> AssetSourceMaps { get; init; }
    public required IReadOnlyDictionary<Guid, string> AssetMetadataPaths { get; init; }
    /// <summary>
    /// Same element type that PublishSlots takes, so the frame's table can be published as-is.
    /// </summary>
    public required KrillAppearanceRuntime.SlotEntry[] AppearanceSlots { get; init; }
}
