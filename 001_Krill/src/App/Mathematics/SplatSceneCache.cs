/*
 * Keeps native buffers holding a splat scene's packed splats, SH coefficient bytes and per-frame
 * plan tables, and sends them to a render backend only when something changed. ResolveFrame hashes
 * the plan and the native generation and compares the result with the last committed keys. On a
 * miss it rebuilds the splat and SH copies when the generation or source layout moved, then
 * uploads the plan tables. It commits the new keys only after the backend accepts the status.
 * ResolveFrameAtOrigin needs that committed scene key and sends per-view data with coordinates
 * shifted to a frame origin; Invalidate clears the keys and bumps a salt so the next ResolveFrame
 * resubmits everything.
 */
using App.Resources;
using Clipping;
using Krill.Conduits;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Krill.Runtime.Scene;
using Licensing;
using Rhino.Geometry;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using FrameParams = Krill.Packed.ViewState;
using GeometryFrameInput = Licensing.SceneRenderParams;
using KrillStatus = Krill.Packed.RenderState;
using FrameCacheState = Licensing.EngineStatus;
using SceneOverlay = Clipping.SplitPathPlan;
using SurfaceFrame = Licensing.NativeSurfaceInfo;
using Vector4d = Krill.Packed.Vector4d;

namespace App.Mathematics
{
    sealed partial class SplatSceneCache : IDisposable
    {
        /// <summary>
        /// Seed and multiplier of the 64-bit FNV-1a hash used by ComputeSceneHash, HashSpan and
        /// HashBytes; the frame key in ResolveFrame also multiplies the topology key by the prime.
        /// </summary>
        const ulong FnvOffsetBasis = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;
        /// <summary>
        /// Holds the packed splats. CopyPackedSplats only ever grows it, so Count() can exceed the
        /// number of splats laid out by the current copy.
        /// </summary>
        NativeBuffer<PackedSplatData>? packedSplats;
        NativeBuffer<ShCoefficientBlock>? shCoefficients;
        /// <summary>
        /// Limits the SH size warning to one log per instance; nothing resets it.
        /// </summary>
        private bool shOverflowWarned;
        /// <summary>
        /// Hold the overlay plan tables. Each one is reallocated to the exact element count on
        /// upload and set to null when its table is empty, and a null buffer gives a default view
        /// in the submitted status.
        /// </summary>
        NativeBuffer<RecordEntry>? objectRecords;
        NativeBuffer<SceneDesc>? sceneDescs;
        NativeBuffer<ChunkHeader>? chunkHeaders;
        NativeBuffer<ChunkDescriptor>? chunkDescriptors;
        NativeBuffer<ChunkRecord>? chunkRecords;
        NativeBuffer<ChunkBlock>? chunkBlocks;
        NativeBuffer<ChunkTag>? chunkTags;
        NativeBuffer<ChunkRef>? chunkRefs;
        NativeBuffer<ChunkTransform>? chunkTransforms;
        NativeBuffer<ChunkMeta>? chunkMetas;
        NativeBuffer<ChunkKey>? chunkKeys;
        /// <summary>
        /// Key of the last scene the backend accepted. Zero means nothing is committed, because
        /// every computed key passes through NonZero and can never be zero.
        /// </summary>
        ulong sceneKey;
        /// <summary>
        /// Snapshot generation of the last accepted submit; a change forces the splat and SH copies
        /// to be rebuilt.
        /// </summary>
        ulong nativeGeneration;
        /// <summary>
        /// Chunk capacity of the last accepted submit; a frame that needs more misses the cache.
        /// </summary>
        uint chunkCapacity;
        /// <summary>
        /// Topology hash of the last accepted submit; like the generation, a change forces a
        /// rebuild of the splat and SH copies.
        /// </summary>
        ulong topologyHash;
        /// <summary>
        /// Counts accepted scene submits across all instances, incremented with Interlocked.
        /// </summary>
        internal static long BuildCount;
        /// <summary>
        /// Per-object and per-asset splat ranges, rebuilt after each accepted submit. It is null
        /// when the snapshot has no object descriptors or when building the view threw.
        /// </summary>
        private SceneExecutionView? executionView;
        /// <summary>
        /// Result of the last CopyPackedSplats: whether splats sit in the per-asset preserved
        /// layout, and how many slots that layout spans. Both persist through frames that reuse the
        /// existing copy.
        /// </summary>
        private bool packedSorted;
        private int packedSpanCount;
        /// <summary>
        /// Fused into <see cref="sceneKey"/> so uploads re-run when object/chunk buffers rebind with unchanged transforms and splat count.
        /// </summary>
        private ulong invalidationSalt;
        /// <summary>
        /// Static timing accumulators for the scene hash, shared by all instances and flushed to a
        /// debug log every 120 samples.
        /// </summary>
        static long buildTicks;
        static int buildSamples;

        /// <summary>
        /// Returns the committed scene key, which is zero before the first accepted submit and
        /// after Invalidate.
        /// </summary>
        public ulong LastKey() => sceneKey;

        /// <summary>
        /// Returns the view built after the last accepted submit, so it reflects that submit and
        /// not any later rejected one.
        /// </summary>
        internal SceneExecutionView? CachedPlan() => executionView;

