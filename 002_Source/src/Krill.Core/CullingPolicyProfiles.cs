namespace Krill.Rendering;

/// <summary>
/// The culling policy in force, read from the profile selected in the culling config file
/// (<see cref="CullingProfileConfigService"/>).
/// </summary>
public static class CullingPolicyProfiles
{
    public static string ConfigFilePath => CullingProfileConfigService.ConfigFilePath;

    /// <summary>The active profile of the config file; Balanced when the file names no known profile.</summary>
    public static CullingProfileKind ActiveProfile =>
        CullingProfileConfigService.TryGetActiveProfileKind(out CullingProfileKind kind) ? kind : CullingProfileKind.Balanced;

    /// <summary>
    /// The policy for one frame from the active profile. <paramref name="telemetryLevel"/> 0 collects no telemetry,
    /// 1 the GPU stage counters, 2 and above also the readback.
    /// </summary>
    public static CullingPolicy BuildFramePolicy(int telemetryLevel)
    {
        CullingProfileKind kind = ActiveProfile;
        CullingProfileConfigService.TryGetProfile(kind, out CullingProfileConfigEntry profile, out _);
        CullingProfileMacroConfig m = profile.MacroPolicy;
        CullingProfileMicroConfig u = profile.MicroPolicy;
        CullingProfileShadingConfig s = profile.ShadingPolicy;
        return new CullingPolicy(
            kind,
            new CullingMacroPolicy(
                m.UseNavigationResultHold.Value,
                m.NavigationResultHoldMaxFrames.Value,
                m.NavigationResultHoldMinMotionSpeedMmPerSec.Value,
                m.NavigationResultHoldMinAngularSpeedDegPerSec.Value,
                m.UseNavigationForceCatchUpOnStop.Value,
                m.NavigationStopCatchUpLatchFrames.Value,
                m.NavigationSafeBorderScale.Value,
                m.NavigationEdgeResidencyFrames.Value,
                m.NavigationEdgeResidencyBorderScale.Value),
            new CullingMicroPolicy(
                u.TinyAlphaThreshold.Value,
                u.TinyAlphaMaxRadiusPx.Value,
                u.ComputeOpacityWeightExponent.Value,
                u.PreSortMinSignificantAreaPx2.Value),
            new CullingShadingPolicy(
                s.VertexOpacityDiscardThreshold.Value,
                s.BaseAlphaDiscardThreshold.Value,
                s.MinSplatFootprintPx.Value,
                s.QuadSigmaMax.Value,
                s.QuadSigmaMaxLarge.Value,
                s.QuadSigmaLargeThresholdPx.Value,
                s.FarSupportBoostMultiplier.Value,
                s.FarSupportBoostStartDistanceMm.Value,
                s.FarSupportBoostBlendDistanceMm.Value,
                s.LargeStraddlingSplatRejectThresholdMm.Value,
                s.BoundaryFadePixels.Value),
            new CullingTelemetryPolicy(telemetryLevel >= 1, telemetryLevel >= 2));
    }

    /// <summary>
    /// The config's reload hook: puts the active profile's Micro and Shading values into the <see cref="GpuRenderer"/>
    /// settings of the same meaning.
    /// </summary>
    public static void ApplyToRenderer()
    {
        CullingPolicy policy = BuildFramePolicy(0);
        GpuRenderer.TinyAlphaSubPixelThreshold = policy.Micro.TinyAlphaThreshold;
        GpuRenderer.TinyAlphaSubPixelMaxRadiusPx = policy.Micro.TinyAlphaMaxRadiusPx;
        GpuRenderer.ComputeOpacityWeightExponent = policy.Micro.ComputeOpacityWeightExponent;
        GpuRenderer.PreSortMinSignificantAreaPx2 = policy.Micro.PreSortMinSignificantAreaPx2;
        GpuRenderer.VertexOpacityDiscardThreshold = policy.Shading.VertexOpacityDiscardThreshold;
        GpuRenderer.MinSplatFootprintPx = policy.Shading.MinSplatFootprintPx;
        GpuRenderer.QuadSigmaMax = policy.Shading.QuadSigmaMax;
        GpuRenderer.QuadSigmaMaxLarge = policy.Shading.QuadSigmaMaxLarge;
        GpuRenderer.QuadSigmaLargeThresholdPx = policy.Shading.QuadSigmaLargeThresholdPx;
    }
}
