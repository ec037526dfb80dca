/*
 * Turns a culling profile from a configuration document into the resolved render policy used at
 * runtime. GetProfileNameForHost picks a profile name for a host and falls back to the document's
 * active profile. The name-based Resolve looks that name up and passes the entry to the
 * entry-based Resolve. That overload copies shading and micro settings into a native raster
 * policy, copies macro settings into a CullingMacroPolicy, and pairs the two.
 */
using System;

namespace Krill.Rendering;

public static class CullingProfileResolver
{
    public static KrillResolvedRenderPolicy Resolve(CullingProfileConfigDocument document, string profileName)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        CullingProfileConfigEntry profile;
        // A blank name, a name missing from Profiles, and a name mapped to null all raise the same
        // InvalidOperationException, so callers cannot tell these cases apart; the message quotes
        // the name as given.
        if (string.IsNullOrWhiteSpace(profileName) ||
            !document.Profiles.TryGetValue(profileName, out profile) ||
            profile == null)
        {
            throw new InvalidOperationException("Culling profile '" + profileName + "' is not defined in configuration.");
        }

        return Resolve(profile);
    }

    public static KrillResolvedRenderPolicy Resolve(CullingProfileConfigEntry profile)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        // Every setting is copied as read except BoundaryFadePixels, which is clamped to 0..8: a
        // configured 12 becomes 8 and -1 becomes 0.
        var raster = new Native.KrillSceneFrameRasterPolicy
        {
            BaseAlphaDiscardThreshold = profile.ShadingPolicy.BaseAlphaDiscardThreshold.Value,
            MinSplatFootprintPx = profile.ShadingPolicy.MinSplatFootprintPx.Value,
            QuadSigmaMax = profile.ShadingPolicy.QuadSigmaMax.Value,
            VertexOpacityDiscardThreshold = profile.ShadingPolicy.VertexOpacityDiscardThreshold.Value,
            FarSupportBoostMultiplier = profile.ShadingPolicy.FarSupportBoostMultiplier.Value,
            FarSupportBoostStartDistanceMm = profile.ShadingPolicy.FarSupportBoostStartDistanceMm.Value,
            FarSupportBoostBlendDistanceMm = profile.ShadingPolicy.FarSupportBoostBlendDistanceMm.Value,
            QuadSigmaMaxLarge = profile.ShadingPolicy.QuadSigmaMaxLarge.Value,
            QuadSigmaLargeThresholdPx = profile.ShadingPolicy.QuadSigmaLargeThresholdPx.Value,
            LargeStraddlingSplatRejectThresholdMm = profile.ShadingPolicy.LargeStraddlingSplatRejectThresholdMm.Value,
            BoundaryFadePixels = Math.Clamp(profile.ShadingPolicy.BoundaryFadePixels.Value, 0f, 8f),
            TinyAlphaSubPixelThreshold = profile.MicroPolicy.TinyAlphaThreshold.Value,
            TinyAlphaSubPixelMaxRadiusPx = profile.MicroPolicy.TinyAlphaMaxRadiusPx.Value,
            ComputeOpacityWeightExponent = profile.MicroPolicy.ComputeOpacityWeightExponent.Value,
            PreSortMinSignificantAreaPx2 = profile.MicroPolicy.PreSortMinSignificantAreaPx2.Value
        };

        // Arguments are positional, so their order must match the parameter order of the
        // CullingMacroPolicy constructor.
        var macro = new CullingMacroPolicy(
            profile.MacroPolicy.UseNavigationResultHold.Value,
            profile.MacroPolicy.NavigationResultHoldMaxFrames.Value,
            profile.MacroPolicy.NavigationResultHoldMinMotionSpeedMmPerSec.Value,
            profile.MacroPolicy.NavigationResultHoldMinAngularSpeedDegPerSec.Value,
            profile.MacroPolicy.UseNavigationForceCatchUpOnStop.Value,
            profile.MacroPolicy.NavigationStopCatchUpLatchFrames.Value,
            profile.MacroPolicy.NavigationSafeBorderScale.Value,
            profile.MacroPolicy.NavigationEdgeResidencyFrames.Value,
            profile.MacroPolicy.NavigationEdgeResidencyBorderScale.Value);

        return new KrillResolvedRenderPolicy(raster, macro);
    }

    public static string GetProfileNameForHost(CullingProfileConfigDocument document, string hostId)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        string? profileName;
        // The host mapping wins only when all four checks pass: non-blank hostId, a selection map
        // present, the host found in it, and a non-blank mapped name. Otherwise ActiveProfile is
        // returned unchecked, and if it is blank the name-based Resolve rejects it.
        if (!string.IsNullOrWhiteSpace(hostId) &&
            document.HostProfileSelection != null &&
            document.HostProfileSelection.TryGetValue(hostId, out profileName) &&
            !string.IsNullOrWhiteSpace(profileName))
        {
            return profileName;
        }

        return document.ActiveProfile;
    }
}
