/*
 * Shape tags backed by uint; zero is Unknown, which is also the default.
 */
namespace Krill.Domain;

public enum KrillVolumeShapeKind : uint
{
    Unknown = 0,
    Aabb = 1,
    Obb = 2,
    Brep = 3,
    Mesh = 4,
    Plane = 5,
    ConvexPrism = 6,
}
