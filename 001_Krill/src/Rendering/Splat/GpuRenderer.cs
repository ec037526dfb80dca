using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Clipping;
using Krill.Data;
using Krill.Rendering.Cutters;
using Licensing;

namespace Krill.Rendering;

/// <summary>
/// CPU side of the splat renderer. Keeps the packed splats, the SH payload, the per-object descriptors and
/// a scene generation, which <see cref="IdleDispatcher"/> hands to the krill_ffi engine when it renders, and
/// the statistics of the frames the engine reports back.
/// </summary>
public sealed class GpuRenderer
{
    private const int PerfWindowSize = 240;
    private const uint HiddenBit = 1u << 8;
    private const uint FlagBit = 0x80000000u;

    public static bool UseDeterministicSortBudget;
    public static bool UseHardSortInputBudget;
    public static int HardSortInputBudgetTarget;
    public static bool UseVisibleCountReadback = true;
    public static bool UseLowFrequencyVisibleCountSampling;
    public static int LowFrequencyVisibleCountSamplingIntervalFrames = 30;
    public static bool UseScreenSpaceCulling;
    public static float ComputeSubPixelCullFloorPx;
    public static bool UseLegacySubPixelAdaptiveBoosts;
    public static float LegacySubPixelOpacityThresholdA;
    public static float LegacySubPixelOpacityBoostA;
    public static float LegacySubPixelOpacityThresholdB;
    public static float LegacySubPixelOpacityBoostB;
    public static float LegacySubPixelFarDepthThresholdMm;
    public static float LegacySubPixelFarDepthBoost;
    public static bool UseTinyAlphaSubPixelGuard;
    public static float TinyAlphaSubPixelThreshold = 0.015f;
    public static float TinyAlphaSubPixelMaxRadiusPx = 1f;
    public static float ComputeOpacityWeightFloor;
    public static float ComputeOpacityWeightExponent = 0.5f;
    public static bool UsePreSortSignificanceGate;
    public static float PreSortMinSignificantAreaPx2 = 0.16f;
    public static float VertexOpacityDiscardThreshold = 0.004f;
    public static float MinSplatFootprintPx = 1f;
    public static float QuadSigmaMax = 3f;
    public static float QuadSigmaMaxLarge = 3f;
    public static float QuadSigmaLargeThresholdPx = 12f;
    public static bool UseCullReasonCounters;
    public static bool UseSmartCulling;
    public static int DebugCullMode;

    private readonly GpuCutterResources _cutters = new GpuCutterResources();
    private readonly Queue<(long Ticks, double CpuMs, uint Visible, bool Culled, bool Drawn)> _window = new Queue<(long, double, uint, bool, bool)>();
    private PackedSplatData[] _packed = Array.Empty<PackedSplatData>();
    private byte[] _shRest;
    private List<ObjectDescriptor> _descriptors = new List<ObjectDescriptor>();
    private Vector3 _posMin, _posMax, _scaleMin, _scaleMax;
    private SplatQuantRange[] _ranges;
    private ulong _generation;
    private long _frames;

    public int SplatCount => _packed.Length;
    internal ulong TransformVersion { get; private set; }

