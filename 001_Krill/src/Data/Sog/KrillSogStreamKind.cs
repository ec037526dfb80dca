/*
 * SOG stream kinds with fixed uint values, so each kind stores as a stable four-byte tag.
 */
namespace Krill.Data.Sog
{
    public enum KrillSogStreamKind : uint
    {
        Positions = 0,
        Rotations = 1,
        Scales = 2,
        Colors = 3,
        Opacity = 4,
        SourceIndex = 5,
        ShRest = 6,
        PacketQuantRanges = 7
    }
}
