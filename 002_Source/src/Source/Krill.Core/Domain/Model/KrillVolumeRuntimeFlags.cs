namespace Krill.Domain;

/// <summary>
/// Per-volume runtime flags. Persisted flag layout is stable; new flags must
/// be added at higher bits and never reuse a previously-retired bit.
/// </summary>
[System.Flags]
public enum KrillVolumeRuntimeFlags : uint
{
    /// <summary>
    /// A zeroed value reads as None: neither Enabled nor inherited by children.
    /// </summary>
    None                = 0,
    Enabled             = 1u << 0,
    InheritToChildren   = 1u << 1,
}
