/*
 * False-color display modes; Off is zero, so a default value means no false coloring.
 */
namespace Krill.Data
{
    public enum KrillFalseColorMode
    {
        Off = 0,
        SplatSize = 1,
        Depth = 2,
        Alpha = 3,
        Normal = 4,
        ByBlock = 5,
        FlatAlbedo = 6
    }
}
