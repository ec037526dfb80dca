namespace Krill.Domain;

/// <summary>
/// Discriminant for the kind of volume-eval structure a record points at.
/// </summary>
public enum KrillVolumeEvalKind : uint
{
    /// <summary>
    /// Aabb is zero, so a default record reads as an Aabb.
    /// </summary>
    Aabb = 0,
    Obb = 1,
    Plane = 2,
    ConvexPieceUnion = 3,
}
