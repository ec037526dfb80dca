/*
 * Two-valued mode backed by uint; Cut is zero, so it is the default.
 */
namespace Krill.Domain;

public enum KrillVolumeMode : uint
{
    Cut = 0,
    Crop = 1,
}
