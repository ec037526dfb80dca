/*
 * Holds a culling profile's settings as immutable value types: CullingPolicy bundles a profile
 * kind with four sub-policies (macro, micro, shading and telemetry), and each is stored whole in a
 * readonly field. Each sub-policy struct has one constructor that takes every field in declaration
 * order and copies it unchanged. There are no range checks, so negative frame counts or NaN are
 * stored exactly as given. The macro, micro and shading structs use the same field names as the
 * value properties of the matching CullingProfile*Config classes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Krill.Rendering;

/// <summary>
/// Navigation settings: a result-hold flag with its frame and speed thresholds, a catch-up-on-stop
/// flag with its latch frame count, and two border scales with an edge residency frame count.
/// default(CullingMacroPolicy) leaves both flags false and every number zero, which is not what the
/// config builders produce.
/// </summary>
public readonly struct CullingMacroPolicy
{
    public readonly bool UseNavigationResultHold;
    public readonly int NavigationResultHoldMaxFrames;
    public readonly float NavigationResultHoldMinMotionSpeedMmPerSec;
    public readonly float NavigationResultHoldMinAngularSpeedDegPerSec;
    public readonly bool UseNavigationForceCatchUpOnStop;
    public readonly int NavigationStopCatchUpLatchFrames;
    public readonly float NavigationSafeBorderScale;
    public readonly int NavigationEdgeResidencyFrames;
    public readonly float NavigationEdgeResidencyBorderScale;

    /// <summary>
    /// Several parameters share the type int or float, so swapping two of them still compiles and
    /// silently stores each value in the wrong field.
    /// </summary>
    public CullingMacroPolicy(
        bool useNavigationResultHold,
        int navigationResultHoldMaxFrames,
        float navigationResultHoldMinMotionSpeedMmPerSec,
        float navigationResultHoldMinAngularSpeedDegPerSec,
        bool useNavigationForceCatchUpOnStop,
        int navigationStopCatchUpLatchFrames,
        float navigationSafeBorderScale,
        int navigationEdgeResidencyFrames,
        float navigationEdgeResidencyBorderScale)
    {
        UseNavigationResultHold = useNavigationResultHold;
        NavigationResultHoldMaxFrames = navigationResultHoldMaxFrames;
        NavigationResultHoldMinMotionSpeedMmPerSec = navigationResultHoldMinMotionSpeedMmPerSec;
        NavigationResultHoldMinAngularSpeedDegPerSec = navigationResultHoldMinAngularSpeedDegPerSec;
        UseNavigationForceCatchUpOnStop = useNavigationForceCatchUpOnStop;
        NavigationStopCatchUpLatchFrames = navigationStopCatchUpLatchFrames;
        NavigationSafeBorderScale = navigationSafeBorderScale;
        NavigationEdgeResidencyFrames = navigationEdgeResidencyFrames;
        NavigationEdgeResidencyBorderScale = navigationEdgeResidencyBorderScale;
    }
}

/// <summary>
/// Four float thresholds for small or faint splats; the units in the names (Px, Px2) are stored as
/// given, with no conversion.
/// </summary>
public readonly struct CullingMicroPolicy
{
    public readonly float TinyAlphaThreshold;
    public readonly float TinyAlphaMaxRadiusPx;
    public readonly float ComputeOpacityWeightExponent;
    public readonly float PreSortMinSignificantAreaPx2;

    /// <summary>
    /// All four arguments are positional floats, so callers must follow this exact parameter order.
    /// </summary>
    public CullingMicroPolicy(
        float tinyAlphaThreshold,
        float tinyAlphaMaxRadiusPx,
        float computeOpacityWeightExponent,
        float preSortMinSignificantAreaPx2)
    {
        TinyAlphaThreshold = tinyAlphaThreshold;
        TinyAlphaMaxRadiusPx = tinyAlphaMaxRadiusPx;
        ComputeOpacityWeightExponent = computeOpacityWeightExponent;
        PreSortMinSignificantAreaPx2 = preSortMinSignificantAreaPx2;
    }
}

/// <summary>
/// Eleven float shading limits, none defaulted here; a NaN or zero passed in is kept as is.
/// </summary>
public readonly struct CullingShadingPolicy
{
    public readonly float VertexOpacityDiscardThreshold;
    public readonly float BaseAlphaDiscardThreshold;
    public readonly float MinSplatFootprintPx;
    public readonly float QuadSigmaMax;
    public readonly float QuadSigmaMaxLarge;
    public readonly float QuadSigmaLargeThresholdPx;
    public readonly float FarSupportBoostMultiplier;
    public readonly float FarSupportBoostStartDistanceMm;
    public readonly float FarSupportBoostBlendDistanceMm;
    public readonly float LargeStraddlingSplatRejectThresholdMm;
    public readonly float BoundaryFadePixels;

    /// <summary>
    /// Every parameter is a float, so only the parameter order separates the values; an argument
    /// placed out of order goes unnoticed.
    /// </summary>
    public CullingShadingPolicy(
        float vertexOpacityDiscardThreshold,
        float baseAlphaDiscardThreshold,
        float minSplatFootprintPx,
        float quadSigmaMax,
        float quadSigmaMaxLarge,
        float quadSigmaLargeThresholdPx,
        float farSupportBoostMultiplier,
        float farSupportBoostStartDistanceMm,
        float farSupportBoostBlendDistanceMm,
        float largeStraddlingSplatRejectThresholdMm,
        float boundaryFadePixels)
    {
        VertexOpacityDiscardThreshold = vertexOpacityDiscardThreshold;
        BaseAlphaDiscardThreshold = baseAlphaDiscardThreshold;
        MinSplatFootprintPx = minSplatFootprintPx;
        QuadSigmaMax = quadSigmaMax;
        QuadSigmaMaxLarge = quadSigmaMaxLarge;
        QuadSigmaLargeThresholdPx = quadSigmaLargeThresholdPx;
        FarSupportBoostMultiplier = farSupportBoostMultiplier;
        FarSupportBoostStartDistanceMm = farSupportBoostStartDistanceMm;
        FarSupportBoostBlendDistanceMm = farSupportBoostBlendDistanceMm;
        LargeStraddlingSplatRejectThresholdMm = largeStraddlingSplatRejectThresholdMm;
        BoundaryFadePixels = boundaryFadePixels;
    }
}

/// <summary>
/// Holds the sub-policies by value, so changing any single setting means building new sub-policy
/// structs and a new CullingPolicy.
/// </summary>
public readonly struct CullingPolicy
{
    public readonly CullingProfileKind Profile;
    public readonly CullingMacroPolicy Macro;
    public readonly CullingMicroPolicy Micro;
    public readonly CullingShadingPolicy Shading;
    public readonly CullingTelemetryPolicy Telemetry;

    public CullingPolicy(
        CullingProfileKind profile,
        CullingMacroPolicy macro,
        CullingMicroPolicy micro,
        CullingShadingPolicy shading,
        CullingTelemetryPolicy telemetry)
    {
        Profile = profile;
        Macro = macro;
        Micro = micro;
        Shading = shading;
        Telemetry = telemetry;
    }
}
