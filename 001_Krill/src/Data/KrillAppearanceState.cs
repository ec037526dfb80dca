namespace Krill.Data
{
    public static class KrillAppearanceState
    {
        public static readonly string[] ModeNames = {
            "None", "Normal", "Luminance", "Categorical",
            "Heatmap", "Pattern", "Visibility"
        };

        public static void ResetForNewDocument()
        {
            FalseColorMode = 0;
        }

        public static volatile int FalseColorMode = 0;
    }
}
