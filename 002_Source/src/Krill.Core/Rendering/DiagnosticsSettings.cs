namespace Krill.Rendering;

/// <summary>Switches for optional diagnostics of the scene pipeline.</summary>
public static class DiagnosticsSettings
{
    /// <summary>When set, the scene renderer measures the time of each stage of a frame. Off by default.</summary>
    public static bool TimingEnabled { get; set; }
}
