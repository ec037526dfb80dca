/*
 * Lists asset kinds; zero is Unknown, which is also the default value of the enum.
 */
namespace Krill.Domain;

public enum KrillAssetKind
{
    Unknown = 0,
    Scan = 1,
    Prop = 2,
    Vegetation = 3,
    Procedural = 4,
}
