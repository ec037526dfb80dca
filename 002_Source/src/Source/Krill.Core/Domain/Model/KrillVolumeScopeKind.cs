/*
 * Five scope levels stored as uint, numbered from Global (0) to Leaf (4).
 */
namespace Krill.Domain;

public enum KrillVolumeScopeKind : uint
{
    Global = 0,
    Assembly = 1,
    SubAssembly = 2,
    InstanceGroup = 3,
    Leaf = 4,
}
