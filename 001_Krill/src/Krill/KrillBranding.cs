namespace Krill
{
    /// <summary>Product names used in paths.</summary>
    public static class KrillBranding
    {
        /// <summary>Folder of Krill's per-user files under %APPDATA%.</summary>
        public const string AppDataFolder = "Krill";
    }

    /// <summary>Where the Obtania Agreement can be read online.</summary>
    public static class EulaUrls
    {
        public const string HostedEula = "https://vendor.example/krill/obtania-agreement";
    }
}
