using System.Collections.Generic;
using App.Mathematics;
using Krill.Rendering;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;

namespace Clipping;

/// <summary>
/// Result of a single frustum-culled submit pass.
/// </summary>
internal sealed class RenderFrame
{
    /// <summary>Returns the viewport index from <see cref="TraversalContext"/>.</summary>
    public int GetViewportIndex() => TraversalContext.ViewportIndex;
    /// <summary>Document object GUID → viewport slot (see <see cref="KrillViewportIndexMap"/>).</summary>
    public required IReadOnlyDictionary<System.Guid, int> ViewportMap { get; init; }
    /// <summary>Per-source asset maps of the submitted scene.</summary>
    public required IReadOnlyList<KrillAssetSourceMap> AssetSourceMaps { get; init; }
    /// <summary>Traversal context built from the viewport frustum.</summary>
    public required KrillTraversalContext TraversalContext { get; init; }
    /// <summary>
    /// This, PacketList and Plan are the renderer's own reused objects, not copies: the next Render
    /// call refills them and Dispose releases them, so read a frame before either.
    /// </summary>
    public required KrillRuntimeSnapshot RuntimeSnapshot { get; init; }
    public required KrillActivePacketList PacketList { get; init; }
    public required SplitPathPlan Plan { get; init; }
}