        /// <summary>
        /// Returns NotReady when there are no splats and Ok without submitting when every cached
        /// key still matches; otherwise it returns the backend's result. Keys are committed only on
        /// Ok, so a rejected submit is attempted again in full on the next call.
        /// </summary>
        public FrameCacheState ResolveFrame(RenderBackend renderer, RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, ChunkPlan? chunkPlan = default(ChunkPlan?), uint minimumChunkCapacity = 0U)
        {
            ArgumentNullException.ThrowIfNull(renderer, "renderer");
            ArgumentNullException.ThrowIfNull(renderFrame, "renderFrame");
            // With no splats or a null packed array, every cached field stays untouched.
            if (nativeSceneSnapshot.SplatCount <= 0 || nativeSceneSnapshot.PackedSplats == null)
            {
                return FrameCacheState.NotReady;
            }
            SceneOverlay overlay = renderFrame.Plan;
            // Only the scene hash is timed; the topology hash, copies and uploads are not counted.
            long timestamp = Stopwatch.GetTimestamp();
            // XOR with the salt makes the key differ after Invalidate even for an identical plan,
            // and NonZero keeps zero reserved for "nothing committed".
            ulong newSceneKey = NonZero(ComputeSceneHash(overlay, nativeSceneSnapshot.Generation) ^ invalidationSalt);
            buildTicks += Stopwatch.GetTimestamp() - timestamp;
            // Example: with a Frequency of 10,000,000 and 1,200,000 ticks summed over 120 samples,
            // averageMs is 1,200,000 × 1000 / (10,000,000 × 120) = 1.0 ms.
            if (++buildSamples >= 120)
            {
                double averageMs = (double)buildTicks * 1000.0 / ((double)Stopwatch.Frequency * (double)buildSamples);
                KrillLogger.Debug($"[SplatFeed.BuildScene] Avg {averageMs:F4}ms over {buildSamples} frames (System {overlay.ChunkTransforms().Count} ops)");
                buildTicks = 0L;
                buildSamples = 0;
            }
            ulong topologyKey = ComputeTopologyHash(renderFrame);
            // Capacity is the larger of the plan's largest group source count and the caller's
            // minimum; GetChunkCapacity gives 0 for a missing or stopped plan.
            uint requiredCapacity = Math.Max(GetChunkCapacity(chunkPlan), minimumChunkCapacity);
            // A cache hit needs all three keys to match and enough capacity. While SceneRecorder
            // is recording, every call falls through so CaptureScene below sees each frame.
            if (!SceneRecorder.IsRecording && sceneKey == newSceneKey && nativeGeneration == nativeSceneSnapshot.Generation && topologyHash == topologyKey && chunkCapacity >= requiredCapacity)
            {
                return FrameCacheState.Ok;
            }
            bool generationChanged = nativeGeneration != nativeSceneSnapshot.Generation;
            bool topologyChanged = topologyHash != topologyKey;
            bool rebuildSources = generationChanged | topologyChanged;
            // Splat and SH copies are rebuilt only when the native data or its source layout
            // moved. A change to the scene key alone, such as new transforms or a salt bump, only
            // re-uploads the plan tables.
            if (rebuildSources)
            {
                // These diagnostics run only when the topology changes after a topology was
                // already committed, so the first build skips them. Each one is wrapped so a
                // failure only logs a warning.
                if (topologyChanged && topologyHash != 0)
                {
                    try
                    {
                        LogHistoryContext(renderFrame, in nativeSceneSnapshot, generationChanged);
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn("[SceneFrameBuilder] RefreshHistoryContext failed: " + ex.Message);
                    }

                    try
                    {
                        // The bounding box refresh goes through the static conduit instance and is
                        // skipped when none exists.
                        SplatConduit.Instance?.UpdateBoundingBoxFromTransforms();
                    }
                    catch (Exception ex2)
                    {
                        KrillLogger.Warn("[SplatFeed] Failed to update bounding box: " + ex2.Message);
                    }
                }
                (packedSorted, packedSpanCount) = CopyPackedSplats(renderFrame, in nativeSceneSnapshot);
                CopyShCoefficients(renderFrame, in nativeSceneSnapshot, (packedSorted, packedSpanCount));
            }
            // Plan tables are re-uploaded on every miss, since a change to the scene key can come
            // from any of them.
            Upload(overlay.ObjectRecords(), ref objectRecords);
            Upload(overlay.SceneDescs(), ref sceneDescs);
            Upload(overlay.ChunkHeaders(), ref chunkHeaders);
            Upload(overlay.ChunkDescriptors(), ref chunkDescriptors);
            Upload(overlay.ChunkTags(), ref chunkTags);
            Upload(overlay.ChunkRefs(), ref chunkRefs);
            Upload(overlay.ChunkTransforms(), ref chunkTransforms);
            KrillStatus status = KrillStatus.Create(newSceneKey, overlay.Counts());
            // Multiplication binds tighter than XOR, so this is Generation ^ (topologyKey *
            // FnvPrime) ^ invalidationSalt. Splat and SH views are keyed by it, while plan-table
            // views use newSceneKey.
            ulong frameKey = nativeSceneSnapshot.Generation ^ topologyKey * FnvPrime ^ invalidationSalt;
            status.PackedSplats = packedSplats?.View(frameKey) ?? default(SurfaceFrame);
            status.ShCoefficients = shCoefficients?.View(frameKey) ?? default(SurfaceFrame);
            status.ObjectRecords = objectRecords?.View(newSceneKey) ?? default(SurfaceFrame);
            status.SceneDescs = sceneDescs?.View(newSceneKey) ?? default(SurfaceFrame);
            status.ChunkHeaders = chunkHeaders?.View(newSceneKey) ?? default(SurfaceFrame);
            status.ChunkDescriptors = chunkDescriptors?.View(newSceneKey) ?? default(SurfaceFrame);
            status.ChunkTags = chunkTags?.View(newSceneKey) ?? default(SurfaceFrame);
            status.ChunkRefs = chunkRefs?.View(newSceneKey) ?? default(SurfaceFrame);
            status.ChunkTransforms = chunkTransforms?.View(newSceneKey) ?? default(SurfaceFrame);
            // The status carries the required capacity even when the cached capacity is larger.
            status.ChunkCapacity = requiredCapacity;
            status.SetBounds(nativeSceneSnapshot.PosMin, nativeSceneSnapshot.PosMax, nativeSceneSnapshot.ScaleMin, nativeSceneSnapshot.ScaleMax);
            // Capture runs before Submit, so recorded statuses include ones the backend goes on to
            // reject.
            SceneRecorder.CaptureScene(in status);
            // Both flags are read before the commit below overwrites chunkCapacity and sceneKey,
            // and they only shape the log line. isInitialUpload is true on the first build and
            // after Invalidate.
            bool capacityGrew = requiredCapacity > chunkCapacity;
            bool isInitialUpload = sceneKey == 0L;
            long timestamp2 = Stopwatch.GetTimestamp();
            FrameCacheState result = renderer.Submit(ref status);
            double cpuMs = (double)(Stopwatch.GetTimestamp() - timestamp2) * 1000.0 / (double)Stopwatch.Frequency;
            // Only Ok commits. On any other result the fields keep their old values and the next
            // call misses the cache again.
            if (result == FrameCacheState.Ok)
            {
                Interlocked.Increment(ref BuildCount);
                KrillLogger.Info(string.Concat("[BuildSceneData] U=1 ", isInitialUpload ? "initial" : "rebind", rebuildSources ? " generation_or_history" : "", capacityGrew ? $" chunk_capacity {chunkCapacity}->{requiredCapacity}" : "", $" nativeGen={nativeSceneSnapshot.Generation} geom={overlay.GeometryHash} splats={overlay.ChunkTransforms().Count} chunkTotal={TotalChunkCount(overlay)} objects={overlay.ObjectRecords().Count} cpu={cpuMs:F3}"));
                // Asset-map checks only log, and any exception they throw becomes a warning, so
                // they cannot stop the commit that follows.
                if (rebuildSources)
                {
                    try
                    {
                        LogAssetMap(overlay);
                        VerifyAssetSourceRanges(renderFrame, in nativeSceneSnapshot);
                    }
                    catch (Exception ex4)
                    {
                        KrillLogger.Warn("[SplatFeed.AssetMap] diagnostic failed: " + ex4.Message);
                    }
                }
                sceneKey = newSceneKey;
                nativeGeneration = nativeSceneSnapshot.Generation;
                topologyHash = topologyKey;
                chunkCapacity = requiredCapacity;
                // The execution view is built after the commit and read through CachedPlan. If
                // building it fails, the view is null but the committed keys stay.
                try
                {
                    executionView = BuildExecutionView(renderFrame, in nativeSceneSnapshot);
                }
                catch (Exception ex5)
                {
                    executionView = null;
                    KrillLogger.Warn("[SplatFeed.ChunkUpload] execution view skipped: " + ex5.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Packages the already uploaded per-splat ranges as an execution view.
        /// </summary>
        private SceneExecutionView? BuildExecutionView(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot)
        {
            // Without object descriptors there is no view, and CachedPlan returns null.
            IReadOnlyList<ObjectDescriptor>? objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
            if (objectDescriptors == null || objectDescriptors.Count == 0)
            {
                return null;
            }

            // Object ranges are copied straight from the snapshot descriptors, one entry per
            // descriptor.
            int[] objectSplatStarts = new int[objectDescriptors.Count];
            int[] objectSplatCounts = new int[objectDescriptors.Count];
            for (int i = 0; i < objectDescriptors.Count; i++)
            {
                objectSplatStarts[i] = objectDescriptors[i].StartIndex;
                objectSplatCounts[i] = objectDescriptors[i].Count;
            }

            IReadOnlyList<KrillAssetSourceMap> assetSources = renderFrame.AssetSourceMaps;
            // Plan records give each asset's destination offset; record i is paired with asset
            // source i.
            ReadOnlySpan<RecordEntry> ranges = renderFrame.Plan.ObjectRecords().AsReadOnlySpan();
            uint[] assetSourceLeafObbSorted;
            int[] assetSourceLegacyObjectIndex;
            int[] assetSourceSplatCount;
            // Asset arrays are filled only when there is exactly one plan record per asset source;
            // otherwise all three are empty. Index i in each array refers to the same asset:
            // destination offset, leaf index and splat count.
            if (assetSources.Count > 0 && ranges.Length == assetSources.Count)
            {
                assetSourceLeafObbSorted = new uint[assetSources.Count];
                assetSourceLegacyObjectIndex = new int[assetSources.Count];
                assetSourceSplatCount = new int[assetSources.Count];
                for (int assetIndex = 0; assetIndex < assetSources.Count; assetIndex++)
                {
                    assetSourceLeafObbSorted[assetIndex] = ranges[assetIndex].GlobalSplatOffset;
                    assetSourceLegacyObjectIndex[assetIndex] = assetSources[assetIndex].LegacyObjectIndex;
                    assetSourceSplatCount[assetIndex] = assetSources[assetIndex].SplatCount;
                }
            }
            else
            {
                assetSourceLeafObbSorted = Array.Empty<uint>();
                assetSourceLegacyObjectIndex = Array.Empty<int>();
                assetSourceSplatCount = Array.Empty<int>();
            }

            return new SceneExecutionView
            {
                PackedSplatsAreSortedByLeafObb = packedSorted,
                LeafObbSplatsSpanCount = packedSpanCount,
                ObjectSplatStarts = objectSplatStarts,
                ObjectSplatCounts = objectSplatCounts,
                AssetSourceLeafObbSorted = assetSourceLeafObbSorted,
                AssetSourceLegacyObjectIndex = assetSourceLegacyObjectIndex,
                AssetSourceSplatCount = assetSourceSplatCount
            };
        }

        /// <summary>
        /// Zeroed keys make the next ResolveFrame miss, since a computed scene key is never zero.
        /// They also make ResolveFrameAtOrigin return NotReady until that call succeeds.
        /// resetCapacity only changes whether the next accepted submit logs a chunk_capacity
        /// growth: sceneKey 0 already forces a miss, and the commit overwrites chunkCapacity.
        /// </summary>
        public void Invalidate(bool resetCapacity = true)
        {
            sceneKey = 0uL;
            nativeGeneration = 0uL;
            topologyHash = 0uL;
            if (resetCapacity)
            {
                chunkCapacity = 0u;
            }
            // The salt changes both the next scene key and the frame key, so every native view
            // gets a new key even when its content is identical.
            invalidationSalt += 11400714819323198485uL;
        }

        /// <summary>
        /// Submits per-view data for the scene committed by ResolveFrame, with chunk tables
        /// refreshed and positions shifted by frameOrigin.
        /// </summary>
        public FrameCacheState ResolveFrameAtOrigin(RenderBackend renderer, RenderFrame renderFrame, ref GeometryFrameInput frameInput, in Point3d frameOrigin, ChunkPlan? chunkPlan = default(ChunkPlan?), uint chunkBudget = 0U)
        {
            ArgumentNullException.ThrowIfNull(renderer, "renderer");
            ArgumentNullException.ThrowIfNull(renderFrame, "renderFrame");
            // NonZero only alters zero, so this test is true exactly when no scene has been
            // committed.
            ulong key = NonZero(sceneKey);
            if (sceneKey != key)
            {
                return FrameCacheState.NotReady;
            }
            // Chunk tables are refreshed before their views are taken below, so the views match
            // this call's plan.
            UploadChunkPlan(renderFrame, chunkPlan);
            UploadVolumeBlocks(renderFrame, in frameOrigin);
            // Per-view buffers are keyed by the caller's FrameKey, unlike the scene buffers, which
            // ResolveFrame keys by scene or frame hash.
            FrameParams frame = FrameParams.Create(key);
            frame.FrameKey = frameInput.FrameKey;
            frame.ViewIndex = frameInput.ViewIndex;
            frame.PassIndex = frameInput.PassIndex;
            frame.ChunkBudget = chunkBudget;
            frame.Flags = frameInput.Flags;
            frame.Origin = new Vector4d(frameOrigin.X, frameOrigin.Y, frameOrigin.Z, 0.0);
            frame.ChunkRecords = chunkRecords?.View(frameInput.FrameKey) ?? default(SurfaceFrame);
            frame.ChunkBlocks = chunkBlocks?.View(frameInput.FrameKey) ?? default(SurfaceFrame);
            frame.ChunkMetas = chunkMetas?.View(frameInput.FrameKey) ?? default(SurfaceFrame);
            frame.ChunkKeys = chunkKeys?.View(frameInput.FrameKey) ?? default(SurfaceFrame);
            // Clip data is filled after all buffer views are set, and capture follows, so the
            // recorder sees the completed frame.
            FillFrameClipData(ref frame, ref frameInput, renderFrame, in frameOrigin);
            SceneRecorder.CaptureFrame(in frame, in frameInput);
            return renderer.Submit(ref frame);
        }

        /// <summary>
        /// Releases every native buffer. Cached keys, layout flags and the execution view are not
        /// reset.
        /// </summary>
        public void Dispose()
        {
            packedSplats?.Dispose();
            shCoefficients?.Dispose();
            objectRecords?.Dispose();
            sceneDescs?.Dispose();
            chunkHeaders?.Dispose();
            chunkDescriptors?.Dispose();
            chunkRecords?.Dispose();
            chunkBlocks?.Dispose();
            chunkTags?.Dispose();
            chunkRefs?.Dispose();
            chunkTransforms?.Dispose();
            chunkMetas?.Dispose();
            chunkKeys?.Dispose();
        }

        /// <summary>
        /// Maps 0 to 1 and leaves every other value unchanged, so 0 can stand for "no scene". A
        /// computed hash of 0 and one of 1 therefore give the same key.
        /// </summary>
        private static ulong NonZero(ulong value)
        {
            if (value != 0UL)
            {
                return value;
            }
            return 1uL;
        }

        /// <summary>
        /// Logs each plan record as o&lt;i&gt;:L&lt;offset&gt;/C&lt;first packet&gt;+N&lt;packet
        /// count&gt;. It then checks that the record's packets lie inside the chunk transform table
        /// and that the first and last chunk belong to asset i. Any failed check turns the whole
        /// line from Info into a Warn with a contract tag.
        /// </summary>
        private static void LogAssetMap(SceneOverlay overlay)
        {
            ReadOnlySpan<RecordEntry> records = overlay.ObjectRecords().AsReadOnlySpan();
            ReadOnlySpan<ChunkTransform> chunks = overlay.ChunkTransforms().AsReadOnlySpan();
            StringBuilder stringBuilder = new StringBuilder(96 + records.Length * 96);
            stringBuilder.Append("[SplatFeed.AssetMap] objects=");
            bool invalid = false;
            for (int i = 0; i < records.Length; i++)
            {
                RecordEntry record = records[i];
                if (i > 0)
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('o').Append(i).Append(":L")
                    .Append(record.GlobalSplatOffset)
                    .Append("/C")
                    .Append(record.FirstPacket)
                    .Append("+N")
                    .Append(record.PacketCount);
                if (record.PacketCount == 0)
                {
                    stringBuilder.Append(":empty");
                    continue;
                }
                // Example: FirstPacket 4 and PacketCount 3 give lastIndex 6, which is out of range
                // when only 6 transforms exist.
                long lastIndex = record.FirstPacket + record.PacketCount - 1;
                if (record.FirstPacket < 0 || lastIndex >= chunks.Length)
                {
                    stringBuilder.Append(":INVALID_CHUNK_RANGE(total=").Append(chunks.Length).Append(')');
                    invalid = true;
                    continue;
                }
                ChunkTransform firstChunk = chunks[record.FirstPacket];
                ChunkTransform lastChunk = chunks[(int)lastIndex];
                // Only the two end chunks are checked; the chunks between them are not examined.
                bool ownersMatch = firstChunk.AssetIndex == i && lastChunk.AssetIndex == i;
                stringBuilder.Append("/first@").Append(firstChunk.SourceStartIndex).Append('+').Append(firstChunk.SourceCount);
                if (ownersMatch)
                {
                    stringBuilder.Append(StringTable.GetOwnerMatchTag());
                }
                else
                {
                    stringBuilder.Append("/octreeFirst=").Append(firstChunk.AssetIndex).Append("/octreeLast=")
                        .Append(lastChunk.AssetIndex)
                        .Append(')');
                    invalid = true;
                }
            }
            if (invalid)
            {
                stringBuilder.Append(" INVALID_CHUNK_OWNER_CONTRACT");
                KrillLogger.Warn(stringBuilder.ToString());
                return;
            }
            KrillLogger.Info(stringBuilder.ToString());
        }

        /// <summary>
        /// Cross-checks the layout after a rebuild. It hashes the first splat of each asset in the
        /// native copy and in the snapshot, then looks for overlapping destination ranges,
        /// overlapping source ranges and equal source hashes. It logs only when a fault is found
        /// and changes no state.
        /// </summary>
        private void VerifyAssetSourceRanges(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot)
        {
            IReadOnlyList<KrillAssetSourceMap> assetSources = renderFrame.AssetSourceMaps;
            IReadOnlyList<ObjectDescriptor> objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
            // These are the same preconditions the preserved copy needs; without them there is
            // nothing to compare.
            if (assetSources.Count == 0 || objectDescriptors == null || packedSplats == null)
            {
                return;
            }

            ReadOnlySpan<RecordEntry> sources = renderFrame.Plan.ObjectRecords().AsReadOnlySpan();
            if (sources.Length != assetSources.Count)
            {
                return;
            }

            ReadOnlySpan<PackedSplatData> destination = packedSplats.Span();
            ReadOnlySpan<PackedSplatData> source = nativeSceneSnapshot.PackedSplats.AsSpan();
            int count = assetSources.Count;
            long[] sourceStart = new long[count];
            long[] sourceEnd = new long[count];
            long[] expectedStart = new long[count];
            long[] expectedEnd = new long[count];
            uint[] actualHash = new uint[count];
            uint[] expectedHash = new uint[count];
            for (int i = 0; i < count; i++)
            {
                int legacyObjectIndex = assetSources[i].LegacyObjectIndex;
                int splatCount = assetSources[i].SplatCount;
                // The destination range is [offset, offset + splatCount) in the native copy.
                long offset = sources[i].GlobalSplatOffset;
                sourceStart[i] = offset;
                sourceEnd[i] = offset + splatCount;
                // One unsigned compare rejects both negative indices and indices past the end. An
                // invalid leaf gets -1 bounds, which the overlap test skips, and keeps an expected
                // hash of 0.
                if ((uint)legacyObjectIndex < (uint)objectDescriptors.Count)
                {
                    ObjectDescriptor objectDescriptor = objectDescriptors[legacyObjectIndex];
                    expectedStart[i] = objectDescriptor.StartIndex;
                    expectedEnd[i] = (long)objectDescriptor.StartIndex + objectDescriptor.Count;
                    expectedHash[i] = HashSplat(source, objectDescriptor.StartIndex);
                }
                else
                {
                    expectedStart[i] = -1L;
                    expectedEnd[i] = -1L;
                }

                // Offsets beyond int range are clamped, and HashSplat returns 0 for any index
                // outside the buffer.
                actualHash[i] = HashSplat(destination, (int)Math.Min(offset, 2147483647L));
            }

            bool hasFault = false;
            List<string> faults = new List<string>();
            for (int j = 0; j < count; j++)
            {
                // A mismatch means the first splat at the destination offset differs from the
                // first splat of its source object. This includes the case where only one side is
                // out of range.
                if (actualHash[j] != expectedHash[j])
                {
                    hasFault = true;
                    faults.Add($"o{j}:DATA_HASH(actual=0x{actualHash[j]:x8}/expected=0x{expectedHash[j]:x8})");
                }

                for (int k = j + 1; k < count; k++)
                {
                    // Half-open overlap test. Example: [0-10) and [5-15) overlap because 0 < 15
                    // and 5 < 10; [0-10) and [10-20) do not, because 10 < 10 fails.
                    if (sourceStart[j] < sourceEnd[k] && sourceStart[k] < sourceEnd[j])
                    {
                        hasFault = true;
                        faults.Add($"o{j}:[{sourceStart[j]}-{sourceEnd[j]}):OVERLAP_ASSET_RANGE:o{k}:[{sourceStart[k]}-{sourceEnd[k]})");
                    }

                    if (expectedStart[j] >= 0 && expectedStart[k] >= 0 && expectedStart[j] < expectedEnd[k] && expectedStart[k] < expectedEnd[j])
                    {
                        hasFault = true;
                        faults.Add($"o{j}:leaf{assetSources[j].LegacyObjectIndex}:[{expectedStart[j]}-{expectedEnd[j]}):OVERLAP_SOURCE_RANGE:o{k}:leaf{assetSources[k].LegacyObjectIndex}:[{expectedStart[k]}-{expectedEnd[k]})");
                    }

                    // Two assets whose first source splats hash the same are reported as a
                    // collision. Zero hashes, which come from invalid leaves, are excluded.
                    if (expectedHash[j] != 0 && expectedHash[j] == expectedHash[k])
                    {
                        hasFault = true;
                        faults.Add($"o{j}:DATA_SOURCE_COLLIDE:o{k}:0x{expectedHash[j]:x8}");
                    }
                }
            }
            // Nothing is logged when every check passes.
            if (!hasFault)
            {
                return;
            }

            StringBuilder stringBuilder = new StringBuilder(256);
            stringBuilder.Append("[SplatFeed.VerifyAssetSourceRanges] faults=").Append(string.Join(",", faults)).Append(" ranges=");
            for (int l = 0; l < count; l++)
            {
                if (l > 0)
                {
                    stringBuilder.Append(' ');
                }

                stringBuilder.Append('a').Append(l).Append(":leaf")
                    .Append(assetSources[l].LegacyObjectIndex)
                    .Append("/local=")
                    .Append(expectedStart[l])
                    .Append('+')
                    .Append(assetSources[l].SplatCount)
                    .Append("/src=")
                    .Append(sourceStart[l])
                    .Append("/expect=")
                    .Append(expectedHash[l].ToString("x8"))
                    .Append("/actual=")
                    .Append(actualHash[l].ToString("x8"))
                    .Append(')');
            }
            KrillLogger.Warn(stringBuilder.ToString());
        }

        /// <summary>
        /// Hashes the raw bytes of one splat with a 32-bit xor-then-multiply loop, the same shape
        /// as HashBytes. An index outside the span gives 0, which the collision check treats as "no
        /// hash".
        /// </summary>
        private static uint HashSplat(ReadOnlySpan<PackedSplatData> splats, int index)
        {
            if ((uint)index >= (uint)splats.Length)
            {
                return 0u;
            }
            // The unsigned bound check above guarantees this one-element slice exists.
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(splats.Slice(index, 1));
            uint hash = 2166136261u;
            for (int i = 0; i < bytes.Length; i++)
            {
                hash = (hash ^ bytes[i]) * 16777619u;
            }
            return hash;
        }

        /// <summary>
        /// Sums PacketCount over all plan records for the build log.
        /// </summary>
        private static int TotalChunkCount(SceneOverlay overlay)
        {
            int total = 0;
            ReadOnlySpan<RecordEntry> records = overlay.ObjectRecords().AsReadOnlySpan();
            for (int i = 0; i < records.Length; i++)
            {
                total += (int)records[i].PacketCount;
            }
            return total;
        }

        /// <summary>
        /// Folds the generation, the seven table counts and the bytes of six plan tables into one
        /// 64-bit FNV-1a hash. Transform bytes are hashed only when the overlay has no
        /// GeometryHash. A nonzero GeometryHash stands in for them, so transform changes then alter
        /// the key only through that value.
        /// </summary>
        private static ulong ComputeSceneHash(SceneOverlay overlay, ulong generation)
        {
            ulong hash = FnvOffsetBasis;
            HashValue(ref hash, generation);
            HashValue(ref hash, overlay.Counts().ObjectCount);
            HashValue(ref hash, overlay.Counts().SceneCount);
            HashValue(ref hash, overlay.Counts().HeaderCount);
            HashValue(ref hash, overlay.Counts().DescriptorCount);
            HashValue(ref hash, overlay.Counts().TagCount);
            HashValue(ref hash, overlay.Counts().RefCount);
            HashValue(ref hash, overlay.Counts().TransformCount);
            // AsBytes exposes the whole struct layout, so padding bytes also feed the hash.
            HashSpan(ref hash, overlay.ObjectRecords().AsReadOnlySpan());
            HashSpan(ref hash, overlay.SceneDescs().AsReadOnlySpan());
            HashSpan(ref hash, overlay.ChunkHeaders().AsReadOnlySpan());
            HashSpan(ref hash, overlay.ChunkDescriptors().AsReadOnlySpan());
            HashSpan(ref hash, overlay.ChunkTags().AsReadOnlySpan());
            HashSpan(ref hash, overlay.ChunkRefs().AsReadOnlySpan());
            if (overlay.GeometryHash != 0UL)
            {
                HashValue(ref hash, overlay.GeometryHash);
            }
            else
            {
                HashSpan(ref hash, overlay.ChunkTransforms().AsReadOnlySpan());
            }
            return NonZero(hash);
        }

        /// <summary>
        /// Hashes the record count, the source count, every record's GlobalSplatOffset, and every
        /// source's leaf index and splat count. This hash decides whether the splat and SH copies
        /// must be rebuilt; packet ranges and transforms are not part of it.
        /// </summary>
        private static ulong ComputeTopologyHash(RenderFrame renderFrame)
        {
            ReadOnlySpan<RecordEntry> ranges = renderFrame.Plan.ObjectRecords().AsReadOnlySpan();
            IReadOnlyList<KrillAssetSourceMap> sources = renderFrame.AssetSourceMaps;
            ulong hash = Fnv1aHash.HashPair(ranges.Length, sources.Count);
            for (int i = 0; i < ranges.Length; i++)
            {
                hash = Fnv1aHash.MixWord(hash, ranges[i].GlobalSplatOffset);
            }
            for (int j = 0; j < sources.Count; j++)
            {
                KrillAssetSourceMap krillAssetSourceMap = sources[j];
                hash = Fnv1aHash.MixPair(hash, krillAssetSourceMap.LegacyObjectIndex, krillAssetSourceMap.SplatCount);
            }
            return hash;
        }

        /// <summary>
        /// Logs why sources are being rebuilt, labelled "generation" or "topology-gpu-state". It
        /// prints the first 12 destination offsets and the first 12 source maps with their
        /// descriptor ranges, and a longer list ends in " ...". A leaf outside the descriptors, or
        /// null descriptors, prints "(invalid)".
        /// </summary>
        private static void LogHistoryContext(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, bool generationChanged)
        {
            ReadOnlySpan<RecordEntry> ranges = renderFrame.Plan.ObjectRecords().AsReadOnlySpan();
            IReadOnlyList<KrillAssetSourceMap> sources = renderFrame.AssetSourceMaps;
            IReadOnlyList<ObjectDescriptor> objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
            StringBuilder stringBuilder = new StringBuilder(400);
            stringBuilder.Append("[SplatFeed.HistoryContext] reason=").Append(generationChanged ? "generation" : "topology-gpu-state").Append(" chunkRanges=")
                .Append(ranges.Length)
                .Append(" [");
            for (int i = 0; i < ranges.Length && i < 12; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append(i).Append(':').Append(ranges[i].GlobalSplatOffset);
            }
            if (ranges.Length > 12)
            {
                stringBuilder.Append(" ...");
            }
            stringBuilder.Append("] sourceRanges=").Append(sources.Count).Append(" [");
            for (int j = 0; j < sources.Count && j < 12; j++)
            {
                if (j > 0)
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append(j).Append(":leaf").Append(sources[j].LegacyObjectIndex)
                    .Append('+')
                    .Append(sources[j].SplatCount);
                int legacyObjectIndex = sources[j].LegacyObjectIndex;
                if (objectDescriptors != null && (uint)legacyObjectIndex < (uint)objectDescriptors.Count)
                {
                    ObjectDescriptor objectDescriptor = objectDescriptors[legacyObjectIndex];
                    stringBuilder.Append("(local ").Append(objectDescriptor.StartIndex).Append('+').Append(objectDescriptor.Count);
                }
                else
                {
                    stringBuilder.Append("(invalid");
                }
                stringBuilder.Append(')');
            }
            if (sources.Count > 12)
            {
                stringBuilder.Append(" ...");
            }
            stringBuilder.Append(']');
            KrillLogger.Info(stringBuilder.ToString());
        }

        /// <summary>
        /// Sets or clears bit 8 of Word4 for the listed splats in the native copy, until the next
        /// rebuild copies over them. The high bit of each entry picks set (1) or clear (0), and the
        /// low 31 bits give the index. Example: 0x80000005 sets the bit on splat 5, and 0x00000005
        /// clears it. Returns false when the buffer is missing, the count is bad or any index is
        /// out of range.
        /// </summary>
        internal bool SetSplatFlags(uint[] splatIndices, int count)
        {
            NativeBuffer<PackedSplatData>? buffer = packedSplats;
            if (buffer == null || splatIndices == null || count <= 0 || count > splatIndices.Length)
            {
                return false;
            }
            Span<PackedSplatData> span = buffer.Span();
            // Every index is validated before any write, so a false result leaves all splats
            // unchanged.
            for (int i = 0; i < count; i++)
            {
                if ((splatIndices[i] & 0x7FFFFFFFu) >= span.Length)
                {
                    return false;
                }
            }
            for (int j = 0; j < count; j++)
            {
                uint entry = splatIndices[j];
                int index = (int)entry & 0x7FFFFFFF;
                if ((entry & 0x80000000u) != 0)
                {
                    span[index].Word4 |= 1u << 8;
                }
                else
                {
                    span[index].Word4 &= ~(1u << 8);
                }
            }
            return true;
        }

        /// <summary>
        /// Fills packedSplats either in the preserved layout, with each asset's splats at its GPU
        /// offset, or as a straight copy of the whole snapshot. Returns whether the preserved
        /// layout was used and how many slots the resulting layout spans.
        /// </summary>
        private (bool Sorted, int Count) CopyPackedSplats(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot)
        {
            int splatCount = nativeSceneSnapshot.SplatCount;
            if (splatCount <= 0)
            {
                packedSplats?.Dispose();
                packedSplats = null;
                return (Sorted: false, Count: 0);
            }
            // Example: assets at offsets 0 and 100 with 100 and 50 splats give a preserved count
            // of 150.
            bool canPreserve = TryMeasurePreservedCount(renderFrame, in nativeSceneSnapshot, out int blockedPreservationSplatCount, out string blockReason);
            if (canPreserve && blockedPreservationSplatCount >= 0)
            {
                splatCount = blockedPreservationSplatCount;
            }
            // The buffer only grows. A smaller layout reuses a larger buffer and leaves entries
            // past splatCount as they were.
            if (packedSplats == null || packedSplats.Count() < splatCount)
            {
                packedSplats?.Dispose();
                packedSplats = new NativeBuffer<PackedSplatData>(splatCount, 16u);
            }
            string? copyReason = null;
            // The preserved copy writes only into the first splatCount entries, and a failed
            // measurement skips it entirely.
            bool sorted = canPreserve && TryCopyPreservedSplats(renderFrame, in nativeSceneSnapshot, packedSplats.Span().Slice(0, splatCount), out copyReason);
            if (!sorted)
            {
                // The fallback uses the full snapshot count. It warns only when asset maps exist,
                // because without them the preserved path can never be taken.
                splatCount = nativeSceneSnapshot.SplatCount;
                if (renderFrame.AssetSourceMaps.Count > 0)
                {
                    KrillLogger.Warn("[SplatFeed.PreservedPackedCopy] fallback: " + (blockReason ?? copyReason ?? "invalid") + " -> whole-artifact packed copy");
                }
                // Copies exactly SplatCount entries into the start of the buffer.
                nativeSceneSnapshot.PackedSplats.AsSpan(0, splatCount).CopyTo(packedSplats.Span());
            }
            return (Sorted: sorted, Count: splatCount);
        }

        /// <summary>
        /// Rebuilds shCoefficients to match the packed buffer. Each packed entry gets one
        /// GpuStrideBytes slot, with CoeffsPerSplat source bytes copied in and the rest zeroed. The
        /// buffer is dropped when there is no SH source, no packed buffer, a size above
        /// int.MaxValue bytes or a failed copy, and the status then carries a default view.
        /// </summary>
        private void CopyShCoefficients(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, (bool Sorted, int Count) packedCopy)
        {
            byte[] shRest = nativeSceneSnapshot.ShRest;
            // Sized from the packed buffer's length, which can exceed the laid-out count because
            // that buffer only grows.
            int count = packedSplats?.Count() ?? 0;
            if (shRest == null || count <= 0)
            {
                shCoefficients?.Dispose();
                shCoefficients = null;
                return;
            }
            // The product is computed in long so it cannot wrap before the compare.
            if ((long)count * KrillShStream.GpuStrideBytes > 2147483647L)
            {
                if (!shOverflowWarned)
                {
                    shOverflowWarned = true;
                    KrillLogger.Warn($"SplatFeed: sorted SH {count.ToString(StringTable.GetString319())} exceeds 2 GiB; leaving hierarchical SH resources unbound.");
                }
                shCoefficients?.Dispose();
                shCoefficients = null;
                return;
            }
            // Reallocated whenever the length differs, unlike the grow-only packed buffer.
            if (shCoefficients == null || shCoefficients.Count() != count)
            {
                shCoefficients?.Dispose();
                shCoefficients = new NativeBuffer<ShCoefficientBlock>(count, 16u);
            }
            Span<byte> span = MemoryMarshal.AsBytes(shCoefficients.Span());
            // Clearing zeroes the stride padding and any slots the copy does not reach.
            span.Clear();
            bool copied = packedCopy.Sorted
                ? CopyShPreserved(renderFrame, in nativeSceneSnapshot, shRest, span.Slice(0, packedCopy.Count * KrillShStream.GpuStrideBytes))
                : CopyShWhole(shRest, packedCopy.Count, span);
            if (!copied)
            {
                shCoefficients?.Dispose();
                shCoefficients = null;
            }
        }

        /// <summary>
        /// Copies splat i's CoeffsPerSplat bytes from offset i × CoeffsPerSplat to offset i ×
        /// GpuStrideBytes; for example, splat 2 reads at 2 × CoeffsPerSplat and writes at 2 ×
        /// GpuStrideBytes. Returns false with nothing copied when count is negative or either array
        /// is too short.
        /// </summary>
        private static bool CopyShWhole(byte[] shSource, int count, Span<byte> destination)
        {
            if (count < 0 || (long)count * KrillShStream.CoeffsPerSplat > shSource.Length || (long)count * KrillShStream.GpuStrideBytes > destination.Length)
            {
                return false;
            }
            ReadOnlySpan<byte> sourceBytes = shSource;
            for (int i = 0; i < count; i++)
            {
                sourceBytes.Slice(i * KrillShStream.CoeffsPerSplat, KrillShStream.CoeffsPerSplat).CopyTo(destination.Slice(i * KrillShStream.GpuStrideBytes, KrillShStream.CoeffsPerSplat));
            }
            return true;
        }

        /// <summary>
        /// Applies the preserved layout to SH bytes with the same per-asset checks as
        /// TryCopyPreservedSplats: asset i's object splats go to the slots starting at its record's
        /// GlobalSplatOffset. The destination holds exactly the preserved count. Any failed check
        /// returns false, and earlier assets may already have been written.
        /// </summary>
        private static bool CopyShPreserved(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, byte[] shSource, Span<byte> destination)
        {
            IReadOnlyList<KrillAssetSourceMap> assetSources = renderFrame.AssetSourceMaps;
            if (assetSources.Count == 0)
            {
                return false;
            }

            ReadOnlySpan<RecordEntry> ranges = renderFrame.Plan.ObjectRecords().AsReadOnlySpan();
            if (ranges.Length != assetSources.Count ||
                nativeSceneSnapshot.ObjectDescriptors == null ||
                nativeSceneSnapshot.ObjectDescriptors.Count < assetSources.Count)
            {
                return false;
            }

            int perLeafSplatCount = nativeSceneSnapshot.SplatCount;
            int destinationCapacity = destination.Length / KrillShStream.GpuStrideBytes;
            // The snapshot must hold at least as many splats as the preserved layout spans.
            if (perLeafSplatCount < destinationCapacity)
            {
                return false;
            }

            ReadOnlySpan<byte> shBytes = shSource;
            for (int assetIndex = 0; assetIndex < ranges.Length; assetIndex++)
            {
                KrillAssetSourceMap sourceMap = assetSources[assetIndex];
                if ((uint)sourceMap.LegacyObjectIndex >= (uint)nativeSceneSnapshot.ObjectDescriptors.Count)
                {
                    return false;
                }

                ObjectDescriptor objectDescriptor = nativeSceneSnapshot.ObjectDescriptors[sourceMap.LegacyObjectIndex];
                int splatCount = sourceMap.SplatCount;
                if (splatCount < 0 || objectDescriptor.Count != splatCount || objectDescriptor.StartIndex < 0 || objectDescriptor.StartIndex + splatCount > perLeafSplatCount)
                {
                    return false;
                }

                // The checked cast throws OverflowException for offsets above int.MaxValue instead
                // of wrapping.
                int start = checked((int)ranges[assetIndex].GlobalSplatOffset);
                if (start < 0 || start + splatCount > destinationCapacity)
                {
                    return false;
                }

                for (int k = 0; k < splatCount; k++)
                {
                    int sourceOffset = (objectDescriptor.StartIndex + k) * KrillShStream.CoeffsPerSplat;
                    int destinationOffset = (start + k) * KrillShStream.GpuStrideBytes;
                    shBytes.Slice(sourceOffset, KrillShStream.CoeffsPerSplat).CopyTo(destination.Slice(destinationOffset, KrillShStream.CoeffsPerSplat));
                }
            }
            return true;
        }

        /// <summary>
        /// Validates every asset map against the plan records and descriptors, and measures the
        /// slots the preserved layout needs as the largest offset-plus-count end. On failure,
        /// blockReason names the failed check and preservedCount stays 0.
        /// </summary>
        private static bool TryMeasurePreservedCount(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, out int preservedCount, out string blockReason)
        {
            preservedCount = 0;
            blockReason = null;
            IReadOnlyList<KrillAssetSourceMap> sources = renderFrame.AssetSourceMaps;
            if (sources.Count == 0)
            {
                blockReason = "no asset source map";
                return false;
            }
            ReadOnlySpan<RecordEntry> ranges = renderFrame.Plan.ObjectRecords().AsReadOnlySpan();
            if (ranges.Length != sources.Count)
            {
                blockReason = $"asset source ranges={ranges.Length}, sources={sources.Count}";
                return false;
            }
            IReadOnlyList<ObjectDescriptor> objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
            if (objectDescriptors == null || objectDescriptors.Count == 0)
            {
                blockReason = "no object descriptors";
                return false;
            }
            ReadOnlySpan<PackedSplatData> packed = nativeSceneSnapshot.PackedSplats.AsSpan();
            int maxEnd = 0;
            for (int i = 0; i < ranges.Length; i++)
            {
                KrillAssetSourceMap krillAssetSourceMap = sources[i];
                if ((uint)krillAssetSourceMap.LegacyObjectIndex >= (uint)objectDescriptors.Count)
                {
                    blockReason = $"source {i}: leaf {krillAssetSourceMap.LegacyObjectIndex} outside {objectDescriptors.Count} object descriptors";
                    return false;
                }
                ObjectDescriptor objectDescriptor = objectDescriptors[krillAssetSourceMap.LegacyObjectIndex];
                int splatCount = krillAssetSourceMap.SplatCount;
                // A source map must match its descriptor's count exactly and lie inside the
                // snapshot's packed array.
                if (splatCount < 0 || objectDescriptor.Count != splatCount || objectDescriptor.StartIndex < 0 || objectDescriptor.StartIndex + splatCount > packed.Length)
                {
                    blockReason = $"source {i}: leaf {krillAssetSourceMap.LegacyObjectIndex} local={objectDescriptor.StartIndex}+{objectDescriptor.Count} source={splatCount} packed={packed.Length}";
                    return false;
                }
                int start = checked((int)ranges[i].GlobalSplatOffset);
                if (start < 0)
                {
                    blockReason = $"source {i}: invalid range LBA {ranges[i].GlobalSplatOffset}";
                    return false;
                }
                // The checked addition throws for ends past int.MaxValue, and gaps between ranges
                // still count toward maxEnd.
                int end = checked(start + splatCount);
                maxEnd = Math.Max(maxEnd, end);
            }
            preservedCount = maxEnd;
            return true;
        }

        /// <summary>
        /// Copies each asset's object slice from the snapshot to its offset in destination,
        /// repeating the measuring checks and adding a bound on the destination length. Returns
        /// false at the first bad asset, so destination may be partly written; the caller then
        /// overwrites it with a whole copy.
        /// </summary>
        private static bool TryCopyPreservedSplats(RenderFrame renderFrame, in Krill.Rendering.NativeSceneSnapshot nativeSceneSnapshot, Span<PackedSplatData> destination, out string? blockReason)
        {
            blockReason = null;
            IReadOnlyList<KrillAssetSourceMap> sources = renderFrame.AssetSourceMaps;
            if (sources.Count == 0)
            {
                blockReason = "no asset source map";
                return false;
            }
            ReadOnlySpan<RecordEntry> ranges = renderFrame.Plan.ObjectRecords().AsReadOnlySpan();
            IReadOnlyList<ObjectDescriptor> objectDescriptors = nativeSceneSnapshot.ObjectDescriptors;
            if (ranges.Length != sources.Count || objectDescriptors == null || objectDescriptors.Count < sources.Count)
            {
                blockReason = $"artifact source ranges={ranges.Length}, sources={sources.Count} object descriptors={objectDescriptors?.Count ?? -1}";
                return false;
            }
            ReadOnlySpan<PackedSplatData> packed = nativeSceneSnapshot.PackedSplats.AsSpan();
            // A snapshot shorter than the preserved layout is rejected before any copying.
            if (packed.Length < destination.Length)
            {
                blockReason = $"packed splats={packed.Length} preserved={destination.Length}";
                return false;
            }
            for (int i = 0; i < ranges.Length; i++)
            {
                KrillAssetSourceMap krillAssetSourceMap = sources[i];
                if ((uint)krillAssetSourceMap.LegacyObjectIndex >= (uint)objectDescriptors.Count)
                {
                    blockReason = $"source {i}: leaf {krillAssetSourceMap.LegacyObjectIndex} outside {objectDescriptors.Count} object descriptors";
                    return false;
                }
                ObjectDescriptor objectDescriptor = objectDescriptors[krillAssetSourceMap.LegacyObjectIndex];
                int splatCount = krillAssetSourceMap.SplatCount;
                if (splatCount < 0 || objectDescriptor.Count != splatCount || objectDescriptor.StartIndex < 0 || objectDescriptor.StartIndex + splatCount > packed.Length)
                {
                    blockReason = $"source {i}: leaf {krillAssetSourceMap.LegacyObjectIndex} local={objectDescriptor.StartIndex}+{objectDescriptor.Count} source={splatCount} packed={packed.Length}";
                    return false;
                }
                int start = checked((int)ranges[i].GlobalSplatOffset);
                if (start < 0 || start + splatCount > destination.Length)
                {
                    blockReason = $"source {i}: GPU range {start}+{(long)start + (long)splatCount} preservation={destination.Length}";
                    return false;
                }
                ReadOnlySpan<PackedSplatData> source = packed.Slice(objectDescriptor.StartIndex, splatCount);
                Span<PackedSplatData> target = destination.Slice(start, splatCount);
                source.CopyTo(target);
            }
            return true;
        }

        /// <summary>
        /// Mirrors a pooled table into a native buffer of exactly its count. It reallocates on any
        /// size change and releases the buffer when the table is empty.
        /// </summary>
        private static void Upload<T>(PooledBuffer<T> source, ref NativeBuffer<T>? destination) where T : unmanaged
        {
            int count = source.Count;
            if (count == 0)
            {
                destination?.Dispose();
                destination = null;
            }
            else
            {
                if (destination == null || destination.Count() != count)
                {
                    destination?.Dispose();
                    destination = new NativeBuffer<T>(count, 16u);
                }
                source.AsReadOnlySpan().CopyTo(destination.Span());
            }
        }

        /// <summary>
        /// Same contract as the pooled overload, with sizing done through EnsureCapacity.
        /// </summary>
        private static void Upload<T>(ReadOnlySpan<T> source, ref NativeBuffer<T>? destination) where T : unmanaged
        {
            if (source.Length == 0)
            {
                destination?.Dispose();
                destination = null;
            }
            else
            {
                EnsureCapacity(ref destination, source.Length);
                source.CopyTo(destination.Span());
            }
        }

        /// <summary>
        /// Copies count floats one element at a time; both pointers must be valid for count
        /// elements.
        /// </summary>
        private unsafe static void CopyFloats(float* destination, float* source, int count)
        {
            for (int i = 0; i < count; i++)
            {
                destination[i] = source[i];
            }
        }

        /// <summary>
        /// Example: a plan with a blank stop reason and LargestGroupSourceCount 512 gives 512. A
        /// null plan, a set stop reason or a count of 0 or less gives 0.
        /// </summary>
        private static uint GetChunkCapacity(ChunkPlan? chunkPlan)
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
        /// Fills chunkMetas and chunkKeys. With a usable plan, metas come from the overlay when the
        /// plan is a single group the size of the overlay's metas, otherwise from the plan's
        /// ordered slots, and one key is written per group. Without one, the overlay metas are
        /// uploaded with a single key spanning them all, or both tables are cleared when there are
        /// no metas.
        /// </summary>
        private void UploadChunkPlan(RenderFrame renderFrame, ChunkPlan? chunkPlan = null)
        {
            if (chunkPlan != null && chunkPlan.IsStopReasonBlank() && chunkPlan.Groups.Length != 0)
            {
                bool useOverlayMetas = chunkPlan.IsSingleGroup() && renderFrame.Plan.ChunkMetas().Count == chunkPlan.CandidateCount;
                if (useOverlayMetas || chunkPlan.OrderedSlots.Length != 0)
                {
                    if (useOverlayMetas)
                    {
                        Upload(renderFrame.Plan.ChunkMetas().AsReadOnlySpan(), ref chunkMetas);
                    }
                    else
                    {
                        // Reinterprets the ordered slot array as ChunkMeta without copying; the
                        // resulting element count depends on the two struct sizes.
                        Upload(MemoryMarshal.Cast<Krill.Packed.VertexCoords, ChunkMeta>(new ReadOnlySpan<Krill.Packed.VertexCoords>(chunkPlan.OrderedSlots)), ref chunkMetas);
                    }
                    ChunkKey[] keys = new ChunkKey[chunkPlan.Groups.Length];
                    for (int i = 0; i < chunkPlan.Groups.Length; i++)
                    {
                        ChunkPlanEntry entry = chunkPlan.Groups[i];
                        // Key fields are the first slot, the packet count, the source count
                        // clamped at 0, and a zero pad. The checked casts throw on a negative slot
                        // or packet value.
                        keys[i] = new ChunkKey
                        {
                            First = checked((uint)entry.FirstSlot),
                            Second = checked((uint)entry.PacketCount),
                            Third = checked((uint)Math.Max(entry.SourceCount, 0)),
                            Fourth = 0u
                        };
                    }
                    Upload(new ReadOnlySpan<ChunkKey>(keys), ref chunkKeys);
                    return;
                }
            }
            ReadOnlySpan<ChunkMeta> metas = renderFrame.Plan.ChunkMetas().AsReadOnlySpan();
            Upload(metas, ref chunkMetas);
            if (metas.Length == 0)
            {
                Upload(ReadOnlySpan<ChunkKey>.Empty, ref chunkKeys);
                return;
            }
            uint splatTotal = SumChunkSplats(metas, renderFrame.Plan.ChunkTransforms().AsReadOnlySpan());
            // Example: 40 metas whose chunks hold 10 splats each give the key {0, 40, 400, 0}.
            ReadOnlySpan<ChunkKey> singleKey = new ReadOnlySpan<ChunkKey>(new ChunkKey[1]
            {
                new ChunkKey
                {
                    First = 0u,
                    Second = checked((uint)metas.Length),
                    Third = splatTotal,
                    Fourth = 0u
                }
            });
            Upload(singleKey, ref chunkKeys);
        }

        /// <summary>
        /// Adds the SourceCount of the chunk each meta points at, skipping out-of-range indices and
        /// counting negative values as 0. The 64-bit total saturates at uint.MaxValue instead of
        /// wrapping.
        /// </summary>
        private static uint SumChunkSplats(ReadOnlySpan<ChunkMeta> metas, ReadOnlySpan<ChunkTransform> chunks)
        {
            ulong total = 0uL;
            for (int i = 0; i < metas.Length; i++)
            {
                int chunkIndex = metas[i].PacketIndex;
                if ((uint)chunkIndex < (uint)chunks.Length)
                {
                    total += (uint)Math.Max(chunks[chunkIndex].SourceCount, 0);
                }
            }
            if (total < uint.MaxValue)
            {
                return (uint)total;
            }
            return uint.MaxValue;
        }

        /// <summary>
        /// Converts a runtime volume into a block relative to the frame origin. Only OBB volumes
        /// get a real world-to-local transform and a local box of ±extents; other kinds keep
        /// identity and an empty box. World bounds and the plane are shifted for every kind, and
        /// offset, length, flags and stride are zero.
        /// </summary>
        private static ChunkBlock BuildVolumeBlock(in RuntimeVolumeRecord volume, double originX, double originY, double originZ)
        {
            KrillMatrix4x4 worldToLocal = KrillMatrix4x4.Identity;
            KrillAabb localBounds = KrillAabb.Empty;
            if (volume.EvalKind == KrillVolumeEvalKind.Obb)
            {
                KrillVector3 extents = volume.WorldOrientedBounds.Extents;

                KrillMatrix4x4 obbWorldToLocal = BuildWorldToLocal(in volume.WorldOrientedBounds);
                worldToLocal = RebaseWorldToLocal(in obbWorldToLocal, originX, originY, originZ);
                localBounds = new KrillAabb(new KrillVector3(-extents.X, -extents.Y, -extents.Z), new KrillVector3(extents.X, extents.Y, extents.Z));
            }
            return new ChunkBlock
            {
                WorldToLocal = MatrixConverter.FromMatrix(in worldToLocal),
                LocalBounds = BoundingBoxF.FromAabb(in localBounds),
                WorldBounds = OffsetBounds(in volume.WorldBounds, originX, originY, originZ),
                Plane = OffsetPlane(in volume.WorldPlane, originX, originY, originZ),
                Offset = 0u,
                Length = 0u,
                Flags = 0u,
                Stride = 0u
            };
        }

        /// <summary>
        /// Keeps the rotation and last row and replaces the translation with (x, y, z) minus the
        /// origin, subtracted in double before narrowing to float.
        /// </summary>
        private static KrillMatrix4x4 RebaseTranslation(in KrillMatrix4x4 localToWorld, double x, double y, double z, double originX, double originY, double originZ)
        {
            return new KrillMatrix4x4(localToWorld.M00, localToWorld.M01, localToWorld.M02, (float)(x - originX), localToWorld.M10, localToWorld.M11, localToWorld.M12, (float)(y - originY), localToWorld.M20, localToWorld.M21, localToWorld.M22, (float)(z - originZ), localToWorld.M30, localToWorld.M31, localToWorld.M32, localToWorld.M33);
        }

        /// <summary>
        /// Folds the origin into the translation column so the matrix accepts origin-relative
        /// points: each row's new translation is that row dotted with the origin, plus the old
        /// translation. Example: identity rotation, translation -5 in X and origin X 10 give
        /// translation 5, so relative point 0 (world 10) maps to 5, just as world 10 did under the
        /// old matrix.
        /// </summary>
        private static KrillMatrix4x4 RebaseWorldToLocal(in KrillMatrix4x4 worldToLocal, double originX, double originY, double originZ)
        {
            return new KrillMatrix4x4(worldToLocal.M00, worldToLocal.M01, worldToLocal.M02, (float)((double)worldToLocal.M00 * originX + (double)worldToLocal.M01 * originY + (double)worldToLocal.M02 * originZ + (double)worldToLocal.M03), worldToLocal.M10, worldToLocal.M11, worldToLocal.M12, (float)((double)worldToLocal.M10 * originX + (double)worldToLocal.M11 * originY + (double)worldToLocal.M12 * originZ + (double)worldToLocal.M13), worldToLocal.M20, worldToLocal.M21, worldToLocal.M22, (float)((double)worldToLocal.M20 * originX + (double)worldToLocal.M21 * originY + (double)worldToLocal.M22 * originZ + (double)worldToLocal.M23), worldToLocal.M30, worldToLocal.M31, worldToLocal.M32, (float)((double)worldToLocal.M30 * originX + (double)worldToLocal.M31 * originY + (double)worldToLocal.M32 * originZ + (double)worldToLocal.M33));
        }

        /// <summary>
        /// Builds local-to-world with the normalized axes as columns and the center as translation,
        /// then inverts it. A matrix that cannot be inverted, such as one with parallel or zero
        /// axes, falls back to identity.
        /// </summary>
        private static KrillMatrix4x4 BuildWorldToLocal(in KrillObb worldObb)
        {
            KrillVector3 axisX = worldObb.AxisX.Normalize();
            KrillVector3 axisY = worldObb.AxisY.Normalize();
            KrillVector3 axisZ = worldObb.AxisZ.Normalize();
            KrillVector3 center = worldObb.Center;
            if (new KrillMatrix4x4(axisX.X, axisY.X, axisZ.X, center.X, axisX.Y, axisY.Y, axisZ.Y, center.Y, axisX.Z, axisY.Z, axisZ.Z, center.Z, 0f, 0f, 0f, 1f).TryInvert(out KrillMatrix4x4 result))
            {
                return result;
            }
            return KrillMatrix4x4.Identity;
        }

        /// <summary>
        /// Subtracts the origin from each corner in double before narrowing to float, so corner
        /// values near the origin keep float precision even for large world coordinates.
        /// </summary>
        private static BoundingBoxF OffsetBounds(in KrillAabb bounds, double originX, double originY, double originZ)
        {
            return new BoundingBoxF((float)((double)bounds.Min.X - originX), (float)((double)bounds.Min.Y - originY), (float)((double)bounds.Min.Z - originZ), (float)((double)bounds.Max.X - originX), (float)((double)bounds.Max.Y - originY), (float)((double)bounds.Max.Z - originZ));
        }

        /// <summary>
        /// Rewrites n·p + D = 0 for origin-relative points as D' = n·origin + D. Example: normal
        /// (1,0,0), D = -12 and origin X 10 give D' = -2, so relative x 2 (world 12) lies on the
        /// plane.
        /// </summary>
        private static PlaneF OffsetPlane(in KrillPlane plane, double originX, double originY, double originZ)
        {
            double distance = (double)plane.Normal.X * originX + (double)plane.Normal.Y * originY + (double)plane.Normal.Z * originZ + (double)plane.D;
            return new PlaneF(plane.Normal.X, plane.Normal.Y, plane.Normal.Z, (float)distance);
        }

        /// <summary>
        /// Writes six origin-shifted planes as 24 floats in the order left, right, bottom, top,
        /// near, far; destination must hold 24 floats.
        /// </summary>
        private unsafe static void WriteFrustumPlanes(float* destination, in KrillFrustum frustum, double originX, double originY, double originZ)
        {
            WritePlane(destination, 0, in frustum.Left, originX, originY, originZ);
            WritePlane(destination, 1, in frustum.Right, originX, originY, originZ);
            WritePlane(destination, 2, in frustum.Bottom, originX, originY, originZ);
            WritePlane(destination, 3, in frustum.Top, originX, originY, originZ);
            WritePlane(destination, 4, in frustum.Near, originX, originY, originZ);
            WritePlane(destination, 5, in frustum.Far, originX, originY, originZ);
        }

        /// <summary>
        /// Makes buffer exactly count elements long. It releases the buffer for a count of 0 or
        /// less, reallocates on any size difference and keeps it otherwise; old contents are not
        /// carried into a new buffer.
        /// </summary>
        private static void EnsureCapacity<T>(ref NativeBuffer<T>? buffer, int count) where T : unmanaged
        {
            if (count <= 0)
            {
                buffer?.Dispose();
                buffer = null;
            }
            else if (buffer == null || buffer.Count() != count)
            {
                buffer?.Dispose();
                buffer = new NativeBuffer<T>(count, 16u);
            }
        }

        /// <summary>
        /// Stores plane planeIndex at floats 4 × planeIndex through 4 × planeIndex + 3, as normal
        /// x, y, z followed by the distance shifted the same way as in OffsetPlane.
        /// </summary>
        private unsafe static void WritePlane(float* destination, int planeIndex, in KrillPlane plane, double originX, double originY, double originZ)
        {
            int offset = planeIndex * 4;
            destination[offset] = plane.Normal.X;
            destination[offset + 1] = plane.Normal.Y;
            destination[offset + 2] = plane.Normal.Z;
            destination[offset + 3] = (float)((double)plane.Normal.X * originX + (double)plane.Normal.Y * originY + (double)plane.Normal.Z * originZ + (double)plane.D);
        }

        /// <summary>
        /// Continues a 64-bit FNV-1a hash over the raw bytes of values; an empty span leaves the
        /// hash unchanged.
        /// </summary>
        private static void HashSpan<T>(ref ulong hash, ReadOnlySpan<T> values) where T : unmanaged
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(values);
            for (int i = 0; i < bytes.Length; i++)
            {
                hash ^= bytes[i];
                hash *= FnvPrime;
            }
        }

        /// <summary>
        /// Little-endian encoding gives the same hash whatever the platform's byte order.
        /// </summary>
        private static void HashValue(ref ulong hash, uint value)
        {
            Span<byte> destination = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(destination, value);
            HashBytes(ref hash, destination);
        }

        private static void HashValue(ref ulong hash, ulong value)
        {
            Span<byte> destination = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(destination, value);
            HashBytes(ref hash, destination);
        }

        /// <summary>
        /// Core FNV-1a step: XOR each byte in, then multiply by the prime, with the product
        /// wrapping at 64 bits.
        /// </summary>
        private static void HashBytes(ref ulong hash, ReadOnlySpan<byte> bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                hash ^= bytes[i];
                hash *= FnvPrime;
            }
        }
    }
}
