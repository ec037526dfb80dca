/*
 * Holds the raster tuning values that CameraFrameBuilder.TryBuildSceneFrame copies into the frame
 * pack each frame; only the two far-support-boost distances get multiplied by the unit factor
 * there, and the rest pass through unchanged.
 */
namespace Krill.Native;

/// <summary>
/// Per-frame raster tuning parameters written into the native frame pack.
/// </summary>
public sealed class KrillSceneFrameRasterPolicy
{
    /// <summary>
    /// Shared instance carrying the defaults below; its setters are public, so a change to it
    /// reaches every caller that reads Default.
    /// </summary>
    public static KrillSceneFrameRasterPolicy Default { get; } = new();

    public float BaseAlphaDiscardThreshold { get; set; } = 0.015f;
    public float MinSplatFootprintPx { get; set; } = 1.0f;
    public float QuadSigmaMax { get; set; } = 3.0f;
    public float VertexOpacityDiscardThreshold { get; set; } = 0.004f;
    public float FarSupportBoostMultiplier { get; set; } = 1.0f;
    /// <summary>
    /// Both this and the blend distance are multiplied by GetUnitScale before being written.
    /// </summary>
    public float FarSupportBoostStartDistanceMm { get; set; } = 40_000f;
    public float FarSupportBoostBlendDistanceMm { get; set; } = 80_000f;
    public float QuadSigmaMaxLarge { get; set; } = 3.0f;
    public float QuadSigmaLargeThresholdPx { get; set; } = 12f;
    /// <summary>
    /// Passed through without unit scaling, unlike the far-support distances.
    /// </summary>
    public float LargeStraddlingSplatRejectThresholdMm { get; set; } = 0f;
    public float BoundaryFadePixels { get; set; } = 2f;
    public float TinyAlphaSubPixelThreshold { get; set; } = 0.015f;
    public float TinyAlphaSubPixelMaxRadiusPx { get; set; } = 1f;
    public float ComputeOpacityWeightExponent { get; set; } = 0.5f;
    public float PreSortMinSignificantAreaPx2 { get; set; } = 0.16f;
}
