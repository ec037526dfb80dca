namespace Krill.Rendering;

/// <summary>
/// User-selectable culling quality profile.
/// </summary>
public enum CullingProfileKind
{
    /// <summary>Widest acceptance.</summary>
    QualityMax = 0,

    /// <summary>Default.</summary>
    Balanced = 1,

    /// <summary>Tightest acceptance.</summary>
    Performance = 2,
}
