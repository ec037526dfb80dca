using Krill.Domain;

namespace Krill.Runtime.Hlod;

/// <summary>Per-view input of the packet traversal.</summary>
public readonly struct KrillTraversalContext
{
    public readonly KrillFrustum Frustum;

    /// <summary>Viewport slot of the view; -1 = every viewport.</summary>
    public readonly int ViewportIndex;

    public readonly KrillCameraProjection Camera;

    /// <summary>Volumes discard packets (normal pass).</summary>
    public readonly bool EnableVolumeCulling;

    /// <summary>Volumes only tint the packets they touch (volume edit pass).</summary>
    public readonly bool IsVolumeEditTintEnabled;

    /// <summary>Splat budget of the regional fit; 0 = none given.</summary>
    public readonly int ExpandedSplatBudget;

    /// <summary>Interactive frame: every instance takes its coarsest level.</summary>
    public readonly bool EmergencyCoarsen;

    public KrillTraversalContext(KrillFrustum frustum, int viewportIndex, KrillCameraProjection camera,
        KrillVolumeEvaluationMode volumeMode, int expandedSplatBudget, bool interactive)
    {
        Frustum = frustum;
        ViewportIndex = viewportIndex;
        Camera = camera;
        EnableVolumeCulling = volumeMode == KrillVolumeEvaluationMode.NormalDiscard;
        IsVolumeEditTintEnabled = volumeMode == KrillVolumeEvaluationMode.VolumeEditTint;
        ExpandedSplatBudget = expandedSplatBudget;
        EmergencyCoarsen = interactive;
    }
}
