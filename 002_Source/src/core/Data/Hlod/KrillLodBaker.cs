/*
 * Turns one page of leaf splats into a set of coarser proxy levels. Bake precomputes per-leaf σ
 * and radii and derives an absolute extent cap from the leaf-median radius. It then runs the
 * nested clusterer once for every configured reduction and calls MergeClusters per level,
 * collapsing each cluster into one splat with blended colour and, when supplied, 45-byte SH. An
 * optional cells level is clustered afterwards in the same Morton basis, and every baked cluster
 * is mapped to one cell. BuildLevel is a single-level path over the octree clusterer that shares
 * the same merge.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Krill.Diagnostics;
using Krill.Packed;

namespace Krill.Data.Hlod;

/// <summary>
/// Per-page LOD baker. Clusters each page's leaf splats into nested levels, then merges each
/// cluster into one proxy via a spatial moment merge with SH blending. Deterministic:
/// same input → same output.
/// </summary>
public static class KrillLodBaker
{
    /// <summary>
    /// Bytes per leaf in the SH stream, one quantized coefficient each. leafShRest is read as N
    /// consecutive runs of this size, and proxy SH is written the same way.
    /// </summary>
    private const int ShRestCoefficients = 45;

    /// <summary>Bakes one level per configured reduction. The extent cap is absolute: the
    /// options' multiplier times the page's leaf-median σ_max.</summary>
    public static KrillLodBakeResult Bake(SplatData[] leaves,
                                          KrillLodBakeOptions options = null,
                                          byte[] leafShRest = null)
    {
        ArgumentNullException.ThrowIfNull(leaves);
        // A null options object falls back to defaults, so Reductions and the multipliers below
        // are always read from an instance.
        options ??= new KrillLodBakeOptions();

        var totalSw = Stopwatch.StartNew();
        int N = leaves.Length;
        // An empty page returns no levels, zero medians, no storage order, no clustering, no
        // nesting and no timings, before any stage runs.
        if (N == 0)
        {
            return new KrillLodBakeResult(
                System.Array.Empty<KrillLodLevelResult>(), 0.0, 0.0, System.Array.Empty<int>(), null, null, null);
        }

        /* Shape validation. The leaf SH section, when present, must be N × 45
           bytes; anything else is ignored and the proxy bake stays DC-only. */
        if (leafShRest != null && leafShRest.Length != (long)N * ShRestCoefficients)
        {
            KrillLogger.Warn(
                $"[KrillLodBaker] leafShRest length {leafShRest.Length} != {N} × {ShRestCoefficients}; ignoring SH stream.");
            leafShRest = null;
        }

        // Non-finite positions or scales are only counted and logged. The leaves still flow
        // unchanged into every later stage.
        int nonFiniteLeaves = 0;
        for (int i = 0; i < N; i++)
        {
            ref SplatData s = ref leaves[i];
            if (!float.IsFinite(s.PositionX) || !float.IsFinite(s.PositionY) || !float.IsFinite(s.PositionZ) ||
                !float.IsFinite(s.ScaleX) || !float.IsFinite(s.ScaleY) || !float.IsFinite(s.ScaleZ))
            {
                nonFiniteLeaves++;
            }
        }
        if (nonFiniteLeaves > 0)
        {
            KrillLogger.Warn(
                $"[KrillLodBaker] Bake input has {nonFiniteLeaves} of {N} leaves with non-finite position or scale.");
        }

        var timings = new KrillLodBakeStageTimings();

        /* Leaf σ precompute (parallel; each leaf independent). */
        var leafScales = new float[N * 3];
        var leafRadii = new float[N];
        long leafSigmaTicks = Stopwatch.GetTimestamp();
        // Scales are stored as logarithms, so exp gives the per-axis σ. The radius is twice the
        // geometric mean of the two largest axes: σ 1, 2, 4 give smin 1, smax 4, smid 2 and a
        // radius of 2·√8 ≈ 5.66. Each iteration writes only its own slots, so the parallel loop
        // needs no locking.
        Parallel.For(0, N, i =>
        {
            float sx = MathF.Exp(leaves[i].ScaleX);
            float sy = MathF.Exp(leaves[i].ScaleY);
            float sz = MathF.Exp(leaves[i].ScaleZ);
            leafScales[i * 3 + 0] = sx;
            leafScales[i * 3 + 1] = sy;
            leafScales[i * 3 + 2] = sz;
            float smin = MathF.Min(sx, MathF.Min(sy, sz));
            float smax = MathF.Max(sx, MathF.Max(sy, sz));
            float smid = sx + sy + sz - smin - smax;
            leafRadii[i] = 2.0f * MathF.Sqrt(MathF.Max(smid * smax, 0.0f));
        });
        timings.SigmaPrecomputeSeconds = ElapsedSeconds(leafSigmaTicks);

        long medianTicks = Stopwatch.GetTimestamp();
        double leafMedianSigmaMax = Median(leafRadii);
        timings.LeafMedianSeconds = ElapsedSeconds(medianTicks);

        // The median leaf radius is the page's reference size, and the cap scales it by the
        // options' multiplier. For example, a multiplier of 32 and a median of 0.05 give a cap of
        // 1.6.
        double absoluteSigmaCap = options.ExtentCapMultiplier * leafMedianSigmaMax;

        /* Leaf bbox diagonal for the σ floor. */
        long bboxTicks = Stopwatch.GetTimestamp();
        double bboxDiag = PageBoundingBoxDiagonal(leaves);
        timings.BboxSeconds = ElapsedSeconds(bboxTicks);

        const double LEAF_SIGMA_RELATIVE_TOLERANCE = 1e-7;
        // The floor is a variance: 1e-7 of the page diagonal, squared. A diagonal of 100 gives
        // 1e-5 and a floor of 1e-10. MergeClusters compares covariance eigenvalues against it and
        // uses it for the σ of weightless clusters.
        double sigmaTolSq = LEAF_SIGMA_RELATIVE_TOLERANCE * bboxDiag;
        sigmaTolSq *= sigmaTolSq;

        // One accumulator serves every level. MergeClusters uses the first channel for geometry
        // (position mean and second moment) and the second for the RGB colour mean. The 45-wide
        // channel is registered only when an SH stream survived the length check.
        var accumulator = new KrillMomentAccumulator();
        var dcChannel = accumulator.RegisterChannel("dcColor",
                                                     3,
                                                     KrillMomentOrder.SecondMoment);
        var shChannel = accumulator.RegisterChannel("shRest",
                                                     3,
                                                     KrillMomentOrder.Mean);
        KrillMomentChannelHandle? shRestChannel = leafShRest != null
            ? accumulator.RegisterChannel("proxyShRest",
                                           ShRestCoefficients,
                                           KrillMomentOrder.Mean)
            : null;

        var targetCounts = new int[options.Reductions.Count];
        for (int i = 0; i < targetCounts.Length; i++)
        {
            // Each reduction becomes a target cluster count of N / reduction, rounded and never
            // below 1. N 1000 with reduction 8 targets 125, and reduction 5000 still yields 1.
            targetCounts[i] = Math.Max(1, (int)Math.Round((double)N / (double)options.Reductions[i]));
        }

        long clusterTicks = Stopwatch.GetTimestamp();
        // All levels come from one clustering call, so every level's ids index the same leaves.
        // The result carries one storage order and the Morton basis that the cells level reuses.
        var nestedClustering = KrillLodNestedClusterer.Cluster(
            leaves,
            targetCounts,
            absoluteSigmaCap,
            leafRadii,
            absoluteSigmaCap,
            options.ExtentAnisotropyRatioCap,
            leafMedianSigmaMax,
            timings.ClusterStages,
            null);
        timings.ClusterSeconds = ElapsedSeconds(clusterTicks);

        var results = new List<KrillLodLevelResult>(options.Reductions.Count);
        // Levels are merged one after another because they share the accumulator and the timings
        // object; the parallelism is inside each merge.
        for (int li = 0; li < options.Reductions.Count; li++)
        {
            var proxies = MergeClusters(
                leaves, leafScales,
                nestedClustering.ClusterIdsPerLevel[li],
                nestedClustering.ClusterCountPerLevel[li],
                sigmaTolSq,
                accumulator,
                dcChannel,
                shChannel,
                leafShRest,
                shRestChannel,
                timings,
                out double levelMedianSigmaMax,
                out float[] proxySigmaMax,
                out byte[] proxyShRest);
            results.Add(new KrillLodLevelResult(options.Reductions[li], proxies, levelMedianSigmaMax, proxySigmaMax, proxyShRest));
        }

        /* Optional cells sub-level nesting. */
        long nestingTicks = Stopwatch.GetTimestamp();
        // Nesting runs after every level is merged and may return null; the result still carries
        // the levels in that case.
        KrillLodNesting nesting = BuildNesting(leaves, nestedClustering, options, N, absoluteSigmaCap, leafRadii, leafMedianSigmaMax, timings.NestingClusterStages);
        timings.NestingSeconds = ElapsedSeconds(nestingTicks);

        totalSw.Stop();
        return new KrillLodBakeResult(results, leafMedianSigmaMax, totalSw.Elapsed.TotalSeconds, nestedClustering.StorageOrder, nestedClustering, nesting, timings);
    }

    private static double ElapsedSeconds(long startTicks)
    {
        // Converts a Stopwatch.GetTimestamp delta to seconds through Stopwatch.Frequency.
        return (double)(Stopwatch.GetTimestamp() - startTicks) / Stopwatch.Frequency;
    }

    /// <summary>
    /// Clusters a cells level in the same Morton basis as the nested levels and maps every
    /// cluster of each level to its parent cell. Returns null when the cells level is disabled,
    /// when the input is empty, or when a clustering yields invalid ids.
    /// </summary>
    private static KrillLodNesting? BuildNesting(
        SplatData[] leaves,
        KrillLodNestedClusteringResult? nestedClustering,
        KrillLodBakeOptions options,
        int N,
        double absoluteSigmaCap,
        float[] leafSigmaMax,
        double leafMedianSigmaMax,
        KrillLodClusterStageTimings? cellStageTimings = null)
    {
        // Returns null, with an info log, when cells are off (non-positive reduction), when there
        // is no level clustering, or when the page is empty.
        if (options.CellReduction <= 0 || nestedClustering == null || N == 0)
        {
            KrillLogger.Info($"[KrillLodBaker] Cells sub-level disabled (reduction={options.CellReduction}, levels={(nestedClustering == null ? "none" : "ok")}, n={N}).");
            return null;
        }

        /* The cells target is at least the largest reduction, so cells are never finer
           than any baked level. */
        int maxReductionTarget = 1;
        for (int i = 0; i < options.Reductions.Count; i++)
        {
            maxReductionTarget = Math.Max(maxReductionTarget, options.Reductions[i]);
        }
        // Raising the target to the largest reduction keeps cells at least as coarse as every
        // level. Reductions 4 and 16 with CellReduction 8 give a cell target of 16, and N 100000
        // then asks for 6250 cells.
        int cellTarget = Math.Max(options.CellReduction, maxReductionTarget);
        int cellK = Math.Max(1, (int)Math.Round((double)N / (double)cellTarget));
        // Passing the nested result's Morton basis clusters the cells in the same ordering as the
        // baked levels.
        var cellClustering = KrillLodNestedClusterer.Cluster(
            leaves,
            new[] { cellK },
            0.0,
            leafSigmaMax,
            absoluteSigmaCap,
            0.0,
            leafMedianSigmaMax,
            cellStageTimings,
            nestedClustering.MortonBasis);
        int[] cellIds = cellClustering.ClusterIdsPerLevel[0];
        int cellClusterCount = cellClustering.ClusterCountPerLevel[0];
        // Ids must cover every leaf. A missing or wrong-length array abandons nesting instead of
        // indexing out of range below.
        if (cellIds == null || cellIds.Length != N)
        {
            KrillLogger.Warn($"[KrillLodBaker] Cells clusterer returned invalid ids (length={cellIds?.Length.ToString() ?? "null"}, expected={N}); skipping cells sub-level.");
            return null;
        }

        /* Merge consecutive small cells (fewer than cellCountCap splats) while the combined
           count stays within the cells target. Order is preserved. */
        const int cellCountCap = 1024;
        {
            // Counts splats per cell. Ids are used directly as indices, so they must lie in [0,
            // cellClusterCount).
            var counts = new int[cellClusterCount];
            for (int i = 0; i < N; i++)
            {
                counts[cellIds[i]]++;
            }

            var rebucketed = new int[cellClusterCount];
            int combined = -1;
            int combinedCount = 0;
            // Walks cells in id order, folding a small cell into the running group while the group
            // total stays within cellTarget. A cell of 1024 or more always opens its own group and
            // leaves combinedCount at 0, so the next small cell cannot join it. With target 4096,
            // counts 500, 300, 2000 and 100 get new ids 0, 0, 1, 2.
            for (int id = 0; id < cellClusterCount; id++)
            {
                int c = counts[id];
                bool isSmall = c < cellCountCap;
                bool canJoinPrevious = isSmall && combinedCount > 0 && combinedCount + c <= cellTarget;
                if (canJoinPrevious)
                {
                    rebucketed[id] = combined;
                    combinedCount += c;
                }
                else
                {
                    rebucketed[id] = ++combined;
                    combinedCount = isSmall ? c : 0;
                }
            }
            int newClusterCount = combined + 1;
            // Ids are rewritten only when some cells merged. The rewrite changes the clusterer's
            // returned array in place, and that array is the one handed to the nesting result.
            if (newClusterCount < cellClusterCount)
            {
                for (int i = 0; i < N; i++)
                {
                    cellIds[i] = rebucketed[cellIds[i]];
                }
                KrillLogger.Info($"[KrillLodBaker] Cells cell-count cap: {cellClusterCount} → {newClusterCount} cells (k={cellK}, cap={cellCountCap}, target={cellTarget}).");
                cellClusterCount = newClusterCount;
            }
        }

        int levelCount = nestedClustering.ClusterIdsPerLevel.Length;
        var parentIdsPerLevel = new int[levelCount][];
        // Within each level, every cluster takes the cell of its first leaf in leaf order. Leaves
        // of the same cluster that lie in a different cell are counted as conflicts and logged
        // with the first example, but the first assignment stands.
        for (int li = 0; li < levelCount; li++)
        {
            int[] childIds = nestedClustering.ClusterIdsPerLevel[li];
            int childClusterCount = nestedClustering.ClusterCountPerLevel[li];
            if (childIds == null || childIds.Length != N)
            {
                KrillLogger.Warn($"[KrillLodBaker] Nesting level {li} returned invalid ids (length={childIds?.Length.ToString() ?? "null"}, expected={N}); skipping nesting.");
                return null;
            }
            int[] parent = new int[childClusterCount];
            // Entries start at -1 so clusters without any leaf stay unassigned until the fill
            // pass.
            Array.Fill(parent, -1);
            int conflicts = 0;
            int firstConflictChild = -1;
            int firstConflictParentA = -1;
            int firstConflictParentB = -1;
            for (int i = 0; i < N; i++)
            {
                int c = childIds[i];
                int p = cellIds[i];
                if (parent[c] < 0)
                {
                    parent[c] = p;
                }
                else if (parent[c] != p)
                {
                    conflicts++;
                    if (firstConflictChild < 0)
                    {
                        firstConflictChild = c;
                        firstConflictParentA = parent[c];
                        firstConflictParentB = p;
                    }
                }
            }
            if (conflicts > 0)
            {
                KrillLogger.Warn($"[KrillLodBaker] {conflicts} cluster(s) at nesting level {li} mapped to multiple cells (e.g. cluster {firstConflictChild}: {firstConflictParentA} vs {firstConflictParentB}); keeping first-fit assignment.");
            }
            // Clusters with no leaves inherit the parent of the nearest preceding assigned
            // cluster, or cell 0 when none precedes. For example, parents -1, 3, -1, 5 become 0,
            // 3, 3, 5.
            int fallback = 0;
            for (int c = 0; c < childClusterCount; c++)
            {
                if (parent[c] < 0)
                {
                    parent[c] = fallback;
                }
                else
                {
                    fallback = parent[c];
                }
            }
            parentIdsPerLevel[li] = parent;
        }

        // Cell ids are per leaf; each parent array is indexed by that level's cluster id.
        return new KrillLodNesting(cellClusterCount, cellIds, parentIdsPerLevel);
    }

    /// <summary>
    /// Single-level baker: clusters the leaves with the octree clusterer and merges each cluster
    /// into one proxy. SH blending applies when a leaf SH stream of matching length is supplied.
    /// </summary>
    internal static KrillLodLevelResult BuildLevel(SplatData[] leaves, int numClusters, double sigmaExtentMultiplier = 32.0, byte[] leafShRest = null)
    {
        ArgumentNullException.ThrowIfNull(leaves);
        int N = leaves.Length;
        if (N == 0)
        {
            return new KrillLodLevelResult(numClusters, System.Array.Empty<SplatData>(), 0.0,
                                           System.Array.Empty<float>(), null);
        }
        // A mismatched SH stream is dropped without a log here, and the level is baked DC-only.
        if (leafShRest != null && leafShRest.Length != (long)N * ShRestCoefficients)
        {
            leafShRest = null;
        }

        var leafSigma3 = new float[N * 3];
        var leafSigmaMax = new float[N];
        // Same σ and radius precompute as Bake, done serially.
        for (int i = 0; i < N; i++)
        {
            float sx = MathF.Exp(leaves[i].ScaleX);
            float sy = MathF.Exp(leaves[i].ScaleY);
            float sz = MathF.Exp(leaves[i].ScaleZ);
            leafSigma3[i * 3 + 0] = sx;
            leafSigma3[i * 3 + 1] = sy;
            leafSigma3[i * 3 + 2] = sz;

            float smin = MathF.Min(sx, MathF.Min(sy, sz));
            float smax = MathF.Max(sx, MathF.Max(sy, sz));
            float smid = sx + sy + sz - smin - smax;
            leafSigmaMax[i] = 2.0f * MathF.Sqrt(MathF.Max(smid * smax, 0.0f));
        }

        double leafMedianSigmaMax = Median(leafSigmaMax);
        // With the default multiplier of 32, the cap is 32 times the leaf-median radius.
        double absoluteSigmaCap = sigmaExtentMultiplier * leafMedianSigmaMax;

        double bboxDiag = PageBoundingBoxDiagonal(leaves);
        const double LEAF_SIGMA_RELATIVE_TOLERANCE = 1e-7;
        double sigmaTolSq = LEAF_SIGMA_RELATIVE_TOLERANCE * bboxDiag;
        sigmaTolSq *= sigmaTolSq;

        var accumulator = new KrillMomentAccumulator();
        var dcChannel = accumulator.RegisterChannel("dcColor",
                                                     3,
                                                     KrillMomentOrder.SecondMoment);
        var shChannel = accumulator.RegisterChannel("shRest",
                                                     3,
                                                     KrillMomentOrder.Mean);
        KrillMomentChannelHandle? shRestChannel = leafShRest != null
            ? accumulator.RegisterChannel("proxyShRest",
                                           ShRestCoefficients,
                                           KrillMomentOrder.Mean)
            : null;

        // The octree clusterer receives a target cluster size (N / numClusters, rounded, at least
        // 1) rather than a count. It fills membership and returns the actual cluster count k,
        // which can differ from numClusters.
        int targetSize = Math.Max(1, (int)Math.Round((double)N / (double)numClusters));
        var dummyMembership = new int[N];
        int k = KrillLodOctreeClusterer.Cluster(leaves, targetSize, absoluteSigmaCap, dummyMembership,
                                                default,
                                                0.0);
        var proxies = MergeClusters(leaves, leafSigma3, dummyMembership, k, sigmaTolSq,
                                    accumulator, dcChannel, shChannel,
                                    leafShRest, shRestChannel,
                                    new KrillLodBakeStageTimings(),
                                    out double levelMedianSigmaMax,
                                    out float[] proxySigmaMax,
                                    out byte[] proxyShRest);
        // The level reports numClusters as given, while proxies has k entries.
        return new KrillLodLevelResult(numClusters, proxies, levelMedianSigmaMax, proxySigmaMax, proxyShRest);
    }

    /// <summary>
    /// Collapses each of K clusters into one proxy splat by weighted moment matching. It returns
    /// the proxies by cluster id, plus each proxy's radius and optional quantized SH. membership
    /// must hold an id in [0, K) for every leaf.
    /// </summary>
    private static SplatData[] MergeClusters(SplatData[] leaves,
                                             float[] leafScales,
                                             int[] membership,
                                             int K,
                                             double minSigma,
                                             KrillMomentAccumulator accumulator,
                                             KrillMomentChannelHandle geometryChannel,
                                             KrillMomentChannelHandle colorChannel,
                                             byte[] leafShRest,
                                             KrillMomentChannelHandle? shRestChannel,
                                             KrillLodBakeStageTimings timings,
                                             out double levelMedianSigmaMax,
                                             out float[] proxySigmaMax,
                                             out byte[] proxyShRestOut)
    {
        int N = leaves.Length;

        // Begin is called with K before any cluster is accumulated. The same accumulator comes
        // back for every level, so each merge starts here.
        accumulator.Begin(K);

        // SH output is produced only when a stream and a channel exist and K × 45 fits in an int,
        // the size of the byte array allocated below.
        bool hasShRest = leafShRest != null && shRestChannel.HasValue
                     && ((long)K * ShRestCoefficients) <= int.MaxValue;

        var proxies = new SplatData[K];
        var proxyRadii = new float[K];
        var proxyShRest = hasShRest ? new byte[K * ShRestCoefficients] : null;

        // A K of zero or less returns empty arrays and a median of 0 without reading membership.
        if (K <= 0)
        {
            levelMedianSigmaMax = 0.0;
            proxySigmaMax = proxyRadii;
            proxyShRestOut = proxyShRest;
            return proxies;
        }

        long bucketTicks = Stopwatch.GetTimestamp();
        // Counting sort: cellStarts becomes the prefix sum of cluster sizes, then members are
        // scattered in ascending leaf order. Membership 1, 0, 1 with K 2 gives starts 0, 1, 3 and
        // members 1, 0, 2. The fixed member order fixes the order of the floating-point sums
        // regardless of thread scheduling.
        var cellStarts = new int[K + 1];
        for (int i = 0; i < N; i++)
        {
            cellStarts[membership[i] + 1]++;
        }
        for (int k = 0; k < K; k++)
        {
            cellStarts[k + 1] += cellStarts[k];
        }
        var cellMembers = new int[N];
        var fill = new int[K];
        Array.Copy(cellStarts, fill, K);
        for (int i = 0; i < N; i++)
        {
            int k = membership[i];
            cellMembers[fill[k]++] = i;
        }
        timings.MergeBucketSeconds += ElapsedSeconds(bucketTicks);

        long reduceTicks = Stopwatch.GetTimestamp();
        // Clusters are split into contiguous ranges, and each cluster id belongs to one range. Its
        // output entries are therefore written by one thread only. Scratch spans are allocated
        // once per range.
        var partitioner = Partitioner.Create(0, K);
        Parallel.ForEach(partitioner, range =>
        {
            Span<double> eigenvectors = stackalloc double[9];
            Span<double> shScratch = stackalloc double[ShRestCoefficients];
            for (int k = range.Item1; k < range.Item2; k++)
            {
                int begin = cellStarts[k];
                int end = cellStarts[k + 1];

                int childCount = 0;
                double cxSum = 0.0, cySum = 0.0, czSum = 0.0;

                for (int level = begin; level < end; level++)
                {
                    int i = cellMembers[level];
                    // Positions enter the accumulator in a remapped frame: x from -X, y from -Z, z
                    // from -Y. The proxy write below applies the inverse, so the centroid lands
                    // back in splat coordinates.
                    double ax = -leaves[i].PositionX;
                    double ay = -leaves[i].PositionZ;
                    double az = -leaves[i].PositionY;
                    // The count and centroid sums include zero-weight leaves, so the fallback
                    // below still has a position.
                    childCount++;
                    cxSum += ax;
                    cySum += ay;
                    czSum += az;

                    double si_x = leafScales[i * 3 + 0];
                    double si_y = leafScales[i * 3 + 1];
                    double si_z = leafScales[i * 3 + 2];
                    // The weight is clamped opacity times the sum of pairwise σ products: opacity
                    // 0.5 with σ 1, 2, 4 gives 0.5 × 14 = 7. Leaves with weight 0 add nothing to
                    // any channel.
                    double sigmaSq = si_x * si_y + si_y * si_z + si_x * si_z;

                    double fSigma = Math.Clamp(leaves[i].Opacity, 0f, 1f);
                    double wi = fSigma * sigmaSq;
                    if (wi <= 0.0)
                    {
                        continue;
                    }

                    RotationMath.TransformCovariance(
                        leaves[i].RotationX, leaves[i].RotationY, leaves[i].RotationZ, leaves[i].RotationW,
                        si_x, si_y, si_z,
                        out double cxx, out double cxy, out double cxz, out double cyy, out double cyz, out double czz);

                    accumulator.AddWeight(k, wi);
                    accumulator.AddMean3(geometryChannel, k, wi, ax, ay, az);
                    // Each leaf adds its own covariance plus the outer product of its position.
                    // The second moment thus holds both the leaves' extents and the spread of
                    // their centres.
                    accumulator.AddSecondMoment3(geometryChannel, k, wi,
                        cxx + ax * ax,
                        cxy + ax * ay,
                        cxz + ax * az,
                        cyy + ay * ay,
                        cyz + ay * az,
                        czz + az * az);

                    accumulator.AddMean3(colorChannel, k, wi,
                                          leaves[i].ColorR,
                                          leaves[i].ColorG,
                                          leaves[i].ColorB);

                    if (hasShRest)
                    {
                        int leafOffset = i * ShRestCoefficients;
                        for (int j = 0; j < ShRestCoefficients; j++)
                        {
                            // Coefficients are dequantized into scratch per leaf and blended with
                            // the same weight as geometry and colour.
                            shScratch[j] = KrillShStream.Dequantize(leafShRest[leafOffset + j]);
                        }
                        accumulator.AddMeanN(shRestChannel!.Value, k, wi, shScratch);
                    }
                }

                double wSum = accumulator.GetWeight(k);
                // A cluster with no positive weight (empty, or all opacities or scales zero)
                // becomes a transparent black splat at the unweighted centroid, or at the origin
                // when empty. Its isotropic σ is √minSigma, kept above zero before the log, and
                // its SH bytes are set to the stream's zero byte.
                if (wSum <= 0.0)
                {
                    const double fallbackSigmaMult = 2.0;
                    double invCount = childCount > 0 ? 1.0 / childCount : 0.0;
                    double meanCx = cxSum * invCount;
                    double meanCy = cySum * invCount;
                    double meanCz = czSum * invCount;
                    double fallbackSigmaScalar = Math.Sqrt(minSigma);
                    float fallbackLogScale = (float)Math.Log(Math.Max(fallbackSigmaScalar, double.Epsilon));
                    proxies[k] = SplatData.Create(
                        x: (float)(-meanCx),
                        y: (float)(-meanCz),
                        z: (float)(-meanCy),
                        rotW: 0.0f, rotX: 0.0f, rotY: 0.0f, rotZ: 1.0f,
                        scaleX: fallbackLogScale,
                        scaleY: fallbackLogScale,
                        scaleZ: fallbackLogScale,
                        colR: 0.0f, colG: 0.0f, colB: 0.0f,
                        opacity: 0.0f);
                    // For equal axes, the normal radius formula also gives 2σ.
                    proxyRadii[k] = (float)(fallbackSigmaMult * fallbackSigmaScalar);
                    if (hasShRest)
                    {
                        System.MemoryExtensions.AsSpan(proxyShRest!, k * ShRestCoefficients,
                                                        ShRestCoefficients).Fill(KrillShStream.ZeroByte);
                    }
                    continue;
                }

                accumulator.GetMean3(geometryChannel, k, out double mdcx, out double mdcy, out double mdcz);
                accumulator.GetCentralSecondMoment3(geometryChannel, k,
                    out double m2xx, out double m2xy, out double m2xz,
                    out double m2yy, out double m2yz, out double m2zz);
                accumulator.GetMean3(colorChannel, k, out double mcR, out double mcG, out double mcB);

                double w = accumulator.GetWeight(k);

                // Eigenvalues are variances along the eigenvectors. Flooring each at minSigma
                // keeps σ positive and its log finite whenever the floor is above zero.
                RotationMath.Diagonalize(m2xx, m2xy, m2xz, m2yy, m2yz, m2zz, out double lam_x, out double lam_y, out double lam_z, eigenvectors);

                double sig_x = Math.Sqrt(Math.Max(lam_x, minSigma));
                double sig_y = Math.Sqrt(Math.Max(lam_y, minSigma));
                double sig_z = Math.Sqrt(Math.Max(lam_z, minSigma));

                double sigmaProduct = sig_x * sig_y + sig_y * sig_z + sig_x * sig_z;
                // Opacity inverts the leaf weight: total weight over the proxy's pairwise σ sum,
                // clamped to [0, 1]. A lone leaf with opacity 0.5 and σ 1, 2, 4 adds weight 7; if
                // the eigen σ come back as 1, 2, 4, the proxy opacity is 7 / 14 = 0.5.
                double opacityOut = sigmaProduct > 0.0 ? Math.Clamp(w / sigmaProduct, 0.0, 1.0) : 0.0;

                RotationMath.MatrixToQuaternion(eigenvectors, out float rotW, out float rotX, out float rotY, out float rotZ);

                double ms_x = Math.Min(sig_x, Math.Min(sig_y, sig_z));
                double ms_y = Math.Max(sig_x, Math.Max(sig_y, sig_z));
                double ms_mid = sig_x + sig_y + sig_z - ms_x - ms_y;
                // The proxy radius uses the same two-largest-axes formula as the leaves, so level
                // medians compare directly with the leaf median.
                double sigmaMaxProxy = 2.0 * Math.Sqrt(Math.Max(ms_mid * ms_y, 0.0));
                proxyRadii[k] = (float)sigmaMaxProxy;

                proxies[k] = SplatData.Create(
                    x: (float)(-mdcx),
                    y: (float)(-mdcz),
                    z: (float)(-mdcy),
                    rotW: rotW, rotX: rotX, rotY: rotY, rotZ: rotZ,
                    scaleX: (float)Math.Log(sig_x),
                    scaleY: (float)Math.Log(sig_y),
                    scaleZ: (float)Math.Log(sig_z),
                    colR: (float)mcR,
                    colG: (float)mcG,
                    colB: (float)mcB,
                    opacity: (float)opacityOut);

                if (hasShRest)
                {
                    // The weighted-mean SH is quantized back to one byte per coefficient at offset
                    // k × 45.
                    accumulator.GetMeanN(shRestChannel!.Value, k, shScratch);
                    int outBase = k * ShRestCoefficients;
                    for (int j = 0; j < ShRestCoefficients; j++)
                    {
                        proxyShRest![outBase + j] = KrillShStream.Quantize((float)shScratch[j]);
                    }
                }
            }
        });
        timings.MergeReduceSeconds += ElapsedSeconds(reduceTicks);

        long medianTicks = Stopwatch.GetTimestamp();
        // The level median is taken over all K radii, fallback proxies included.
        levelMedianSigmaMax = Median(proxyRadii);
        proxySigmaMax = proxyRadii;
        proxyShRestOut = proxyShRest;
        timings.ProxyMedianSeconds += ElapsedSeconds(medianTicks);
        return proxies;
    }

    /// <summary>
    /// The axis-aligned extent of the leaf positions, returned as its diagonal length. A single
    /// leaf or identical positions give 0, which makes the σ floor 0.
    /// </summary>
    private static double PageBoundingBoxDiagonal(SplatData[] leaves)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        for (int i = 0; i < leaves.Length; i++)
        {
            if (leaves[i].PositionX < minX) minX = leaves[i].PositionX;
            if (leaves[i].PositionY < minY) minY = leaves[i].PositionY;
            if (leaves[i].PositionZ < minZ) minZ = leaves[i].PositionZ;
            if (leaves[i].PositionX > maxX) maxX = leaves[i].PositionX;
            if (leaves[i].PositionY > maxY) maxY = leaves[i].PositionY;
            if (leaves[i].PositionZ > maxZ) maxZ = leaves[i].PositionZ;
        }

        double dx = maxX - minX;
        double dy = maxY - minY;
        double dz = maxZ - minZ;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Takes the median of a sorted copy, leaving the caller's array untouched. Odd lengths take
    /// the middle value and even lengths average the middle pair, so 3, 1, 2, 5 gives 2.5; an empty
    /// array gives 0.
    /// </summary>
    private static double Median(float[] values)
    {
        if (values.Length == 0)
        {
            return 0.0;
        }
        var sorted = (float[])values.Clone();
        System.Array.Sort(sorted);
        int mid = sorted.Length / 2;
        if (sorted.Length % 2 == 1)
        {
            return sorted[mid];
        }
        return 0.5 * (sorted[mid - 1] + sorted[mid]);
    }
}