    public bool HasSampledVisibleCount { get; private set; }
    public long LastSampledVisibleCount { get; private set; }
    public bool LastFrameCullExecuted { get; private set; }
    public bool LastFrameSortExecuted { get; private set; }
    public bool LastFrameDrawExecuted { get; private set; }
    public bool LastFrameSortRequired { get; private set; }
    public bool LastFrameCullReasonCountersValid { get; private set; }
    /// <summary>The flags the engine returned with the last frame (the frame flags it rendered with).</summary>
    public uint LastFrameFlags { get; private set; }
    public int LastFrameSortInputCount { get; private set; }
    public int LastFrameRadixPassCount { get; private set; }
    public int LastFrameSortBudgetTarget { get; private set; }
    public int LastFrameCullProcessedCount { get; private set; }
    public int LastFrameCullVisibleCountFromReasons { get; private set; }
    public int LastFrameCullDroppedChunkSelectionCount { get; private set; }
    public int LastFrameCullDroppedLodCount { get; private set; }
    public int LastFrameCullDroppedBehindCameraCount { get; private set; }
    public int LastFrameCullDroppedClippingPlaneCount { get; private set; }
    public int LastFrameCullDroppedCutterCount { get; private set; }
    public int LastFrameCullDroppedScreenSpaceCount { get; private set; }
    public int LastFrameCullDroppedPreSortSignificanceCount { get; private set; }
    public int LastFrameCullDroppedTinyAlphaCount { get; private set; }
    public int LastFrameCullDroppedFrustumCount { get; private set; }
    public int LastFrameCullDroppedDeterministicBudgetCount { get; private set; }
    public int LastFrameCullDroppedVertexOpacityCount { get; private set; }
    public int LastFrameCullDroppedFragmentAlphaCount { get; private set; }
    public int LastFrameStageMacroDropCount { get; private set; }
    public int LastFrameStageMicroSubPixelDropCount { get; private set; }
    public int LastFrameStageMicroPreSortSignificanceDropCount { get; private set; }
    public int LastFrameStageMicroTinyAlphaDropCount { get; private set; }
    public int LastFrameStageVertexDropCount { get; private set; }
    public int LastFrameStageFragmentDropCount { get; private set; }
    public int LastFrameStageProxyConfidenceRejectCount { get; private set; }
    public float LastFrameLodFactor { get; private set; } = 1f;
    public float LastFrameScreenSpaceCullLimit { get; private set; }
    public float LastFrameAlphaDiscardThreshold { get; private set; }
    /// <summary>GPU times are not measured (the engine reports none): NaN.</summary>
    public double LastGpuCullTimeMs { get; private set; } = double.NaN;
    public double LastGpuSortTimeMs { get; private set; } = double.NaN;
    public double LastGpuDrawTimeMs { get; private set; } = double.NaN;
    public double LastFrameMainDrawSetupCpuTimeMs { get; private set; }
    public double LastFrameMainDrawSubmitCpuTimeMs { get; private set; }
    public double LastFrameRenderCpuTotalTimeMs { get; private set; }
    public double LastFrameCullSubmitCpuTimeMs { get; private set; }
    public double LastFrameSortSubmitCpuTimeMs { get; private set; }
    public double LastFrameCullCpuTotalTimeMs { get; private set; }
    public double LastFrameSortCpuTotalTimeMs { get; private set; }
    public double LastFrameRenderOverheadCpuTimeMs { get; private set; }

    /// <summary>Drops the uploaded scene; the next upload starts a new generation.</summary>
    public void Initialize()
    {
        Store(Array.Empty<PackedSplatData>(), 0, null, null, null, null, null);
        _descriptors = new List<ObjectDescriptor>();
        TransformVersion++;
    }

    public void UploadSplatData(SplatData[] splats)
    {
        UploadSplatData(splats, null, null, null);
    }

    /// <summary>Packs the splats (per object when a pack plan is given; hidden ones flagged) and keeps them with the SH payload.</summary>
    public void UploadSplatData(SplatData[] splats, byte[] shRest, PerObjectPackPlan packPlan, bool[] hidden)
    {
        if (splats == null || splats.Length == 0)
        {
            Store(Array.Empty<PackedSplatData>(), 0, null, null, null, null, null);
            return;
        }

        float[] posMin, posMax, scaleMin, scaleMax;
        PackedSplatData[] packed;
        if (packPlan != null)
            SplatBatchPacker.PackPerObjectRanges(splats, packPlan.Offsets, packPlan.Counts, packPlan.Ranges, out posMin, out posMax, out scaleMin, out scaleMax, out packed, packPlan.PacketPlans, hidden);
        else
            SplatBatchPacker.PackWithBounds(splats, out posMin, out posMax, out scaleMin, out scaleMax, out packed, hidden);
        Store(packed, packed.Length, posMin, posMax, scaleMin, scaleMax, shRest, packPlan?.Ranges);
    }

