// Per-rebuild HLOD budget-pass telemetry.
namespace Krill.Runtime.Hlod;

/// <summary>
/// Plain value struct of counters and totals; a default instance has every count at zero and every
/// bool false.
/// </summary>
public struct KrillHlodBuildProbe
{
    public bool BudgetPassRan;
    public int FrontierInstanceCount;
    public int PlannedRegionCount;
    /// <summary>
    /// PlannedTotal, PostTotal, FitBudget and RelaxThreshold are 64-bit, giving them a wider range
    /// than the int counters.
    /// </summary>
    public long PlannedTotal;
    public long PostTotal;
    public long FitBudget;
    public long RelaxThreshold;
    public bool FullRelax;

    public int StickyCleared;
    public int StickyReapplied;
    public int StickyDecayed;
    public int StickyProtectDropped;
    public int ForcedRegionCount;
    public int StickyMapCount;
    public int CoarsenSweeps;

    // Flip telemetry: counts of root-path and level changes; the LastFlip*
    // fields describe the most recent change.
    public int PathFlipCount;
    public int LevelFlipCount;
    /// <summary>
    /// Path values are bytes (0 to 255) and levels are shorts, both narrower than the int counters.
    /// </summary>
    public byte LastFlipFromPath;
    public byte LastFlipToPath;
    public short LastFlipFromLevel;
    public short LastFlipToLevel;
    public float LastFlipDistance;

    /// <summary>
    /// CameraValid is a separate flag from the Path0 and fallback counts that follow it.
    /// </summary>
    public bool CameraValid;
    public int Path0Instances;
    public int Path0LeafInstances;
    public long Path0Emitted;
    public int FullSpanFallbackInstances;
    public long FullSpanFallbackEmitted;
    public long PreviewEmitted;
}
