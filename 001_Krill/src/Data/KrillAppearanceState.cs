/*
 * Static false-colour mode index into ModeNames, shared by all documents; ResetForNewDocument
 * returns it to 0, which is "Off".
 */
namespace Krill.Data
{
    public static class KrillAppearanceState
    {
        public static readonly string[] ModeNames = {
            "Off", "BySplatSize", "ByDepth", "ByAlpha",
            "ByNormal", "ByBlock", "FlatAlbedo"
        };

        public static void ResetForNewDocument()
        {
            FalseColorMode = 0;
        }

        public static volatile int FalseColorMode = 0;
    }
}
