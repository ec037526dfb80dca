/*
 * Value holders passed from policy resolution to the runtime: the resolved policy that pairs
 * raster and macro settings, the flags choosing which culling diagnostics to gather, and the
 * per-stage counts of dropped splats.
 */
using System;

namespace Krill.Rendering;

/// <summary>
/// Resolved, flattened policy consumed by the runtime, holding the raster and macro policies.
/// </summary>
public sealed class KrillResolvedRenderPolicy
{
    /// <summary>
    /// Raster is rejected when null because of the null-coalescing throw; macro is stored without a
    /// check. The Raster property returns this same stored value.
    /// </summary>
    private readonly Native.KrillSceneFrameRasterPolicy raster;
    private readonly CullingMacroPolicy macro;

    public KrillResolvedRenderPolicy(Native.KrillSceneFrameRasterPolicy raster, CullingMacroPolicy macro)
    {
        this.raster = raster ?? throw new ArgumentNullException(nameof(raster));
        this.macro = macro;
    }

    public Native.KrillSceneFrameRasterPolicy Raster => raster;
    public CullingMacroPolicy Macro => macro;
}

/// <summary>
/// Lightweight telemetry policy indicating which diagnostics to populate.
/// </summary>
public readonly struct CullingTelemetryPolicy
{
    public readonly bool EnableGpuStageCounters;
    public readonly bool EnableReadback;

    public CullingTelemetryPolicy(bool enableGpuStageCounters, bool enableReadback)
    {
        EnableGpuStageCounters = enableGpuStageCounters;
        EnableReadback = enableReadback;
    }
}

/// <summary>
/// Lightweight stage attribution that counts dropped splats by stage.
/// </summary>
public readonly struct CullingStageAttributionTelemetry
{
    /// <summary>
    /// When IsValid is false the counts carry no data, and Invalid sets every one of them to -1.
    /// </summary>
    public readonly bool IsValid;
    public readonly int MacroDrop;
    public readonly int MicroSubPixelDrop;
    public readonly int MicroPreSortSignificanceDrop;
    public readonly int MicroTinyAlphaDrop;
    public readonly int VertexDrop;
    public readonly int FragmentDrop;
    public readonly int ProxyConfidenceReject;

    public CullingStageAttributionTelemetry(
        bool isValid,
        int macroDrop,
        int microSubPixelDrop,
        int microPreSortSignificanceDrop,
        int microTinyAlphaDrop,
        int vertexDrop,
        int fragmentDrop,
        int proxyConfidenceReject)
    {
        IsValid = isValid;
        MacroDrop = macroDrop;
        MicroSubPixelDrop = microSubPixelDrop;
        MicroPreSortSignificanceDrop = microPreSortSignificanceDrop;
        MicroTinyAlphaDrop = microTinyAlphaDrop;
        VertexDrop = vertexDrop;
        FragmentDrop = fragmentDrop;
        ProxyConfidenceReject = proxyConfidenceReject;
    }

    /// <summary>
    /// Consumers should check IsValid before summing the counts, or the -1 values will be added in.
    /// </summary>
    public static CullingStageAttributionTelemetry Invalid => new CullingStageAttributionTelemetry(false, -1, -1, -1, -1, -1, -1, -1);
}