    public void UploadSplatDataPrePacked(PackedSplatData[] packed, int count, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, byte[] shRest)
    {
        Store(packed ?? Array.Empty<PackedSplatData>(), count, posMin, posMax, scaleMin, scaleMax, shRest);
    }

    /// <summary>Takes the per-object ranges and transforms; a change moves <see cref="TransformVersion"/>.</summary>
    public void UpdateTransforms(List<ObjectDescriptor> descriptors)
    {
        descriptors ??= new List<ObjectDescriptor>();
        if (SameDescriptors(_descriptors, descriptors))
            return;
        _descriptors = new List<ObjectDescriptor>(descriptors);
        TransformVersion++;
    }

    public void AdvanceSceneGeneration()
    {
        _generation++;
    }

    /// <summary>Raises (bit 31 set) or lowers the hidden bit of the given splats in the kept packed data.</summary>
    public bool ApplySplatVisibilityFlags(uint[] indices, int count)
    {
        if (indices == null || count < 0 || count > indices.Length)
            return false;
        for (int i = 0; i < count; i++)
        {
            if ((indices[i] & ~FlagBit) >= (uint)_packed.Length)
                return false;
        }
        for (int i = 0; i < count; i++)
        {
            ref PackedSplatData splat = ref _packed[indices[i] & ~FlagBit];
            splat.Word4 = (indices[i] & FlagBit) != 0 ? splat.Word4 | HiddenBit : splat.Word4 & ~HiddenBit;
        }
        return true;
    }

    public void InvalidateCutterCacheEntry(Guid id)
    {
        _cutters.InvalidateCutterCacheEntry(id);
    }

    /// <summary>The GPU cutter buffers of the drawn objects.</summary>
    internal GpuCutterResources Cutters => _cutters;

    // An object's record in the cutter buffers is 20 ints: its cutter count, then the cutter indices.
    private const int MaxCuttersPerObject = 19;

    /// <summary>Hands the drawn objects, in descriptor order, to the cutter buffers; culling and mask are on when there are cutters.</summary>
    public void UpdateCutters(Rhino.RhinoDoc doc, IReadOnlyList<SplatObject> objects)
    {
        _cutters.Update(doc, objects, true, true, MaxCuttersPerObject);
    }

    /// <summary>What the engine is given: the kept scene at its current generation.</summary>
    internal NativeSceneSnapshot Snapshot()
    {
        return new NativeSceneSnapshot(_generation, _packed, _descriptors, _posMin, _posMax, _scaleMin, _scaleMax, _shRest, _ranges);
    }

    /// <summary>
    /// Takes what the engine returned for one frame: its splat and visible counts (a cull ran over uploaded splats,
    /// a draw and sort over visible ones) and its flags. The engine fills no cull-reason counter.
    /// </summary>
    internal void RecordFrame(in RenderResult result, double cpuMs)
    {
        _frames++;
        int visible = (int)result.VisibleCount;
        LastFrameFlags = result.Flags;
        LastFrameCullExecuted = result.SplatCount > 0;
        LastFrameDrawExecuted = visible > 0;
        LastFrameSortRequired = visible > 0;
        LastFrameSortExecuted = visible > 0;
        LastFrameSortInputCount = visible;
        LastFrameCullProcessedCount = (int)result.SplatCount;
        LastFrameCullVisibleCountFromReasons = visible;
        LastFrameCullReasonCountersValid = false;
        LastFrameAlphaDiscardThreshold = VertexOpacityDiscardThreshold;
        LastFrameScreenSpaceCullLimit = UseScreenSpaceCulling ? ComputeSubPixelCullFloorPx : 0f;
        LastFrameSortBudgetTarget = UseHardSortInputBudget ? HardSortInputBudgetTarget : visible;
        LastFrameMainDrawSubmitCpuTimeMs = cpuMs;
        LastFrameRenderCpuTotalTimeMs = cpuMs;
        if (UseVisibleCountReadback && (!UseLowFrequencyVisibleCountSampling || (_frames - 1) % Math.Max(1, LowFrequencyVisibleCountSamplingIntervalFrames) == 0))
        {
            HasSampledVisibleCount = true;
            LastSampledVisibleCount = visible;
        }
        _window.Enqueue((Stopwatch.GetTimestamp(), cpuMs, result.VisibleCount, LastFrameCullExecuted, LastFrameDrawExecuted));
        while (_window.Count > PerfWindowSize)
            _window.Dequeue();
    }

