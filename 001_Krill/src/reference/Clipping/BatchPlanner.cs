/*
 * Splits a frame's packet records into GPU batches, so that each batch's buffer footprint fits in
 * what is left of a byte budget once the scene buffers, the screen-sized tile buffers and a
 * staging reserve are taken out. BuildPlan drives the process: MeasureScene and ComputeTileLayout
 * size the fixed reservations, and CountSourceSplats validates the records and sums their splats.
 * When everything fits at once, BuildSingleBatchPlan returns one batch. Otherwise BuildPacketSlots
 * gives each record a camera depth span and a logarithmic LOD level, the slots are sorted by LOD,
 * and a greedy loop packs runs of equal LOD into batches, each sized by ComputeRowLayout. Index,
 * count and budget failures are returned as a plan that carries a message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using App.Mathematics;
using App.Resources;
using Krill.Domain;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;

namespace Clipping
{
    internal sealed class BatchPlanner
    {
        /// <summary>
        /// Default total GPU budget of 6 GiB (6 × 1024³ bytes), which BuildPlan splits between the
        /// fixed reservations and the batches.
        /// </summary>
        internal const ulong MaxGpuBytes = 6UL * 1024 * 1024 * 1024;
        /// <summary>
        /// Default staging reserve of 512 MiB, taken off the budget before any batch is sized.
        /// </summary>
        internal const ulong MaxStagingBytes = 512UL * 1024 * 1024;
        /// <summary>
        /// Default cap on splats per batch; FitsBudget rejects any batch above it whatever its byte
        /// size.
        /// </summary>
        internal const int MaxBatchSplats = 8_000_000;
        /// <summary>
        /// Used as the starting max depth of each new batch, as the depth written into the
        /// single-batch plan, and as the unit that ComputeLodLevel divides depth by.
        /// </summary>
        private const float MinDepthDistance = 0.1f;
        /// <summary>
        /// Number of LOD levels per doubling of depth: depth 0.2 gives level 6 and depth 0.4 gives
        /// level 12.
        /// </summary>
        private const int LodLevelsPerOctave = 6;
        private const int TileSizePixels = 16;
        /// <summary>
        /// These four bounds set the sort capacity in ComputeRowLayout: never below max(splats × 8,
        /// 504,000), and raised toward splats × 32 up to 8,000,000.
        /// </summary>
        private const uint MinSortCapacityFactor = 8u;
        private const uint MinSortCapacity = 504_000u;
        private const uint MaxSortCapacityFactor = 32u;
        private const uint MaxSortCapacity = 8_000_000u;
        private const uint ScanBlockSize = 256u;
        private const uint SortBlockSize = 256u;
        private const uint TileSize = 16u;
        private const ulong SceneHeaderBytes = 80;
        private const ulong CounterBlockBytes = 16;
        private const ulong ParamsBlockBytes = 16;
        private const ulong ProjectedSplatStride = 48;
        private const ulong ConicSplatStride = 48;
        private const ulong PointStride = 12;
        private const ulong PairStride = 8;
        private const ulong IndirectArgsBytes = 32;
        private const ulong SortPairStride = 8;
        private const ulong SortArgsBytes = 32;
        private const ulong SplatHeaderStride = 16;
        private const ulong RadixDigits = 16;
        private const ulong DispatchParamsBytes = 16;
        private const ulong DispatchArgsBytes = 32;
        private const ulong HistogramBins = 256;
        private const ulong BytesPerSplat = 20;
        private const ulong CounterTripleBytes = 12;
        /// <summary>
        /// A batch is considered for a depth split only once its layout uses at least 70% of the
        /// available bytes, and then only if the next group starts more than 5% beyond the batch's
        /// farthest depth.
        /// </summary>
        private const float DepthSplitFillRatio = 0.7f;
        private const float DepthSplitSpread = 1.05f;

        /// <summary>
        /// The fixed reservations are measured first so that availableBytes is known before any
        /// validation runs. CountSourceSplats runs before BuildPacketSlots, so its exceptions are
        /// caught here and turned into a failed plan. frameCount only scales the two per-frame tile
        /// buffers.
        /// </summary>
        public q BuildPlan(RenderFrame frame, in Krill.Rendering.GpuRenderer.NativeSceneSnapshot nativeSceneSnapshot, in K frameInput, uint frameCount = 3, ulong gpuBudgetBytes = MaxGpuBytes, ulong stagingBytes = MaxStagingBytes, int maxBatchSplats = MaxBatchSplats)
        {
            ArgumentNullException.ThrowIfNull(frame, StringTable.kk());
            SumKey sceneBytes = MeasureScene(frame, in nativeSceneSnapshot);
            ExtendedKey tileBytes = ComputeTileLayout(frameInput.bvl, frameInput.bvm, frameCount);
            ulong reservedBytes = SaturatingMath.SaturatingAdd(SaturatingMath.SaturatingAdd(sceneBytes.Total(), tileBytes.Total()), stagingBytes);
            // When the reservations reach or exceed the budget, availableBytes is clamped to 0
            // instead of underflowing, and the check below turns that into a failed plan.
            ulong availableBytes = gpuBudgetBytes > reservedBytes ? gpuBudgetBytes - reservedBytes : 0UL;
            var records = frame.PacketList.Records.AsReadOnlySpan(); var entries = frame.Overlay.cmr().AsReadOnlySpan();
            // Records and overlay entries are paired by index in everything below, so differing
            // lengths fail the plan before any indexing happens.
            if (records.Length != entries.Length) return BuildFailedPlan($"{StringTable.kL()}{records.Length}{StringTable.kl()}{entries.Length}{StringTable.GetString9()}", gpuBudgetBytes, stagingBytes, availableBytes, maxBatchSplats, sceneBytes, tileBytes, records.Length);
            if (availableBytes == 0) return BuildFailedPlan($"{StringTable.kM()}{gpuBudgetBytes}{StringTable.km()}{sceneBytes.Total()}{StringTable.kN()}{tileBytes.Total()}{StringTable.kn()}{stagingBytes}{StringTable.GetString9()}", gpuBudgetBytes, stagingBytes, availableBytes, maxBatchSplats, sceneBytes, tileBytes, records.Length);
            // An empty frame yields a plan with no message, no batches and no order.
            if (records.Length == 0) return new q { a = gpuBudgetBytes, B = stagingBytes, f_ = availableBytes, C = 0, c = maxBatchSplats, D = sceneBytes, d = tileBytes, E = Array.Empty<ChunkMeta>(), e = Array.Empty<Q>(), g_ = 0UL, f = 0, G = 0, g = 0, h_ = 0 };
            int slotCount = records.Length; int totalSourceCount;
            // Throws for mismatched record/entry pairs, out-of-range packet or instance indices,
            // negative counts, or a single packet over the splat cap or the byte budget; the
            // exception message becomes the failed plan's message.
            try { totalSourceCount = CountSourceSplats(frame, maxBatchSplats, availableBytes); } catch (InvalidOperationException ex) { return BuildFailedPlan(ex.Message, gpuBudgetBytes, stagingBytes, availableBytes, maxBatchSplats, sceneBytes, tileBytes, records.Length); }
            // Fast path: when all records fit in one batch, no depth or LOD work is done.
            if (FitsBudget(slotCount, totalSourceCount, availableBytes, maxBatchSplats)) return BuildSingleBatchPlan(slotCount, totalSourceCount, gpuBudgetBytes, stagingBytes, availableBytes, maxBatchSplats, sceneBytes, tileBytes);
            // slots is the shared _slotBuffer and can be longer than slotCount, so the sort and
            // the loops below stop at slotCount.
            PacketSlot[] slots = BuildPacketSlots(frame, in frameInput, maxBatchSplats, availableBytes);
            // Ascending LOD means nearest slots come first. order copies each PacketEntry out of
            // the reused buffer, and each batch's start offset counts positions in order.
            Array.Sort(slots, 0, slotCount, SortKeyComparer.Instance); var order = new ChunkMeta[slotCount]; for (int i = 0; i < slotCount; i++) order[i] = slots[i].PacketEntry;
            // The three counters tally why batches ended: byte overflow, splat overflow, or a
            // depth gap.
            var batches = new List<Q>(); int byteBreaks = 0, splatBreaks = 0, depthBreaks = 0; ulong maxBatchBytes = 0; int maxBatchSourceCount = 0; int next = 0;
            // Each pass of the outer loop builds one batch, starting at next, the first slot not
            // yet placed.
            while (next < slotCount)
            {
                // breakReason stays Off for a batch that ends because the slots ran out.
                int batchStart = next; int batchCount = 0, batchSourceCount = 0; float batchMinDepth = float.MaxValue, batchMaxDepth = MinDepthDistance; int firstLod = slots[next].LodLevel, lastLod = firstLod; var breakReason = ShadowMode.Off;
                while (next < slotCount)
                {
                    // A group is the longest run of sorted slots that share one LOD level; its
                    // splat total and depth span are gathered before deciding whether it joins the
                    // batch.
                    int groupStart = next; int lod = slots[groupStart].LodLevel; int groupEnd = groupStart + 1; int groupSourceCount = slots[groupStart].SourceCount; float groupMinDepth = slots[groupStart].MinDepth, groupMaxDepth = slots[groupStart].MaxDepth;
                    for (; groupEnd < slotCount && slots[groupEnd].LodLevel == lod; groupEnd++) { groupSourceCount += slots[groupEnd].SourceCount; groupMinDepth = MathF.Min(groupMinDepth, slots[groupEnd].MinDepth); groupMaxDepth = MathF.Max(groupMaxDepth, slots[groupEnd].MaxDepth); }
                    // The depth test runs only on a non-empty batch. A group is never split for
                    // depth; the whole group starts the next batch.
                    if (batchCount > 0 && ShouldSplitForDepth(batchCount, batchSourceCount, batchMaxDepth, groupMinDepth, availableBytes)) { breakReason = ShadowMode.Ultra; depthBreaks++; break; }
                    int candidateCount = batchCount + (groupEnd - groupStart), candidateSourceCount = batchSourceCount + groupSourceCount;
                    // Whole-group admission: the group joins the batch, next jumps past it, and
                    // the inner loop tries the following group.
                    if (FitsBudget(candidateCount, candidateSourceCount, availableBytes, maxBatchSplats)) { batchCount = candidateCount; batchSourceCount = candidateSourceCount; batchMinDepth = MathF.Min(batchMinDepth, groupMinDepth); batchMaxDepth = MathF.Max(batchMaxDepth, groupMaxDepth); lastLod = lod; next = groupEnd; continue; }
                    // A non-empty batch that cannot take the whole group ends here, leaving that
                    // group to start the next batch; ClassifyOverflow records whether splats
                    // (High) or bytes (Low) were exceeded.
                    if (batchCount > 0) { breakReason = ClassifyOverflow(candidateCount, candidateSourceCount, availableBytes, maxBatchSplats); if (breakReason == ShadowMode.Low) byteBreaks++; else if (breakReason == ShadowMode.High) splatBreaks++; break; }
                    // Reached only when the batch is empty and the group alone is too big. Slots
                    // are then added one at a time, so an oversized LOD group is spread over
                    // several batches.
                    while (next < groupEnd)
                    {
                        PacketSlot slot = slots[next]; int nextCount = batchCount + 1, nextSourceCount = batchSourceCount + slot.SourceCount;
                        if (!FitsBudget(nextCount, nextSourceCount, availableBytes, maxBatchSplats))
                        {
                            // If the first slot of an empty batch does not fit, a single packet
                            // exceeds the limits; the failed plan's message includes that packet's
                            // one-instance layout size.
                            if (batchCount == 0) return BuildFailedPlan($"{StringTable.kO()}{slot.Index}{StringTable.ko()}{slot.SourceCount}{StringTable.kP()}{ComputeRowLayout(1, slot.SourceCount).Checksum()}{StringTable.kp()}{availableBytes}{StringTable.kQ()}{maxBatchSplats}{StringTable.GetString330()}", gpuBudgetBytes, stagingBytes, availableBytes, maxBatchSplats, sceneBytes, tileBytes, records.Length);
                            breakReason = ClassifyOverflow(nextCount, nextSourceCount, availableBytes, maxBatchSplats); if (breakReason == ShadowMode.Low) byteBreaks++; else if (breakReason == ShadowMode.High) splatBreaks++;
                            break;
                        }
                        batchCount = nextCount; batchSourceCount = nextSourceCount; batchMinDepth = MathF.Min(batchMinDepth, slot.MinDepth); batchMaxDepth = MathF.Max(batchMaxDepth, slot.MaxDepth); lastLod = slot.LodLevel; next++;
                    }
                    // The batch closes here whether the slot loop stopped on an overflow or ran to
                    // the group's end.
                    break;
                }
                if (batchCount <= 0) { return BuildFailedPlan($"{StringTable.kq()}{batchStart}{StringTable.GetString9()}", gpuBudgetBytes, stagingBytes, availableBytes, maxBatchSplats, sceneBytes, tileBytes, records.Length); }
                // The layout is sized again for the batch's final counts; the largest byte size
                // and splat total over all batches are kept for the plan.
                WideKey rowLayout = ComputeRowLayout(batchCount, batchSourceCount); maxBatchBytes = Math.Max(maxBatchBytes, rowLayout.Checksum()); maxBatchSourceCount = Math.Max(maxBatchSourceCount, batchSourceCount);
                batches.Add(new Q { A = batches.Count, a = batchStart, B = batchCount, b = batchSourceCount, C = rowLayout.Checksum(), c = batchMinDepth, D = batchMaxDepth, d = firstLod, E = lastLod, e = breakReason });
            }
            var plan = new q { a = gpuBudgetBytes, B = stagingBytes, f_ = availableBytes, C = records.Length, c = maxBatchSplats, D = sceneBytes, d = tileBytes, E = order, e = batches.ToArray(), g_ = maxBatchBytes, f = maxBatchSourceCount };
            plan.b(totalSourceCount); plan.G = byteBreaks; plan.g = splatBreaks; plan.h_ = depthBreaks; return plan;
        }
        /// <summary>
        /// Sizes the scene-wide buffers: splat data at 20 bytes per splat, an 80-byte header, and
        /// one buffer per runtime or overlay list at element size × count. Runtime lists count at
        /// least one element. Every clamped buffer is at least one element and at least 4 bytes, so
        /// an empty list still reserves space. For example, 1,000,000 splats reserve 20,000,000
        /// bytes of splat data.
        /// </summary>
        internal static SumKey MeasureScene(RenderFrame frame, in Krill.Rendering.GpuRenderer.NativeSceneSnapshot nativeSceneSnapshot)
        {
            ArgumentNullException.ThrowIfNull(frame, StringTable.kk());
            var overlay = frame.Overlay;
            var snapshot = frame.RuntimeSnapshot;
            ulong splatBytes = (ulong)Math.Max(1, nativeSceneSnapshot.SplatCount) * BytesPerSplat;
            ulong headerBytes = SceneHeaderBytes;
            ulong instanceBytes = ClampBufferSize((ulong)Math.Max(1, snapshot.Instances.Count) * (ulong)Unsafe.SizeOf<ChunkRecord>(), (ulong)Unsafe.SizeOf<ChunkRecord>());
            ulong volumeBytes = ClampBufferSize((ulong)Math.Max(1, snapshot.Volumes.Count) * (ulong)Unsafe.SizeOf<ChunkBlock>(), (ulong)Unsafe.SizeOf<ChunkBlock>());
            // The fixed 12-byte and 4-byte buffers go through the same clamp as the list buffers.
            ulong counterBytes = ClampBufferSize(12UL, 12UL);
            ulong flagBytes = ClampBufferSize(4UL, 4UL);
            ulong recordBytes = ClampBufferSize((ulong)Math.Max(0, overlay.a().Count) * (ulong)Unsafe.SizeOf<RecordEntry>(), (ulong)Unsafe.SizeOf<RecordEntry>());
            ulong descBytes = ClampBufferSize((ulong)Math.Max(0, overlay.B().Count) * (ulong)Unsafe.SizeOf<SceneDesc>(), (ulong)Unsafe.SizeOf<SceneDesc>());
            ulong chunkHeaderBytes = ClampBufferSize((ulong)Math.Max(0, overlay.b().Count) * (ulong)Unsafe.SizeOf<ChunkHeader>(), (ulong)Unsafe.SizeOf<ChunkHeader>());
            ulong chunkDescriptorBytes = ClampBufferSize((ulong)Math.Max(0, overlay.C().Count) * (ulong)Unsafe.SizeOf<ChunkDescriptor>(), (ulong)Unsafe.SizeOf<ChunkDescriptor>());
            ulong chunkTagBytes = ClampBufferSize((ulong)Math.Max(0, overlay.D().Count) * (ulong)Unsafe.SizeOf<ChunkTag>(), (ulong)Unsafe.SizeOf<ChunkTag>());
            ulong chunkRefBytes = ClampBufferSize((ulong)Math.Max(0, overlay.d().Count) * (ulong)Unsafe.SizeOf<ChunkRef>(), (ulong)Unsafe.SizeOf<ChunkRef>());
            ulong chunkTransformBytes = ClampBufferSize((ulong)Math.Max(0, overlay.E().Count) * (ulong)Unsafe.SizeOf<ChunkTransform>(), (ulong)Unsafe.SizeOf<ChunkTransform>());
            return new SumKey { Part01 = splatBytes, Part02 = headerBytes, Part03 = instanceBytes, Part04 = volumeBytes, Part05 = counterBytes, Part06 = flagBytes, Part07 = recordBytes, Part08 = descBytes, Part09 = chunkHeaderBytes, Part10 = chunkDescriptorBytes, Part11 = chunkTagBytes, Part12 = chunkRefBytes, Part13 = chunkTransformBytes };
        }
        /// <summary>
        /// Sizes the screen-dependent buffers using 16-pixel tiles, treating a zero width or height
        /// as 1. Two 4-byte-per-pixel buffers are multiplied by frameCount (at least 1), and the
        /// tile buffer takes 8 bytes per tile. Example: 1920×1080 gives 2,073,600 pixels and 120×68
        /// tiles (1080/16 = 67.5, rounded up), so 65,280 tile bytes; with 3 frames, each per-frame
        /// buffer is 24,883,200 bytes.
        /// </summary>
        internal static ExtendedKey ComputeTileLayout(uint width, uint height, uint frameCount)
        {
            ulong clampedWidth = Math.Max(1UL, (ulong)width), clampedHeight = Math.Max(1UL, (ulong)height);
            ulong pixelCount = clampedWidth * clampedHeight;
            uint tilesX = DivideRoundUp(Math.Max(1u, width), TileSize), tilesY = DivideRoundUp(Math.Max(1u, height), TileSize);
            ulong tileCount = (ulong)Math.Max(1u, tilesX) * Math.Max(1u, tilesY);
            ulong frames = Math.Max(1UL, (ulong)frameCount);
            return new ExtendedKey { Part01 = Math.Max(1u, width), Part02 = Math.Max(1u, height), Part03 = tilesX, Part04 = tilesY, Part05 = frames * pixelCount * 4UL, Part06 = frames * pixelCount * 4UL, Part07 = pixelCount * 4UL, Part08 = pixelCount * 4UL, Part09 = pixelCount * 4UL, Part10 = HistogramBins, Part11 = pixelCount * 8UL, Part12 = pixelCount * 4UL, Part13 = tileCount * 8UL, Part14 = pixelCount * 8UL, Part15 = pixelCount * 4UL };
        }
        /// <summary>
        /// Sizes every per-batch buffer for a given instance and splat count; FitsBudget,
        /// ShouldSplitForDepth and ClassifyOverflow each compare its Checksum() with the available
        /// bytes. Counts below 1 are treated as 1, so even an empty batch has a nonzero size. Most
        /// per-splat and per-capacity buffers are doubled, while the pair buffer and the histograms
        /// are single.
        /// </summary>
        internal static WideKey ComputeRowLayout(int instanceCount, int splatCount)
        {
            uint instances = (uint)Math.Max(1, instanceCount), splats = (uint)Math.Max(1, splatCount);
            // Two-level scan: 1,000,000 splats need 3,907 first-level blocks of 256 and 16
            // second-level blocks.
            uint firstBlocks = DivideRoundUp(splats, ScanBlockSize), secondBlocks = DivideRoundUp(Math.Max(1u, firstBlocks), ScanBlockSize);
            ulong keyBytes = Math.Max(1u, splats) * 4UL; var valueBytes = keyBytes;
            ulong firstHistogramBytes = Math.Max(1u, firstBlocks) * HistogramBins * 4UL, secondHistogramBytes = Math.Max(1u, secondBlocks) * HistogramBins * 4UL, uniformBytes = 1024;
            // Worked values: 1,000 splats give max(504,000, 32,000) = 504,000; 100,000 give
            // max(800,000, 3,200,000) = 3,200,000; 1,000,000 give max(8,000,000, 8,000,000) =
            // 8,000,000.
            uint sortCapacity = Math.Max(Math.Max(splats * MinSortCapacityFactor, MinSortCapacity), Math.Min(splats * MaxSortCapacityFactor, MaxSortCapacity));
            uint sortBlocks = DivideRoundUp(Math.Max(1u, sortCapacity), SortBlockSize), sortSecondBlocks = DivideRoundUp(Math.Max(1u, sortBlocks), SortBlockSize);
            // These four buffers are sized by sortCapacity rather than by splats, at 12, 4, 4 and
            // 8 bytes per entry.
            ulong pointBytes = Math.Max(Math.Max(Math.Max(1u, sortCapacity) * 12UL, 12UL), 4UL), depthKeyBytes = Math.Max(Math.Max(Math.Max(1u, sortCapacity) * 4UL, 4UL), 4UL), indexBytes = Math.Max(Math.Max(Math.Max(1u, sortCapacity) * 4UL, 4UL), 4UL), pairBytes = Math.Max(Math.Max(Math.Max(1u, sortCapacity) * 8UL, 8UL), 8UL);
            ulong sortHistogramBytes = Math.Max(1u, sortBlocks) * RadixDigits * 4UL, sortSecondHistogramBytes = Math.Max(1u, sortSecondBlocks) * RadixDigits * 4UL; ulong dispatchBytes = 64;
            ulong instanceBytes = ClampBufferSize(Math.Max(1u, instances) * (ulong)Unsafe.SizeOf<ChunkMeta>(), (ulong)Unsafe.SizeOf<ChunkMeta>());
            ulong splatHeaderBytes = Math.Max(1u, splats) * SplatHeaderStride;
            ulong projectedBytes = Math.Max(1u, splats) * ProjectedSplatStride, conicBytes = Math.Max(1u, splats) * ConicSplatStride;
            // Part31 holds sortCapacity itself, which is an entry count, not a byte size.
            return new WideKey { Part01 = instanceBytes * 2, Part02 = 16, Part03 = 16, Part04 = splatHeaderBytes * 2, Part05 = projectedBytes * 2, Part06 = conicBytes * 2, Part07 = pointBytes * 2, Part08 = pairBytes, Part09 = depthKeyBytes * 2, Part10 = indexBytes * 2, Part11 = 64, Part12 = 64, Part13 = 16, Part14 = 32, Part15 = sortHistogramBytes, Part16 = sortSecondHistogramBytes, Part17 = dispatchBytes, Part18 = 16, Part19 = 32, Part20 = 16, Part21 = 16, Part22 = 16, Part23 = 16, Part24 = 16, Part25 = keyBytes * 2, Part26 = valueBytes * 2, Part27 = firstHistogramBytes, Part28 = secondHistogramBytes, Part29 = uniformBytes, Part30 = 16, Part31 = sortCapacity };
        }
        /// <summary>
        /// Builds one slot per record with its splat count, camera depth span and LOD levels,
        /// repeating the checks of CountSourceSplats. The returned array is this instance's
        /// _slotBuffer, reused from call to call, so a later call overwrites its contents.
        /// </summary>
        private PacketSlot[] BuildPacketSlots(RenderFrame frame, in K frameInput, int maxBatchSplats, ulong availableBytes)
        {
            var records = frame.PacketList.Records.AsReadOnlySpan(); var entries = frame.Overlay.cmr().AsReadOnlySpan();
            var packets = frame.RuntimeSnapshot.Packets.AsReadOnlySpan(); var instances = frame.RuntimeSnapshot.Instances.AsReadOnlySpan();
            var cameraPosition = GetCameraPosition(in frameInput); var cameraForward = GetCameraForward(in frameInput);

            // A near-zero forward vector falls back to +Z. Otherwise the vector is normalized, so
            // the dot products give distances along the view direction.
            if (cameraForward.Length <= 1e-6f) cameraForward = KrillVector3.UnitZ;
            else cameraForward = cameraForward.Normalize();

            // The buffer grows to at least twice its old size, so slowly rising record counts
            // reallocate rarely; it never shrinks.
            if (_slotBuffer.Length < records.Length) _slotBuffer = new PacketSlot[Math.Max(records.Length, _slotBuffer.Length * 2)];
            PacketSlot[] slots = _slotBuffer; int maxSourceCount = 0;
            // Each packet's local bounds are transformed by its instance's LocalToWorld before the
            // depth range is taken, so depth reflects where that instance places the packet.
            for (int k = 0; k < records.Length; k++) { var record = records[k]; var entry = entries[k]; if (record.PacketIndex != entry.PacketIndex || record.InstanceIndex != entry.InstanceIndex) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kR()}{record.InstanceIndex}{StringTable.kr()}{entry.InstanceIndex}{StringTable.kS()}{record.PacketIndex}{StringTable.ks()}{entry.PacketIndex}{StringTable.GetString330()}"); if ((uint)record.PacketIndex >= (uint)packets.Length) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kT()}{record.PacketIndex}{StringTable.kt()}{packets.Length}{StringTable.GetString9()}"); if ((uint)record.InstanceIndex >= (uint)instances.Length) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kU()}{record.InstanceIndex}{StringTable.ku()}{instances.Length}{StringTable.GetString9()}"); var packet = packets[record.PacketIndex]; var instance = instances[record.InstanceIndex]; if (packet.SourceCount < 0) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kV()}{packet.SourceCount}{StringTable.GetString9()}"); var worldBounds = packet.LocalBounds.Transform(in instance.LocalToWorld); ComputeDepthRange(in worldBounds, in cameraPosition, in cameraForward, out float minDepth, out float maxDepth); maxSourceCount = Math.Max(maxSourceCount, packet.SourceCount); slots[k] = new PacketSlot { Index = k, PacketEntry = entry, MinDepth = minDepth, MaxDepth = maxDepth, SourceCount = packet.SourceCount }; }
            // The per-slot limit checks run only when the largest packet already breaks a limit,
            // which spares a ComputeRowLayout per slot in the usual case.
            bool checkLimits = maxSourceCount > maxBatchSplats || ComputeRowLayout(1, maxSourceCount).Checksum() > availableBytes;
            // LodLevel comes from the near depth and MaxLodLevel from the far depth; because
            // PacketSlot is a struct, each slot is copied, updated and written back.
            float depthUnit = MinDepthDistance; for (int k = 0; k < records.Length; k++) { var slot = slots[k]; slot.LodLevel = ComputeLodLevel(slot.MinDepth, depthUnit); slot.MaxLodLevel = ComputeLodLevel(slot.MaxDepth, depthUnit); if (checkLimits) { WideKey rowLayout = ComputeRowLayout(1, slot.SourceCount); if (slot.SourceCount > maxBatchSplats) throw new InvalidOperationException($"{StringTable.kO()}{slot.Index}{StringTable.kv()}{slot.SourceCount}{StringTable.kW()}{maxBatchSplats}{StringTable.GetString330()}"); if (rowLayout.Checksum() > availableBytes) throw new InvalidOperationException($"{StringTable.kO()}{slot.Index}{StringTable.kw()}{rowLayout.Checksum()}{StringTable.kW()}{availableBytes}{StringTable.GetString330()}"); } slots[k] = slot; }
            return slots;
        }

        /// <summary>
        /// Validates each record against its overlay entry and the runtime packet and instance
        /// lists, then returns the summed splat count. It throws InvalidOperationException on the
        /// first bad record, and BuildPlan turns the message into a failed plan.
        /// </summary>
        private static int CountSourceSplats(RenderFrame frame, int maxBatchSplats, ulong availableBytes)
        {
            var records = frame.PacketList.Records.AsReadOnlySpan(); var entries = frame.Overlay.cmr().AsReadOnlySpan();
            var packets = frame.RuntimeSnapshot.Packets.AsReadOnlySpan(); var instances = frame.RuntimeSnapshot.Instances.AsReadOnlySpan();
            int totalSourceCount = 0, maxSourceCount = 0;
            for (int k = 0; k < records.Length; k++) { var record = records[k]; var entry = entries[k]; if (record.PacketIndex != entry.PacketIndex || record.InstanceIndex != entry.InstanceIndex) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kR()}{record.InstanceIndex}{StringTable.kr()}{entry.InstanceIndex}{StringTable.kS()}{record.PacketIndex}{StringTable.ks()}{entry.PacketIndex}{StringTable.GetString330()}"); if ((uint)record.PacketIndex >= (uint)packets.Length) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kT()}{record.PacketIndex}{StringTable.kt()}{packets.Length}{StringTable.GetString9()}"); if ((uint)record.InstanceIndex >= (uint)instances.Length) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kU()}{record.InstanceIndex}{StringTable.ku()}{instances.Length}{StringTable.GetString9()}"); var sourceCount = packets[record.PacketIndex].SourceCount; if (sourceCount < 0) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kV()}{sourceCount}{StringTable.GetString9()}"); totalSourceCount += sourceCount; maxSourceCount = Math.Max(maxSourceCount, sourceCount); }
            // The second loop names the offending record, and it runs only when the largest packet
            // breaks the splat cap or its one-instance layout exceeds the available bytes.
            if (maxSourceCount > maxBatchSplats || ComputeRowLayout(1, maxSourceCount).Checksum() > availableBytes) for (int k = 0; k < records.Length; k++) { int sourceCount = packets[records[k].PacketIndex].SourceCount; WideKey rowLayout = ComputeRowLayout(1, sourceCount); if (sourceCount > maxBatchSplats) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kv()}{sourceCount}{StringTable.kW()}{maxBatchSplats}{StringTable.GetString330()}"); if (rowLayout.Checksum() > availableBytes) throw new InvalidOperationException($"{StringTable.kO()}{k}{StringTable.kw()}{rowLayout.Checksum()}{StringTable.kW()}{availableBytes}{StringTable.GetString330()}"); }
            return totalSourceCount;
        }
        /// <summary>
        /// Builds the plan for when all records fit together: one batch from offset 0 that spans
        /// every instance, with both depths at the 0.1 floor, LOD 0 and break reason Off, since no
        /// depths were computed. The order array stays empty, and the plan's largest-batch figures
        /// equal this batch's.
        /// </summary>
        private static q BuildSingleBatchPlan(int instanceCount, int sourceCount, ulong gpuBudgetBytes, ulong stagingBytes, ulong availableBytes, int maxBatchSplats, SumKey sceneBytes, ExtendedKey tileBytes)
        {
            WideKey rowLayout = ComputeRowLayout(instanceCount, sourceCount);
            var plan = new q();
            plan.a = gpuBudgetBytes; plan.B = stagingBytes; plan.f_ = availableBytes; plan.C = instanceCount; plan.c = maxBatchSplats; plan.D = sceneBytes; plan.d = tileBytes;
            plan.E = Array.Empty<ChunkMeta>();
            plan.A(true);
            plan.e = new[] { new Q { A = 0, a = 0, B = instanceCount, b = sourceCount, C = rowLayout.Checksum(), c = MinDepthDistance, D = MinDepthDistance, d = 0, E = 0, e = ShadowMode.Off } };
            plan.g_ = rowLayout.Checksum(); plan.f = sourceCount;
            plan.b(sourceCount);
            plan.G = 0; plan.g = 0; plan.h_ = 0;
            return plan;
        }
        /// <summary>
        /// Keeps the budget figures, reservations and record count but has no order and no batches;
        /// unlike the empty-frame plan, it sets the message.
        /// </summary>
        private static q BuildFailedPlan(string message, ulong gpuBudgetBytes, ulong stagingBytes, ulong availableBytes, int maxBatchSplats, SumKey sceneBytes, ExtendedKey tileBytes, int slotCount)
        {
            return new q { e_ = message, a = gpuBudgetBytes, B = stagingBytes, f_ = availableBytes, C = slotCount, c = maxBatchSplats, D = sceneBytes, d = tileBytes, E = Array.Empty<ChunkMeta>(), e = Array.Empty<Q>(), g_ = 0UL, f = 0, G = 0, g = 0, h_ = 0 };
        }
        /// <summary>
        /// Projects all eight corners of the box onto the view direction and keeps the smallest and
        /// largest values. Corners behind the camera clamp to 0.1, so a box wholly behind gets the
        /// range 0.1 to 0.1, and the max is never below the min.
        /// </summary>
        private static void ComputeDepthRange(in KrillAabb worldBounds, in KrillVector3 cameraPosition, in KrillVector3 cameraForward, out float minDistance, out float maxDistance) { minDistance = float.MaxValue; maxDistance = float.MinValue; float x0 = worldBounds.Min.X, y0 = worldBounds.Min.Y, z0 = worldBounds.Min.Z, x1 = worldBounds.Max.X, y1 = worldBounds.Max.Y, z1 = worldBounds.Max.Z; AccumulateCornerDepth(x0, y0, z0, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); AccumulateCornerDepth(x1, y0, z0, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); AccumulateCornerDepth(x0, y1, z0, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); AccumulateCornerDepth(x1, y1, z0, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); AccumulateCornerDepth(x0, y0, z1, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); AccumulateCornerDepth(x1, y0, z1, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); AccumulateCornerDepth(x0, y1, z1, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); AccumulateCornerDepth(x1, y1, z1, in cameraPosition, in cameraForward, ref minDistance, ref maxDistance); minDistance = Math.Max(0.1f, minDistance); maxDistance = Math.Max(minDistance, maxDistance); }

        /// <summary>
        /// Depth is distance along the view axis, not straight-line distance. From the origin
        /// looking +Z, corner (0,0,5) gives 5; looking −Z it gives −5, which clamps to 0.1.
        /// </summary>
        private static void AccumulateCornerDepth(float x, float y, float z, in KrillVector3 cameraPosition, in KrillVector3 cameraForward, ref float minDistance, ref float maxDistance) { var delta = new KrillVector3(x - cameraPosition.X, y - cameraPosition.Y, z - cameraPosition.Z); float distance = Math.Max(0.1f, KrillVector3.Dot(in delta, in cameraForward)); minDistance = Math.Min(minDistance, distance); maxDistance = Math.Max(maxDistance, distance); }
        /// <summary>
        /// The splat cap is checked first, which skips the layout computation when the cap already
        /// fails.
        /// </summary>
        private static bool FitsBudget(int instanceCount, int sourceCount, ulong availableBytes, int maxBatchSplats)
        {
            if (sourceCount > maxBatchSplats) return false;
            return ComputeRowLayout(instanceCount, sourceCount).Checksum() <= availableBytes;
        }
        /// <summary>
        /// Example: with 1,000,000,000 bytes available, a 750,000,000-byte batch passes the 70%
        /// test; with a batch max depth of 10, a group starting at 10.6 splits (10.6 &gt; 10.5)
        /// while one starting at 10.4 joins. The 70% threshold is computed in float and then
        /// truncated to ulong.
        /// </summary>
        private static bool ShouldSplitForDepth(int instanceCount, int sourceCount, float batchMaxDepth, float groupMinDepth, ulong availableBytes)
        {
            if (instanceCount <= 0 || availableBytes == 0) return false;
            if (ComputeRowLayout(instanceCount, sourceCount).Checksum() < (ulong)(availableBytes * DepthSplitFillRatio)) return false;
            return groupMinDepth > batchMaxDepth * DepthSplitSpread;
        }
        /// <summary>
        /// The splat cap takes precedence: High when splats exceed it, Low when only bytes do. Off
        /// means the layout fits, and BuildPlan counts it as neither break.
        /// </summary>
        private static ShadowMode ClassifyOverflow(int instanceCount, int sourceCount, ulong availableBytes, int maxBatchSplats)
        {
            if (sourceCount > maxBatchSplats) return ShadowMode.High;
            if (ComputeRowLayout(instanceCount, sourceCount).Checksum() <= availableBytes) return ShadowMode.Off;
            return ShadowMode.Low;
        }
        /// <summary>
        /// Each doubling of depth adds six levels: depth 0.1 or less gives 0, 0.2 gives 6, 1 gives
        /// floor(3.32 × 6) = 19, and 10 gives floor(6.64 × 6) = 39.
        /// </summary>
        private static int ComputeLodLevel(float depth, float depthUnit) => (int)MathF.Floor(MathF.Log2(MathF.Max(depth / depthUnit, 1.0f)) * LodLevelsPerOctave);
        /// <summary>
        /// The result is never below the given minimum and never below 4 bytes.
        /// </summary>
        private static ulong ClampBufferSize(ulong size, ulong minimum) => Math.Max(Math.Max(size, minimum), 4);
        /// <summary>
        /// Ceiling division, so 1080 / 16 gives 68; a zero divisor returns the value unchanged.
        /// </summary>
        private static uint DivideRoundUp(uint value, uint divisor) => divisor == 0 ? value : (value + divisor - 1) / divisor;
        /// <summary>
        /// Reads three floats starting at field A of bvu, which depends on the next two floats
        /// directly following it in memory; GetCameraForward does the same with bvv.
        /// </summary>
        private static KrillVector3 GetCameraPosition(in K frameInput) { ref float p = ref Unsafe.AsRef(in frameInput.bvu.A); return new KrillVector3(p, Unsafe.Add(ref p, 1), Unsafe.Add(ref p, 2)); }
        private static KrillVector3 GetCameraForward(in K frameInput) { ref float f = ref Unsafe.AsRef(in frameInput.bvv.A); return new KrillVector3(f, Unsafe.Add(ref f, 1), Unsafe.Add(ref f, 2)); }

        /// <summary>
        /// Grown by BuildPacketSlots and reused across calls; it still holds the sorted slots from
        /// the last plan that needed them.
        /// </summary>
        private PacketSlot[] _slotBuffer = Array.Empty<PacketSlot>();
        /// <summary>
        /// Index is the record's position in the frame and serves as the sort tiebreak; both depths
        /// are along the view axis and are at least 0.1.
        /// </summary>
        internal struct PacketSlot { public int Index; public ChunkMeta PacketEntry; public int SourceCount; public float MinDepth, MaxDepth; public int LodLevel, MaxLodLevel; }
        /// <summary>
        /// Orders slots by LodLevel, then by record index; the index tiebreak makes the order
        /// deterministic, which Array.Sort, being unstable, would not give on its own.
        /// </summary>
        private sealed class SortKeyComparer : IComparer<PacketSlot> { private static readonly SortKeyComparer SharedInstance = new SortKeyComparer(); public static SortKeyComparer Instance => SharedInstance; public int Compare(PacketSlot x, PacketSlot y) { int d = x.LodLevel.CompareTo(y.LodLevel); return d != 0 ? d : x.Index.CompareTo(y.Index); } }
    }
}
