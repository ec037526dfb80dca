/*
 * Wraps a native scene registry in a session that turns a scene source and a camera into a
 * rendered frame, and adds an aligned, zeroed native memory buffer. TryRender fills in missing
 * camera matrices, culls the source into a frame, and builds a chunk plan against the byte budget.
 * It then builds the splat render state with a coverage capacity from ComputeCoverageCapacity and
 * renders. Failures are stored as a last-error string, which includes native error text read
 * through a NativeBuffer. The plan, frame counter, coverage latch and one-shot warning flag carry
 * over from frame to frame.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using App.Resources;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Host;
using Krill.Native;
using Krill.Packed;
using Krill.Rendering;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;

namespace Licensing;

/// <summary>
/// Runtime-owned native scene session boundary.
/// </summary>
internal sealed class SceneRasterSession : IDisposable
{
    /// <summary>
    /// Native registry created in the constructor and disposed last in Dispose; every native call
    /// in the session goes through it.
    /// </summary>
    private readonly NativeScene registry;
    /// <summary>
    /// Plan from the latest TryRender call that reached planning, exposed through CurrentNodes; it
    /// is kept even if the build or render that follows fails.
    /// </summary>
    private ChunkPlan cachedPlan;
    private ulong frameIndexCounter;
    /// <summary>
    /// Set after the first Pending build so the warning is logged once per run of Pending results;
    /// a successful build clears it.
    /// </summary>
    private bool evaluationRetryLoggedWarning;

    // Latch the buffer grow so the per-frame formula can rarely undershoot a transiently dense scene.
    private uint coverageCapacityLatched;
    /// <summary>
    /// Bytes that plan.SceneMemory reported when coverageCapacityLatched last grew; the latch is
    /// dropped once usage falls below three quarters of this.
    /// </summary>
    private ulong coverageLatchedGpu;

    // A coverage grow is refused when the projected footprint would exceed this fraction of the budget.
    private const double FrameSkipBudgetFraction = 0.85;

    private readonly ulong residentByteBudget;
    private readonly int coverageCapacityCeiling;
    private uint frameFlags;
    private uint baseFlags;
    private readonly SceneCullingSession cullingSession = new SceneCullingSession();
    private readonly SplatSceneCache splatCache = new SplatSceneCache();
    private readonly BudgetPlanner budgetPlanner = new BudgetPlanner();
    /// <summary>
    /// Scratch array for eight 3-component bounds corners, reused every frame to avoid allocating.
    /// </summary>
    private readonly float[] rootCorners = new float[24];
    private KrillSceneFrameRasterPolicy rasterPolicy = KrillSceneFrameRasterPolicy.Default;

    private string lastErrorDetail = string.Empty;

    /// <summary>
    /// maxActiveParts reaches the native side only when an explicit budget is given; with a zero
    /// budget the native budget stays untouched and only the managed 6 GiB default applies.
    /// </summary>
    public SceneRasterSession(ulong sceneByteBudget = 0, uint maxActiveParts = 85)
    {
        registry = NativeScene.Create(0UL);
        // 6UL << 30 is 6,442,450,944 bytes, the budget used when none is given.
        residentByteBudget = sceneByteBudget > 0 ? sceneByteBudget : (6UL << 30);
        if (sceneByteBudget > 0)
        {
            registry.SetSceneByteBudget(sceneByteBudget, maxActiveParts);
        }

        // The ceiling scales linearly with the budget. At the 6 GiB default it is 11,000,000, and
        // at 12 GiB it is 22,000,000. It is then capped at 22,369,621 and at int.MaxValue.
        var inferred = (long)(11_000_000UL * GetMemoryBudget()) / (6L << 30);
        coverageCapacityCeiling = (int)Math.Min(Math.Min(inferred, 22_369_621L), int.MaxValue);
    }

    public NativeScene GetNativeScene() => registry;

    public SceneCullingSession GetQueryState() => cullingSession;

    /// <summary>Native byte-store budget for resident chunks.</summary>
    public ulong GetMemoryBudget() => residentByteBudget;

    /// <summary>Ceiling for the native coverage budget, scaled linearly with <see cref="GetMemoryBudget"/>.</summary>
    public int GetMaxNodeCapacity() => coverageCapacityCeiling;

    public KrillSceneFrameRasterPolicy GetRasterPolicy() => rasterPolicy;

    public void SetRasterPolicy(KrillSceneFrameRasterPolicy policy)
    {
        rasterPolicy = policy;
    }

    public uint GetFrameFlags() => frameFlags;

    public void SetFrameFlags(uint flags)
    {
        frameFlags = flags;
    }

    public uint GetBaseFlags() => baseFlags;

    public void SetBaseFlags(uint flags)
    {
        baseFlags = flags;
    }

    public KrillAabb GetSceneBounds() => cullingSession.GetSceneBounds();

    public ChunkPlan CurrentNodes => cachedPlan;

    public string GetLastError() => lastErrorDetail;

    private void SetLastError(string detail)
    {
        lastErrorDetail = detail;
    }

    public void VerifyStatus()
    {
        // Throws InvalidOperationException carrying the native status and error text if the
        // registry is not Ok.
        ThrowIfFailed(registry.GetStatus(), StringTable.CachedString453());
    }

    public W CreateSurface(nint handle, int width, int height, uint format, uint flags, bool shared, nint sharedHandle = 0)
    {
        var desc = D3dTargetDesc.Create(handle, width, height, format, flags, shared, sharedHandle);
        // On failure ThrowIfFailed throws before the uninitialised surface is returned.
        ThrowIfFailed(registry.CreateSurface(ref desc, out W surface), StringTable.CachedString454());
        return surface;
    }

    public void ConfigureGrid(int columns, int rows, uint cellWidth, uint cellHeight)
    {
        ThrowIfFailed(registry.ConfigureGrid(columns, rows, cellWidth, cellHeight), StringTable.CachedString455());
    }

    public void SetEnabled(bool enabled)
    {
        registry.SetEnabled(enabled);
    }

    public void Reset()
    {
        registry.Reset();
    }

    public void SetGeometry(ulong nodeId, float[] positions, uint[] indices, float[] transform = null)
    {
        ThrowIfFailed(registry.SetGeometry(nodeId, positions, indices, transform), StringTable.CachedString456());
    }

    public void SetSplatData(ulong nodeId, float[] splats, float scale = 0f)
    {
        ThrowIfFailed(registry.SetSplatData(nodeId, splats, scale), StringTable.CachedString457());
    }

    public void RemoveNode(ulong nodeId)
    {
        ThrowIfFailed(registry.RemoveNode(nodeId), StringTable.CachedString458());
    }

    public EngineStatus PollStatus() => registry.PollStatus();

    public void Flush()
    {
        ThrowIfFailed(registry.Flush(), StringTable.CachedString459());
    }

    public void SetCullingEnabled(bool enabled)
    {
        ThrowIfFailed(registry.SetCullingEnabled(enabled), StringTable.CachedString460());
    }

    public bool TryRender(
        IKrillSceneSource source,
        in KrillCameraFrame camera,
        KrillUnitSystem units,
        KrillVolumeEvaluationMode evaluationMode,
        out S framePack)
    {
        framePack = default;
        SetLastError(string.Empty);

        // Missing matrices are filled on this local camera0, which is what every later step reads.
        var camera0 = camera;
        if (camera0.ViewMatrix == null)
        {
            camera0.ViewMatrix = CameraFrameBuilder.LookAtViewMatrix(camera0.Eye, camera0.Target, camera0.Up);
        }

        if (camera0.ProjectionMatrix == null)
        {
            camera0.ProjectionMatrix = CameraFrameBuilder.BuildProjectionMatrix(
                camera0.Left, camera0.Right, camera0.Bottom, camera0.Top, camera0.Near, camera0.Far, camera0.IsParallelProjection);
        }

        // Either builder may still yield null, so the frame is rejected here before the frustum is
        // built.
        if (camera0.ViewMatrix == null || camera0.ProjectionMatrix == null)
        {
            SetLastError(StringTable.CachedString461());
            return false;
        }

        var frustum = FrustumCuller.BuildFrustumFromMatrices(camera0.ViewMatrix, camera0.ProjectionMatrix);
        var cameraProjection = ResolveCameraProjection(in camera0);
        // Culling is capped at the same node ceiling that later limits the plan and coverage
        // capacity.
        if (!cullingSession.TryBuild(source, in frustum, in cameraProjection, GetMaxNodeCapacity(), evaluationMode, out var frame) ||
            frame == null)
        {
            SetLastError(StringTable.CachedString462());
            return false;
        }

        var snapshot = cullingSession.GetSceneSnapshot();
        // Root corners stay empty when the scene bounds are invalid, so the frame is built without
        // them.
        var rootCornersForFrame = ReadOnlySpan<float>.Empty;
        var boundsForFrame = cullingSession.GetSceneBounds();
        if (boundsForFrame.IsValid)
        {
            boundsForFrame = cullingSession.GetSceneBounds();
            CameraFrameBuilder.WriteBoundsCorners(in boundsForFrame, rootCorners);
            rootCornersForFrame = rootCorners;
        }

        var posSpan3 = (snapshot.PosMax - snapshot.PosMin);
        // This is the length of the diagonal between the minimum and maximum positions, and it is
        // passed as the scene size.
        var sceneCubeSideLengthMm = posSpan3.Length();
        var policy = GetRasterPolicy();
        var framePackUnits = units;
        var rootCornersLocal = rootCornersForFrame;
        var sceneSizeLocal = sceneCubeSideLengthMm;
        // The counter advances even when this frame later fails.
        var frameIndex = frameIndexCounter++;
        var prepared = CameraFrameBuilder.TryBuildSceneFrame(
            in camera0,
            policy,
            framePackUnits,
            rootCornersLocal,
            sceneSizeLocal,
            frameIndex,
            GetFrameFlags(),
            out framePack,
            out var frameFrustum);
        if (!prepared)
        {
            SetLastError(StringTable.CachedString463());
            return false;
        }

        // All bits of the dump policy mask are set on every successfully prepared pack.
        framePack.version3_pack_dump_policy_bitmask = uint.MaxValue;

        // The plan must exist before ComputeCoverageCapacity, which reads its memory figures and
        // largest group count.
        cachedPlan = budgetPlanner.BuildPlan(frame, in snapshot, in framePack, 3u, GetMemoryBudget(), 512UL << 20, GetMaxNodeCapacity());
        var buildStatus = splatCache.BuildRenderState(registry, frame, in snapshot, cachedPlan, ComputeCoverageCapacity(cachedPlan));
        // Pending is reported as a failure for this frame without a retry; the caller can try
        // again next frame.
        if (buildStatus == EngineStatus.Pending)
        {
            if (!evaluationRetryLoggedWarning)
            {
                evaluationRetryLoggedWarning = true;
                KrillLogger.Warn(StringTable.CachedString464() + ReadNativeError());
            }

            SetLastError(StringTable.CachedString465() + ReadNativeError());
            return false;
        }

        if (buildStatus != EngineStatus.Ok)
        {
            SetLastError($"{StringTable.CachedString466()}{buildStatus}{StringTable.CachedString75()}" + ReadNativeError());
            return false;
        }

        evaluationRetryLoggedWarning = false;
        var renderFlags = GetBaseFlags();
        if (snapshot.ShRest != null && KrillShStream.StreamEnabled)
        {
            renderFlags |= 256u;
        }

        if (evaluationMode == KrillVolumeEvaluationMode.VolumeEditTint)
        {
            renderFlags |= 2u;
        }

        // renderFlags combines the base flags with bit 256 (SH stream data present and streaming
        // enabled) and bit 2 (volume edit tint mode).
        var renderStatus = splatCache.RenderFrame(registry, frame, ref framePack, in camera0.Eye, cachedPlan, renderFlags);
        if (renderStatus == EngineStatus.Pending)
        {
            KrillLogger.Warn(StringTable.CachedString467());
            // On a Pending render the cached state is invalidated and rebuilt, then the render is
            // retried once; a second Pending falls through to the error below.
            splatCache.Invalidate(true);
            buildStatus = splatCache.BuildRenderState(registry, frame, in snapshot, cachedPlan, ComputeCoverageCapacity(cachedPlan));
            if (buildStatus != EngineStatus.Ok)
            {
                SetLastError($"{StringTable.CachedString468()}{buildStatus}{StringTable.CachedString75()}" + ReadNativeError());
                return false;
            }

            renderStatus = splatCache.RenderFrame(registry, frame, ref framePack, in camera0.Eye, cachedPlan, renderFlags);
        }

        if (renderStatus != EngineStatus.Ok)
        {
            SetLastError($"{StringTable.CachedString469()}{renderStatus}{StringTable.CachedString75()}" + ReadNativeError());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the coverage capacity to request, or 0 when no growth is wanted. Growth targets 1.5×
    /// the largest group's count, up to the node ceiling. For example, 1,000 visible gives 1,500. A
    /// higher earlier capacity is reused while it still covers the count.
    /// </summary>
    private uint ComputeCoverageCapacity(ChunkPlan plan)
    {
        // A plan with a non-blank stop reason requests no growth.
        if (plan == null || !plan.IsStopReasonBlank())
        {
            return 0u;
        }

        long visibleCount = plan.LargestGroupSourceCount;
        if (visibleCount <= 0L || GetMaxNodeCapacity() <= 0)
        {
            return 0u;
        }

        ulong usedBytes = plan.SceneMemory.g();
        // The latch is released when usage drops below 75% of the bytes seen when it was set. For
        // example, a latch set at 800 MB is released below 600 MB.
        if (coverageCapacityLatched != 0u && usedBytes < coverageLatchedGpu - (coverageLatchedGpu >> 2))
        {
            coverageCapacityLatched = 0u;
        }

        long targetCapacity = visibleCount <= coverageCapacityLatched
            ? coverageCapacityLatched
            : Math.Min((long)GetMaxNodeCapacity(), visibleCount + (visibleCount >> 1));
        // This happens when the ceiling clamps the target to the visible count or below, so there
        // is nothing to grow.
        if (targetCapacity <= visibleCount)
        {
            return 0u;
        }

        ulong currentBytes = BudgetPlanner.MeasureLevel(1, (int)Math.Min(visibleCount, int.MaxValue)).p();
        ulong targetBytes = BudgetPlanner.MeasureLevel(1, (int)targetCapacity).p();
        ulong growthBytes = targetBytes > currentBytes ? targetBytes - currentBytes : 0UL;
        // The grow is refused if scene, grid and largest-group bytes plus the extra bytes exceed
        // 85% of the budget. At the 6 GiB default that limit is about 5.48 GB.
        if (plan.SceneMemory.g() + plan.GridMemory.h() + plan.LargestGroupBytes + growthBytes > (ulong)(GetMemoryBudget() * FrameSkipBudgetFraction))
        {
            return 0u;
        }

        var capacity = (uint)targetCapacity;
        // The latch only ratchets upward here; it is lowered only by the usage check above.
        if (capacity > coverageCapacityLatched)
        {
            coverageCapacityLatched = capacity;
            coverageLatchedGpu = usedBytes;
        }

        return capacity;
    }

    public EngineStatus ReadFrame(ref S framePack, out RenderResult result)
    {
        return registry.ReadFrame(ref framePack, out result);
    }

    public EngineStatus Submit()
    {
        return registry.Submit();
    }

    public EngineStatus ReadFrameInto(ref S framePack, Span<byte> destination)
    {
        return registry.ReadFrameInto(ref framePack, destination);
    }

    /// <summary>
    /// Never throws, so it can be appended inside error paths and ThrowIfFailed without masking the
    /// original failure.
    /// </summary>
    public string ReadNativeError()
    {
        try
        {
            using (var buffer = new NativeBuffer<byte>(4096, 16))
            {
                if (registry.ReadLastError(buffer, out nuint length) != EngineStatus.Ok || length == 0)
                {
                    return string.Empty;
                }

                // At most 4,095 bytes are decoded, even if the native side reports a longer
                // length.
                return Encoding.UTF8.GetString(buffer.AsSpan().Slice(0, (int)Math.Min(length, (nuint)4095)));
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    private void ThrowIfFailed(EngineStatus status, string operation)
    {
        if (status != EngineStatus.Ok)
        {
            throw new InvalidOperationException(
                $"{operation}{StringTable.CachedString470()}{status}{StringTable.CachedString471()}{ReadNativeError()}");
        }
    }

    /// <summary>
    /// Derives pixels per world unit from the vertical projection scale at index 5 and half the
    /// viewport height. For example, height 1080 with scale 2.0 gives 1080. A non-finite or
    /// non-positive result yields None.
    /// </summary>
    private static KrillCameraProjection ResolveCameraProjection(in KrillCameraFrame cam)
    {
        double focalScale = cam.ProjectionMatrix[5];
        // A zero viewport height is treated as 1 so the product stays positive.
        double pixelsPerUnit = Math.Max(1u, cam.ViewportHeight) * 0.5 * focalScale;
        if (!double.IsFinite(pixelsPerUnit) || pixelsPerUnit <= 0d)
        {
            return KrillCameraProjection.None;
        }

        return new KrillCameraProjection(
            new KrillVector3((float)cam.Eye.X, (float)cam.Eye.Y, (float)cam.Eye.Z),
            (float)pixelsPerUnit,
            cam.IsParallelProjection,
            true);
    }

    public void Dispose()
    {
        // The reset is attempted but any exception is swallowed, so the cache, culling session and
        // registry are still disposed in that order.
        try
        {
            registry.Reset();
        }
        catch
        {
        }

        splatCache.Dispose();
        cullingSession.Dispose();
        registry.Dispose();
    }
}

/// <summary>
/// Owns one aligned, zero-filled native block of T, freed by Dispose or the finalizer.
/// </summary>
internal sealed unsafe class NativeBuffer<T> : IDisposable where T : unmanaged
{
    private readonly int length;
    private T* data;

    public NativeBuffer(int length, nuint alignment = 16)
    {
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(StringTable.CachedString472());
        }

        // Alignment must be a power of two no smaller than the pointer size, as
        // NativeMemory.AlignedAlloc requires. For example, 16 passes on 64-bit and 24 fails.
        if (alignment < (nuint)IntPtr.Size || !IsPowerOfTwo(alignment))
        {
            throw new ArgumentOutOfRangeException(StringTable.CachedString473());
        }

        this.length = length;
        // A zero-length buffer allocates nothing, and AsSpan returns an empty span for it.
        if (length == 0)
        {
            data = null;
            return;
        }

        // checked makes an overflowing size throw OverflowException instead of allocating a
        // wrapped-around byte count.
        var byteCount = checked((nuint)sizeof(T) * (nuint)length);
        data = (T*)NativeMemory.AlignedAlloc(byteCount, alignment);
        if (data == null)
        {
            throw new OutOfMemoryException($"{StringTable.CachedString474()}{byteCount}{StringTable.CachedString475()}");
        }

        // Zeroing means unwritten bytes read as 0, which ReadNativeError depends on when it
        // decodes a fixed slice.
        NativeMemory.Clear(data, byteCount);
    }

    public int GetLength() => length;

    public bool IsAllocated() => data != null;

    public Span<T> AsSpan()
    {
        ThrowIfDisposed();
        if (data != null)
        {
            return new Span<T>(data, length);
        }

        return Span<T>.Empty;
    }

    /// <summary>
    /// The view holds this buffer's pointer with the element size as width and the element count as
    /// height, so it is valid only until the buffer is released.
    /// </summary>
    public NativeSurfaceInfo CreateView(ulong cookie)
    {
        ThrowIfDisposed();
        var info = default(NativeSurfaceInfo);
        info.Data = data;
        info.Width = (uint)sizeof(T);
        info.Height = (uint)length;
        info.Format = 0u;
        info.Cookie = cookie;
        return info;
    }

    public void Dispose()
    {
        Release(true);
        GC.SuppressFinalize(this);
    }

    ~NativeBuffer()
    {
        Release(false);
    }

    private void Release(bool disposing)
    {
        // Nulling the pointer makes a second release a no-op and lets ThrowIfDisposed detect use
        // after dispose.
        if (data != null)
        {
            NativeMemory.AlignedFree(data);
            data = null;
        }
    }

    private void ThrowIfDisposed()
    {
        // Disposal is recognised only for non-empty buffers, since empty ones never held a
        // pointer.
        if (data == null && length != 0)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    private static bool IsPowerOfTwo(nuint value)
    {
        if (value != 0)
        {
            // Clearing the lowest set bit leaves zero only for one-bit values. For example, 16 &
            // 15 is 0, while 24 & 23 is 16.
            return (value & (value - 1)) == 0;
        }

        return false;
    }
}
