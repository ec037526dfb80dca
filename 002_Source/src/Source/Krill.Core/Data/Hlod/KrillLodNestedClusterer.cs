/*
 * Builds nested cluster memberships for several levels of detail from splat positions in one
 * top-down octree pass. Splats whose visible diameter exceeds a cap are set aside. The rest are
 * quantized to 21-bit grid cells and sorted by Morton code, then split as contiguous ranges of
 * that order, largest range first, until each level's cluster target is reached. Levels are
 * visited in ascending target order and share one work heap, so every cluster of a finer level
 * lies inside one cluster of each coarser level. The exemption flags and Morton order are returned
 * as a basis, which a later call with the same splat count can pass back to skip the sort.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
namespace Krill.Data.Hlod;
public static class KrillLodNestedClusterer
{
    /// <summary>
    /// Bits per axis in the Morton code; three axes use 63 bits. It also bounds how deep a node may
    /// split, since each depth consumes one bit per axis.
    /// </summary>
    private const int MortonBits = 21;
    /// <summary>
    /// Returns, for each level in the caller's target order, a membership array mapping each splat
    /// index to a cluster slot, plus that level's slot count. Eligible slots are numbered in Morton
    /// order of their ranges, and exempt splats follow with one slot each. A target of zero or less
    /// is treated as one.
    /// </summary>
    public static KrillLodNestedClusteringResult Cluster(ReadOnlySpan<SplatData> splats, ReadOnlySpan<int> targets,
        double extentCap, ReadOnlySpan<float> leafVisibleDiameters = default, double selfDiameterCap = 0, double extentAnisotropyRatioCap = 0,
        double anisotropyFloor = 0, KrillLodClusterStageTimings? stageTimings = null, KrillLodMortonBasis? reuseBasis = null)
    {
        int count = splats.Length;
        int levelCount = targets.Length;
        int[][] levelMemberships = new int[levelCount][];
        int[] levelClusterCounts = new int[levelCount];
        // With no splats or no levels, every level gets an empty membership, the counts stay zero
        // and no basis is returned.
        if (count == 0 || levelCount == 0)
        {
            for (int level = 0; level < levelCount; level++)
                levelMemberships[level] = Array.Empty<int>();
            return new KrillLodNestedClusteringResult(levelMemberships, levelClusterCounts, Array.Empty<int>(), null);
        }

        // Each ElapsedSeconds call advances start, so each stage timing covers only the interval
        // since the previous sample.
        long start = Stopwatch.GetTimestamp();
        bool[] exempt;
        int exemptCount;
        int eligible;
        int[] mortonOrder;
        ulong[] mortonCodes;
        int[] storageOrder;
        KrillLodMortonBasis basis;
        // A basis is reused only when its splat count matches. The exemption flags and Morton
        // order then come from it, and leafVisibleDiameters and selfDiameterCap are not consulted.
        // No prep or sort time is recorded in that case, so that interval falls into the first
        // level's SubdivideSeconds.
        if (reuseBasis != null && reuseBasis.SplatCount == count)
        {
            basis = reuseBasis;
            exempt = reuseBasis.Exempt;
            exemptCount = reuseBasis.ExemptCount;
            eligible = count - exemptCount;
            mortonOrder = reuseBasis.MortonOrder;
            mortonCodes = reuseBasis.Codes;
            storageOrder = reuseBasis.StorageOrder;
        }
        else
        {
            // Culling needs a positive cap and a diameter for every splat; otherwise no splat is
            // exempt.
            bool cull = selfDiameterCap > 0 && leafVisibleDiameters.Length >= count;
            exempt = new bool[count];
            exemptCount = 0;
            if (cull)
                for (int i = 0; i < count; i++)
                    if (leafVisibleDiameters[i] > selfDiameterCap)
                    {
                        exempt[i] = true;
                        exemptCount++;
                    }

            eligible = count - exemptCount;
            // The bounds cover eligible splats only, so exempt splats don't stretch the
            // quantization grid.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                if (exempt[i]) continue;
                minX = Math.Min(minX, splats[i].PositionX);
                minY = Math.Min(minY, splats[i].PositionY);
                minZ = Math.Min(minZ, splats[i].PositionZ);
                maxX = Math.Max(maxX, splats[i].PositionX);
                maxY = Math.Max(maxY, splats[i].PositionY);
                maxZ = Math.Max(maxZ, splats[i].PositionZ);
            }

            mortonOrder = new int[Math.Max(eligible, 0)];
            mortonCodes = Array.Empty<ulong>();
            if (eligible > 0)
            {
                // gridMax is 2^21 - 1 = 2097151. With a range of 10 on an axis the scale is
                // 209715.1, so a splat 5 units above the minimum maps to 1048575.5 and truncates
                // to cell 1048575. An axis with zero range gets scale 0, and every splat lands in
                // cell 0.
                const double gridMax = (1 << MortonBits) - 1;
                double rangeX = Math.Max(maxX - minX, 0);
                double rangeY = Math.Max(maxY - minY, 0);
                double rangeZ = Math.Max(maxZ - minZ, 0);
                double scaleX = rangeX > 0 ? gridMax / rangeX : 0;
                double scaleY = rangeY > 0 ? gridMax / rangeY : 0;
                double scaleZ = rangeZ > 0 ? gridMax / rangeZ : 0;
                ulong[] codes = new ulong[eligible];
                int eligibleIndex = 0;
                for (int i = 0; i < count; i++)
                {
                    if (exempt[i]) continue;
                    uint qx = (uint)Math.Clamp((splats[i].PositionX - minX) * scaleX, 0, gridMax);
                    uint qy = (uint)Math.Clamp((splats[i].PositionY - minY) * scaleY, 0, gridMax);
                    uint qz = (uint)Math.Clamp((splats[i].PositionZ - minZ) * scaleZ, 0, gridMax);
                    codes[eligibleIndex] = Morton(qx, qy, qz);
                    mortonOrder[eligibleIndex] = i;
                    eligibleIndex++;
                }

                // Prep time is recorded only when some splat is eligible; otherwise it is counted
                // in SortSeconds.
                if (stageTimings != null) stageTimings.PrepSeconds += ElapsedSeconds(ref start);
                // Sorting the codes carries the input indices along, but this sort is not stable.
                // Runs of equal codes are therefore reordered by input index afterwards, which
                // makes the order deterministic.
                Array.Sort(codes, mortonOrder);
                mortonCodes = codes;
                StableSortRunsByInputIndex(mortonCodes, mortonOrder);
            }

            // storageOrder lists the eligible splats in Morton order, followed by the exempt
            // splats in input order, and holds every splat once.
            storageOrder = new int[count];
            Array.Copy(mortonOrder, storageOrder, eligible);
            if (exemptCount > 0)
            {
                int next = eligible;
                for (int i = 0; i < count; i++)
                    if (exempt[i])
                        storageOrder[next++] = i;
            }
            if (stageTimings != null) stageTimings.SortSeconds += ElapsedSeconds(ref start);
            basis = new KrillLodMortonBasis(count, exemptCount, exempt, mortonOrder, mortonCodes, storageOrder);
        }

        // Levels are processed from the smallest target to the largest, with ties broken by level
        // index, so each level only refines the previous level's clusters.
        int[] levelsByTarget = new int[levelCount];
        for (int level = 0; level < levelCount; level++) levelsByTarget[level] = level;
        int[] targetValues = targets.ToArray();
        Array.Sort(levelsByTarget, (left, right) => targetValues[left] == targetValues[right]
            ? left.CompareTo(right)
            : targetValues[left].CompareTo(targetValues[right]));

        // Min-heap keyed on the negated point count, so the largest range is split first and ties
        // go to the earlier-enqueued node. Nodes that can no longer split move to unsplittable and
        // stay there for all later levels.
        PriorityQueue<ClusterNode, (int NegativeCount, int Creation)> heap = new();
        List<ClusterNode> unsplittable = new();
        int creationCounter = 0;
        if (eligible > 0)
        {
            // The root spans every eligible position of mortonOrder at depth 0.
            ClusterNode root = MakeNode(splats, mortonOrder, 0, eligible, 0);
            Enqueue(heap, root, ref creationCounter);
        }

        List<ClusterNode> partitionChildren = new();

        foreach (int targetIndex in levelsByTarget)
        {
            int target = Math.Max(1, targets[targetIndex]);
            // Splitting stops once the node total reaches the target, but one split can add up to
            // seven nodes. A target of 5 with a root that splits into 8 octants therefore yields 8
            // clusters. A split can also yield a single child when all its points share the octant
            // at that depth; the loop still ends because CanSplit caps the depth.
            while (heap.Count > 0 && heap.Count + unsplittable.Count < target)
            {
                ClusterNode node = heap.Dequeue();
                if (!node.CanSplit) { unsplittable.Add(node); continue; }
                PartitionChildren(splats, mortonOrder, mortonCodes, node, partitionChildren);
                foreach (ClusterNode child in partitionChildren)
                    Enqueue(heap, child, ref creationCounter);
            }

            // Extent-cap refinement. After the budget-bound splitting finishes, continue splitting any
            // splittable node whose extent (and/or anisotropy) exceeds the caps until either every node
            // passes the caps or every remaining node is unsplittable. Always split, even if the budget is
            // now fully consumed — extent caps are a hard quality ceiling, not a soft budget hint.
            if (extentCap > 0 || extentAnisotropyRatioCap > 0)
            {
                // Draining the heap into a stack splits capped nodes depth-first, ignoring size
                // priority. Nodes that pass the caps or cannot split go back into the heap with
                // fresh creation numbers.
                List<ClusterNode> passengers = new(heap.Count);
                while (heap.Count > 0)
                    passengers.Add(heap.Dequeue());
                Stack<ClusterNode> work = new(passengers);
                passengers.Clear();
                while (work.Count > 0)
                {
                    ClusterNode node = work.Pop();
                    bool exceedsExtent = extentCap > 0 && node.ExtentLength() > extentCap;
                    bool exceedsRatio = extentAnisotropyRatioCap > 0
                                        && node.AnisotropyRatio(anisotropyFloor) > extentAnisotropyRatioCap;
                    if (node.CanSplit && (exceedsExtent || exceedsRatio))
                    {
                        PartitionChildren(splats, mortonOrder, mortonCodes, node, partitionChildren);
                        foreach (ClusterNode child in partitionChildren)
                            work.Push(child);
                        continue;
                    }
                    passengers.Add(node);
                }

                foreach (ClusterNode node in passengers)
                    Enqueue(heap, node, ref creationCounter);
            }

            if (stageTimings != null) stageTimings.SubdivideSeconds += ElapsedSeconds(ref start);

            // Nodes are disjoint ranges that together cover every eligible position. Putting the
            // start in the high 32 bits makes the key sort follow Morton position, so slot numbers
            // do not depend on heap order.
            int nodeCount = heap.Count + unsplittable.Count;
            ulong[] keys = new ulong[nodeCount];
            int keyIndex = 0;
            foreach ((ClusterNode node, _) in heap.UnorderedItems)
                keys[keyIndex++] = ((ulong)(uint)node.StartIndex << 32) | (uint)node.EndIndex;
            foreach (ClusterNode node in unsplittable)
                keys[keyIndex++] = ((ulong)(uint)node.StartIndex << 32) | (uint)node.EndIndex;
            Array.Sort(keys);
            int[] memberships = new int[count];
            if (nodeCount > 0)
                Parallel.ForEach(Partitioner.Create(0, nodeCount), range =>
                {
                    for (int slot = range.Item1; slot < range.Item2; slot++)
                    {
                        int rangeStart = (int)(keys[slot] >> 32);
                        int rangeEnd = (int)(keys[slot] & uint.MaxValue);
                        for (int position = rangeStart; position < rangeEnd; position++)
                            memberships[mortonOrder[position]] = slot;
                    }
                });

            // Exempt splats get one slot each after the eligible slots, in input index order, and
            // the level's count includes them.
            int slotCounter = nodeCount;
            if (exemptCount > 0)
                for (int i = 0; i < count; i++)
                    if (exempt[i])
                        memberships[i] = slotCounter++;

            levelMemberships[targetIndex] = memberships;
            levelClusterCounts[targetIndex] = slotCounter;
            if (stageTimings != null) stageTimings.SnapshotSeconds += ElapsedSeconds(ref start);
        }

        return new KrillLodNestedClusteringResult(levelMemberships, levelClusterCounts, storageOrder, basis);
    }

    /// <summary>
    /// Returns the seconds elapsed since marker and moves marker to now.
    /// </summary>
    private static double ElapsedSeconds(ref long marker)
    {
        long now = Stopwatch.GetTimestamp();
        double seconds = (double)(now - marker) / Stopwatch.Frequency;
        marker = now;
        return seconds;
    }

    /// <summary>
    /// A contiguous range [StartIndex, EndIndex) of mortonOrder at a given octree depth. Its box
    /// comes from its splats' actual positions, not from its grid cell.
    /// </summary>
    private sealed class ClusterNode
    {
        public int StartIndex;
        public int EndIndex;
        public int Depth;
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public ClusterNode(int start, int end, int depth, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            StartIndex = start; EndIndex = end; Depth = depth;
            MinX = minX; MinY = minY; MinZ = minZ;
            MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
        }
        public int PointCount => EndIndex - StartIndex;
        public double ExtentLength()
        {
            double dx = MaxX - MinX, dy = MaxY - MinY, dz = MaxZ - MinZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        // Longest-box-edge over the median of the other two (clamped by `floor` to keep slivered edges comparable
        // with axis-aligned ones). Returns 1.0 for a perfect cube; large values mean one axis dominates and the
        // bounding box is needle-like or sheet-like.
        public double AnisotropyRatio(double floor)
        {
            double dx = MaxX - MinX, dy = MaxY - MinY, dz = MaxZ - MinZ;
            double maxEdge = Math.Max(dx, Math.Max(dy, dz));
            double minEdge = Math.Min(dx, Math.Min(dy, dz));
            double medEdge = dx + dy + dz - maxEdge - minEdge;
            // For edges 10, 1 and 0.1 the median is 1 and the ratio is 10; with a floor of 2 it
            // becomes 5. The 1e-12 lower bound keeps a flat or point-like box from dividing by
            // zero.
            return maxEdge / Math.Max(medEdge, Math.Max(floor, 1e-12));
        }
        /// <summary>
        /// A node stops splitting at one point or at depth 21, where all Morton bits are used. A
        /// node holding several splats in one grid cell is then final.
        /// </summary>
        public bool CanSplit => PointCount > 1 && Depth < MortonBits;
    }

    /// <summary>
    /// Computes the node's box by scanning its positions. The root is built only when some splat is
    /// eligible, and child runs are never empty, so the sentinel bounds are always replaced.
    /// </summary>
    private static ClusterNode MakeNode(ReadOnlySpan<SplatData> splats, int[] order, int start, int end, int depth)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        for (int position = start; position < end; position++)
        {
            int splatIndex = order[position];
            double x = splats[splatIndex].PositionX;
            double y = splats[splatIndex].PositionY;
            double z = splats[splatIndex].PositionZ;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
        }
        return new ClusterNode(start, end, depth, minX, minY, minZ, maxX, maxY, maxZ);
    }

    /// <summary>
    /// Because the codes are sorted, splats sharing the 3-bit octant at the next depth are
    /// contiguous, so one scan finds the children as runs. At depth 0 the shift is 60 and reads the
    /// top x, y and z bits; at depth 20 it is 0. For octants 0,0,3,3,3,7 the children are [0,2),
    /// [2,5) and [5,6), each at depth + 1.
    /// </summary>
    private static void PartitionChildren(ReadOnlySpan<SplatData> splats, int[] order, ulong[] codes, ClusterNode node, List<ClusterNode> children)
    {
        children.Clear();
        int shift = 3 * (MortonBits - 1 - node.Depth);
        int childStart = node.StartIndex;
        ulong currentOctant = ((ulong)codes[node.StartIndex] >> shift) & 7;
        for (int position = node.StartIndex + 1; position <= node.EndIndex; position++)
        {
            // ulong.MaxValue at EndIndex never equals a 3-bit octant, so it closes the final run.
            ulong octant = position < node.EndIndex ? ((ulong)codes[position] >> shift) & 7 : ulong.MaxValue;
            if (octant != currentOctant)
            {
                children.Add(MakeNode(splats, order, childStart, position, node.Depth + 1));
                childStart = position;
                currentOctant = octant;
            }
        }
    }

    private static void Enqueue(PriorityQueue<ClusterNode, (int, int)> heap, ClusterNode node, ref int creationCounter)
    {
        heap.Enqueue(node, (-node.PointCount, creationCounter++));
    }

    /// <summary>
    /// Within each run of equal codes, sorts that segment of indices by value. The codes are left
    /// in place, which is fine because they are equal within a run.
    /// </summary>
    private static void StableSortRunsByInputIndex(ulong[] codes, int[] order)
    {
        int runStart = 0;
        for (int position = 1; position <= codes.Length; position++)
        {
            if (position == codes.Length || codes[position] != codes[runStart])
            {
                if (position - runStart > 1)
                    Array.Sort(order, runStart, position - runStart);
                runStart = position;
            }
        }
    }

    /// <summary>
    /// Interleaves the three 21-bit coordinates, with x in the highest bit of each triple. Sorted
    /// codes then follow a Z-order curve, and each depth's octant is three adjacent bits.
    /// </summary>
    private static ulong Morton(uint x, uint y, uint z)
    {
        return (Spread(x) << 2) | (Spread(y) << 1) | Spread(z);
    }

    /// <summary>
    /// Masks the value to 21 bits, then uses shift-and-mask steps to move bit i to bit 3i. This
    /// leaves two zero bits between neighbours for the other axes.
    /// </summary>
    private static ulong Spread(uint value)
    {
        ulong x = value & 0x1FFFFFUL;
        x = ((x & 0xFFFFFFFFUL) | (x << 32)) & 0x001F00000000FFFFUL;
        x = (x | (x << 16)) & 0x001F0000FF0000FFUL;
        x = (x | (x << 8)) & 0x100F00F00F00F00FUL;
        x = (x | (x << 4)) & 0x10C30C30C30C30C3UL;
        return (x | (x << 2)) & 0x1249249249249249UL;
    }
}