    public void ResetContinuousPerfSnapshot()
    {
        _window.Clear();
    }

    /// <summary>Averages over the last frames; GPU times are NaN (not measured) because the engine reports none.</summary>
    public ContinuousPerfSnapshot GetContinuousPerfSnapshot()
    {
        var snapshot = new ContinuousPerfSnapshot { SampleCount = _window.Count, WindowSize = PerfWindowSize };
        if (_window.Count == 0)
            return snapshot;

        double cpu = 0, visible = 0, culled = 0, drawn = 0;
        long first = long.MaxValue, last = long.MinValue;
        foreach (var sample in _window)
        {
            cpu += sample.CpuMs;
            visible += sample.Visible;
            culled += sample.Culled ? 1 : 0;
            drawn += sample.Drawn ? 1 : 0;
            first = Math.Min(first, sample.Ticks);
            last = Math.Max(last, sample.Ticks);
        }
        int n = _window.Count;
        double frameMs = n > 1 ? (last - first) * 1000.0 / Stopwatch.Frequency / (n - 1) : cpu / n;
        snapshot.AverageFrameMs = frameMs;
        snapshot.AverageFps = frameMs > 0 ? 1000.0 / frameMs : 0;
        snapshot.AverageVisibleSplats = visible / n;
        snapshot.AverageSortInputSplats = visible / n;
        snapshot.CullExecutedRate = culled / n;
        snapshot.DrawExecutedRate = drawn / n;
        snapshot.SortExecutedRate = visible > 0 ? 1 : 0;
        snapshot.VisibleReadbackRate = UseVisibleCountReadback ? 1 : 0;
        snapshot.VisibleSampleReadbackRate = UseVisibleCountReadback && UseLowFrequencyVisibleCountSampling ? 1.0 / Math.Max(1, LowFrequencyVisibleCountSamplingIntervalFrames) : snapshot.VisibleReadbackRate;
        snapshot.AverageRenderCpuTotalMsPerFrame = cpu / n;
        snapshot.AverageMainDrawSubmitCpuMsPerFrame = cpu / n;
        snapshot.AverageCpuResidualMsPerFrame = frameMs;
        snapshot.AverageCpuResidualIncludingProxyMsPerFrame = frameMs;
        snapshot.AverageGpuCullMsExecuted = snapshot.AverageGpuSortMsExecuted = snapshot.AverageGpuDrawMsExecuted = double.NaN;
        snapshot.AverageGpuTotalMsPerFrame = snapshot.AverageGpuTotalIncludingProxyMsPerFrame = double.NaN;
        return snapshot;
    }

    private void Store(PackedSplatData[] packed, int count, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, byte[] shRest, SplatQuantRange[] ranges = null)
    {
        count = Math.Clamp(count, 0, packed.Length);
        _packed = count == packed.Length ? packed : packed[..count];
        _posMin = ToVector(posMin);
        _posMax = ToVector(posMax);
        _scaleMin = ToVector(scaleMin);
        _scaleMax = ToVector(scaleMax);
        _shRest = shRest;
        _ranges = ranges;
        AdvanceSceneGeneration();
    }

