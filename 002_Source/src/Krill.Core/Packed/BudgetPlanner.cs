/*
 * Splits a scene's hierarchy records into ordered groups so that each group's working memory, as
 * estimated by MeasureLevel, fits what is left of a byte budget. BuildPlan first subtracts fixed
 * scene memory (MeasureScene), screen-grid memory (MeasureGrid) and a reserved amount from the
 * budget, then validates every record against its vertex, packet and instance. If the whole scene
 * fits in one group it returns at once. Otherwise CollectCullItems gives each record a
 * camera-depth range and a logarithmic depth level, the items are sorted by level, and a greedy
 * loop packs whole levels, or single items, into groups. The CullItem array is kept in an instance
 * field and reused by later calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using App.Resources;
using Krill.Domain;
using Krill.Rendering;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;
using Licensing;

namespace Krill.Packed;

/// <summary>
/// Holds only the reusable CullItem buffer as state, so a plan's ordered slots and groups are
/// rebuilt from scratch on every BuildPlan call.
/// </summary>
internal sealed class BudgetPlanner
{
    /// <summary>
    /// Default total budget for BuildPlan: 6 GiB (6 × 1024³ bytes).
    /// </summary>
    internal const ulong MaxSceneBytes = 6442450944UL;
    /// <summary>
    /// Default amount held back from the budget before any group is sized: 512 MiB.
    /// </summary>
    internal const ulong MaxSourceBytes = 536870912UL;
    /// <summary>
    /// Default cap that FitsBudget and Classify compare a group's summed source count against.
    /// </summary>
    internal const int MaxPacketCount = 11_000_000;
    private const float MinimumPackedArrayUseRatio = 0.1f;
    /// <summary>
    /// Depth levels per doubling of depth in DepthLevel, so one level spans a depth ratio of
    /// 2^(1/6), about 1.12.
    /// </summary>
    private const int CostRangesPerOctave = 6;
    private const int SplatSourceByteCapacity = 16;
    private const uint ClusterRecordByteCapacity = 8;
    /// <summary>
    /// Lower bound on MeasureLevel's work-item capacity, applied even to a level with one source.
    /// </summary>
    private const uint MinClusterWorkgroupCount = 504_000u;
    /// <summary>
    /// Work items per source in the upper term of MeasureLevel's capacity formula.
    /// </summary>
    private const uint WorkUnitsPerWorkgroup = 32u;
    /// <summary>
    /// Ceiling on the per-source term of the work-item capacity; the 8-per-source and minimum terms
    /// are not capped by it.
    /// </summary>
    private const uint MaxClusterWorkgroupCount = 8_000_000u;
    private const uint DetailThreadStrideX = 256u;
    private const uint CandidateWorkgroupLimitPerAxis = 256u;
    /// <summary>
    /// Screen tile edge in pixels, used by MeasureGrid to count tile columns and rows.
    /// </summary>
    private const uint TileSize = 16u;
    private const ulong ClusterWorkItemByteCapacity = 80;
    private const ulong PruneCandidateByteCapacity = 16;
    private const ulong KeyCandidateByteCapacity = 16;
    private const ulong CullParameterByteCapacity = 48;
    private const ulong CountingParameterByteCapacity = 48;
    private const ulong ViewportParameterByteCapacity = 12;
    private const ulong KeyParameterByteCapacity = 8;
    private const ulong KeyRecordByteCapacity = 32;
    private const ulong SortParameterByteCapacity = 8;
    private const ulong SortRecordByteCapacity = 32;
    private const ulong AssemblyParameterByteCapacity = 16;
    private const ulong DetailParameterByteCapacity = 16;
    private const ulong FilterParameterByteCapacity = 16;
    private const ulong FilterRecordByteCapacity = 32;
    /// <summary>
    /// Block size for MeasureLevel's scan and reduction buffers; MeasureGrid also uses it as the
    /// grid's constant byte size.
    /// </summary>
    private const ulong ThreadsPerGroup = 256;
    /// <summary>
    /// Bytes counted per splat in MeasureScene.
    /// </summary>
    private const ulong SplatRecordByteCapacity = 20;
    private const ulong ResolveParameterByteCapacity = 12;
    private const float DefaultMinimumPlanningDepth = 0.7f;
    private const float SinglePacketGrowthHeadroom = 1.05f;

    /// <summary>
    /// Reused across calls and grown to at least double its old length when too small.
    /// CollectCullItems returns this same array, so it can be longer than the record count and its
    /// contents are overwritten by the next call.
    /// </summary>
    private CullItem[] cullItemBuffer = Array.Empty<CullItem>();

    /// <summary>
    /// Produces a ChunkPlan; every failure path returns a plan whose StopReason holds the message
    /// and whose group list is empty, with the sizes measured so far still filled in.
    /// </summary>
    public ChunkPlan BuildPlan(
        SceneSource scene,
        in NativeSceneSnapshot nativeSceneSnapshot,
        in FrameParams frameInput,
        uint layerCount = 3,
        ulong memoryBudgetBytes = MaxSceneBytes,
        ulong reservedBytes = MaxSourceBytes,
        int maximumPacketCount = MaxPacketCount)
    {
        ArgumentNullException.ThrowIfNull(scene, StringTable.CachedString483());

        // Scene and grid memory are measured before any validation so that failed plans can still
        // report them.
        var sceneMemory = MeasureScene(scene, in nativeSceneSnapshot);
        var gridMemory = MeasureGrid(frameInput.Width, frameInput.Height, layerCount);
        // Example with the defaults: a 6 GiB budget, 100 MiB of scene memory, 200 MiB of grid
        // memory and 512 MiB reserved leaves 6144 − 100 − 200 − 512 = 5332 MiB for packet groups.
        var reservedFootprint = ByteMath.Add(ByteMath.Add(sceneMemory.TotalBytes(), gridMemory.TotalBytes()), reservedBytes);
        // The comparison keeps the unsigned subtraction from wrapping; a reserved footprint at or
        // above the budget gives zero, which is rejected below.
        var packetByteBudget = memoryBudgetBytes > reservedFootprint
            ? memoryBudgetBytes - reservedFootprint
            : 0UL;

        var records = scene.Hlod.Records.AsReadOnlySpan();
        var vertices = scene.Buffers.Vertices().AsReadOnlySpan();
        // Records and vertices are paired by index everywhere below, so a length mismatch is a
        // failure before any indexing.
        if (records.Length != vertices.Length)
        {
            return CreateFailedPlan(
                $"{StringTable.CachedString484()}{records.Length}{StringTable.CachedString485()}{vertices.Length}{StringTable.CachedString45()}",
                memoryBudgetBytes,
                reservedBytes,
                packetByteBudget,
                maximumPacketCount,
                sceneMemory,
                gridMemory,
                records.Length);
        }

        if (packetByteBudget == 0)
        {
            return CreateFailedPlan(
                $"{StringTable.CachedString486()}{memoryBudgetBytes}{StringTable.CachedString487()}{sceneMemory.TotalBytes()}{StringTable.CachedString488()}{gridMemory.TotalBytes()}{StringTable.CachedString489()}{reservedBytes}{StringTable.CachedString45()}",
                memoryBudgetBytes,
                reservedBytes,
                packetByteBudget,
                maximumPacketCount,
                sceneMemory,
                gridMemory,
                records.Length);
        }

        // No records gives an empty plan with no StopReason, and no single-group flag is set.
        if (records.Length == 0)
        {
            return new ChunkPlan
            {
                MemoryBudgetBytes = memoryBudgetBytes,
                ReservedBytes = reservedBytes,
                PacketByteBudget = packetByteBudget,
                CandidateCount = 0,
                MaximumPacketCount = maximumPacketCount,
                SceneMemory = sceneMemory,
                GridMemory = gridMemory,
                OrderedSlots = Array.Empty<VertexCoords>(),
                Groups = Array.Empty<ChunkPlanEntry>(),
                LargestGroupBytes = 0,
                LargestGroupSourceCount = 0,
                SharedGroupCount = 0,
                DepthGroupCount = 0,
                RetiredGroupCount = 0,
            };
        }

        var candidateCount = records.Length;
        int totalSourceCount;
        try
        {
            // Validates every record and sums source counts; its InvalidOperationExceptions are
            // caught and turned into failed plans rather than escaping.
            totalSourceCount = CountSources(scene, maximumPacketCount, packetByteBudget);
        }
        catch (InvalidOperationException exception)
        {
            return CreateFailedPlan(
                exception.Message,
                memoryBudgetBytes,
                reservedBytes,
                packetByteBudget,
                maximumPacketCount,
                sceneMemory,
                gridMemory,
                records.Length);
        }

        // When all records fit as one group, no camera depths are computed and no sort is done.
        if (FitsBudget(candidateCount, totalSourceCount, packetByteBudget, maximumPacketCount))
        {
            return CreateSingleGroupPlan(
                candidateCount,
                totalSourceCount,
                memoryBudgetBytes,
                reservedBytes,
                packetByteBudget,
                maximumPacketCount,
                sceneMemory,
                gridMemory);
        }

        // Reaching this point means the scene as a whole does not fit, so records are ordered by
        // depth level and packed into several groups.
        var items = CollectCullItems(scene, in frameInput, maximumPacketCount, packetByteBudget);
        // Sorts only the first candidateCount entries because the reused buffer can be longer than
        // the record list.
        Array.Sort(items, 0, candidateCount, CullItemComparer.Default);
        // OrderedSlots maps group positions back to vertex slots: a group covers
        // OrderedSlots[FirstSlot .. FirstSlot + PacketCount).
        var orderedSlots = new VertexCoords[candidateCount];
        for (var index = 0; index < candidateCount; index++)
        {
            orderedSlots[index] = items[index].Slot;
        }

        var groups = new List<ChunkPlanEntry>();
        var sharedGroupCount = 0;
        var depthGroupCount = 0;
        var retiredGroupCount = 0;
        ulong largestGroupBytes = 0;
        var largestGroupSourceCount = 0;
        var position = 0;
        // Each pass of this outer loop builds one group starting at position and must advance
        // position past at least one item.
        while (position < candidateCount)
        {
            var groupStart = position;
            var groupPacketCount = 0;
            var groupSourceCount = 0;
            // Near starts at MaxValue and far at 0.1, the smallest depth ProjectWorldBoundsDepth
            // can produce, so the first Min and Max both take the first item's values.
            var groupNearDepth = float.MaxValue;
            var groupFarDepth = 0.1f;
            var firstLevel = items[position].NearLevel;
            var lastLevel = firstLevel;
            var groupKind = SurfaceKind.None;
            // Each pass tries to add the next whole depth level; the loop only continues after a
            // level is added in full, and every other path ends the group.
            while (position < candidateCount)
            {
                var levelStart = position;
                var level = items[levelStart].NearLevel;
                var levelEnd = levelStart + 1;
                var levelSourceCount = items[levelStart].SourceCount;
                var levelNearDepth = items[levelStart].NearDepth;
                var levelFarDepth = items[levelStart].FarDepth;
                // After sorting, items with equal NearLevel are contiguous, so this scan finds the
                // level's end and sums its sources and depth span.
                for (; levelEnd < candidateCount && items[levelEnd].NearLevel == level; levelEnd++)
                {
                    levelSourceCount += items[levelEnd].SourceCount;
                    levelNearDepth = MathF.Min(levelNearDepth, items[levelEnd].NearDepth);
                    levelFarDepth = MathF.Max(levelFarDepth, items[levelEnd].FarDepth);
                }

                // A non-empty group is closed early, and counted as retired, when it is already
                // well filled and the next level starts clearly farther away; see ShouldSplit.
                if (groupPacketCount > 0
                    && ShouldSplit(groupPacketCount, groupSourceCount, groupFarDepth, levelNearDepth, packetByteBudget))
                {
                    groupKind = SurfaceKind.RetiredShared;
                    retiredGroupCount++;
                    break;
                }

                var nextPacketCount = groupPacketCount + (levelEnd - levelStart);
                var nextSourceCount = groupSourceCount + levelSourceCount;
                // The whole level is accepted only if the combined packet and source counts still
                // fit; a level is never split across groups in this branch.
                if (FitsBudget(nextPacketCount, nextSourceCount, packetByteBudget, maximumPacketCount))
                {
                    groupPacketCount = nextPacketCount;
                    groupSourceCount = nextSourceCount;
                    groupNearDepth = MathF.Min(groupNearDepth, levelNearDepth);
                    groupFarDepth = MathF.Max(groupFarDepth, levelFarDepth);
                    lastLevel = level;
                    position = levelEnd;
                    continue;
                }

                // The group already holds items and the next level would overflow it, so the group
                // closes and the level starts the next group.
                if (groupPacketCount > 0)
                {
                    // Classify is given the totals that failed FitsBudget, so it returns Depth
                    // when the source cap was exceeded and Shared when only bytes were, never
                    // None.
                    groupKind = Classify(nextPacketCount, nextSourceCount, packetByteBudget, maximumPacketCount);
                    if (groupKind == SurfaceKind.Shared)
                    {
                        sharedGroupCount++;
                    }
                    else if (groupKind == SurfaceKind.Depth)
                    {
                        depthGroupCount++;
                    }

                    break;
                }

                // The group is empty and even the first level does not fit on its own, so the
                // level is split item by item in sort order.
                for (; position < levelEnd; position++)
                {
                    var item = items[position];
                    var itemPacketCount = groupPacketCount + 1;
                    var itemSourceCount = groupSourceCount + item.SourceCount;
                    if (!FitsBudget(itemPacketCount, itemSourceCount, packetByteBudget, maximumPacketCount))
                    {
                        // A single item that fits nowhere makes the whole plan fail, naming that
                        // item's record index, source count, bytes, budget and source cap.
                        if (groupPacketCount == 0)
                        {
                            return CreateFailedPlan(
                                $"{StringTable.CachedString490()}{item.Index}{StringTable.CachedString491()}{item.SourceCount}{StringTable.CachedString492()}{MeasureLevel(1, item.SourceCount).TotalBytes()}{StringTable.CachedString493()}{packetByteBudget}{StringTable.CachedString494()}{maximumPacketCount}{StringTable.CachedString49()}",
                                memoryBudgetBytes,
                                reservedBytes,
                                packetByteBudget,
                                maximumPacketCount,
                                sceneMemory,
                                gridMemory,
                                records.Length);
                        }

                        // The item that overflowed stays at position and becomes the first item of
                        // the next group.
                        groupKind = Classify(itemPacketCount, itemSourceCount, packetByteBudget, maximumPacketCount);
                        if (groupKind == SurfaceKind.Shared)
                        {
                            sharedGroupCount++;
                        }
                        else if (groupKind == SurfaceKind.Depth)
                        {
                            depthGroupCount++;
                        }

                        break;
                    }

                    groupPacketCount = itemPacketCount;
                    groupSourceCount = itemSourceCount;
                    groupNearDepth = MathF.Min(groupNearDepth, item.NearDepth);
                    groupFarDepth = MathF.Max(groupFarDepth, item.FarDepth);
                    lastLevel = item.NearLevel;
                }

                // The group closes after the item loop whether it consumed the whole level or
                // stopped partway, so a split level never shares a group with the following level.
                break;
            }

            // An empty group here would leave position unchanged and loop forever, so it is
            // reported as a failure instead.
            if (groupPacketCount <= 0)
            {
                return CreateFailedPlan(
                    $"{StringTable.CachedString495()}{groupStart}{StringTable.CachedString45()}",
                    memoryBudgetBytes,
                    reservedBytes,
                    packetByteBudget,
                    maximumPacketCount,
                    sceneMemory,
                    gridMemory,
                    records.Length);
            }

            // Group bytes are measured from the final counts, matching the value FitsBudget
            // accepted for this group.
            var groupMemory = MeasureLevel(groupPacketCount, groupSourceCount);
            largestGroupBytes = Math.Max(largestGroupBytes, groupMemory.TotalBytes());
            largestGroupSourceCount = Math.Max(largestGroupSourceCount, groupSourceCount);
            groups.Add(new ChunkPlanEntry
            {
                GroupIndex = groups.Count,
                FirstSlot = groupStart,
                PacketCount = groupPacketCount,
                SourceCount = groupSourceCount,
                Bytes = groupMemory.TotalBytes(),
                NearDepth = groupNearDepth,
                FarDepth = groupFarDepth,
                FirstLevel = firstLevel,
                LastLevel = lastLevel,
                Kind = groupKind,
            });
        }

        // CandidateCount is the full record count; group entries index into OrderedSlots, not into
        // the original record order.
        var plan = new ChunkPlan
        {
            MemoryBudgetBytes = memoryBudgetBytes,
            ReservedBytes = reservedBytes,
            PacketByteBudget = packetByteBudget,
            CandidateCount = records.Length,
            MaximumPacketCount = maximumPacketCount,
            SceneMemory = sceneMemory,
            GridMemory = gridMemory,
            OrderedSlots = orderedSlots,
            Groups = groups.ToArray(),
            LargestGroupBytes = largestGroupBytes,
            LargestGroupSourceCount = largestGroupSourceCount,
        };
        plan.SetTotalSourceCount(totalSourceCount);
        plan.SharedGroupCount = sharedGroupCount;
        plan.DepthGroupCount = depthGroupCount;
        plan.RetiredGroupCount = retiredGroupCount;
        return plan;
    }

    /// <summary>
    /// Estimates memory for the scene's fixed tables: splats, instances, volumes and the per-type
    /// buffers. Each entry is count × struct size, floored by MinimumBufferBytes.
    /// </summary>
    internal static SceneMemory MeasureScene(
        SceneSource scene,
        in NativeSceneSnapshot nativeSceneSnapshot)
    {
        ArgumentNullException.ThrowIfNull(scene, StringTable.CachedString483());

        var buffers = scene.Buffers;
        KrillRuntimeSnapshot runtime = scene.Runtime;
        // At least one splat is counted, so an empty snapshot still yields 20 bytes.
        var splatSourceBytes = (ulong)Math.Max(1, nativeSceneSnapshot.SplatCount) * SplatRecordByteCapacity;
        ulong clusterTableBytes = 80;
        // Instances and volumes are floored at one element before multiplying; the other tables
        // reach the same one-element floor through MinimumBufferBytes.
        var instanceBytes = MinimumBufferBytes(
            (ulong)Math.Max(1, runtime.Instances.Count) * (ulong)Unsafe.SizeOf<ChunkBlock>(),
            (ulong)Unsafe.SizeOf<ChunkBlock>());
        var volumeBytes = MinimumBufferBytes(
            (ulong)Math.Max(1, runtime.Volumes.Count) * (ulong)Unsafe.SizeOf<MaterialBlock>(),
            (ulong)Unsafe.SizeOf<MaterialBlock>());
        var parameterBytes = MinimumBufferBytes(12, 12);
        var counterBytes = MinimumBufferBytes(4, 4);
        // Example: zero headers gives 0 bytes, which MinimumBufferBytes raises to one HeaderBlock,
        // or to 4 bytes if that struct is smaller.
        var headerBytes = MinimumBufferBytes((ulong)Math.Max(0, buffers.Headers().Count) * (ulong)Unsafe.SizeOf<HeaderBlock>(), (ulong)Unsafe.SizeOf<HeaderBlock>());
        var textureBytes = MinimumBufferBytes((ulong)Math.Max(0, buffers.Textures().Count) * (ulong)Unsafe.SizeOf<TextureBlock>(), (ulong)Unsafe.SizeOf<TextureBlock>());
        var frameBytes = MinimumBufferBytes((ulong)Math.Max(0, buffers.Frames().Count) * (ulong)Unsafe.SizeOf<FrameBlock>(), (ulong)Unsafe.SizeOf<FrameBlock>());
        var meshBytes = MinimumBufferBytes((ulong)Math.Max(0, buffers.Meshes().Count) * (ulong)Unsafe.SizeOf<MeshBlock>(), (ulong)Unsafe.SizeOf<MeshBlock>());
        var tileBytes = MinimumBufferBytes((ulong)Math.Max(0, buffers.Tiles().Count) * (ulong)Unsafe.SizeOf<TileBlock>(), (ulong)Unsafe.SizeOf<TileBlock>());
        var slotBytes = MinimumBufferBytes((ulong)Math.Max(0, buffers.Slots().Count) * (ulong)Unsafe.SizeOf<SlotBlock>(), (ulong)Unsafe.SizeOf<SlotBlock>());
        var particleBytes = MinimumBufferBytes((ulong)Math.Max(0, buffers.Particles().Count) * (ulong)Unsafe.SizeOf<ParticleBlock>(), (ulong)Unsafe.SizeOf<ParticleBlock>());

        return new SceneMemory
        {
            SplatBytes = splatSourceBytes,
            ClusterTableBytes = clusterTableBytes,
            InstanceBytes = instanceBytes,
            VolumeBytes = volumeBytes,
            ParameterBytes = parameterBytes,
            CounterBytes = counterBytes,
            HeaderBytes = headerBytes,
            TextureBytes = textureBytes,
            FrameBytes = frameBytes,
            MeshBytes = meshBytes,
            TileBytes = tileBytes,
            SlotBytes = slotBytes,
            ParticleBytes = particleBytes,
        };
    }

    /// <summary>
    /// Estimates per-pixel and per-tile buffer sizes for the output resolution. Zero width, height
    /// or layers are treated as 1 so no size comes out as zero.
    /// </summary>
    internal static GridMemory MeasureGrid(uint width, uint height, uint layers)
    {
        var safeWidth = Math.Max(1UL, (ulong)width);
        var safeHeight = Math.Max(1UL, (ulong)height);
        var pixelCount = safeWidth * safeHeight;
        // Tiles round up, so partial edge tiles count in full. Example: 1920×1080 gives 120
        // columns and 68 rows (67.5 rounded up), 8160 tiles, TileBytes 65280.
        var tileColumns = DivideRoundingUp(Math.Max(1u, width), TileSize);
        var tileRows = DivideRoundingUp(Math.Max(1u, height), TileSize);
        var tileCount = (ulong)Math.Max(1u, tileColumns) * (ulong)Math.Max(1u, tileRows);
        var layerCount = Math.Max(1UL, (ulong)layers);
        // Example at 1920×1080 with 3 layers: 2073600 pixels, so ColorBytes = 3 × 2073600 × 4 =
        // 24883200, while DepthBytes = 8294400.
        return new GridMemory
        {
            Width = Math.Max(1u, width),
            Height = Math.Max(1u, height),
            TileColumns = tileColumns,
            TileRows = tileRows,
            ColorBytes = layerCount * pixelCount * 4,
            AccumulationBytes = layerCount * pixelCount * 4,
            DepthBytes = pixelCount * 4,
            NormalBytes = pixelCount * 4,
            MaskBytes = pixelCount * 4,
            ConstantBytes = ThreadsPerGroup,
            MotionBytes = pixelCount * 8,
            CoverageBytes = pixelCount * 4,
            TileBytes = tileCount * 8,
            HistoryBytes = pixelCount * 8,
            StencilBytes = pixelCount * 4,
        };
    }

    /// <summary>
    /// The cost model used by every budget decision here: estimates buffer bytes for a group with
    /// the given packet and source counts. Both counts are floored at 1, so an empty group still
    /// has a nonzero size.
    /// </summary>
    internal static LevelMemory MeasureLevel(int packetCount, int sourceCount)
    {
        var packets = (uint)Math.Max(1, packetCount);
        var sources = (uint)Math.Max(1, sourceCount);
        // Sources are grouped in blocks of 256, and those blocks again in blocks of 256, for two
        // scan levels. Example: 1000 sources give 4 groups and 1 block.
        var sourceGroups = DivideRoundingUp(sources, 256u);
        var sourceGroupBlocks = DivideRoundingUp(Math.Max(1u, sourceGroups), 256u);
        var prefixBytes = Math.Max(1u, sources) * 4UL;
        var indexBytes = prefixBytes;
        var scanBytes = Math.Max(1u, sourceGroups) * ThreadsPerGroup * 4UL;
        var scanReductionBytes = Math.Max(1u, sourceGroupBlocks) * ThreadsPerGroup * 4UL;
        ulong dispatchBytes = 1024;
        // Capacity is the larger of max(8 × sources, 504000) and min(32 × sources, 8000000).
        // Example: 1000 sources give max(504000, 32000) = 504000; 100000 sources give max(800000,
        // 3200000) = 3200000.
        var workItemCapacity = Math.Max(
            Math.Max(sources * 8u, MinClusterWorkgroupCount),
            Math.Min(sources * WorkUnitsPerWorkgroup, MaxClusterWorkgroupCount));
        // Example: 504000 work items give ceil(504000 / 256) = 1969 groups and ceil(1969 / 256) =
        // 8 blocks, so HistogramBytes = 1969 × 64 = 126016.
        var workGroups = DivideRoundingUp(Math.Max(1u, workItemCapacity), 256u);
        var workGroupBlocks = DivideRoundingUp(Math.Max(1u, workGroups), 256u);
        var workItemBytes = Math.Max(Math.Max(Math.Max(1u, workItemCapacity) * 12UL, 12UL), 4UL);
        var pruneBytes = Math.Max(Math.Max(Math.Max(1u, workItemCapacity) * 4UL, 4UL), 4UL);
        var mergeBytes = Math.Max(Math.Max(Math.Max(1u, workItemCapacity) * 4UL, 4UL), 4UL);
        var pairBytes = Math.Max(Math.Max(Math.Max(1u, workItemCapacity) * 8UL, 8UL), 8UL);
        var histogramBytes = Math.Max(1u, workGroups) * 16UL * 4UL;
        var reductionBytes = Math.Max(1u, workGroupBlocks) * 16UL * 4UL;
        ulong sortParameterBytes = 64;
        var vertexBytes = MinimumBufferBytes(
            Math.Max(1u, packets) * (ulong)Unsafe.SizeOf<VertexCoords>(),
            (ulong)Unsafe.SizeOf<VertexCoords>());
        var keyBytes = Math.Max(1u, sources) * 16UL;
        var cullBytes = Math.Max(1u, sources) * 48UL;
        var countingBytes = Math.Max(1u, sources) * 48UL;
        // Several buffers are counted twice while the pair, histogram, reduction and scan buffers
        // are counted once; the sum returned by TotalBytes is what budgets are compared against.
        return new LevelMemory
        {
            VertexBytes = vertexBytes * 2,
            CountBytes = 16,
            OffsetBytes = 16,
            KeyBytes = keyBytes * 2,
            CullBytes = cullBytes * 2,
            CountingBytes = countingBytes * 2,
            WorkItemBytes = workItemBytes * 2,
            PairBytes = pairBytes,
            PruneBytes = pruneBytes * 2,
            MergeBytes = mergeBytes * 2,
            CullParameterBytes = 64,
            CountingParameterBytes = 64,
            KeyParameterBytes = 16,
            KeyRecordBytes = 32,
            HistogramBytes = histogramBytes,
            ReductionBytes = reductionBytes,
            SortParameterBytes = sortParameterBytes,
            AssemblyParameterBytes = 16,
            SortRecordBytes = 32,
            DetailParameterBytes = 16,
            ResolveParameterBytes = 16,
            FilterParameterBytes = 16,
            ScatterParameterBytes = 16,
            GatherParameterBytes = 16,
            PrefixBytes = prefixBytes * 2,
            IndexBytes = indexBytes * 2,
            ScanBytes = scanBytes,
            ScanReductionBytes = scanReductionBytes,
            DispatchBytes = dispatchBytes,
            DispatchParameterBytes = 16,
            WorkItemCapacity = workItemCapacity,
        };
    }

    /// <summary>
    /// Builds one CullItem per record with the camera-space depth range of its packet's world
    /// bounds and the matching depth levels. It rechecks the same record invariants as CountSources
    /// and throws InvalidOperationException on the first violation.
    /// </summary>
    private CullItem[] CollectCullItems(
        SceneSource scene,
        in FrameParams frameInput,
        int maximumPacketCount,
        ulong packetByteBudget)
    {
        var records = scene.Hlod.Records.AsReadOnlySpan();
        var vertices = scene.Buffers.Vertices().AsReadOnlySpan();
        var packets = scene.Runtime.Packets.AsReadOnlySpan();
        var instances = scene.Runtime.Instances.AsReadOnlySpan();
        var cameraPosition = ReadCameraPosition(in frameInput);
        var cameraForward = ReadCameraForward(in frameInput);
        // A near-zero forward vector cannot be normalized, so +Z is used as the view axis instead.
        if (cameraForward.Length <= 1e-06f)
        {
            cameraForward = KrillVector3.UnitZ;
        }
        else
        {
            cameraForward = cameraForward.Normalize();
        }

        // Grows the shared buffer to max(records, 2 × old length), so repeated calls with slowly
        // growing scenes do not reallocate each time.
        if (cullItemBuffer.Length < records.Length)
        {
            cullItemBuffer = new CullItem[Math.Max(records.Length, cullItemBuffer.Length * 2)];
        }

        var items = cullItemBuffer;
        var maximumPacketSourceCount = 0;
        for (var index = 0; index < records.Length; index++)
        {
            var record = records[index];
            var vertex = vertices[index];
            // Each record must name the same packet and instance as its vertex, whose Row and
            // Column hold those indices.
            if (record.PacketIndex != vertex.Row || record.InstanceIndex != vertex.Column)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString496()}{record.InstanceIndex}{StringTable.CachedString497()}{vertex.Column}{StringTable.CachedString498()}{record.PacketIndex}{StringTable.CachedString499()}{vertex.Row}{StringTable.CachedString49()}");
            }

            // The unsigned casts make negative indices fail the same bounds check as indices that
            // are too large.
            if ((uint)record.PacketIndex >= (uint)packets.Length)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString500()}{record.PacketIndex}{StringTable.CachedString501()}{packets.Length}{StringTable.CachedString45()}");
            }

            if ((uint)record.InstanceIndex >= (uint)instances.Length)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString502()}{record.InstanceIndex}{StringTable.CachedString503()}{instances.Length}{StringTable.CachedString45()}");
            }

            var packet = packets[record.PacketIndex];
            var instance = instances[record.InstanceIndex];
            if (packet.SourceCount < 0)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString504()}{packet.SourceCount}{StringTable.CachedString45()}");
            }

            // The packet's local bounds are moved into world space by its instance transform
            // before depths are taken along the camera axis.
            var worldBounds = packet.LocalBounds.Transform(in instance.LocalToWorld);
            ProjectWorldBoundsDepth(
                in worldBounds,
                in cameraPosition,
                in cameraForward,
                out var nearDepth,
                out var farDepth);
            maximumPacketSourceCount = Math.Max(maximumPacketSourceCount, packet.SourceCount);
            items[index] = new CullItem
            {
                Index = index,
                Slot = vertex,
                NearDepth = nearDepth,
                FarDepth = farDepth,
                SourceCount = packet.SourceCount,
            };
        }

        // Checks only the largest packet first; the per-item loop below tests each packet only
        // when that largest one breaks the source cap or the byte budget, so the first offending
        // record is reported.
        var checkEachPacket = maximumPacketSourceCount > maximumPacketCount
            || MeasureLevel(1, maximumPacketSourceCount).TotalBytes() > packetByteBudget;
        var minimumDepth = 0.1f;
        for (var index = 0; index < records.Length; index++)
        {
            var item = items[index];
            // Levels need the whole depth pass to finish first, so they are set in a second loop;
            // the item is a copy and must be written back.
            item.NearLevel = DepthLevel(item.NearDepth, minimumDepth);
            item.FarLevel = DepthLevel(item.FarDepth, minimumDepth);
            if (checkEachPacket)
            {
                var packetMemory = MeasureLevel(1, item.SourceCount);
                if (item.SourceCount > maximumPacketCount)
                {
                    throw new InvalidOperationException(
                        $"{StringTable.CachedString490()}{item.Index}{StringTable.CachedString505()}{item.SourceCount}{StringTable.CachedString506()}{maximumPacketCount}{StringTable.CachedString49()}");
                }

                if (packetMemory.TotalBytes() > packetByteBudget)
                {
                    throw new InvalidOperationException(
                        $"{StringTable.CachedString490()}{item.Index}{StringTable.CachedString507()}{packetMemory.TotalBytes()}{StringTable.CachedString506()}{packetByteBudget}{StringTable.CachedString49()}");
                }
            }

            items[index] = item;
        }

        return items;
    }

    /// <summary>
    /// Validates every record against its vertex, packet and instance, and returns the sum of
    /// packet source counts. It throws InvalidOperationException on the first bad record or on any
    /// single packet too large for a group.
    /// </summary>
    private static int CountSources(SceneSource scene, int maximumPacketCount, ulong packetByteBudget)
    {
        var records = scene.Hlod.Records.AsReadOnlySpan();
        var vertices = scene.Buffers.Vertices().AsReadOnlySpan();
        var packets = scene.Runtime.Packets.AsReadOnlySpan();
        var instances = scene.Runtime.Instances.AsReadOnlySpan();
        var totalSourceCount = 0;
        var maximumPacketSourceCount = 0;
        for (var index = 0; index < records.Length; index++)
        {
            var record = records[index];
            var vertex = vertices[index];
            if (record.PacketIndex != vertex.Row || record.InstanceIndex != vertex.Column)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString496()}{record.InstanceIndex}{StringTable.CachedString497()}{vertex.Column}{StringTable.CachedString498()}{record.PacketIndex}{StringTable.CachedString499()}{vertex.Row}{StringTable.CachedString49()}");
            }

            if ((uint)record.PacketIndex >= (uint)packets.Length)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString500()}{record.PacketIndex}{StringTable.CachedString501()}{packets.Length}{StringTable.CachedString45()}");
            }

            if ((uint)record.InstanceIndex >= (uint)instances.Length)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString502()}{record.InstanceIndex}{StringTable.CachedString503()}{instances.Length}{StringTable.CachedString45()}");
            }

            var sourceCount = packets[record.PacketIndex].SourceCount;
            if (sourceCount < 0)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString490()}{index}{StringTable.CachedString504()}{sourceCount}{StringTable.CachedString45()}");
            }

            // A packet shared by several records is counted once per record, since the sum runs
            // over records.
            totalSourceCount += sourceCount;
            maximumPacketSourceCount = Math.Max(maximumPacketSourceCount, sourceCount);
        }

        // Fast test on the largest packet; only if it fails are records walked in order to report
        // the lowest index whose packet breaks a limit.
        if (maximumPacketSourceCount > maximumPacketCount
            || MeasureLevel(1, maximumPacketSourceCount).TotalBytes() > packetByteBudget)
        {
            for (var index = 0; index < records.Length; index++)
            {
                var sourceCount = packets[records[index].PacketIndex].SourceCount;
                var packetMemory = MeasureLevel(1, sourceCount);
                if (sourceCount > maximumPacketCount)
                {
                    throw new InvalidOperationException(
                        $"{StringTable.CachedString490()}{index}{StringTable.CachedString505()}{sourceCount}{StringTable.CachedString506()}{maximumPacketCount}{StringTable.CachedString49()}");
                }

                if (packetMemory.TotalBytes() > packetByteBudget)
                {
                    throw new InvalidOperationException(
                        $"{StringTable.CachedString490()}{index}{StringTable.CachedString507()}{packetMemory.TotalBytes()}{StringTable.CachedString506()}{packetByteBudget}{StringTable.CachedString49()}");
                }
            }
        }

        return totalSourceCount;
    }

    /// <summary>
    /// Builds the plan for the case where everything fits at once: one group covering all
    /// candidates in record order.
    /// </summary>
    private static ChunkPlan CreateSingleGroupPlan(
        int candidateCount,
        int sourceCount,
        ulong memoryBudgetBytes,
        ulong reservedBytes,
        ulong packetByteBudget,
        int maximumPacketCount,
        SceneMemory sceneMemory,
        GridMemory gridMemory)
    {
        var groupMemory = MeasureLevel(candidateCount, sourceCount);
        var plan = new ChunkPlan();
        plan.MemoryBudgetBytes = memoryBudgetBytes;
        plan.ReservedBytes = reservedBytes;
        plan.PacketByteBudget = packetByteBudget;
        plan.CandidateCount = candidateCount;
        plan.MaximumPacketCount = maximumPacketCount;
        plan.SceneMemory = sceneMemory;
        plan.GridMemory = gridMemory;
        // No reordering was done, so OrderedSlots stays empty and the single-group flag tells
        // callers to use records in their original order.
        plan.OrderedSlots = Array.Empty<VertexCoords>();
        plan.SetSingleGroup(true);
        plan.Groups = new[]
        {
            new ChunkPlanEntry
            {
                GroupIndex = 0,
                FirstSlot = 0,
                PacketCount = candidateCount,
                SourceCount = sourceCount,
                Bytes = groupMemory.TotalBytes(),
                NearDepth = 0.1f,
                FarDepth = 0.1f,
                FirstLevel = 0,
                LastLevel = 0,
                Kind = SurfaceKind.None,
            },
        };
        plan.LargestGroupBytes = groupMemory.TotalBytes();
        plan.LargestGroupSourceCount = sourceCount;
        plan.SetTotalSourceCount(sourceCount);
        plan.SharedGroupCount = 0;
        plan.DepthGroupCount = 0;
        plan.RetiredGroupCount = 0;
        return plan;
    }

    /// <summary>
    /// Carries the reason in StopReason along with the budget figures measured so far; ordered
    /// slots and groups are empty and every count is zero.
    /// </summary>
    private static ChunkPlan CreateFailedPlan(
        string stopReason,
        ulong memoryBudgetBytes,
        ulong reservedBytes,
        ulong packetByteBudget,
        int maximumPacketCount,
        SceneMemory sceneMemory,
        GridMemory gridMemory,
        int candidateCount)
    {
        return new ChunkPlan
        {
            StopReason = stopReason,
            MemoryBudgetBytes = memoryBudgetBytes,
            ReservedBytes = reservedBytes,
            PacketByteBudget = packetByteBudget,
            CandidateCount = candidateCount,
            MaximumPacketCount = maximumPacketCount,
            SceneMemory = sceneMemory,
            GridMemory = gridMemory,
            OrderedSlots = Array.Empty<VertexCoords>(),
            Groups = Array.Empty<ChunkPlanEntry>(),
            LargestGroupBytes = 0,
            LargestGroupSourceCount = 0,
            SharedGroupCount = 0,
            DepthGroupCount = 0,
            RetiredGroupCount = 0,
        };
    }

    /// <summary>
    /// Gives the nearest and farthest distance along the camera's forward axis over the eight
    /// corners of an axis-aligned box.
    /// </summary>
    private static void ProjectWorldBoundsDepth(
        in KrillAabb worldBounds,
        in KrillVector3 cameraPosition,
        in KrillVector3 cameraForward,
        out float nearDepth,
        out float farDepth)
    {
        nearDepth = float.MaxValue;
        farDepth = float.MinValue;
        var minX = worldBounds.Min.X;
        var minY = worldBounds.Min.Y;
        var minZ = worldBounds.Min.Z;
        var maxX = worldBounds.Max.X;
        var maxY = worldBounds.Max.Y;
        var maxZ = worldBounds.Max.Z;
        ExpandDepthRange(minX, minY, minZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        ExpandDepthRange(maxX, minY, minZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        ExpandDepthRange(minX, maxY, minZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        ExpandDepthRange(maxX, maxY, minZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        ExpandDepthRange(minX, minY, maxZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        ExpandDepthRange(maxX, minY, maxZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        ExpandDepthRange(minX, maxY, maxZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        ExpandDepthRange(maxX, maxY, maxZ, in cameraPosition, in cameraForward, ref nearDepth, ref farDepth);
        // Depths below 0.1, including corners behind the camera, are raised to 0.1, and far is
        // kept at least equal to near.
        nearDepth = MathF.Max(0.1f, nearDepth);
        farDepth = MathF.Max(nearDepth, farDepth);
    }

    /// <summary>
    /// Projects one corner onto the view axis and widens the running range by it.
    /// </summary>
    private static void ExpandDepthRange(
        float x,
        float y,
        float z,
        in KrillVector3 cameraPosition,
        in KrillVector3 cameraForward,
        ref float nearDepth,
        ref float farDepth)
    {
        var offset = new KrillVector3(x - cameraPosition.X, y - cameraPosition.Y, z - cameraPosition.Z);
        // The dot product with the unit forward vector gives signed depth; clamping at 0.1 keeps
        // DepthLevel's ratio at or above 1.
        var depth = MathF.Max(0.1f, KrillVector3.Dot(in offset, in cameraForward));
        nearDepth = MathF.Min(nearDepth, depth);
        farDepth = MathF.Max(farDepth, depth);
    }

    /// <summary>
    /// A group fits when its source count does not exceed the cap and its MeasureLevel total is
    /// within the packet byte budget.
    /// </summary>
    private static bool FitsBudget(int packetCount, int sourceCount, ulong packetByteBudget, int maximumPacketCount)
    {
        if (sourceCount > maximumPacketCount)
        {
            return false;
        }

        return MeasureLevel(packetCount, sourceCount).TotalBytes() <= packetByteBudget;
    }

    /// <summary>
    /// Decides whether to close a group before the next level even though that level might still
    /// fit.
    /// </summary>
    private static bool ShouldSplit(
        int packetCount,
        int sourceCount,
        float groupFarDepth,
        float levelNearDepth,
        ulong packetByteBudget)
    {
        if (packetCount <= 0 || packetByteBudget == 0)
        {
            return false;
        }

        // Groups under 70% of the budget never split. Example: with a 1000-byte budget the
        // threshold is 700 bytes.
        if (MeasureLevel(packetCount, sourceCount).TotalBytes() < (ulong)(packetByteBudget * 0.7f))
        {
            return false;
        }

        // Splits only on a depth gap. Example: group far depth 10 splits before a level starting
        // at 10.6 (> 10.5) but not before one at 10.4.
        return levelNearDepth > groupFarDepth * 1.05f;
    }

    /// <summary>
    /// Labels why a group closed: Depth if the source cap is exceeded, None if the counts fit,
    /// otherwise Shared for a byte overflow.
    /// </summary>
    private static SurfaceKind Classify(int packetCount, int sourceCount, ulong packetByteBudget, int maximumPacketCount)
    {
        if (sourceCount > maximumPacketCount)
        {
            return SurfaceKind.Depth;
        }

        if (MeasureLevel(packetCount, sourceCount).TotalBytes() <= packetByteBudget)
        {
            return SurfaceKind.None;
        }

        return SurfaceKind.Shared;
    }

    /// <summary>
    /// Maps depth to a logarithmic bucket: floor(log2(depth / minimumDepth) × 6), with ratios under
    /// 1 giving 0. Example: depth 0.4 with minimum 0.1 gives log2(4) × 6 = level 12.
    /// </summary>
    private static int DepthLevel(float depth, float minimumDepth)
    {
        return (int)MathF.Floor(MathF.Log2(MathF.Max(depth / minimumDepth, 1.0f)) * CostRangesPerOctave);
    }

    /// <summary>
    /// Every buffer size is at least one element and never under 4 bytes.
    /// </summary>
    private static ulong MinimumBufferBytes(ulong byteCount, ulong elementByteCount)
    {
        return Math.Max(Math.Max(byteCount, elementByteCount), 4UL);
    }

    /// <summary>
    /// Ceiling division; a zero divisor returns the value unchanged instead of throwing. Example:
    /// 1000 / 256 gives 4.
    /// </summary>
    private static uint DivideRoundingUp(uint value, uint divisor)
    {
        if (divisor == 0)
        {
            return value;
        }

        return (value + divisor - 1) / divisor;
    }

    /// <summary>
    /// Reads X and the two following floats as Y and Z, which requires the three components to be
    /// laid out next to each other in that order.
    /// </summary>
    private static KrillVector3 ReadCameraPosition(in FrameParams frameInput)
    {
        ref var first = ref Unsafe.AsRef(in frameInput.CameraPosition.X);
        return new KrillVector3(first, Unsafe.Add(ref first, 1), Unsafe.Add(ref first, 2));
    }

    private static KrillVector3 ReadCameraForward(in FrameParams frameInput)
    {
        ref var first = ref Unsafe.AsRef(in frameInput.CameraForward.X);
        return new KrillVector3(first, Unsafe.Add(ref first, 1), Unsafe.Add(ref first, 2));
    }

    /// <summary>
    /// Orders items by near depth level, then by original record index; Array.Sort is not stable,
    /// so the index tie-break keeps equal-level items in record order on every run.
    /// </summary>
    private sealed class CullItemComparer : IComparer<CullItem>
    {
        public static CullItemComparer Default { get; } = new CullItemComparer();

        public int Compare(CullItem x, CullItem y)
        {
            var levelComparison = x.NearLevel.CompareTo(y.NearLevel);
            if (levelComparison != 0)
            {
                return levelComparison;
            }

            return x.Index.CompareTo(y.Index);
        }
    }

    /// <summary>
    /// Per-record working data for grouping; NearLevel drives the sort and the level scan, while
    /// FarLevel is only filled in.
    /// </summary>
    internal struct CullItem
    {
        public int Index;
        public VertexCoords Slot;
        public int SourceCount;
        public float NearDepth;
        public float FarDepth;
        public int NearLevel;
        public int FarLevel;
    }
}
