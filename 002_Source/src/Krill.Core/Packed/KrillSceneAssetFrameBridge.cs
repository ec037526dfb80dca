/*
 * Keeps native copies of a scene's splat, spherical-harmonic and per-object buffers, rebuilds them
 * only when a scene or layout key changes, and passes views of them to an ISplatRenderer.
 * BuildRenderState hashes the scene buffers and the source layout and compares the result with the
 * key, generation, layout hash and chunk budget stored by the last successful build. On a
 * generation or layout change it copies packed splats, in header-offset order when the source maps
 * validate and sequentially otherwise, then copies SH data in the same order, re-uploads the
 * remaining buffers and calls the renderer. RenderFrame depends on that stored key and returns
 * Pending until a build has succeeded. Invalidate clears the stored keys and advances a salt so
 * that later keys differ even for unchanged data.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using App.Resources;
using Krill.Data;
using Krill.Domain;
using Krill.Rendering;
using Krill.Runtime.Scene;
using Licensing;
namespace Krill.Packed;
internal sealed partial class SplatSceneCache : IDisposable
{
    /// <summary>
    /// Static, so one callback is shared by every cache instance; BuildRenderState invokes it only
    /// when the layout hash changes after a nonzero layout hash was stored.
    /// </summary>
    private static Action? rebuildCallback;
    /// <summary>
    /// FNV-1a 64-bit offset basis and prime; ComputeSceneHash and MixHash use the same values as
    /// literals.
    /// </summary>
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;
    /// <summary>
    /// Only grows: CopyPackedSplats reallocates it when it is shorter than the needed splat count,
    /// so its length can exceed the splats that were written.
    /// </summary>
    private NativeBuffer<Krill.Data.PackedSplatData>? packedSplats;
    /// <summary>
    /// Sized to packedSplats' length and filled at 48 bytes per splat, of which 45 come from the
    /// snapshot's SH bytes and the remaining 3 stay zero.
    /// </summary>
    private NativeBuffer<ShCoefficientBlock>? shCoefficients;
    /// <summary>
    /// Makes the SH size-overflow warning appear once per instance, although the buffer is dropped
    /// on every oversized build.
    /// </summary>
    private bool shOverflowWarned;
    /// <summary>
    /// Each buffer from here through particles mirrors one scene buffer, is refreshed on every
    /// BuildRenderState call that passes the early return, and is null while its source is empty.
    /// </summary>
    private NativeBuffer<HeaderBlock>? headers;
    private NativeBuffer<TextureBlock>? textures;
    private NativeBuffer<FrameBlock>? frames;
    private NativeBuffer<MeshBlock>? meshes;
    /// <summary>
    /// Read by RenderFrame into the view; a null buffer yields a default surface info there.
    /// </summary>
    private NativeBuffer<ChunkBlock>? chunks;
    private NativeBuffer<MaterialBlock>? materials;
    private NativeBuffer<TileBlock>? tiles;
    private NativeBuffer<SlotBlock>? slots;
    private NativeBuffer<ParticleBlock>? particles;
    /// <summary>
    /// Rewritten on every RenderFrame call by UploadChunkLayout.
    /// </summary>
    private NativeBuffer<VertexCoords>? vertexCoords;
    private NativeBuffer<SizeBlock>? sizes;
    /// <summary>
    /// Key of the last successful build; 0 means nothing is built, which NonZero keeps distinct
    /// from any computed key.
    /// </summary>
    private ulong cacheKey;
    private ulong lastGeneration;
    /// <summary>
    /// A stored budget at least as large as the requested one lets a build be skipped, so the
    /// budget only forces a rebuild when it grows.
    /// </summary>
    private uint lastChunkBudget;
    /// <summary>
    /// Layout hash of the last successful build; 0 marks the first build after construction or
    /// Invalidate, when the remap log and rebuild callback are skipped.
    /// </summary>
    private ulong lastLayoutHash;
    /// <summary>
    /// Incremented atomically once per successful BuildRenderState.
    /// </summary>
    internal static long warningCount;
    /// <summary>
    /// Replaced after every successful build; null when the snapshot has no object descriptors or
    /// building it threw.
    /// </summary>
    private EntrySnapshot? currentSnapshot;
    /// <summary>
    /// Results of the last CopyPackedSplats call, kept so BuildSnapshot can report them on later
    /// builds that do not recopy splats.
    /// </summary>
    private bool lastPhysicalBoundsReady;
    private int lastPhysicalSplatCount;
    /// <summary>
    /// XORed into the scene and splat keys; Invalidate adds a constant with wrapping arithmetic, so
    /// keys computed afterwards differ from earlier ones for identical data.
    /// </summary>
    private ulong cacheSalt;
    /// <summary>
    /// Static timing totals for the scene hash, shared by all instances and reset each time an
    /// average is logged.
    /// </summary>
    private static long hashTicks;
    private static int hashSamples;
    public static Action? GetRebuildCallback()
    {
        return rebuildCallback;
    }
    public static void SetRebuildCallback(Action? callback)
    {
        rebuildCallback = callback;
    }
    /// <summary>
    /// Returns 0 until a build succeeds and again after Invalidate.
    /// </summary>
    public ulong GetCacheKey()
    {
        return cacheKey;
    }
    internal EntrySnapshot? GetCurrentSnapshot()
    {
        return currentSnapshot;
    }
    /// <summary>
    /// Returns Pending without touching any state when the snapshot has no splats, and Ok without
    /// re-rendering when the scene key, generation, layout hash and budget all match the last
    /// success and no capture session is active. Otherwise it re-uploads, calls the renderer, and
    /// only on Ok stores the new keys and snapshot; a failed render leaves the old keys, so the
    /// next call retries the same work.
    /// </summary>
    public EngineStatus BuildRenderState(ISplatRenderer renderer, SceneSource source, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, ChunkPlan? chunkPlan = null, uint minChunkBudget = 0)
    {
        ArgumentNullException.ThrowIfNull(renderer, StringTable.CachedString529());
        ArgumentNullException.ThrowIfNull(source, StringTable.CachedString483());
        // A null PackedSplats is treated like zero splats, and no key is computed in that case.
        if (nativeSceneSnapshot.SplatCount <= 0 || nativeSceneSnapshot.PackedSplats == null)
        {
            return EngineStatus.Pending;
        }
        SceneBuffers buffers = source.bnn;
        long timestamp = global::System.Diagnostics.Stopwatch.GetTimestamp();
        // The scene hash is XORed with the salt and then passed through NonZero, so a combined
        // value of 0 becomes 1 and 0 stays reserved for "nothing built".
        ulong sceneKey = NonZero(ComputeSceneHash(buffers, nativeSceneSnapshot.Generation) ^ cacheSalt);
        hashTicks += global::System.Diagnostics.Stopwatch.GetTimestamp() - timestamp;
        // Every 120 calls the average hash time is logged; for example, 240000 ticks at a
        // frequency of 10,000,000 over 120 samples gives 240000 × 1000 / (10,000,000 × 120) = 0.2
        // ms.
        if (++hashSamples >= 120)
        {
            double averageMs = (double)hashTicks * 1000.0 / ((double)global::System.Diagnostics.Stopwatch.Frequency * (double)hashSamples);
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(46, 3);
            message.AppendLiteral(StringTable.CachedString530());
            message.AppendFormatted(averageMs, StringTable.CachedString531());
            message.AppendLiteral(StringTable.CachedString532());
            message.AppendFormatted(hashSamples);
            message.AppendLiteral(StringTable.CachedString533());
            message.AppendFormatted(buffers.E().Count);
            message.AppendLiteral(StringTable.CachedString45());
            Krill.Diagnostics.KrillLogger.Debug(message.ToStringAndClear());
            hashTicks = 0L;
            hashSamples = 0;
        }
        // Hashes only the header strides and source-map pairs, not splat contents, so it detects
        // objects moving within the packed buffer even when the scene hash is unchanged.
        ulong layoutHash = ComputeSourceLayoutHash(source);
        // A missing or stopped plan yields 0, so the caller's minimum decides; a plan budget of 40
        // with a minimum of 64 gives 64.
        uint chunkBudget = global::System.Math.Max(GetChunkBudget(chunkPlan), minChunkBudget);
        // An active capture session forces a full rebuild so the scene is recorded again; a
        // smaller budget than the stored one is satisfied by the existing build.
        if (!CaptureSession.IsActive() && cacheKey == sceneKey && lastGeneration == nativeSceneSnapshot.Generation && lastLayoutHash == layoutHash && lastChunkBudget >= chunkBudget)
        {
            return EngineStatus.Ok;
        }
        // Only generation or layout changes recopy splats and SH data; a change in scene key or
        // budget alone re-uploads the other buffers and reuses the existing splat buffers.
        bool generationChanged = lastGeneration != nativeSceneSnapshot.Generation;
        bool layoutChanged = lastLayoutHash != layoutHash;
        bool dataChanged = generationChanged | layoutChanged;
        if (dataChanged)
        {
            // Requires a previous nonzero layout hash, so the first build after construction or
            // Invalidate neither logs a remap nor invokes the rebuild callback.
            if (layoutChanged && lastLayoutHash != 0UL)
            {
                // Logging and the callback each catch their own exceptions and only warn, so a
                // failure in either does not stop the rebuild.
                try
                {
                    LogSourceRemap(source, nativeSceneSnapshot, generationChanged);
                }
                catch (global::System.Exception ex)
                {
                    Krill.Diagnostics.KrillLogger.Warn(StringTable.CachedString534() + ex.Message);
                }
                try
                {
                    GetRebuildCallback()?.Invoke();
                }
                catch (global::System.Exception ex2)
                {
                    Krill.Diagnostics.KrillLogger.Warn(StringTable.CachedString535() + ex2.Message);
                }
            }
            // Splats are copied before SH data because UploadShCoefficients needs the layout
            // choice and splat count decided here, and both must use the same order.
            var (boundsReady, physicalSplatCount) = CopyPackedSplats(source, nativeSceneSnapshot);
            lastPhysicalBoundsReady = boundsReady;
            lastPhysicalSplatCount = physicalSplatCount;
            UploadShCoefficients(source, nativeSceneSnapshot, (boundsReady, physicalSplatCount));
        }
        // Each upload disposes its destination when the source is empty and reallocates when the
        // length changes, so stale content never outlives a size change.
        CopyToBuffer(buffers.a(), ref headers);
        CopyToBuffer(buffers.B(), ref textures);
        CopyToBuffer(buffers.b(), ref frames);
        CopyToBuffer(buffers.C(), ref meshes);
        CopyToBuffer(buffers.D(), ref tiles);
        CopyToBuffer(buffers.d(), ref slots);
        CopyToBuffer(buffers.E(), ref particles);
        SceneHeader header = buffers.A();
        RenderState state = RenderState.A(sceneKey, in header);
        // Depends only on generation, layout hash and salt, the same inputs that trigger a splat
        // recopy, so splat and SH views keep their key across builds that only re-upload other
        // buffers; the multiplier is the FNV prime.
        ulong splatKey = nativeSceneSnapshot.Generation ^ (layoutHash * 1099511628211UL) ^ cacheSalt;
        // A null buffer, for example after an SH copy failed, passes a default surface info
        // instead of a view.
        state.aoy = packedSplats?.CreateView(splatKey) ?? default(NativeSurfaceInfo);
        state.E = shCoefficients?.CreateView(splatKey) ?? default(NativeSurfaceInfo);
        state.aoz = headers?.CreateView(sceneKey) ?? default(NativeSurfaceInfo);
        state.apa = textures?.CreateView(sceneKey) ?? default(NativeSurfaceInfo);
        state.apb = frames?.CreateView(sceneKey) ?? default(NativeSurfaceInfo);
        state.C = meshes?.CreateView(sceneKey) ?? default(NativeSurfaceInfo);
        state.c = tiles?.CreateView(sceneKey) ?? default(NativeSurfaceInfo);
        state.D = slots?.CreateView(sceneKey) ?? default(NativeSurfaceInfo);
        state.d = particles?.CreateView(sceneKey) ?? default(NativeSurfaceInfo);
        state.apc = chunkBudget;
        state.A(nativeSceneSnapshot.PosMin, nativeSceneSnapshot.PosMax, nativeSceneSnapshot.ScaleMin, nativeSceneSnapshot.ScaleMax);
        // Recorded before the renderer call, so a capture contains the state even if rendering
        // fails.
        CaptureSession.RecordScene(in state);
        // Both flags are taken before the stored fields are overwritten below, because the log
        // describes the change from the previous build.
        bool budgetGrew = chunkBudget > lastChunkBudget;
        bool firstBuild = cacheKey == 0UL;
        long renderStart = global::System.Diagnostics.Stopwatch.GetTimestamp();
        EngineStatus result = renderer.A(ref state);
        double renderMs = (double)(global::System.Diagnostics.Stopwatch.GetTimestamp() - renderStart) * 1000.0 / (double)global::System.Diagnostics.Stopwatch.Frequency;
        // Everything inside this block, including storing the new keys, runs only when the
        // renderer reports Ok.
        if (result == EngineStatus.Ok)
        {
            global::System.Threading.Interlocked.Increment(ref warningCount);
            // Eight parts joined into one info line; parts 2 and 3 are empty when no data change
            // or budget growth happened.
            string[] parts = new string[8];
            parts[0] = StringTable.CachedString536();
            parts[1] = firstBuild ? StringTable.CachedString538() : StringTable.CachedString537();
            parts[2] = dataChanged ? StringTable.CachedString539() : string.Empty;
            if (!budgetGrew)
            {
                parts[3] = string.Empty;
            }
            else
            {
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler budgetText = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(32, 2);
                budgetText.AppendLiteral(StringTable.CachedString540());
                budgetText.AppendFormatted(lastChunkBudget);
                budgetText.AppendLiteral(StringTable.CachedString207());
                budgetText.AppendFormatted(chunkBudget);
                budgetText.AppendLiteral(StringTable.CachedString541());
                parts[3] = budgetText.ToStringAndClear();
            }
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler generationText = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(18, 2);
            generationText.AppendLiteral(StringTable.CachedString542());
            generationText.AppendFormatted(nativeSceneSnapshot.Generation);
            generationText.AppendLiteral(StringTable.CachedString543());
            generationText.AppendFormatted(buffers.aos);
            parts[4] = generationText.ToStringAndClear();
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler countText = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(10, 2);
            countText.AppendLiteral(StringTable.CachedString521());
            countText.AppendFormatted(buffers.E().Count);
            countText.AppendLiteral(StringTable.CachedString51());
            countText.AppendFormatted(CountHeaderSplats(buffers));
            parts[5] = countText.ToStringAndClear();
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler headerText = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(8, 1);
            headerText.AppendLiteral(StringTable.CachedString523());
            headerText.AppendFormatted(buffers.a().Count);
            parts[6] = headerText.ToStringAndClear();
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler timeText = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(7, 1);
            timeText.AppendLiteral(StringTable.CachedString471());
            timeText.AppendFormatted(renderMs, StringTable.CachedString544());
            timeText.AppendLiteral(StringTable.CachedString545());
            parts[7] = timeText.ToStringAndClear();
            Krill.Diagnostics.KrillLogger.Info(string.Concat(parts));
            // Layout diagnostics run only after a data change and only warn on exceptions, so they
            // can never fail a successful build.
            if (dataChanged)
            {
                try
                {
                    LogHeaderLayout(buffers);
                    ValidatePackedLayout(source, nativeSceneSnapshot);
                }
                catch (global::System.Exception ex3)
                {
                    Krill.Diagnostics.KrillLogger.Warn(StringTable.CachedString546() + ex3.Message);
                }
            }
            // Stored only after a successful render, which is what makes the early return at the
            // top valid on later calls.
            cacheKey = sceneKey;
            lastGeneration = nativeSceneSnapshot.Generation;
            lastLayoutHash = layoutHash;
            lastChunkBudget = chunkBudget;
            // A snapshot failure sets the snapshot to null and warns, but the build still counts
            // as successful.
            try
            {
                currentSnapshot = BuildSnapshot(source, nativeSceneSnapshot);
            }
            catch (global::System.Exception ex4)
            {
                currentSnapshot = null;
                Krill.Diagnostics.KrillLogger.Warn(StringTable.CachedString547() + ex4.Message);
            }
        }
        return result;
    }
    /// <summary>
    /// Collects each object descriptor's start and count, plus per-source-map packed offset,
    /// descriptor index and splat count, into an EntrySnapshot; returns null when there are no
    /// descriptors.
    /// </summary>
    private EntrySnapshot? BuildSnapshot(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot)
    {
        IReadOnlyList<ObjectDescriptor> objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
        if (objectDescriptors == null || objectDescriptors.Count == 0)
        {
            return null;
        }
        int[] starts = new int[objectDescriptors.Count];
        int[] counts = new int[objectDescriptors.Count];
        for (int i = 0; i < objectDescriptors.Count; i++)
        {
            starts[i] = objectDescriptors[i].StartIndex;
            counts[i] = objectDescriptors[i].Count;
        }
        IReadOnlyList<KrillAssetSourceMap> sourceMaps = sceneSource.a;
        ReadOnlySpan<HeaderBlock> headerSpan = sceneSource.bnn.a().AsReadOnlySpan();
        uint[] packedHead;
        int[] mapLegacy;
        int[] mapSplat;
        // The per-map arrays are filled only when header and map counts match one to one;
        // otherwise all three are empty, so consumers must check their length.
        if (sourceMaps.Count > 0 && headerSpan.Length == sourceMaps.Count)
        {
            packedHead = new uint[sourceMaps.Count];
            mapLegacy = new int[sourceMaps.Count];
            mapSplat = new int[sourceMaps.Count];
            for (int j = 0; j < sourceMaps.Count; j++)
            {
                packedHead[j] = headerSpan[j].Stride;
                mapLegacy[j] = sourceMaps[j].LegacyObjectIndex;
                mapSplat[j] = sourceMaps[j].SplatCount;
            }
        }
        else
        {
            packedHead = global::System.Array.Empty<uint>();
            mapLegacy = global::System.Array.Empty<int>();
            mapSplat = global::System.Array.Empty<int>();
        }
        // The physical flags come from the most recent data change, which may be an earlier build
        // than this one.
        return new EntrySnapshot
        {
            A = lastPhysicalBoundsReady,
            a = lastPhysicalSplatCount,
            B = starts,
            b = counts,
            C = packedHead,
            c = mapLegacy,
            D = mapSplat
        };
    }
    /// <summary>
    /// Forces the next BuildRenderState to rebuild; passing false keeps the stored budget so a
    /// smaller requested budget still does not count as growth.
    /// </summary>
    public void Invalidate(bool resetChunkBudget = true)
    {
        cacheKey = 0uL;
        lastGeneration = 0uL;
        lastLayoutHash = 0uL;
        if (resetChunkBudget)
        {
            lastChunkBudget = 0u;
        }
        // Unsigned addition wraps on overflow, and the salt changes every call, so repeated
        // invalidations keep producing new keys.
        cacheSalt += 11400714819323198485UL;
    }
    /// <summary>
    /// Must follow a successful BuildRenderState; it uploads the chunk layout and volumes for this
    /// frame, fills a view from the frame parameters and origin, records it and hands it to the
    /// renderer.
    /// </summary>
    public EngineStatus RenderFrame(ISplatRenderer renderer, SceneSource source, ref FrameParams frame, in KrillPoint3d frameOrigin, ChunkPlan? chunkPlan = null, uint chunkBudget = 0u)
    {
        ArgumentNullException.ThrowIfNull(renderer, StringTable.CachedString529());
        ArgumentNullException.ThrowIfNull(source, StringTable.CachedString483());
        // NonZero returns a different value only for 0, so this detects that no build has
        // succeeded yet.
        ulong key = NonZero(cacheKey);
        if (cacheKey != key)
        {
            return EngineStatus.Pending;
        }
        // Per-frame uploads happen before the views below are created, so the views refer to this
        // frame's buffers.
        UploadChunkLayout(source, chunkPlan);
        UploadVolumes(source, in frameOrigin);
        ViewState view = ViewState.A(key);
        view.apl = frame.aez;
        view.apm = frame.afa;
        view.apn = frame.afb;
        view.apo = chunkBudget;
        view.app = frame.afc;
        // The origin goes in with a zero w component.
        view.apq = new Point4d(frameOrigin.X, frameOrigin.Y, frameOrigin.Z, 0.0);
        // These views are keyed by frame.aez rather than the scene key.
        view.apx = chunks?.CreateView(frame.aez) ?? default(NativeSurfaceInfo);
        view.apy = materials?.CreateView(frame.aez) ?? default(NativeSurfaceInfo);
        view.apz = vertexCoords?.CreateView(frame.aez) ?? default(NativeSurfaceInfo);
        view.aqa = sizes?.CreateView(frame.aez) ?? default(NativeSurfaceInfo);
        ApplyViewParameters(ref view, ref frame, source, in frameOrigin);
        CaptureSession.RecordFrame(in view, in frame);
        return renderer.A(ref view);
    }
    /// <summary>
    /// Releases all thirteen native buffers; the static rebuild callback is left in place.
    /// </summary>
    public void Dispose()
    {
        packedSplats?.Dispose();
        shCoefficients?.Dispose();
        headers?.Dispose();
        textures?.Dispose();
        frames?.Dispose();
        meshes?.Dispose();
        chunks?.Dispose();
        materials?.Dispose();
        tiles?.Dispose();
        slots?.Dispose();
        particles?.Dispose();
        vertexCoords?.Dispose();
        sizes?.Dispose();
    }
    /// <summary>
    /// Keeps 0 free as the "nothing built" marker for cacheKey.
    /// </summary>
    private static ulong NonZero(ulong value)
    {
        if (value == 0UL)
        {
            return 1uL;
        }
        return value;
    }
    /// <summary>
    /// Logs each header's stride, ItemCount and FlagsA, treating ItemCount as the first particle
    /// index and FlagsA as the particle count, and checks that the range lies inside the particle
    /// buffer and that its first and last particles carry that header's index in Row. The log is a
    /// warning if any header fails, otherwise info.
    /// </summary>
    private static void LogHeaderLayout(SceneBuffers buffers)
    {
        ReadOnlySpan<HeaderBlock> headerSpan = buffers.a().AsReadOnlySpan();
        ReadOnlySpan<ParticleBlock> particleSpan = buffers.E().AsReadOnlySpan();
        // Reserves about 96 characters per header to limit StringBuilder regrowth.
        global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder(96 + headerSpan.Length * 96);
        stringBuilder.Append(StringTable.CachedString548());
        bool hasMismatch = false;
        for (int i = 0; i < headerSpan.Length; i++)
        {
            HeaderBlock header = headerSpan[i];
            if (i > 0)
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append(StringTable.CachedString549()).Append(i).Append(StringTable.CachedString550())
                .Append(header.Stride)
                .Append(StringTable.CachedString551())
                .Append(header.ItemCount)
                .Append(StringTable.CachedString552())
                .Append(header.FlagsA);
            // A header with no particles has no range to check.
            if (header.FlagsA == 0)
            {
                stringBuilder.Append(StringTable.CachedString553());
                continue;
            }
            // Computed in long so large values cannot overflow; ItemCount 10 with FlagsA 5 gives
            // last index 14, which needs at least 15 particles.
            long lastIndex = (long)header.ItemCount + (long)header.FlagsA - 1;
            if (header.ItemCount < 0 || lastIndex >= particleSpan.Length)
            {
                stringBuilder.Append(StringTable.CachedString554()).Append(particleSpan.Length).Append(')');
                hasMismatch = true;
                continue;
            }
            ParticleBlock firstParticle = particleSpan[header.ItemCount];
            ParticleBlock lastParticle = particleSpan[(int)lastIndex];
            // Only the end points are checked, so a wrong Row in the middle of a range is not
            // reported.
            bool owned = firstParticle.Row == i && lastParticle.Row == i;
            stringBuilder.Append(StringTable.CachedString555()).Append(firstParticle.Index).Append('+')
                .Append(firstParticle.Order);
            if (owned)
            {
                stringBuilder.Append(StringTable.CachedString556());
                continue;
            }
            stringBuilder.Append(StringTable.CachedString557()).Append(firstParticle.Row).Append(StringTable.CachedString558())
                .Append(lastParticle.Row)
                .Append(')');
            hasMismatch = true;
        }
        if (hasMismatch)
        {
            stringBuilder.Append(StringTable.CachedString559());
            Krill.Diagnostics.KrillLogger.Warn(stringBuilder.ToString());
        }
        else
        {
            Krill.Diagnostics.KrillLogger.Info(stringBuilder.ToString());
        }
    }
    /// <summary>
    /// Compares, for each source map, the first splat at its packed offset with the first splat of
    /// its descriptor range, and checks packed ranges and descriptor ranges for pairwise overlap
    /// and equal first-splat hashes; logs one warning with every issue and a per-map table, and
    /// logs nothing when no issue is found.
    /// </summary>
    private void ValidatePackedLayout(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot)
    {
        IReadOnlyList<KrillAssetSourceMap> sourceMaps = sceneSource.a;
        IReadOnlyList<ObjectDescriptor> objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
        if (sourceMaps.Count == 0 || objectDescriptors == null || packedSplats == null)
        {
            return;
        }
        ReadOnlySpan<HeaderBlock> headerSpan = sceneSource.bnn.a().AsReadOnlySpan();
        // The per-index comparison needs one header per map, so mismatched counts skip validation.
        if (headerSpan.Length != sourceMaps.Count)
        {
            return;
        }
        ReadOnlySpan<Krill.Data.PackedSplatData> packedSpan = packedSplats.AsSpan();
        ReadOnlySpan<Krill.Data.PackedSplatData> legacySpan = nativeSceneSnapshot.PackedSplats.AsSpan();
        int count = sourceMaps.Count;
        long[] packedStart = new long[count];
        long[] packedEnd = new long[count];
        long[] legacyStart = new long[count];
        long[] legacyEnd = new long[count];
        uint[] packedHash = new uint[count];
        uint[] legacyHash = new uint[count];
        for (int i = 0; i < count; i++)
        {
            int legacyObjectIndex = sourceMaps[i].LegacyObjectIndex;
            int splatCount = sourceMaps[i].SplatCount;
            // The header Stride is used as the map's start offset in the packed buffer.
            long start = (long)headerSpan[i].Stride;
            packedStart[i] = start;
            packedEnd[i] = start + splatCount;
            // The unsigned cast also rejects negative indices.
            if ((uint)legacyObjectIndex < (uint)objectDescriptors.Count)
            {
                ObjectDescriptor objectDescriptor = objectDescriptors[legacyObjectIndex];
                legacyStart[i] = objectDescriptor.StartIndex;
                legacyEnd[i] = (long)objectDescriptor.StartIndex + (long)objectDescriptor.Count;
                legacyHash[i] = HashSplat(legacySpan, objectDescriptor.StartIndex);
            }
            else
            {
                // -1 marks a map without a descriptor; the overlap check skips such maps, and its
                // legacy hash stays 0.
                legacyStart[i] = legacyEnd[i] = -1L;
            }
            // Offsets beyond int range are clamped to int.MaxValue, for which HashSplat returns 0.
            packedHash[i] = HashSplat(packedSpan, (int)global::System.Math.Min(start, 2147483647L));
        }
        bool hasIssue = false;
        List<string> issues = new List<string>();
        for (int j = 0; j < count; j++)
        {
            // Only the first splat of each range is compared, so differences later in the range
            // are not detected here.
            if (packedHash[j] != legacyHash[j])
            {
                hasIssue = true;
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(61, 3);
                message.AppendLiteral(StringTable.CachedString549());
                message.AppendFormatted(j);
                message.AppendLiteral(StringTable.CachedString560());
                message.AppendFormatted(packedHash[j], StringTable.CachedString561());
                message.AppendLiteral(StringTable.CachedString562());
                message.AppendFormatted(legacyHash[j], StringTable.CachedString561());
                message.AppendLiteral(StringTable.CachedString563());
                issues.Add(message.ToStringAndClear());
            }
            // Each pair is checked once; ranges are half-open, so [0,10) and [5,8) overlap because
            // 0 < 8 and 5 < 10, while [0,10) and [10,20) do not.
            for (int k = j + 1; k < count; k++)
            {
                if (packedStart[j] < packedEnd[k] && packedStart[k] < packedEnd[j])
                {
                    hasIssue = true;
                    global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(35, 6);
                    message.AppendLiteral(StringTable.CachedString564());
                    message.AppendFormatted(j);
                    message.AppendLiteral(StringTable.CachedString565());
                    message.AppendFormatted(packedStart[j]);
                    message.AppendLiteral(StringTable.CachedString566());
                    message.AppendFormatted(packedEnd[j]);
                    message.AppendLiteral(StringTable.CachedString567());
                    message.AppendFormatted(k);
                    message.AppendLiteral(StringTable.CachedString565());
                    message.AppendFormatted(packedStart[k]);
                    message.AppendLiteral(StringTable.CachedString566());
                    message.AppendFormatted(packedEnd[k]);
                    message.AppendLiteral(StringTable.CachedString79());
                    issues.Add(message.ToStringAndClear());
                }
                if (legacyStart[j] >= 0 && legacyStart[k] >= 0 && legacyStart[j] < legacyEnd[k] && legacyStart[k] < legacyEnd[j])
                {
                    hasIssue = true;
                    global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(55, 8);
                    message.AppendLiteral(StringTable.CachedString568());
                    message.AppendFormatted(j);
                    message.AppendLiteral(StringTable.CachedString569());
                    message.AppendFormatted(sourceMaps[j].LegacyObjectIndex);
                    message.AppendLiteral(StringTable.CachedString570());
                    message.AppendFormatted(legacyStart[j]);
                    message.AppendLiteral(StringTable.CachedString566());
                    message.AppendFormatted(legacyEnd[j]);
                    message.AppendLiteral(StringTable.CachedString567());
                    message.AppendFormatted(k);
                    message.AppendLiteral(StringTable.CachedString569());
                    message.AppendFormatted(sourceMaps[k].LegacyObjectIndex);
                    message.AppendLiteral(StringTable.CachedString570());
                    message.AppendFormatted(legacyStart[k]);
                    message.AppendLiteral(StringTable.CachedString566());
                    message.AppendFormatted(legacyEnd[k]);
                    message.AppendLiteral(StringTable.CachedString79());
                    issues.Add(message.ToStringAndClear());
                }
                // A hash of 0 means no splat was hashed, so it is excluded from the duplicate
                // check.
                if (legacyHash[j] != 0 && legacyHash[j] == legacyHash[k])
                {
                    hasIssue = true;
                    global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(73, 3);
                    message.AppendLiteral(StringTable.CachedString549());
                    message.AppendFormatted(j);
                    message.AppendLiteral(StringTable.CachedString571());
                    message.AppendFormatted(k);
                    message.AppendLiteral(StringTable.CachedString572());
                    message.AppendFormatted(legacyHash[j], StringTable.CachedString561());
                    message.AppendLiteral(StringTable.CachedString573());
                    issues.Add(message.ToStringAndClear());
                }
            }
        }
        if (!hasIssue)
        {
            return;
        }
        // The per-map table is appended only when there are issues.
        global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder(256);
        stringBuilder.Append(StringTable.CachedString574()).Append(string.Join(StringTable.CachedString575(), issues)).Append(StringTable.CachedString576());
        for (int index = 0; index < count; index++)
        {
            if (index > 0)
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('a').Append(index).Append(StringTable.CachedString569())
                .Append(sourceMaps[index].LegacyObjectIndex)
                .Append(StringTable.CachedString577())
                .Append(legacyStart[index])
                .Append('+')
                .Append(sourceMaps[index].SplatCount)
                .Append(StringTable.CachedString578())
                .Append(packedStart[index])
                .Append(StringTable.CachedString579())
                .Append(legacyHash[index].ToString(StringTable.CachedString561()))
                .Append(StringTable.CachedString580())
                .Append(packedHash[index].ToString(StringTable.CachedString561()))
                .Append(')');
        }
        Krill.Diagnostics.KrillLogger.Warn(stringBuilder.ToString());
    }
    /// <summary>
    /// 32-bit FNV-1a over the raw bytes of the single splat at splatStart; returns 0 for any index
    /// outside the span, including negative ones.
    /// </summary>
    private static uint HashSplat(ReadOnlySpan<Krill.Data.PackedSplatData> data, int splatStart)
    {
        if ((uint)splatStart >= (uint)data.Length)
        {
            return 0u;
        }
        // Hashes the struct's in-memory bytes, including any padding.
        ReadOnlySpan<byte> bytes = global::System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.Slice(splatStart, 1));
        uint hash = 2166136261u;
        for (int i = 0; i < bytes.Length; i++)
        {
            hash = (hash ^ bytes[i]) * 16777619;
        }
        return hash;
    }
    /// <summary>
    /// Sums FlagsA over every header in unchecked int arithmetic; used only for the build log.
    /// </summary>
    private static int CountHeaderSplats(SceneBuffers buffers)
    {
        int total = 0;
        ReadOnlySpan<HeaderBlock> headerSpan = buffers.a().AsReadOnlySpan();
        for (int i = 0; i < headerSpan.Length; i++)
        {
            total += (int)headerSpan[i].FlagsA;
        }
        return total;
    }
    /// <summary>
    /// 64-bit FNV-1a over the generation, seven header fields and the bytes of six buffers; the
    /// particle buffer's bytes are hashed only when aos is 0, otherwise aos itself is mixed in and
    /// particle content does not affect the key.
    /// </summary>
    private static ulong ComputeSceneHash(SceneBuffers buffers, ulong generation)
    {
        ulong hash = 14695981039346656037uL;
        MixHash(ref hash, generation);
        MixHash(ref hash, buffers.A().B);
        MixHash(ref hash, buffers.A().b);
        MixHash(ref hash, buffers.A().C);
        MixHash(ref hash, buffers.A().c);
        MixHash(ref hash, buffers.A().D);
        MixHash(ref hash, buffers.A().d);
        MixHash(ref hash, buffers.A().E);
        // Raw span bytes are hashed, so any byte difference, including padding, changes the key.
        MixHash(ref hash, buffers.a().AsReadOnlySpan());
        MixHash(ref hash, buffers.B().AsReadOnlySpan());
        MixHash(ref hash, buffers.b().AsReadOnlySpan());
        MixHash(ref hash, buffers.C().AsReadOnlySpan());
        MixHash(ref hash, buffers.D().AsReadOnlySpan());
        MixHash(ref hash, buffers.d().AsReadOnlySpan());
        if (buffers.aos != 0UL)
        {
            MixHash(ref hash, buffers.aos);
        }
        else
        {
            MixHash(ref hash, buffers.E().AsReadOnlySpan());
        }
        // NonZero keeps the result away from 0; BuildRenderState applies it again after XORing the
        // salt.
        return NonZero(hash);
    }
    /// <summary>
    /// Hashes the header and map counts, then every header stride, then every map's descriptor
    /// index and splat count, so it changes when objects are remapped or moved in the packed buffer
    /// but not when their data changes.
    /// </summary>
    private static ulong ComputeSourceLayoutHash(SceneSource sceneSource)
    {
        ReadOnlySpan<HeaderBlock> headerSpan = sceneSource.bnn.a().AsReadOnlySpan();
        IReadOnlyList<KrillAssetSourceMap> sourceMaps = sceneSource.a;
        ulong hash = FnvHash.HashInts(headerSpan.Length, sourceMaps.Count);
        for (int i = 0; i < headerSpan.Length; i++)
        {
            hash = FnvHash.AppendValue(hash, headerSpan[i].Stride);
        }
        for (int j = 0; j < sourceMaps.Count; j++)
        {
            KrillAssetSourceMap krillAssetSourceMap = sourceMaps[j];
            hash = FnvHash.AppendPair(hash, krillAssetSourceMap.LegacyObjectIndex, krillAssetSourceMap.SplatCount);
        }
        return hash;
    }
    /// <summary>
    /// Writes one info line listing at most 12 header strides and 12 source maps, with the
    /// descriptor range each map points at, and appends a marker when either list is longer.
    /// </summary>
    private static void LogSourceRemap(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, bool generationChanged)
    {
        ReadOnlySpan<HeaderBlock> headerSpan = sceneSource.bnn.a().AsReadOnlySpan();
        IReadOnlyList<KrillAssetSourceMap> sourceMaps = sceneSource.a;
        IReadOnlyList<ObjectDescriptor> objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
        global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder(400);
        stringBuilder.Append(StringTable.CachedString581()).Append(generationChanged ? StringTable.CachedString583() : StringTable.CachedString582()).Append(StringTable.CachedString584())
            .Append(headerSpan.Length)
            .Append(StringTable.CachedString585());
        for (int i = 0; i < headerSpan.Length && i < 12; i++)
        {
            if (i > 0)
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append(i).Append(':').Append(headerSpan[i].Stride);
        }
        if (headerSpan.Length > 12)
        {
            stringBuilder.Append(StringTable.CachedString586());
        }
        stringBuilder.Append(StringTable.CachedString587()).Append(sourceMaps.Count).Append(StringTable.CachedString588());
        for (int j = 0; j < sourceMaps.Count && j < 12; j++)
        {
            if (j > 0)
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append(j).Append(StringTable.CachedString589()).Append(sourceMaps[j].LegacyObjectIndex)
                .Append(StringTable.CachedString590())
                .Append(sourceMaps[j].SplatCount);
            int legacyObjectIndex = sourceMaps[j].LegacyObjectIndex;
            // Descriptors may be null here, and out-of-range indices print a placeholder instead
            // of throwing.
            if (objectDescriptors != null && (uint)legacyObjectIndex < (uint)objectDescriptors.Count)
            {
                ObjectDescriptor objectDescriptor = objectDescriptors[legacyObjectIndex];
                stringBuilder.Append(StringTable.CachedString591()).Append(objectDescriptor.StartIndex).Append('+')
                    .Append(objectDescriptor.Count);
            }
            else
            {
                stringBuilder.Append(StringTable.CachedString592());
            }
            stringBuilder.Append(')');
        }
        if (sourceMaps.Count > 12)
        {
            stringBuilder.Append(StringTable.CachedString586());
        }
        stringBuilder.Append(']');
        Krill.Diagnostics.KrillLogger.Info(stringBuilder.ToString());
    }
    /// <summary>
    /// Each entry's low 31 bits index a packed splat and its top bit chooses whether bit 8 of that
    /// splat's Word4 is set or cleared; 0x80000005 sets it on splat 5 and 0x00000005 clears it
    /// there. Returns false without writing anything when the buffer is missing, count is out of
    /// range or any index is too large.
    /// </summary>
    internal bool UpdateSplatFlags(uint[] packedHead, int count)
    {
        NativeBuffer<Krill.Data.PackedSplatData>? buffer = packedSplats;
        if (buffer == null || packedHead == null || count <= 0 || count > packedHead.Length)
        {
            return false;
        }
        global::System.Span<Krill.Data.PackedSplatData> span = buffer.AsSpan();
        // All indices are validated before any write, so a bad entry cannot leave a partial
        // update.
        for (int i = 0; i < count; i++)
        {
            if ((packedHead[i] & 0x7FFFFFFFu) >= span.Length)
            {
                return false;
            }
        }
        for (int j = 0; j < count; j++)
        {
            uint entry = packedHead[j];
            int index = (int)entry & 0x7FFFFFFF;
            if ((entry & 0x80000000u) != 0)
            {
                span[index].Word4 |= 256u;
            }
            else
            {
                // The mask clears only bit 8 and keeps every other bit.
                span[index].Word4 &= 4294967039u;
            }
        }
        return true;
    }
    /// <summary>
    /// Fills packedSplats in physical order, where each source map's splats sit at its header
    /// offset, when the maps validate, and otherwise copies the snapshot's splats in their given
    /// order. Returns whether the physical copy happened and how many splat slots are in use, which
    /// UploadShCoefficients needs to lay out SH data the same way.
    /// </summary>
    private (bool PhysicalBoundsReady, int PhysicalSplatCount) CopyPackedSplats(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot)
    {
        int splatCount = nativeSceneSnapshot.SplatCount;
        if (splatCount <= 0)
        {
            packedSplats?.Dispose();
            packedSplats = null;
            return (PhysicalBoundsReady: false, PhysicalSplatCount: 0);
        }
        bool physicalBoundsReady = MeasurePhysicalLayout(sceneSource, in nativeSceneSnapshot, out var physicalSplatCount, out var measureReason);
        // The physical count is the largest end offset over all maps, so it can be larger or
        // smaller than the snapshot's splat count.
        if (physicalBoundsReady && physicalSplatCount >= 0)
        {
            splatCount = physicalSplatCount;
        }
        // The buffer grows but never shrinks, so a previous larger allocation is reused.
        if (packedSplats == null || packedSplats.GetLength() < splatCount)
        {
            packedSplats?.Dispose();
            packedSplats = new NativeBuffer<Krill.Data.PackedSplatData>(splatCount, 16);
        }
        string? blockReason = null;
        // Only the first splatCount slots are written, and slots not covered by any map keep
        // whatever the buffer held before.
        bool copied = physicalBoundsReady && CopyPhysicalSplats(sceneSource, in nativeSceneSnapshot, packedSplats.AsSpan().Slice(0, splatCount), out blockReason);
        if (!copied)
        {
            // The sequential path falls back to the snapshot's own splat count, discarding the
            // measured physical count.
            splatCount = nativeSceneSnapshot.SplatCount;
            // The fallback warning is logged only when source maps exist, since without maps the
            // sequential copy is the expected path.
            if (sceneSource.a.Count > 0)
            {
                Krill.Diagnostics.KrillLogger.Warn(StringTable.CachedString593() + (measureReason ?? blockReason ?? StringTable.CachedString231()) + StringTable.CachedString594());
            }
            nativeSceneSnapshot.PackedSplats.AsSpan(0, splatCount).CopyTo(packedSplats.AsSpan());
        }
        // The returned count is the physical count when the physical copy succeeded and the
        // snapshot count otherwise.
        return (PhysicalBoundsReady: copied, PhysicalSplatCount: splatCount);
    }
    /// <summary>
    /// Builds one 48-byte SH entry per packedSplats slot in the same order as the splat copy; the
    /// buffer is dropped, giving the renderer a default view, when there is no SH data, no splat
    /// buffer, the size would overflow int or the copy fails.
    /// </summary>
    private void UploadShCoefficients(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, (bool PhysicalBoundsReady, int PhysicalSplatCount) packedCopy)
    {
        byte[] shRest = nativeSceneSnapshot.ShRest;
        int splatCapacity = packedSplats?.GetLength() ?? 0;
        if (shRest == null || splatCapacity <= 0)
        {
            shCoefficients?.Dispose();
            shCoefficients = null;
            return;
        }
        // The byte span must fit in an int; a capacity of 44,739,243 needs 2,147,483,664 bytes and
        // is rejected, while 44,739,242 needs 2,147,483,616 and fits.
        if ((long)splatCapacity * 48L > int.MaxValue)
        {
            if (!shOverflowWarned)
            {
                shOverflowWarned = true;
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(67, 1);
                message.AppendLiteral(StringTable.CachedString595());
                message.AppendFormatted(splatCapacity, StringTable.CachedString54());
                message.AppendLiteral(StringTable.CachedString596());
                Krill.Diagnostics.KrillLogger.Warn(message.ToStringAndClear() + StringTable.CachedString597());
            }
            shCoefficients?.Dispose();
            shCoefficients = null;
            return;
        }
        // Unlike packedSplats this is reallocated on any length change, so it always matches the
        // splat buffer's length.
        if (shCoefficients == null || shCoefficients.GetLength() != splatCapacity)
        {
            shCoefficients?.Dispose();
            shCoefficients = new NativeBuffer<ShCoefficientBlock>(splatCapacity, 16);
        }
        global::System.Span<byte> span = global::System.Runtime.InteropServices.MemoryMarshal.AsBytes(shCoefficients.AsSpan());
        // Clearing first leaves unused slots and the 3 trailing bytes of each entry zero.
        span.Clear();
        // The physical path writes only the in-use slots at the map offsets; the sequential path
        // copies count entries from the start.
        bool copied = (packedCopy.PhysicalBoundsReady ? CopyShPhysical(sceneSource, in nativeSceneSnapshot, shRest, span.Slice(0, packedCopy.PhysicalSplatCount * 48)) : CopyShSequential(shRest, packedCopy.PhysicalSplatCount, span));
        if (!copied)
        {
            shCoefficients?.Dispose();
            shCoefficients = null;
        }
    }
    /// <summary>
    /// Copies shCount entries of 45 source bytes into 48-byte destination slots; for example, splat
    /// 2 goes from bytes 90 to 134 into bytes 96 to 140, leaving 141 to 143 untouched. Returns
    /// false without copying when either side is too short or the count is negative.
    /// </summary>
    private static bool CopyShSequential(byte[] shSource, int shCount, global::System.Span<byte> destination)
    {
        if (shCount < 0 || (long)shCount * 45L > shSource.Length || (long)shCount * 48L > destination.Length)
        {
            return false;
        }
        ReadOnlySpan<byte> source = shSource;
        for (int i = 0; i < shCount; i++)
        {
            source.Slice(i * 45, 45).CopyTo(destination.Slice(i * 48, 45));
        }
        return true;
    }
    /// <summary>
    /// Copies each source map's SH entries from its descriptor range into the slots starting at its
    /// header offset, with the same checks as CopyPhysicalSplats; returns false at the first
    /// inconsistency, possibly after some maps were already copied.
    /// </summary>
    private static bool CopyShPhysical(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, byte[] shSource, global::System.Span<byte> destination)
    {
        IReadOnlyList<KrillAssetSourceMap> sourceMaps = sceneSource.a;
        if (sourceMaps.Count == 0)
        {
            return false;
        }
        ReadOnlySpan<HeaderBlock> headerSpan = sceneSource.bnn.a().AsReadOnlySpan();
        if (headerSpan.Length != sourceMaps.Count || nativeSceneSnapshot.ObjectDescriptors == null || nativeSceneSnapshot.ObjectDescriptors.Count < sourceMaps.Count)
        {
            return false;
        }
        int sourceSplatCount = nativeSceneSnapshot.SplatCount;
        int destinationSplatCount = destination.Length / 48;
        // The destination may not hold more splats than the snapshot has.
        if (sourceSplatCount < destinationSplatCount)
        {
            return false;
        }
        ReadOnlySpan<byte> source = shSource;
        for (int i = 0; i < headerSpan.Length; i++)
        {
            KrillAssetSourceMap krillAssetSourceMap = sourceMaps[i];
            if ((uint)krillAssetSourceMap.LegacyObjectIndex >= (uint)nativeSceneSnapshot.ObjectDescriptors.Count)
            {
                return false;
            }
            ObjectDescriptor objectDescriptor = nativeSceneSnapshot.ObjectDescriptors[krillAssetSourceMap.LegacyObjectIndex];
            int splatCount = krillAssetSourceMap.SplatCount;
            if (splatCount < 0 || objectDescriptor.Count != splatCount || objectDescriptor.StartIndex < 0 || objectDescriptor.StartIndex + splatCount > sourceSplatCount)
            {
                return false;
            }
            // A stride above int range throws OverflowException instead of wrapping.
            int packedStart = checked((int)headerSpan[i].Stride);
            if (packedStart < 0 || packedStart + splatCount > destinationSplatCount)
            {
                return false;
            }
            for (int j = 0; j < splatCount; j++)
            {
                // Source entries are 45 bytes apart and destination slots 48, so the two offsets
                // grow at different rates.
                int sourceOffset = (objectDescriptor.StartIndex + j) * 45;
                int destinationOffset = (packedStart + j) * 48;
                source.Slice(sourceOffset, 45).CopyTo(destination.Slice(destinationOffset, 45));
            }
        }
        return true;
    }
    /// <summary>
    /// Checks that every source map points at a descriptor whose count equals the map's splat count
    /// and whose range lies inside the snapshot's splats, and returns the largest packed end offset
    /// as physicalSplatCount. On failure it returns false with a readable reason and a count of 0.
    /// </summary>
    private static bool MeasurePhysicalLayout(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, out int physicalSplatCount, out string? blockReason)
    {
        physicalSplatCount = 0;
        blockReason = null;
        IReadOnlyList<KrillAssetSourceMap> sourceMaps = sceneSource.a;
        if (sourceMaps.Count == 0)
        {
            blockReason = StringTable.CachedString598();
            return false;
        }
        ReadOnlySpan<HeaderBlock> headerSpan = sceneSource.bnn.a().AsReadOnlySpan();
        if (headerSpan.Length != sourceMaps.Count)
        {
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(48, 2);
            message.AppendLiteral(StringTable.CachedString599());
            message.AppendFormatted(headerSpan.Length);
            message.AppendLiteral(StringTable.CachedString600());
            message.AppendFormatted(sourceMaps.Count);
            message.AppendLiteral(StringTable.CachedString79());
            blockReason = message.ToStringAndClear();
            return false;
        }
        if (nativeSceneSnapshot.ObjectDescriptors == null || nativeSceneSnapshot.ObjectDescriptors.Count == 0)
        {
            blockReason = StringTable.CachedString601();
            return false;
        }
        ReadOnlySpan<Krill.Data.PackedSplatData> sourceSplats = nativeSceneSnapshot.PackedSplats.AsSpan();
        int maxEnd = 0;
        for (int i = 0; i < headerSpan.Length; i++)
        {
            KrillAssetSourceMap krillAssetSourceMap = sourceMaps[i];
            if ((uint)krillAssetSourceMap.LegacyObjectIndex >= (uint)nativeSceneSnapshot.ObjectDescriptors.Count)
            {
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(60, 3);
                message.AppendLiteral(StringTable.CachedString602());
                message.AppendFormatted(i);
                message.AppendLiteral(StringTable.CachedString603());
                message.AppendFormatted(krillAssetSourceMap.LegacyObjectIndex);
                message.AppendLiteral(StringTable.CachedString604());
                message.AppendFormatted(nativeSceneSnapshot.ObjectDescriptors.Count);
                message.AppendLiteral(StringTable.CachedString79());
                blockReason = message.ToStringAndClear();
                return false;
            }
            ObjectDescriptor objectDescriptor = nativeSceneSnapshot.ObjectDescriptors[krillAssetSourceMap.LegacyObjectIndex];
            int splatCount = krillAssetSourceMap.SplatCount;
            if (splatCount < 0 || objectDescriptor.Count != splatCount || objectDescriptor.StartIndex < 0 || objectDescriptor.StartIndex + splatCount > sourceSplats.Length)
            {
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(79, 6);
                message.AppendLiteral(StringTable.CachedString602());
                message.AppendFormatted(i);
                message.AppendLiteral(StringTable.CachedString605());
                message.AppendFormatted(krillAssetSourceMap.LegacyObjectIndex);
                message.AppendLiteral(StringTable.CachedString606());
                message.AppendFormatted(objectDescriptor.StartIndex);
                message.AppendLiteral(StringTable.CachedString607());
                message.AppendFormatted(objectDescriptor.Count);
                message.AppendLiteral(StringTable.CachedString608());
                message.AppendFormatted(splatCount);
                message.AppendLiteral(StringTable.CachedString609());
                message.AppendFormatted(sourceSplats.Length);
                blockReason = message.ToStringAndClear();
                return false;
            }
            // A stride above int range throws OverflowException instead of producing a reason.
            int packedStart = checked((int)headerSpan[i].Stride);
            if (packedStart < 0)
            {
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(35, 2);
                message.AppendLiteral(StringTable.CachedString602());
                message.AppendFormatted(i);
                message.AppendLiteral(StringTable.CachedString610());
                message.AppendFormatted(headerSpan[i].Stride);
                blockReason = message.ToStringAndClear();
                return false;
            }
            // Maps with strides 0 and 100 and counts 100 and 50 end at 100 and 150, so the
            // physical count is 150; gaps and overlaps between ranges are not rejected here.
            int packedEnd = checked(packedStart + splatCount);
            maxEnd = global::System.Math.Max(maxEnd, packedEnd);
        }
        physicalSplatCount = maxEnd;
        return true;
    }
    /// <summary>
    /// Copies each source map's descriptor range from the snapshot into the destination at the
    /// map's header offset, failing with a reason on the first inconsistency; maps validated before
    /// a failure have already been copied.
    /// </summary>
    private static bool CopyPhysicalSplats(SceneSource sceneSource, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, global::System.Span<Krill.Data.PackedSplatData> destination, out string? blockReason)
    {
        blockReason = null;
        IReadOnlyList<KrillAssetSourceMap> sourceMaps = sceneSource.a;
        if (sourceMaps.Count == 0)
        {
            blockReason = StringTable.CachedString598();
            return false;
        }
        ReadOnlySpan<HeaderBlock> headerSpan = sceneSource.bnn.a().AsReadOnlySpan();
        if (headerSpan.Length != sourceMaps.Count || nativeSceneSnapshot.ObjectDescriptors == null || nativeSceneSnapshot.ObjectDescriptors.Count < sourceMaps.Count)
        {
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(72, 3);
            message.AppendLiteral(StringTable.CachedString611());
            message.AppendFormatted(headerSpan.Length);
            message.AppendLiteral(StringTable.CachedString600());
            message.AppendFormatted(sourceMaps.Count);
            message.AppendLiteral(StringTable.CachedString612());
            message.AppendFormatted(nativeSceneSnapshot.ObjectDescriptors?.Count ?? (-1));
            message.AppendLiteral(StringTable.CachedString79());
            blockReason = message.ToStringAndClear();
            return false;
        }
        ReadOnlySpan<Krill.Data.PackedSplatData> sourceSplats = nativeSceneSnapshot.PackedSplats.AsSpan();
        // The source must hold at least as many splats as the destination.
        if (sourceSplats.Length < destination.Length)
        {
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(68, 2);
            message.AppendLiteral(StringTable.CachedString613());
            message.AppendFormatted(sourceSplats.Length);
            message.AppendLiteral(StringTable.CachedString614());
            message.AppendFormatted(destination.Length);
            message.AppendLiteral(StringTable.CachedString79());
            blockReason = message.ToStringAndClear();
            return false;
        }
        for (int i = 0; i < headerSpan.Length; i++)
        {
            KrillAssetSourceMap krillAssetSourceMap = sourceMaps[i];
            if ((uint)krillAssetSourceMap.LegacyObjectIndex >= (uint)nativeSceneSnapshot.ObjectDescriptors.Count)
            {
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(66, 3);
                message.AppendLiteral(StringTable.CachedString615());
                message.AppendFormatted(i);
                message.AppendLiteral(StringTable.CachedString603());
                message.AppendFormatted(krillAssetSourceMap.LegacyObjectIndex);
                message.AppendLiteral(StringTable.CachedString604());
                message.AppendFormatted(nativeSceneSnapshot.ObjectDescriptors.Count);
                message.AppendLiteral(StringTable.CachedString79());
                blockReason = message.ToStringAndClear();
                return false;
            }
            ObjectDescriptor objectDescriptor = nativeSceneSnapshot.ObjectDescriptors[krillAssetSourceMap.LegacyObjectIndex];
            int splatCount = krillAssetSourceMap.SplatCount;
            if (splatCount < 0 || objectDescriptor.Count != splatCount || objectDescriptor.StartIndex < 0 || objectDescriptor.StartIndex + splatCount > sourceSplats.Length)
            {
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(85, 6);
                message.AppendLiteral(StringTable.CachedString615());
                message.AppendFormatted(i);
                message.AppendLiteral(StringTable.CachedString605());
                message.AppendFormatted(krillAssetSourceMap.LegacyObjectIndex);
                message.AppendLiteral(StringTable.CachedString606());
                message.AppendFormatted(objectDescriptor.StartIndex);
                message.AppendLiteral(StringTable.CachedString607());
                message.AppendFormatted(objectDescriptor.Count);
                message.AppendLiteral(StringTable.CachedString608());
                message.AppendFormatted(splatCount);
                message.AppendLiteral(StringTable.CachedString609());
                message.AppendFormatted(sourceSplats.Length);
                blockReason = message.ToStringAndClear();
                return false;
            }
            int packedStart = checked((int)headerSpan[i].Stride);
            // The end offset is summed in long so a large stride plus count cannot overflow before
            // the comparison.
            if (packedStart < 0 || (long)packedStart + (long)splatCount > destination.Length)
            {
                global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(61, 4);
                message.AppendLiteral(StringTable.CachedString615());
                message.AppendFormatted(i);
                message.AppendLiteral(StringTable.CachedString616());
                message.AppendFormatted(packedStart);
                message.AppendLiteral(StringTable.CachedString59());
                message.AppendFormatted((long)packedStart + (long)splatCount);
                message.AppendLiteral(StringTable.CachedString617());
                message.AppendFormatted(destination.Length);
                message.AppendLiteral(StringTable.CachedString79());
                blockReason = message.ToStringAndClear();
                return false;
            }
            ReadOnlySpan<Krill.Data.PackedSplatData> src = sourceSplats.Slice(objectDescriptor.StartIndex, splatCount);
            global::System.Span<Krill.Data.PackedSplatData> dst = destination.Slice(packedStart, splatCount);
            src.CopyTo(dst);
        }
        return true;
    }
    /// <summary>
    /// Disposes the destination for an empty source and reallocates it whenever the length differs,
    /// so the native buffer always has exactly the source's length.
    /// </summary>
    private static void CopyToBuffer<T>(PooledBuffer<T> source, ref NativeBuffer<T>? destination) where T : unmanaged
    {
        int count = source.Count;
        if (count == 0)
        {
            destination?.Dispose();
            destination = null;
        }
        else
        {
            if (destination == null || destination.GetLength() != count)
            {
                destination?.Dispose();
                destination = new NativeBuffer<T>(count, 16);
            }
            source.AsReadOnlySpan().CopyTo(destination.AsSpan());
        }
    }
    /// <summary>
    /// Same contract as the pooled overload, with allocation handled by EnsureBuffer.
    /// </summary>
    private static void CopyToBuffer<T>(ReadOnlySpan<T> source, ref NativeBuffer<T>? destination) where T : unmanaged
    {
        if (source.Length == 0)
        {
            destination?.Dispose();
            destination = null;
        }
        else
        {
            EnsureBuffer(ref destination, source.Length);
            source.CopyTo(destination.AsSpan());
        }
    }
    /// <summary>
    /// Copies count floats element by element with no bounds checks, so both pointers must cover
    /// count elements.
    /// </summary>
    private static unsafe void CopyFloats(float* destination, float* source, int count)
    {
        for (int i = 0; i < count; i++)
        {
            destination[i] = source[i];
        }
    }
    /// <summary>
    /// A plan contributes a budget only when its stop reason is blank and its largest group has a
    /// positive source count; every other case gives 0.
    /// </summary>
    private static uint GetChunkBudget(ChunkPlan? chunkPlan)
    {
        if (chunkPlan == null || !chunkPlan.IsStopReasonBlank())
        {
            return 0u;
        }
        if (chunkPlan.LargestGroupSourceCount <= 0)
        {
            return 0u;
        }
        return (uint)chunkPlan.LargestGroupSourceCount;
    }
    /// <summary>
    /// With a usable plan, uploads either the scene's coordinates or the plan's ordered slots plus
    /// one SizeBlock per group; otherwise uploads the scene's coordinates with a single SizeBlock
    /// covering all of them, or empties both buffers when there are none.
    /// </summary>
    private void UploadChunkLayout(SceneSource sceneSource, ChunkPlan? chunkPlan)
    {
        global::System.ReadOnlySpan<VertexCoords> coordSpan;
        if (chunkPlan != null && chunkPlan.IsStopReasonBlank() && chunkPlan.Groups.Length != 0)
        {
            // Scene coordinates are reused only for a single-group plan whose candidate count
            // equals the scene coordinate count.
            bool useSceneCoords = chunkPlan.IsSingleGroup() && sceneSource.bnn.e().Count == chunkPlan.CandidateCount;
            if (useSceneCoords || chunkPlan.OrderedSlots.Length != 0)
            {
                CopyToBuffer(useSceneCoords ? sceneSource.bnn.e().AsReadOnlySpan() : new global::System.ReadOnlySpan<VertexCoords>(chunkPlan.OrderedSlots), ref vertexCoords);
                SizeBlock[] blocks = new SizeBlock[chunkPlan.Groups.Length];
                for (int i = 0; i < chunkPlan.Groups.Length; i++)
                {
                    ChunkPlanEntry sample = chunkPlan.Groups[i];
                    // Checked casts throw OverflowException on a negative FirstSlot or
                    // PacketCount, while a negative SourceCount is clamped to 0.
                    blocks[i] = new SizeBlock
                    {
                        Left = checked((uint)sample.FirstSlot),
                        Top = checked((uint)sample.PacketCount),
                        Right = checked((uint)global::System.Math.Max(sample.SourceCount, 0)),
                        Bottom = 0u
                    };
                }
                CopyToBuffer(new global::System.ReadOnlySpan<SizeBlock>(blocks), ref sizes);
                return;
            }
        }
        // Also reached when a usable plan has neither matching scene coordinates nor ordered
        // slots.
        coordSpan = sceneSource.bnn.e().AsReadOnlySpan();
        CopyToBuffer(coordSpan, ref vertexCoords);
        if (coordSpan.Length == 0)
        {
            CopyToBuffer(global::System.ReadOnlySpan<SizeBlock>.Empty, ref sizes);
            return;
        }
        // The single block spans every coordinate, so its Right is the splat total for the whole
        // buffer.
        uint splatTotal = SumSpanSplats(coordSpan, sceneSource.bnn.E().AsReadOnlySpan());
        CopyToBuffer(new global::System.ReadOnlySpan<SizeBlock>(new SizeBlock[1]
        {
            new SizeBlock
            {
                Left = 0u,
                Top = checked((uint)coordSpan.Length),
                Right = splatTotal,
                Bottom = 0u
            }
        }), ref sizes);
    }
    /// <summary>
    /// Sums the particle Order referenced by each coordinate's Row, skipping rows outside the
    /// particle span, treating negative orders as 0 and saturating at uint.MaxValue; rows 0, 1 and
    /// 2 with orders 3, -2 and 7 give 10, and a row that appears twice is counted twice.
    /// </summary>
    private static uint SumSpanSplats(ReadOnlySpan<VertexCoords> spans, ReadOnlySpan<ParticleBlock> objects)
    {
        ulong total = 0uL;
        for (int i = 0; i < spans.Length; i++)
        {
            int objectIndex = spans[i].Row;
            if ((uint)objectIndex < (uint)objects.Length)
            {
                total += (uint)global::System.Math.Max(objects[objectIndex].Order, 0);
            }
        }
        // The total is kept in ulong, so it cannot wrap before being clamped here.
        if (total >= uint.MaxValue)
        {
            return uint.MaxValue;
        }
        return (uint)total;
    }
    /// <summary>
    /// For OBB volumes the stored matrix is the box's world-to-local transform rebased to
    /// frame-local coordinates, and the local box runs from minus to plus the extents; other
    /// volumes get the identity and an empty box. World bounds and the plane are shifted by the
    /// frame origin for every kind.
    /// </summary>
    private static MaterialBlock ToMaterialBlock(in RuntimeVolumeRecord volume, double frameLocalOriginX, double frameLocalOriginY, double frameLocalOriginZ)
    {
        KrillMatrix4x4 localToWorld = KrillMatrix4x4.Identity;
        KrillAabb localAabb = KrillAabb.Empty;
        if (volume.EvalKind == KrillVolumeEvalKind.Obb)
        {
            KrillVector3 extents = volume.WorldOrientedBounds.Extents;
            KrillMatrix4x4 worldToLocal = WorldToObbLocal(in volume.WorldOrientedBounds);
            localToWorld = RebaseWorldToLocal(in worldToLocal, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ);
            localAabb = new KrillAabb(new KrillVector3(-extents.X, -extents.Y, -extents.Z), new KrillVector3(extents.X, extents.Y, extents.Z));
        }
        return new MaterialBlock
        {
            Transform = MatrixPacker.a(in localToWorld),
            Center = BoundsBox.A(in localAabb),
            Radius = ToLocalBounds(in volume.WorldBounds, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ),
            Basis = ToLocalPlane(in volume.WorldPlane, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ),
            Kind = 0u,
            Level = 0u,
            Extra = 0u,
            Tag = 0u
        };
    }
    /// <summary>
    /// Keeps the 3x3 part and the last row and replaces the translation column with the origin
    /// minus the frame origin, computed in double before narrowing to float.
    /// </summary>
    private static KrillMatrix4x4 TranslateToFrame(in KrillMatrix4x4 localToWorld, double originX, double originY, double originZ, double frameLocalOriginX, double frameLocalOriginY, double frameLocalOriginZ)
    {
        return new KrillMatrix4x4(localToWorld.M00, localToWorld.M01, localToWorld.M02, (float)(originX - frameLocalOriginX), localToWorld.M10, localToWorld.M11, localToWorld.M12, (float)(originY - frameLocalOriginY), localToWorld.M20, localToWorld.M21, localToWorld.M22, (float)(originZ - frameLocalOriginZ), localToWorld.M30, localToWorld.M31, localToWorld.M32, localToWorld.M33);
    }
    /// <summary>
    /// Makes the matrix act on frame-local points: for p local to the frame it yields M(p + l) + t,
    /// so each translation entry becomes row · l plus its old value. With an identity matrix and l
    /// = (10, 0, 0), the translation becomes (10, 0, 0).
    /// </summary>
    private static KrillMatrix4x4 RebaseWorldToLocal(in KrillMatrix4x4 worldToLocal, double lx, double ly, double lz)
    {
        return new KrillMatrix4x4(worldToLocal.M00, worldToLocal.M01, worldToLocal.M02, (float)(worldToLocal.M00 * lx + worldToLocal.M01 * ly + worldToLocal.M02 * lz + (double)worldToLocal.M03), worldToLocal.M10, worldToLocal.M11, worldToLocal.M12, (float)(worldToLocal.M10 * lx + worldToLocal.M11 * ly + worldToLocal.M12 * lz + (double)worldToLocal.M13), worldToLocal.M20, worldToLocal.M21, worldToLocal.M22, (float)(worldToLocal.M20 * lx + worldToLocal.M21 * ly + worldToLocal.M22 * lz + (double)worldToLocal.M23), worldToLocal.M30, worldToLocal.M31, worldToLocal.M32, (float)(worldToLocal.M30 * lx + worldToLocal.M31 * ly + worldToLocal.M32 * lz + (double)worldToLocal.M33));
    }
    /// <summary>
    /// Builds the box-to-world matrix from the normalized axes as columns and the center as
    /// translation, then inverts it; a singular matrix, such as one with a zero-length axis, gives
    /// the identity.
    /// </summary>
    private static KrillMatrix4x4 WorldToObbLocal(in KrillObb worldObb)
    {
        KrillVector3 axisX = worldObb.AxisX.Normalize();
        KrillVector3 axisY = worldObb.AxisY.Normalize();
        KrillVector3 axisZ = worldObb.AxisZ.Normalize();
        KrillVector3 center = worldObb.Center;
        KrillMatrix4x4 obbToWorld = new KrillMatrix4x4(axisX.X, axisY.X, axisZ.X, center.X, axisX.Y, axisY.Y, axisZ.Y, center.Y, axisX.Z, axisY.Z, axisZ.Z, center.Z, 0f, 0f, 0f, 1f);
        if (!obbToWorld.TryInvert(out KrillMatrix4x4 worldToObb))
        {
            return KrillMatrix4x4.Identity;
        }
        return worldToObb;
    }
    /// <summary>
    /// The subtraction happens in double before narrowing, which keeps precision when world
    /// coordinates are far from the origin.
    /// </summary>
    private static BoundsBox ToLocalBounds(in KrillAabb bounds, double lx, double ly, double lz)
    {
        return new BoundsBox((float)((double)bounds.Min.X - lx), (float)((double)bounds.Min.Y - ly), (float)((double)bounds.Min.Z - lz), (float)((double)bounds.Max.X - lx), (float)((double)bounds.Max.Y - ly), (float)((double)bounds.Max.Z - lz));
    }
    /// <summary>
    /// A world plane n·x + d = 0 with x = p + l becomes n·p + (n·l + d) = 0; normal (0, 1, 0), D =
    /// -5 and origin y = 2 give a distance of -3.
    /// </summary>
    private static PlaneData ToLocalPlane(in KrillPlane plane, double lx, double ly, double lz)
    {
        double distance = plane.Normal.X * lx + plane.Normal.Y * ly + plane.Normal.Z * lz + plane.D;
        return new PlaneData(plane.Normal.X, plane.Normal.Y, plane.Normal.Z, (float)distance);
    }
    /// <summary>
    /// Writes six planes of four floats each, 24 floats in all, in the order left, right, bottom,
    /// top, near, far, so destination must hold at least 24 floats.
    /// </summary>
    private static unsafe void WriteFrustumPlanes(float* destination, in KrillFrustum frustum, double frameLocalOriginX, double frameLocalOriginY, double frameLocalOriginZ)
    {
        WriteFrustumPlane(destination, 0, in frustum.Left, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ);
        WriteFrustumPlane(destination, 1, in frustum.Right, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ);
        WriteFrustumPlane(destination, 2, in frustum.Bottom, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ);
        WriteFrustumPlane(destination, 3, in frustum.Top, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ);
        WriteFrustumPlane(destination, 4, in frustum.Near, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ);
        WriteFrustumPlane(destination, 5, in frustum.Far, frameLocalOriginX, frameLocalOriginY, frameLocalOriginZ);
    }
    /// <summary>
    /// A length of zero or less disposes and nulls the buffer; any other length change reallocates,
    /// which discards old contents.
    /// </summary>
    private static void EnsureBuffer<T>(ref NativeBuffer<T>? buffer, int length) where T : unmanaged
    {
        if (length <= 0)
        {
            buffer?.Dispose();
            buffer = null;
        }
        else if (buffer == null || buffer.GetLength() != length)
        {
            buffer?.Dispose();
            buffer = new NativeBuffer<T>(length, 16);
        }
    }
    /// <summary>
    /// Stores the normal and the plane distance rebased to the frame origin, using the same formula
    /// as ToLocalPlane.
    /// </summary>
    private static unsafe void WriteFrustumPlane(float* destination, int plane, in KrillPlane worldPlane, double frameLocalOriginX, double frameLocalOriginY, double frameLocalOriginZ)
    {
        int offset = plane * 4;
        destination[offset] = (float)worldPlane.Normal.X;
        destination[offset + 1] = (float)worldPlane.Normal.Y;
        destination[offset + 2] = (float)worldPlane.Normal.Z;
        destination[offset + 3] = (float)(worldPlane.Normal.X * frameLocalOriginX + worldPlane.Normal.Y * frameLocalOriginY + worldPlane.Normal.Z * frameLocalOriginZ + worldPlane.D);
    }
    /// <summary>
    /// 64-bit FNV-1a over the raw bytes of the values, continuing from the accumulator so
    /// successive calls chain into one hash.
    /// </summary>
    private static void MixHash<T>(ref ulong accumulator, ReadOnlySpan<T> values) where T : unmanaged
    {
        ReadOnlySpan<byte> bytes = global::System.Runtime.InteropServices.MemoryMarshal.AsBytes(values);
        for (int i = 0; i < bytes.Length; i++)
        {
            accumulator ^= bytes[i];
            accumulator *= 1099511628211uL;
        }
    }
    /// <summary>
    /// Fixing little-endian order makes the hash independent of the platform's byte order.
    /// </summary>
    private static void MixHash(ref ulong accumulator, uint value)
    {
        global::System.Span<byte> span = stackalloc byte[4];
        global::System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span, value);
        MixHash(ref accumulator, (ReadOnlySpan<byte>)span);
    }
    private static void MixHash(ref ulong accumulator, ulong value)
    {
        global::System.Span<byte> span = stackalloc byte[8];
        global::System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(span, value);
        MixHash(ref accumulator, (ReadOnlySpan<byte>)span);
    }
    private static void MixHash(ref ulong accumulator, ReadOnlySpan<byte> bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            accumulator ^= bytes[i];
            accumulator *= 1099511628211uL;
        }
    }
}