    private static Vector3 ToVector(float[] v)
    {
        return v != null && v.Length >= 3 ? new Vector3(v[0], v[1], v[2]) : Vector3.Zero;
    }

    private static bool SameDescriptors(List<ObjectDescriptor> a, List<ObjectDescriptor> b)
    {
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].StartIndex != b[i].StartIndex || a[i].Count != b[i].Count
                || !((ReadOnlySpan<float>)a[i].Transform).SequenceEqual(b[i].Transform))
                return false;
        }
        return true;
    }

    public sealed class ContinuousPerfSnapshot
    {
        public int SampleCount, WindowSize, ProxyComposeStatsSampleCount, ProxyIndexPrepSampleCount;
        public double AverageFrameMs, AverageFps, AverageVisibleSplats, AverageSortInputSplats;
        public double CullExecutedRate, SortExecutedRate, DrawExecutedRate, VisibleReadbackRate, VisibleSampleReadbackRate, ProxyIndexCacheHitRate;
        public double AverageGpuCullMsExecuted, AverageGpuSortMsExecuted, AverageGpuDrawMsExecuted;
        public double AverageGpuTotalMsPerFrame, AverageCpuResidualMsPerFrame, AverageProxyGpuTotalMsPerFrame;
        public double AverageGpuTotalIncludingProxyMsPerFrame, AverageCpuResidualIncludingProxyMsPerFrame;
        public double AverageProxyIndexBuildCpuMsPerFrame, AverageProxyIndexUploadCpuMsPerFrame, AverageProxyIndexUploadBytesPerFrame;
        public double AverageProxyClearCpuMsPerFrame, AverageProxyIndexComputeCpuMsPerFrame, AverageProxyBinCpuMsPerFrame;
        public double AverageProxyComposeCpuMsPerFrame, AverageProxyScoringCpuMsPerFrame, AverageProxyProjectionCpuMsPerFrame;
        public double AverageProxySelectionCpuMsPerFrame, AverageProxyComposeConfidenceRejectCellsPerFrame, AverageProxySelectionClampHitsPerFrame;
        public double AverageProxyClearGpuMsPerFrame, AverageProxyIndexComputeGpuMsPerFrame, AverageProxyBinGpuMsPerFrame, AverageProxyComposeGpuMsPerFrame;
        public double AverageO1RhinoDepthCaptureGpuMsPerFrame, AverageO1HzbCopyGpuMsPerFrame, AverageO1HzbReduceGpuMsPerFrame;
        public double AverageO1DepthGridBuildGpuMsPerFrame, AverageO1ChunkOcclusionComputeGpuMsPerFrame, AverageO1InfraGpuTotalMsPerFrame;
        public double AverageSyncWaitCpuMsPerFrame, AverageSyncWaitBufferReadbackCpuMsPerFrame, AverageSyncWaitReadPixelsCpuMsPerFrame;
        public double AverageSyncWaitQueryCpuMsPerFrame, AverageSyncWaitTextureReadbackCpuMsPerFrame;
        public double AverageMainDrawSetupCpuMsPerFrame, AverageMainDrawSubmitCpuMsPerFrame, AverageRenderCpuTotalMsPerFrame;
        public double AverageCullSubmitCpuMsPerFrame, AverageSortSubmitCpuMsPerFrame, AverageCullCpuTotalMsPerFrame, AverageSortCpuTotalMsPerFrame;
        public double AverageRenderOverheadCpuMsPerFrame, AverageStageMacroDropPerFrame, AverageStageMicroSubPixelDropPerFrame;
        public double AverageStageMicroPreSortSignificanceDropPerFrame, AverageStageMicroTinyAlphaDropPerFrame, AverageStageVertexDropPerFrame;
        public double AverageStageFragmentDropPerFrame, AverageStageProxyConfidenceRejectPerFrame;
    }
}
