/*
 * Mutable description of one volume: mode, scope owner, shape and evaluation kinds, local
 * transform and bounds, convex pieces, color and viewport mask.
 */
using System;
using Rhino.Geometry;

namespace Krill.Domain;

public sealed class KrillVolume
{
    /// <summary>
    /// Each instance gets a fresh Guid unless an object initializer supplies one; init-only
    /// afterwards.
    /// </summary>
    public Guid VolumeId { get; init; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public KrillVolumeMode Mode { get; set; }

    public KrillVolumeScopeKind ScopeKind { get; set; }

    public KrillVolumeShapeKind ShapeKind { get; set; } = KrillVolumeShapeKind.Aabb;

    public KrillVolumeEvalKind EvalKind { get; set; }

    public Guid ScopeOwnerId { get; set; } = Guid.Empty;

    public Transform LocalToScope { get; set; } = Transform.Identity;

    public KrillAabb LocalBounds { get; set; } = KrillAabb.Empty;

    /// <summary>
    /// Starts from the empty AABB; this class never re-derives it when LocalBounds changes.
    /// </summary>
    public KrillObb LocalOrientedBounds { get; set; } = KrillObb.FromAabb(KrillAabb.Empty);

    public KrillPlane PlaneEquation { get; set; }

    public KrillConvexPiece[] ConvexPieces { get; set; } = Array.Empty<KrillConvexPiece>();

    public KrillColorRgb Color { get; set; } = KrillColorRgb.White;

    /// <summary>
    /// All 64 bits set by default.
    /// </summary>
    public ulong ViewportMask { get; set; } = ulong.MaxValue;

    public bool IsEnabled { get; set; } = true;

    public bool InheritToChildren { get; set; } = true;
}
