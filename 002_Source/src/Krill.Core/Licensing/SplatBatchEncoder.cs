/*
 * Turns SplatData arrays into PackedSplatData arrays quantized against per-axis position and scale
 * bounds. Bounds come from a min/max reduction in ComputeBounds and are then widened by
 * ExpandBounds. Each packing routine hands splats to SplatPacker.Pack with one of three bounds:
 * the scene bounds, a per-object SplatQuantRange, or a per-packet range. Inputs below
 * ParallelThreshold run serially, and larger ones split into disjoint index ranges so parallel
 * workers never write the same slot. Hidden masks are indexed by source splat, and PackOrdered,
 * PackSegment and PackRange pass each packed value through KrillPrecisionProbes.ApplyGiantDrop
 * when GiantSplatDrop is set.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Rendering;

namespace Licensing;

/// <summary>
/// Bounds + PackedSplatData half of the packed snapshot pipeline.
/// </summary>
internal static class SplatBatchEncoder
{
    /// <summary>
    /// Widens computed bounds in place so the extreme values no longer lie exactly on the range
    /// ends: positions by 0.1 and scales by 0.01 on each axis, e.g. an X range of [2, 5] becomes
    /// [1.9, 5.1]. On bounds still at the reset sentinels (no splats) the change is below float
    /// precision, so they stay at float.MaxValue and float.MinValue.
    /// </summary>
    private static void ExpandBounds(float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
    {
        const float epsilon = 0.1f;
        for (int i = 0; i < 3; i++)
        {
            posMin[i] -= epsilon;
            posMax[i] += epsilon;
            scaleMin[i] -= 0.01f;
            scaleMax[i] += 0.01f;
        }
    }

    /// <summary>
    /// Sets every min to float.MaxValue and every max to float.MinValue (the most negative float),
    /// so the first value compared replaces each sentinel. All four arrays must have at least three
    /// elements.
    /// </summary>
    private static void ResetBounds(float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
    {
        for (int i = 0; i < 3; i++)
        {
            posMin[i] = float.MaxValue;
            posMax[i] = float.MinValue;
            scaleMin[i] = float.MaxValue;
            scaleMax[i] = float.MinValue;
        }
    }

    /// <summary>
    /// 262,144 splats. Inputs shorter than this take the serial path in ComputeBounds, PackAll,
    /// PackOrdered and PackRange, and PackPerObjectPackets compares its summed packet counts
    /// against it.
    /// </summary>
    internal const int ParallelThreshold = 256 * 1024;

    /// <summary>
    /// Per-axis min/max reduction over SplatData coords, parallelized for
    /// large inputs. The bounds are not expanded.
    /// </summary>
    internal static void ComputeBounds(
        SplatData[] splats, float[] posMin, float[] posMax,
        float[] scaleMin, float[] scaleMax)
    {
        if (splats.Length < ParallelThreshold)
        {
            ComputeBoundsSerial(splats, posMin, posMax, scaleMin, scaleMax);
            return;
        }

        // One worker per processor, clamped to 1..64. The chunk size is the ceiling of length /
        // cpu, e.g. 300,000 splats on 8 cores gives chunks of 37,500, and Math.Min clamps the last
        // worker's end to the array length.
        int cpu = Math.Clamp(Environment.ProcessorCount, 1, 64);
        int chunk = (splats.Length + cpu - 1) / cpu;
        // Twelve floats per worker: offsets 0-2 hold position minima, 3-5 position maxima, 6-8
        // scale minima and 9-11 scale maxima. Each worker writes only its own twelve slots, so no
        // locking is needed.
        var partials = new float[cpu * 12];
        Parallel.For(0, cpu, w =>
        {
            int start = w * chunk;
            int end = Math.Min(start + chunk, splats.Length);
            // Locals start at the sentinels, and a worker with an empty range would leave them
            // there, which the merge below ignores. Comparisons with NaN are false, so NaN
            // coordinates never enter the bounds.
            float pxMin = float.MaxValue, pyMin = float.MaxValue, pzMin = float.MaxValue;
            float pxMax = float.MinValue, pyMax = float.MinValue, pzMax = float.MinValue;
            float sxMin = float.MaxValue, syMin = float.MaxValue, szMin = float.MaxValue;
            float sxMax = float.MinValue, syMax = float.MinValue, szMax = float.MinValue;
            for (int i = start; i < end; i++)
            {
                ref var s = ref splats[i];
                if (s.PositionX < pxMin) pxMin = s.PositionX;
                if (s.PositionX > pxMax) pxMax = s.PositionX;
                if (s.PositionY < pyMin) pyMin = s.PositionY;
                if (s.PositionY > pyMax) pyMax = s.PositionY;
                if (s.PositionZ < pzMin) pzMin = s.PositionZ;
                if (s.PositionZ > pzMax) pzMax = s.PositionZ;
                if (s.ScaleX < sxMin) sxMin = s.ScaleX;
                if (s.ScaleX > sxMax) sxMax = s.ScaleX;
                if (s.ScaleY < syMin) syMin = s.ScaleY;
                if (s.ScaleY > syMax) syMax = s.ScaleY;
                if (s.ScaleZ < szMin) szMin = s.ScaleZ;
                if (s.ScaleZ > szMax) szMax = s.ScaleZ;
            }
            int b = w * 12;
            partials[b + 0] = pxMin; partials[b + 1] = pyMin; partials[b + 2] = pzMin;
            partials[b + 3] = pxMax; partials[b + 4] = pyMax; partials[b + 5] = pzMax;
            partials[b + 6] = sxMin; partials[b + 7] = syMin; partials[b + 8] = szMin;
            partials[b + 9] = sxMax; partials[b + 10] = syMax; partials[b + 11] = szMax;
        });

        // The caller's arrays are reset only after every worker has finished, then folded from the
        // partials axis by axis.
        ResetBounds(posMin, posMax, scaleMin, scaleMax);
        for (int w = 0; w < cpu; w++)
        {
            int b = w * 12;
            for (int a = 0; a < 3; a++)
            {
                if (partials[b + a] < posMin[a]) posMin[a] = partials[b + a];
                if (partials[b + 3 + a] > posMax[a]) posMax[a] = partials[b + 3 + a];
                if (partials[b + 6 + a] < scaleMin[a]) scaleMin[a] = partials[b + 6 + a];
                if (partials[b + 9 + a] > scaleMax[a]) scaleMax[a] = partials[b + 9 + a];
            }
        }
    }

    /// <summary>
    /// Single-pass reduction for small inputs that resets the output arrays itself, so callers need
    /// not. On an empty array the outputs keep their sentinels.
    /// </summary>
    internal static void ComputeBoundsSerial(SplatData[] splats,
        float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
    {
        ResetBounds(posMin, posMax, scaleMin, scaleMax);

        for (int i = 0; i < splats.Length; i++)
        {
            ref var s = ref splats[i];
            if (s.PositionX < posMin[0]) posMin[0] = s.PositionX;
            if (s.PositionX > posMax[0]) posMax[0] = s.PositionX;
            if (s.PositionY < posMin[1]) posMin[1] = s.PositionY;
            if (s.PositionY > posMax[1]) posMax[1] = s.PositionY;
            if (s.PositionZ < posMin[2]) posMin[2] = s.PositionZ;
            if (s.PositionZ > posMax[2]) posMax[2] = s.PositionZ;
            if (s.ScaleX < scaleMin[0]) scaleMin[0] = s.ScaleX;
            if (s.ScaleX > scaleMax[0]) scaleMax[0] = s.ScaleX;
            if (s.ScaleY < scaleMin[1]) scaleMin[1] = s.ScaleY;
            if (s.ScaleY > scaleMax[1]) scaleMax[1] = s.ScaleY;
            if (s.ScaleZ < scaleMin[2]) scaleMin[2] = s.ScaleZ;
            if (s.ScaleZ > scaleMax[2]) scaleMax[2] = s.ScaleZ;
        }
    }

    /// <summary>
    /// Computes the expanded bounds of the whole array and packs every
    /// splat against them. <paramref name="mergedHidden"/> is used only
    /// when its length matches the splat count.
    /// </summary>
    internal static void PackMerged(
        SplatData[] splats,
        out float[] posMin, out float[] posMax,
        out float[] scaleMin, out float[] scaleMax,
        out PackedSplatData[] packed,
        bool[]? mergedHidden = null)
    {
        posMin = new float[3]; posMax = new float[3];
        scaleMin = new float[3]; scaleMax = new float[3];
        // The bounds cover the whole array and are widened before packing, so every packed value
        // is quantized against the expanded range.
        ComputeBounds(splats, posMin, posMax, scaleMin, scaleMax);
        ExpandBounds(posMin, posMax, scaleMin, scaleMax);

        // Every slot is overwritten below, so the array is not zeroed.
        packed = GC.AllocateUninitializedArray<PackedSplatData>(splats.Length);
        // A hidden mask of the wrong length is replaced by null, which makes PackAll pass false as
        // the hidden flag for every splat.
        PackAll(splats, packed, posMin, posMax, scaleMin, scaleMax,
            mergedHidden != null && mergedHidden.Length == splats.Length ? mergedHidden : null);
    }

    internal static void PackAll(
        SplatData[] splats,
        PackedSplatData[] packed,
        float[] posMin, float[] posMax,
        float[] scaleMin, float[] scaleMax,
        bool[]? hidden = null)
    {
        // Both paths write packed[i] for each source index i, so the buffer length must match
        // exactly.
        if (packed.Length != splats.Length)
            throw new ArgumentException("Packed buffer length must match splat count.", nameof(packed));

        if (splats.Length < ParallelThreshold)
        {
            PackAllSerial(splats, packed, posMin, posMax, scaleMin, scaleMax, hidden);
            return;
        }

        // Partitioner.Create(0, n) yields disjoint [Item1, Item2) index ranges, so each slot is
        // written by exactly one worker. A non-null hidden array must cover every splat index;
        // PackMerged ensures this by passing null on a length mismatch.
        var partitioner = Partitioner.Create(0, splats.Length);
        Parallel.ForEach(partitioner, range =>
        {
            for (int i = range.Item1; i < range.Item2; i++)
                packed[i] = SplatPacker.Pack(splats[i], posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[i]);
        });
    }

    /// <summary>
    /// Serial counterpart of PackAll without the length check, so packed must be at least as long
    /// as splats.
    /// </summary>
    internal static void PackAllSerial(
        SplatData[] splats,
        PackedSplatData[] packed,
        float[] posMin, float[] posMax,
        float[] scaleMin, float[] scaleMax,
        bool[]? hidden = null)
    {
        for (int i = 0; i < splats.Length; i++)
            packed[i] = SplatPacker.Pack(splats[i], posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[i]);
    }

    internal static void PackOrdered(
        SplatData[] splats,
        int[]? order,
        PackedSplatData[] packed,
        int outOffset,
        float[] posMin,
        float[] posMax,
        float[] scaleMin,
        float[] scaleMax,
        bool[]? hiddenBySource = null)
    {
        // The order is used only when its length matches and it is not already 0,1,2,...;
        // otherwise splats are read in source order, which gives the same output. E.g. order
        // [2,0,1] with outOffset 10 writes splats[2] to packed[10], splats[0] to packed[11] and
        // splats[1] to packed[12].
        bool ordered = order != null && order.Length == splats.Length && !SplatReorderer.IsIdentityOrder(order);
        int count = splats.Length;

        // Read once, so every splat in this call sees the same setting.
        bool giantDrop = KrillPrecisionProbes.GiantSplatDrop;
        // A mask of the wrong length is dropped. It is indexed by source index, so a hidden flag
        // follows its splat to whatever output slot the order gives it.
        bool[]? hidden = hiddenBySource != null && hiddenBySource.Length == splats.Length
            ? hiddenBySource
            : null;
        // packed must have room for count slots starting at outOffset.
        if (count < ParallelThreshold)
        {
            for (int i = 0; i < count; i++)
            {
                int sourceIndex = ordered ? order![i] : i;
                ref var s = ref splats[sourceIndex];
                var p = SplatPacker.Pack(s, posMin, posMax, scaleMin, scaleMax,
                    hidden != null && hidden[sourceIndex]);
                packed[outOffset + i] = giantDrop
                    ? KrillPrecisionProbes.ApplyGiantDrop(in s, p)
                    : p;
            }
            return;
        }

        // Both parallel loops partition the output index i, so writes stay disjoint; only this
        // loop maps i through order to pick the source splat.
        if (ordered)
        {
            Parallel.ForEach(Partitioner.Create(0, count), range =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    int sourceIndex = order![i];
                    ref var s = ref splats[sourceIndex];
                    var p = SplatPacker.Pack(s, posMin, posMax, scaleMin, scaleMax,
                        hidden != null && hidden[sourceIndex]);
                    packed[outOffset + i] = giantDrop
                        ? KrillPrecisionProbes.ApplyGiantDrop(in s, p)
                        : p;
                }
            });
            return;
        }

        Parallel.ForEach(Partitioner.Create(0, count), range =>
        {
            for (int i = range.Item1; i < range.Item2; i++)
            {
                ref var s = ref splats[i];
                var p = SplatPacker.Pack(s, posMin, posMax, scaleMin, scaleMax,
                    hidden != null && hidden[i]);
                packed[outOffset + i] = giantDrop
                    ? KrillPrecisionProbes.ApplyGiantDrop(in s, p)
                    : p;
            }
        });
    }

    /// <summary>
    /// Serial packing that always passes false as the hidden flag and never applies ApplyGiantDrop.
    /// Unlike PackOrdered it does not test for an identity order, and it copies each SplatData by
    /// value rather than taking a ref.
    /// </summary>
    internal static void PackOrderedUnhidden(
        SplatData[] splats,
        int[]? order,
        PackedSplatData[] packed,
        int outOffset,
        float[] posMin,
        float[] posMax,
        float[] scaleMin,
        float[] scaleMax)
    {
        bool ordered = order != null && order.Length == splats.Length;
        for (int i = 0; i < splats.Length; i++)
        {
            var s = ordered ? splats[order![i]] : splats[i];
            packed[outOffset + i] = SplatPacker.Pack(s, posMin, posMax, scaleMin, scaleMax, false);
        }
    }

    /// <summary>
    /// Packs a list of objects into one array in two passes. The first pass unions the bounds of
    /// every non-empty object into the expanded scene range returned in the out arrays; the second
    /// packs each object at a running offset. offsets[k] is recorded before null or empty objects
    /// are skipped, so object lengths [3, 0, 5] give offsets [0, 3, 3]. totalCount sizes packed and
    /// must be at least the sum of the lengths (8 here).
    /// </summary>
    internal static void PackObjects(
        SplatData[][] merged,
        int[][]? orders,
        int totalCount,
        out float[] posMin,
        out float[] posMax,
        out float[] scaleMin,
        out float[] scaleMax,
        out PackedSplatData[] packed,
        out int[] offsets,
        SplatQuantRange?[]? perObjectRanges = null,
        CancellationToken cancellationToken = default,
        PerObjectPacketPlan?[]? packetPlans = null,
        bool[][]? hiddenMasks = null)
    {
        posMin = new float[3];
        posMax = new float[3];
        scaleMin = new float[3];
        scaleMax = new float[3];
        ResetBounds(posMin, posMax, scaleMin, scaleMax);

        var begin = new float[3];
        var finish = new float[3];
        var beginScale = new float[3];
        var finishScale = new float[3];

        for (int object_idx = 0; object_idx < merged.Length; object_idx++)
        {
            // Cancellation is checked once per object in both passes and throws
            // OperationCanceledException before the next object is processed.
            cancellationToken.ThrowIfCancellationRequested();
            var objectSplats = merged[object_idx];
            if (objectSplats == null || objectSplats.Length == 0)
                continue;

            // begin, finish, beginScale and finishScale are reused scratch arrays; ComputeBounds
            // resets them for each object before the loop below widens the scene bounds.
            ComputeBounds(objectSplats, begin, finish, beginScale, finishScale);
            for (int axis = 0; axis < 3; axis++)
            {
                if (begin[axis] < posMin[axis])
                    posMin[axis] = begin[axis];
                if (finish[axis] > posMax[axis])
                    posMax[axis] = finish[axis];
                if (beginScale[axis] < scaleMin[axis])
                    scaleMin[axis] = beginScale[axis];
                if (finishScale[axis] > scaleMax[axis])
                    scaleMax[axis] = finishScale[axis];
            }
        }

        // If every object is null or empty, the scene bounds stay at the sentinels.
        ExpandBounds(posMin, posMax, scaleMin, scaleMax);

        packed = GC.AllocateUninitializedArray<PackedSplatData>(totalCount);
        offsets = new int[merged.Length];
        int offset = 0;
        for (int object_idx = 0; object_idx < merged.Length; object_idx++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            offsets[object_idx] = offset;
            var objectSplats = merged[object_idx];
            if (objectSplats == null || objectSplats.Length == 0)
                continue;

            // When orders, perObjectRanges, packetPlans or hiddenMasks is null or too short, the
            // object gets no order, the scene range, no packet plan or no mask respectively.
            var order = orders != null && object_idx < orders.Length ? orders[object_idx] : null;
            var objectRange = perObjectRanges != null && object_idx < perObjectRanges.Length
                ? perObjectRanges[object_idx]
                : null;
            var packetPlan = packetPlans != null && object_idx < packetPlans.Length
                ? packetPlans[object_idx]
                : null;
            // Same rule as PackOrdered: only an order of matching length that is not the identity
            // counts as a reorder.
            bool ordered = order != null && order.Length == objectSplats.Length &&
                !SplatReorderer.IsIdentityOrder(order);
            bool[]? objectHidden = hiddenMasks != null && object_idx < hiddenMasks.Length
                ? hiddenMasks[object_idx]
                : null;
            // PackPerObjectPackets reads and writes each packet at the same LocalStarts offsets,
            // so a packet plan is used only when the object is not reordered. Otherwise all of the
            // object's splats use its own range, or the scene range when it has none.
            if (packetPlan != null && !ordered)
            {
                PackPerObjectPackets(
                    objectSplats,
                    0,
                    packed,
                    offset,
                    packetPlan,
                    objectRange,
                    posMin,
                    posMax,
                    scaleMin,
                    scaleMax,
                    objectHidden);
            }
            else if (objectRange != null)
            {
                PackOrdered(
                    objectSplats,
                    order,
                    packed,
                    offset,
                    objectRange.PosMin,
                    objectRange.PosMax,
                    objectRange.ScaleMin,
                    objectRange.ScaleMax,
                    objectHidden);
            }
            else
            {
                PackOrdered(
                    objectSplats,
                    order,
                    packed,
                    offset,
                    posMin,
                    posMax,
                    scaleMin,
                    scaleMax,
                    objectHidden);
            }
            offset += objectSplats.Length;
        }
    }

    /// <summary>
    /// Packs one merged array in which scene s occupies [sceneStarts[s], sceneStarts[s] +
    /// sceneCounts[s]). Each splat is written at its own index, so source and target offsets are
    /// the same. The returned bounds are computed over the whole merged array, including splats
    /// that a per-object range also covers.
    /// </summary>
    internal static void PackObjectRanges(
        SplatData[] merged,
        int[] sceneStarts,
        int[] sceneCounts,
        SplatQuantRange?[] perObjectRanges,
        out float[] posMin,
        out float[] posMax,
        out float[] scaleMin,
        out float[] scaleMax,
        out PackedSplatData[] packed,
        PerObjectPacketPlan?[]? packetPlans = null,
        bool[]? mergedHidden = null)
    {
        posMin = new float[3];
        posMax = new float[3];
        scaleMin = new float[3];
        scaleMax = new float[3];
        ComputeBounds(merged, posMin, posMax, scaleMin, scaleMax);
        ExpandBounds(posMin, posMax, scaleMin, scaleMax);

        packed = GC.AllocateUninitializedArray<PackedSplatData>(merged.Length);
        // A mask of the wrong length is dropped; PackPerObjectPackets repeats the same length
        // check against merged.
        bool[]? hidden = mergedHidden != null && mergedHidden.Length == merged.Length
            ? mergedHidden
            : null;
        // Scenes beyond the shortest of the three arrays are ignored.
        int sceneCount = Math.Min(sceneStarts.Length, Math.Min(sceneCounts.Length, perObjectRanges.Length));
        for (int s = 0; s < sceneCount; s++)
        {
            int start = sceneStarts[s];
            int count = sceneCounts[s];
            // Empty or out-of-range scenes are skipped, and their slots in packed are not written.
            if (count <= 0 || start < 0 || start + count > merged.Length)
                continue;

            var objectRange = perObjectRanges[s];
            var packetPlan = packetPlans != null && s < packetPlans.Length ? packetPlans[s] : null;
            // A packet plan takes precedence over the scene's range; its packets still fall back
            // to objectRange and then to the scene bounds.
            if (packetPlan != null)
            {
                PackPerObjectPackets(
                    merged,
                    start,
                    packed,
                    start,
                    packetPlan,
                    objectRange,
                    posMin,
                    posMax,
                    scaleMin,
                    scaleMax,
                    hidden);
                continue;
            }

            if (objectRange != null)
            {
                PackRange(
                    merged,
                    start,
                    count,
                    packed,
                    objectRange.PosMin,
                    objectRange.PosMax,
                    objectRange.ScaleMin,
                    objectRange.ScaleMax,
                    hidden);
            }
            else
            {
                PackRange(
                    merged,
                    start,
                    count,
                    packed,
                    posMin,
                    posMax,
                    scaleMin,
                    scaleMax,
                    hidden);
            }
        }
    }

    /// <summary>
    /// Packet k covers Counts[k] splats, read from sourceStart + LocalStarts[k] and written to
    /// targetStart + LocalStarts[k]. Each packet uses its own range, else objectRange, else the
    /// fallback bounds.
    /// </summary>
    internal static void PackPerObjectPackets(
        SplatData[] splats,
        int sourceStart,
        PackedSplatData[] target,
        int targetStart,
        PerObjectPacketPlan plan,
        SplatQuantRange? objectRange,
        float[] fallbackPosMin,
        float[] fallbackPosMax,
        float[] fallbackScaleMin,
        float[] fallbackScaleMax,
        bool[]? hidden = null)
    {
        // The mask length is checked against the whole splats array because PackSegment indexes it
        // by absolute source index.
        hidden = hidden != null && hidden.Length == splats.Length ? hidden : null;
        bool parallel = false;
        {
            int localEnd = plan.LocalStarts.Length;
            // Counts are summed as long so large plans cannot overflow int. Work is split per
            // packet, so parallelism is enabled only for at least ParallelThreshold splats spread
            // over more than one packet; a single 500,000-splat packet still runs serially.
            long pieces = 0;
            for (int packet = 0; packet < localEnd; packet++)
                pieces += plan.Counts[packet];
            parallel = pieces >= ParallelThreshold && localEnd > 1;
        }

        if (!parallel)
        {
            for (int packet = 0; packet < plan.LocalStarts.Length; packet++)
            {
                var range = plan.Ranges[packet] ?? objectRange;
                var posMin = range != null ? range.PosMin : fallbackPosMin;
                var posMax = range != null ? range.PosMax : fallbackPosMax;
                var scaleMin = range != null ? range.ScaleMin : fallbackScaleMin;
                var scaleMax = range != null ? range.ScaleMax : fallbackScaleMax;
                PackSegment(
                    splats,
                    sourceStart + plan.LocalStarts[packet],
                    plan.Counts[packet],
                    target,
                    targetStart + plan.LocalStarts[packet],
                    posMin,
                    posMax,
                    scaleMin,
                    scaleMax,
                    hidden);
            }
            return;
        }

        // Each packet runs serially on one worker, so writes are disjoint only when no two
        // packets' LocalStarts/Counts ranges overlap.
        Parallel.For(0, plan.LocalStarts.Length, packet =>
        {
            var range = plan.Ranges[packet] ?? objectRange;
            var posMin = range != null ? range.PosMin : fallbackPosMin;
            var posMax = range != null ? range.PosMax : fallbackPosMax;
            var scaleMin = range != null ? range.ScaleMin : fallbackScaleMin;
            var scaleMax = range != null ? range.ScaleMax : fallbackScaleMax;
            PackSegment(
                splats,
                sourceStart + plan.LocalStarts[packet],
                plan.Counts[packet],
                target,
                targetStart + plan.LocalStarts[packet],
                posMin,
                posMax,
                scaleMin,
                scaleMax,
                hidden);
        });
    }

    /// <summary>
    /// Serial loop over source indices start to start + count - 1, writing to outOffset + i. The
    /// hidden mask is indexed by source index, and GiantSplatDrop is read once per call.
    /// </summary>
    internal static void PackSegment(
        SplatData[] splats,
        int start,
        int count,
        PackedSplatData[] packed,
        int outOffset,
        float[] posMin,
        float[] posMax,
        float[] scaleMin,
        float[] scaleMax,
        bool[]? hiddenBySource = null)
    {
        bool giantDrop = KrillPrecisionProbes.GiantSplatDrop;
        for (int i = 0; i < count; i++)
        {
            int sourceIndex = start + i;
            ref var s = ref splats[sourceIndex];
            var p = SplatPacker.Pack(s, posMin, posMax, scaleMin, scaleMax, hiddenBySource != null && hiddenBySource[sourceIndex]);
            packed[outOffset + i] = giantDrop
                ? KrillPrecisionProbes.ApplyGiantDrop(in s, p)
                : p;
        }
    }

    /// <summary>
    /// Packs splats[start..start+count) into the same indices of packed, serially below
    /// ParallelThreshold and otherwise over disjoint partitions of that index range.
    /// </summary>
    internal static void PackRange(
        SplatData[] splats,
        int start,
        int count,
        PackedSplatData[] packed,
        float[] posMin,
        float[] posMax,
        float[] scaleMin,
        float[] scaleMax,
        bool[]? hidden = null)
    {
        int end = start + count;
        bool giantDrop = KrillPrecisionProbes.GiantSplatDrop;
        if (count < ParallelThreshold)
        {
            for (int i = start; i < end; i++)
            {
                var p = SplatPacker.Pack(splats[i], posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[i]);
                packed[i] = giantDrop
                    ? KrillPrecisionProbes.ApplyGiantDrop(in splats[i], p)
                    : p;
            }
            return;
        }

        Parallel.ForEach(Partitioner.Create(start, end), range =>
        {
            for (int i = range.Item1; i < range.Item2; i++)
            {
                var p = SplatPacker.Pack(splats[i], posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[i]);
                packed[i] = giantDrop
                    ? KrillPrecisionProbes.ApplyGiantDrop(in splats[i], p)
                    : p;
            }
        });
    }
}
