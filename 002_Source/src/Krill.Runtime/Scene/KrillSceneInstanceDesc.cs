/*
 * Immutable description of one placed instance: owner id, the scene asset it draws, its
 * local-to-world matrix, a world origin point, a visibility flag and a grade slot that defaults to
 * 0.
 */
using Krill.Domain;

namespace Krill.Runtime.Scene;

public readonly struct KrillSceneInstanceDesc
{
    public KrillSceneInstanceDesc(
        Guid ownerId,
        KrillSceneAsset asset,
        in KrillMatrix4x4 localToWorld,
        KrillPoint3d worldOrigin,
        bool visible,
        uint gradeSlot = 0)
    {
        OwnerId = ownerId;
        Asset = asset;
        LocalToWorld = localToWorld;
        WorldOrigin = worldOrigin;
        Visible = visible;
        GradeSlot = gradeSlot;
    }

    public Guid OwnerId { get; }
    public KrillSceneAsset Asset { get; }
    public KrillMatrix4x4 LocalToWorld { get; }
    public KrillPoint3d WorldOrigin { get; }
    public bool Visible { get; }
    public uint GradeSlot { get; }
}
