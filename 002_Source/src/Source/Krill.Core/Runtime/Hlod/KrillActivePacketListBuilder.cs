/*
 * Selects which splat packets of a runtime snapshot are drawn for one viewport, and records each
 * one with its instance and clipping-volume range in an active packet list. Build walks the
 * assembly hierarchy with an explicit stack and culls assemblies and instances by visibility flags
 * and the frustum. Each surviving instance then goes to a single-level packet span, a per-region
 * selection staged in parallel slot arrays, or the aggregate emit. Level choices persist between
 * calls in dictionaries keyed by instance id and viewport. These give hysteresis and sticky
 * coarsening, and they are cleared or pruned once they pass size thresholds. Per-packet volume
 * tests classify packet bounds against planes, boxes, oriented boxes and convex-piece unions, and
 * counters for paths, flips and the budget pass are collected in a probe that is copied to the
 * destination.
 */
namespace Krill.Runtime.Hlod;

using App.Resources;
using LocalizedStrings = App.Resources;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Runtime.Scene;

/// <summary>
/// Builds the active packet list for each runtime view.
/// </summary>
/// <remarks>
/// Every visible instance takes one of three paths:
/// <list type="bullet">
/// <item><description>Path 0: one LOD packet set, chosen from the projected error with hysteresis.</description></item>
/// <item><description>Path 1: per-region levels, later fitted to the splat budget.</description></item>
/// <item><description>Path 2: the whole-asset aggregate when the leaf set alone exceeds the budget share.</description></item>
/// </list>
/// </remarks>
public sealed partial class KrillActivePacketListBuilder : IDisposable
{
    /// <summary>Default reveal step when no override is set.</summary>
    private const float HlodRevealStepDefault = 1.0f;

    private const float FullnessRatioFloor = 0.03f;

    private const int StickyLodPruneMinEntries = 4096;

    private const int StickyLodPruneEntriesPerInstance = 16;

    /// <summary>Minimum leaf packet count for the per-region path.</summary>
    private const int RegionalPathMinLeafPackets = 256;

    private const int RequestedDetailBudgetSplatsDefault = 1048576;

    /// <summary>Cached instance-scratch count beyond which the cache is cleared.</summary>
    private const int ScratchCachePruneThreshold = 1024;

    /// <summary>Minimum leaf splat total for the aggregate path.</summary>
    private const long AggregateMinimumSplats = 2000000L;

    /// <summary>Lower clamp bound for the reveal step override.</summary>
    private const float HlodRevealStepMinimum = 0.5f;

    /// <summary>Expanded budget used when the context does not provide one.</summary>
    private const int ExpandedBudgetCapSplats = 11_000_000;

    /// <summary>Forced-level value that reuses the last level chosen for the instance.</summary>
    internal const int CachedLevelSentinel = int.MinValue;

    /// <summary>Fraction of the expanded budget the regional selection is fitted to.</summary>
    private const float FitBudgetFraction = 0.9f;

    /// <summary>Fraction of the fit budget below which sticky levels only decay.</summary>
    private const float RelaxThresholdFraction = 0.85f;

    /// <summary>Projected error, in pixels, above which a region is not coarsened.</summary>
    private const float RelaxEndSize = 5.0f;

    /// <summary>Slot count of the level stores beyond which they are cleared.</summary>
    private const int InstanceStickyPruneRecordThreshold = 1048576;

    /// <summary>Path/level history count beyond which it is cleared.</summary>
    private const int StickyPruneStoreThreshold = 65536;

    /// <summary>
    /// Read once when the type initializes, so a later change to the environment has no effect. It
    /// is the projected-error limit that region level selection compares against, and it scales the
    /// hysteresis band in RegionLevelBand.
    /// </summary>
    private static readonly float revealStep = ReadRevealStep();

    /// <summary>Forces every instance to one level (-1 = off, <see cref="CachedLevelSentinel"/> = keep last).</summary>
    internal static volatile int ForcedLevel = -1;

    /// <summary>
    /// Holds assembly indices for the depth-first walk. Its Count can exceed the live depth,
    /// because PushAssembly overwrites slots below Count before it appends, so the separate depth
    /// counter in Build marks the real top.
    /// </summary>
    private readonly PooledBuffer<int> assemblyStack = new();

    /// <summary>Last LOD level chosen per instance and viewport.</summary>
    private readonly Dictionary<(Guid Id, int Viewport), int> stickyLodLevels = [];

    /// <summary>
    /// Scratch set of the instance ids present in the current snapshot. Only PruneStickyLodLevels
    /// rebuilds it.
    /// </summary>
    private readonly HashSet<Guid> liveInstanceIds = [];

    /// <summary>
    /// Keys marked for removal are collected here first, because stickyLodLevels cannot be modified
    /// while its keys are being enumerated.
    /// </summary>
    private readonly List<(Guid Id, int Viewport)> staleLodLevelKeys = [];

    /// <summary>Last level chosen per region, per instance and viewport.</summary>
    private readonly Dictionary<(Guid Id, int Viewport), LevelStore> levelIndexHints = [];

    /// <summary>
    /// Per-instance scratch of camera-to-region distances, reused for each regional instance and
    /// sized to the largest region count seen so far. float.MaxValue marks a region whose bounds
    /// are invalid.
    /// </summary>
    private float[] regionDistances = [];

    private long[] sortScratch = [];

    /// <summary>
    /// Region tables cached per asset key. Build clears the whole cache once it holds more than
    /// ScratchCachePruneThreshold tables.
    /// </summary>
    private readonly Dictionary<Guid, AssetRegionTable> assetRegionTables = [];

    /// <summary>Last path and level per instance and viewport, for flip statistics.</summary>
    private readonly Dictionary<(Guid Id, int Viewport), (byte Path, short Level)> lastPathAndLevel = [];

    /// <summary>
    /// Regional instances staged during the current build. Each entry owns SlotCount consecutive
    /// slots, starting at BaseSlot, in the parallel slot arrays below.
    /// </summary>
    private readonly List<InstanceEntry> regionalEntries = [];

    /// <summary>
    /// Working level per region slot, which the budget pass may raise. A value of -1 marks a region
    /// with invalid bounds, which is excluded from splat totals and coarsening.
    /// </summary>
    private int[] candidateLevels = [];

    /// <summary>
    /// Level per slot as chosen from projected error and hysteresis before any budget change. The
    /// final pass compares it with candidateLevels to tell which regions were raised.
    /// </summary>
    private int[] baseLevels = [];

    /// <summary>
    /// World-space distance from the camera to each region's bounds. It is 1 for orthographic
    /// cameras and float.MaxValue for invalid bounds, and it drives both the coarsening order and
    /// the projected-error checks.
    /// </summary>
    private float[] slotDistances = [];

    /// <summary>
    /// Whether each region's world bounds intersect the frustum. RegionSplats counts zero splats
    /// for invisible regions, and the coarsening pass skips them.
    /// </summary>
    private bool[] slotVisible = [];

    /// <summary>
    /// Set only for regions that are visible and also fully contained in the frustum.
    /// </summary>
    private bool[] slotFullyVisible = [];

    /// <summary>
    /// Sort keys for the coarsening order. The inverted distance bits go in the high part and the
    /// candidate's insertion index goes in the low 24 bits.
    /// </summary>
    private long[] packetCoarsenKeys = [];

    /// <summary>
    /// Entry index for each coarsening candidate, indexed by insertion index rather than by sorted
    /// position.
    /// </summary>
    private int[] packetCoarsenEntries = [];

    /// <summary>
    /// Region index for each coarsening candidate, indexed by insertion index like
    /// packetCoarsenEntries.
    /// </summary>
    private int[] packetCoarsenRegions = [];

    private int[] emitScratch = [];

    /// <summary>Sticky region levels raised above their base level by an earlier frame.</summary>
    private readonly Dictionary<(Guid Id, int Viewport), LevelStore> stickyLevelIndices = [];

    /// <summary>
    /// Statistics for the current build. Build resets it first and copies it to the destination
    /// last.
    /// </summary>
    private KrillHlodBuildProbe probe;

    /// <summary>
    /// Total int slots allocated across the levelIndexHints stores. GetOrCreateLevelStore grows it,
    /// and Build zeroes it when it clears that dictionary.
    /// </summary>
    private int levelIndexHintSlots;

    /// <summary>
    /// Next free slot in the parallel slot arrays. Build resets it to 0, and AddRegionalInstance
    /// advances it after staging an instance.
    /// </summary>
    private int slotCursor;

    /// <summary>
    /// Total int slots allocated across the stickyLevelIndices stores. It is kept in the same way
    /// as levelIndexHintSlots.
    /// </summary>
    private int stickyLevelIndexSlots;

    /// <summary>
    /// Number of sticky region entries that hold a level of 0 or more. It rises when a -1 entry
    /// gets a level and falls when an entry is reset to -1, and it lets the budget pass skip sticky
    /// lookups when it is zero.
    /// </summary>
    private int stickyRecordCount;

    /// <summary>
    /// Reads the reveal step once from the environment, clamped to [0.5, 8]; a missing,
    /// unparseable or non-finite value keeps the default.
    /// </summary>
    private static float ReadRevealStep()
    {
        // The variable name comes from the string table. A null result means the variable is unset
        // and the default applies.
        string? raw = Environment.GetEnvironmentVariable(LocalizedStrings.StringTable.CachedString3());
        // Parsing uses the invariant culture, so a comma decimal separator is not accepted. NaN
        // and infinities are rejected by the IsFinite check.
        if (raw != null
            && float.TryParse(
                raw.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out float parsed)
            && float.IsFinite(parsed))
        {
            // Values outside the range are pulled back in. For example, 12 becomes 8 and 0.2
            // becomes 0.5.
            float clamped = Math.Clamp(parsed, HlodRevealStepMinimum, 8f);
            KrillLogger.Info(
                LocalizedStrings.StringTable.CachedString4()
                + clamped.ToString(LocalizedStrings.StringTable.CachedString5())
                + LocalizedStrings.StringTable.CachedString6());
            return clamped;
        }

        return HlodRevealStepDefault;
    }

    /// <summary>
    /// Returns true only when the entry has an edit mask, the index lies inside it, and the flag is
    /// set. The unsigned cast also rejects negative indices.
    /// </summary>
    private static bool IsEditedRegion(in InstanceEntry entry, int region)
    {
        bool[]? editedRegions = entry.EditedRegions;
        return editedRegions != null && (uint)region < (uint)editedRegions.Length && editedRegions[region];
    }

    /// <summary>
    /// Builds the active packet list for one snapshot and traversal context.
    /// </summary>
    /// <param name="snapshot">The immutable runtime snapshot.</param>
    /// <param name="context">The traversal context.</param>
    /// <param name="destination">The destination packet list; it is cleared first.</param>
    /// <returns>The number of active packets.</returns>
    public int Build(KrillRuntimeSnapshot snapshot, in KrillTraversalContext context, KrillActivePacketList destination)
    {
        ArgumentNullException.ThrowIfNull(snapshot, LocalizedStrings.StringTable.CachedString7());
        ArgumentNullException.ThrowIfNull(destination, LocalizedStrings.StringTable.CachedString8());
        // Cleared before the empty-root return, so the list never keeps records from an earlier
        // call.
        destination.Clear();
        probe = default;
        probe.CameraValid = context.Camera.IsValid;
        // With no roots there is nothing to walk. The probe is zeroed and the method returns
        // before any pruning, regional finishing or sticky cleanup runs.
        if (snapshot.RootAssemblyIndices.Count <= 0)
        {
            destination.Probe = default;
            return 0;
        }

        // The cross-frame stores are bounded by wholesale clears. After a clear, affected
        // instances lose their hysteresis and flip history and choose levels as if seen for the
        // first time.
        if (lastPathAndLevel.Count > StickyPruneStoreThreshold)
        {
            lastPathAndLevel.Clear();
        }

        if (levelIndexHintSlots > InstanceStickyPruneRecordThreshold)
        {
            levelIndexHints.Clear();
            levelIndexHintSlots = 0;
        }

        if (assetRegionTables.Count > ScratchCachePruneThreshold)
        {
            assetRegionTables.Clear();
        }

        // Staging is per build. Resetting the cursor lets the slot arrays be reused without
        // clearing, because AddRegionalInstance writes every slot value that later passes read.
        regionalEntries.Clear();
        slotCursor = 0;
        // Both slot and record counters are reset together, so they stay consistent with the
        // emptied dictionary.
        if (stickyRecordCount > InstanceStickyPruneRecordThreshold || stickyLevelIndexSlots > InstanceStickyPruneRecordThreshold)
        {
            stickyLevelIndices.Clear();
            stickyLevelIndexSlots = 0;
            stickyRecordCount = 0;
        }

        assemblyStack.Clear();
        // Capacity for the roots only; deeper pushes grow the buffer as needed.
        assemblyStack.EnsureCapacity(snapshot.RootAssemblyIndices.Count);
        int stackDepth = 0;
        ReadOnlySpan<int> roots = snapshot.RootAssemblyIndices.AsReadOnlySpan();
        for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
        {
            PushAssembly(roots[rootIndex], ref stackDepth);
        }

        while (stackDepth > 0)
        {
            // Popping from the top gives a depth-first order, with the most recently pushed
            // assembly handled first.
            int assemblyIndex = assemblyStack[--stackDepth];
            RuntimeAssemblyRecord assembly = snapshot.Assemblies[assemblyIndex];
            // Children are pushed only after this check, so an assembly that is hidden or outside
            // the frustum removes its whole subtree.
            if (!IsVisible(assembly.VisibilityFlags) || !context.Frustum.Intersects(in assembly.WorldBounds))
            {
                continue;
            }

            for (int child = 0; child < assembly.ChildCount; child++)
            {
                int childIndex = snapshot.AssemblyChildren[assembly.FirstChild + child];
                PushAssembly(childIndex, ref stackDepth);
            }

            for (int member = 0; member < assembly.InstanceCount; member++)
            {
                int instanceIndex = snapshot.AssemblyInstances[assembly.FirstInstance + member];
                RuntimeInstanceRecord instance = snapshot.Instances[instanceIndex];
                if (!IsVisible(instance.VisibilityFlags) || !context.Frustum.Intersects(in instance.WorldBounds))
                {
                    continue;
                }

                RuntimeAssetRecord asset = snapshot.Assets[instance.AssetIndex];
                float volumeExpansion = 0f;
                // The expansion grows packet bounds before the volume tests. It stays 0 when
                // volume culling is off or the asset has no expansion entry.
                if (context.EnableVolumeCulling && instance.AssetIndex < snapshot.AssetCutBoundsExpansions.Count)
                {
                    volumeExpansion = snapshot.AssetCutBoundsExpansions[instance.AssetIndex];
                }

                // The flat LOD arrays hold MaxLodLevels entries per asset, so level L of this
                // asset sits at lodBase + L.
                int lodBase = instance.AssetIndex * KrillRuntimeSnapshot.MaxLodLevels;
                // SelectInstanceLevel may also store a sticky level for this instance and
                // viewport, even though the lines below can override the level it returns.
                int level = SelectInstanceLevel(snapshot, in context, in instance, lodBase);
                bool forceLeaf = instance.AssetIndex >= 0
                    && instance.AssetIndex < snapshot.AssetForceLeafLevels.Count
                    && snapshot.AssetForceLeafLevels[instance.AssetIndex];
                bool[]? editedRegions = instance.AssetIndex >= 0 && instance.AssetIndex < snapshot.AssetEditedRegions.Count
                    ? snapshot.AssetEditedRegions[instance.AssetIndex]
                    : null;
                // Forced-leaf assets and assets with edited regions are pinned to level 0. This
                // also matters for routing, because the aggregate path accepts only level 0.
                if (forceLeaf || editedRegions != null)
                {
                    level = 0;
                }

                // Emergency coarsening runs after the leaf pin and overrides it. It also disables
                // the regional path and, when a coarser level exists, the aggregate path, so such
                // instances normally take path 0.
                if (context.EmergencyCoarsen)
                {
                    level = CoarsestAvailableLevel(snapshot, lodBase, instance.AssetIndex, level);
                }

                // Regional is tried before aggregate. Forced-leaf assets never take the regional
                // path even when they qualify.
                if (!forceLeaf && UseRegionalPath(snapshot, in context, in instance, lodBase, level))
                {
                    RecordPathAndLevel(in context, in instance, 1, level);
                    // Nothing is emitted for this instance yet, because its regions are only
                    // staged for the later selection and budget step.
                    AddRegionalInstance(snapshot, in context, in instance, instanceIndex, volumeExpansion, editedRegions, destination);
                }
                else if (UseAggregatePath(snapshot, in context, in instance, lodBase, level))
                {
                    RecordPathAndLevel(in context, in instance, 2, level);
                    EmitAggregatePackets(snapshot, in context, in instance, instanceIndex, lodBase, volumeExpansion, destination);
                }
                else
                {
                    RecordPathAndLevel(in context, in instance, 0, level);
                    int firstPacket;
                    int packetCount;
                    bool fullSpanFallback = false;
                    // If the chosen level has no packets, or the LOD tables do not cover it, the
                    // whole asset packet span is drawn instead and counted as a full-span
                    // fallback.
                    if (instance.AssetIndex >= 0
                        && lodBase + level < snapshot.AssetLodPacketCounts.Count
                        && snapshot.AssetLodPacketCounts[lodBase + level] > 0)
                    {
                        firstPacket = snapshot.AssetLodFirstPackets[lodBase + level];
                        packetCount = snapshot.AssetLodPacketCounts[lodBase + level];
                    }
                    else
                    {
                        firstPacket = asset.FirstPacket;
                        packetCount = asset.PacketCount;
                        fullSpanFallback = true;
                    }

                    probe.Path0Instances++;
                    if (level == 0)
                    {
                        probe.Path0LeafInstances++;
                    }

                    if (fullSpanFallback)
                    {
                        probe.FullSpanFallbackInstances++;
                    }

                    long emitted = 0;
                    // Each packet in the span is frustum-tested separately, using its local bounds
                    // transformed by the instance matrix.
                    for (int offset = 0; offset < packetCount; offset++)
                    {
                        int packetIndex = firstPacket + offset;
                        RuntimePacketRecord packet = snapshot.Packets[packetIndex];
                        KrillAabb worldBounds = packet.LocalBounds.Transform(in instance.LocalToWorld);
                        if (context.Frustum.Intersects(in worldBounds))
                        {
                            int countBefore = destination.Count;
                            EmitPacket(snapshot, in context, in instance, instanceIndex, packetIndex, in worldBounds, volumeExpansion, destination);
                            // Splats count only if EmitPacket actually appended a record, because
                            // a volume verdict can skip the packet. A negative SourceCount
                            // contributes 0.
                            if (destination.Count > countBefore)
                            {
                                emitted += Math.Max(0, packet.SourceCount);
                            }
                        }
                    }

                    probe.Path0Emitted += emitted;
                    if (fullSpanFallback)
                    {
                        probe.FullSpanFallbackEmitted += emitted;
                    }
                }
            }
        }

        // Runs after every path 0, aggregate and fallback packet is already in the destination,
        // because ApplyRegionalBudget sums the splats of records already present.
        FinalizeRegionalSelections(snapshot, in context, destination);
        // Runs after selection, so the entries for live instances have just been refreshed; only
        // the stale keys are removed.
        PruneStickyLodLevels(snapshot);
        destination.Probe = probe;
        return destination.Count;
    }

    private void RecordPathAndLevel(in KrillTraversalContext context, in RuntimeInstanceRecord instance, byte path, int level)
    {
        (Guid Id, int Viewport) key = (instance.InstanceId, context.ViewportIndex);
        (byte Path, short Level) current = (path, (short)level);
        // The first time a key is seen no flip is counted; only its path and level are stored.
        if (lastPathAndLevel.TryGetValue(key, out (byte Path, short Level) previous))
        {
            if (previous.Path != current.Path || previous.Level != current.Level)
            {
                // When both path and level change, only a path flip is counted.
                if (previous.Path != current.Path)
                {
                    probe.PathFlipCount++;
                }
                else
                {
                    probe.LevelFlipCount++;
                }

                probe.LastFlipFromPath = previous.Path;
                probe.LastFlipToPath = current.Path;
                probe.LastFlipFromLevel = previous.Level;
                probe.LastFlipToLevel = current.Level;
                // A flip distance of -1 means no distance was measured, either because the camera
                // is invalid or because it is orthographic.
                probe.LastFlipDistance = context.Camera.IsValid && !context.Camera.IsOrthographic
                    ? DistanceToBounds(in instance.WorldBounds, in context.Camera.Position)
                    : -1f;
            }
        }

        lastPathAndLevel[key] = current;
    }

    /// <summary>
    /// The level argument plays no part in the decision.
    /// </summary>
    private static bool UseRegionalPath(KrillRuntimeSnapshot snapshot, in KrillTraversalContext context, in RuntimeInstanceRecord instance, int lodBase, int level)
    {
        // The regional path is unavailable under a forced level, an invalid camera, emergency
        // coarsening or an asset index outside the LOD tables.
        if (ForcedLevel != -1
            || !context.Camera.IsValid
            || context.EmergencyCoarsen
            || instance.AssetIndex < 0
            || instance.AssetIndex >= snapshot.AssetLodLevelCounts.Count)
        {
            return false;
        }

        if (snapshot.AssetLodLevelCounts[instance.AssetIndex] <= 1)
        {
            return false;
        }

        int leafSlot = lodBase;
        // The leaf level must have at least RegionalPathMinLeafPackets packets.
        if (leafSlot >= snapshot.AssetLodPacketCounts.Count || snapshot.AssetLodPacketCounts[leafSlot] < RegionalPathMinLeafPackets)
        {
            return false;
        }

        int firstPacket = snapshot.AssetLodFirstPackets[leafSlot];
        // Region tagging is judged from the first leaf packet alone; a RegionId of 0 or more marks
        // the asset as region-tagged.
        return firstPacket >= 0 && firstPacket < snapshot.Packets.Count && snapshot.Packets[firstPacket].RegionId >= 0;
    }

    private static bool UseAggregatePath(KrillRuntimeSnapshot snapshot, in KrillTraversalContext context, in RuntimeInstanceRecord instance, int lodBase, int level)
    {
        // Only leaf-level instances qualify, and a forced level always disables this path.
        if (ForcedLevel != -1
            || level != 0
            || instance.AssetIndex < 0
            || instance.AssetIndex >= snapshot.AssetLodLevelCounts.Count
            || lodBase >= snapshot.AssetLodPacketCounts.Count)
        {
            return false;
        }

        int firstPacket = snapshot.AssetLodFirstPackets[lodBase];
        int packetCount = snapshot.AssetLodPacketCounts[lodBase];
        // The leaf span must be non-empty and fit inside the packet table.
        if (firstPacket < 0 || packetCount <= 0 || firstPacket + packetCount > snapshot.Packets.Count)
        {
            return false;
        }

        // Multi-level assets with region-tagged leaves are excluded here. Such assets reach this
        // check only when the regional path rejected them, for example because they have too few
        // leaf packets.
        if (snapshot.AssetLodLevelCounts[instance.AssetIndex] > 1 && snapshot.Packets[firstPacket].RegionId >= 0)
        {
            return false;
        }

        ReadOnlySpan<RuntimePacketRecord> packets = snapshot.Packets.AsReadOnlySpan();
        long total = 0;
        for (int offset = 0; offset < packetCount; offset++)
        {
            // Negative source counts are treated as 0.
            total += Math.Max(0, packets[firstPacket + offset].SourceCount);
        }

        // Assets below two million leaf splats never use the aggregate path, whatever the budget.
        if (total < AggregateMinimumSplats)
        {
            return false;
        }

        // For example, with an expanded budget of 8,000,000 the threshold is 4,000,000, so a
        // 4,500,000-splat leaf set takes the aggregate path.
        return total > AggregateBudgetThreshold(in context);
    }

    private static long AggregateBudgetThreshold(in KrillTraversalContext context)
    {
        // Half the expanded budget, falling back to half of ExpandedBudgetCapSplats (5,500,000)
        // when the context budget is 0 or less.
        return (long)((context.ExpandedSplatBudget > 0 ? context.ExpandedSplatBudget : ExpandedBudgetCapSplats) * 0.5);
    }

    private void AddRegionalInstance(
        KrillRuntimeSnapshot snapshot,
        in KrillTraversalContext context,
        in RuntimeInstanceRecord instance,
        int instanceIndex,
        float volumeExpansion,
        bool[]? editedRegions,
        KrillActivePacketList destination)
    {
        int assetIndex = instance.AssetIndex;
        int levelCount = snapshot.AssetLodLevelCounts[assetIndex];
        RuntimeAssetRecord asset = snapshot.Assets[assetIndex];
        int firstPacket = asset.FirstPacket;
        int packetCount = asset.PacketCount;
        // An empty or negative asset span returns before any slots are reserved, so the instance
        // stages nothing and emits nothing.
        if (firstPacket < 0 || packetCount <= 0)
        {
            return;
        }

        int endPacket = firstPacket + packetCount;
        ReadOnlySpan<RuntimePacketRecord> packets = snapshot.Packets.AsReadOnlySpan();
        if (endPacket > packets.Length)
        {
            return;
        }

        // The largest axis scale makes the projected error conservative for non-uniformly scaled
        // instances.
        float maxScale = MaxAxisScale(in instance.LocalToWorld);
        AssetRegionTable scratch = GetAssetRegionTable(in asset, packets, firstPacket, endPacket);
        int regionCount = scratch.RegionCount;
        // Assets whose table is flagged for fallback, or that have no regions, emit their whole
        // packet span immediately and are not staged.
        if (scratch.UseFallback || regionCount <= 0)
        {
            EmitAssetPackets(snapshot, in context, in instance, instanceIndex, packets, firstPacket, endPacket, volumeExpansion, destination);
            return;
        }

        EnsureRegionDistanceCapacity(regionCount);
        // The slots are reserved here but not committed; slotCursor moves only after the entry is
        // added below.
        int baseSlot = ReserveSlots(regionCount);
        float[] levelErrors = scratch.LevelErrors;
        KrillVector3 cameraPosition = context.Camera.Position;
        bool orthographic = context.Camera.IsOrthographic;
        KrillAabb[] regionBounds = scratch.RegionBounds;
        for (int region = 0; region < regionCount; region++)
        {
            KrillAabb localBounds = regionBounds[region];
            // A region with invalid bounds gets float.MaxValue as its distance and is marked
            // invisible. The level loop then stages it as -1.
            if (!localBounds.IsValid)
            {
                regionDistances[region] = float.MaxValue;
                slotVisible[baseSlot + region] = false;
                slotFullyVisible[baseSlot + region] = false;
                slotDistances[baseSlot + region] = float.MaxValue;
            }
            else
            {
                KrillAabb worldBounds = localBounds.Transform(in instance.LocalToWorld);
                // Orthographic cameras use a distance of 1, because the projection ignores
                // distance in that case.
                regionDistances[region] = orthographic ? 1f : DistanceToBounds(in worldBounds, in cameraPosition);
                slotDistances[baseSlot + region] = regionDistances[region];
                bool visible = context.Frustum.Intersects(in worldBounds);
                slotVisible[baseSlot + region] = visible;
                slotFullyVisible[baseSlot + region] = visible && context.Frustum.ContainsFully(in worldBounds);
            }
        }

        // The hint store remembers each region's last level for hysteresis and starts at -1 for
        // regions never seen.
        int[] regionLevels = GetOrCreateLevelStore(levelIndexHints, instance.InstanceId, context.ViewportIndex, regionCount, ref levelIndexHintSlots);
        for (int region = 0; region < regionCount; region++)
        {
            int slot = baseSlot + region;
            if (regionDistances[region] == float.MaxValue)
            {
                candidateLevels[slot] = -1;
                baseLevels[slot] = -1;
            }
            else
            {
                // The distance is floored at 0.0001, so a camera inside the region bounds does not
                // cause a division by zero.
                float distance = MathF.Max(regionDistances[region], 0.0001f);
                int level = SelectRegionLevel(in context, regionLevels, levelErrors, region, levelCount, maxScale, distance);
                // Edited regions are pinned to the leaf level after selection, but the selected
                // level is still stored as the region's hint.
                if (editedRegions != null && (uint)region < (uint)editedRegions.Length && editedRegions[region])
                {
                    level = 0;
                }

                candidateLevels[slot] = level;
                baseLevels[slot] = level;
            }
        }

        regionalEntries.Add(new InstanceEntry
        {
            InstanceIndex = instanceIndex,
            InstanceId = instance.InstanceId,
            BaseSlot = baseSlot,
            SlotCount = regionCount,
            LevelCount = levelCount,
            MaxScale = maxScale,
            VolumeExpansion = volumeExpansion,
            AssetFirstPacket = firstPacket,
            Scratch = scratch,
            EditedRegions = editedRegions,
        });
        // Committing the cursor makes the next instance's slots start right after this one's
        // regions.
        slotCursor = baseSlot + regionCount;
    }

    /// <summary>
    /// Grows all five slot arrays together, to the required size or double the current length,
    /// whichever is larger. For example, length 100, cursor 90 and count 40 give 200. It returns
    /// the start slot but leaves slotCursor unchanged.
    /// </summary>
    private int ReserveSlots(int count)
    {
        int required = slotCursor + count;
        if (candidateLevels.Length < required)
        {
            int size = Math.Max(required, candidateLevels.Length * 2);
            Array.Resize(ref candidateLevels, size);
            Array.Resize(ref baseLevels, size);
            Array.Resize(ref slotDistances, size);
            Array.Resize(ref slotVisible, size);
            Array.Resize(ref slotFullyVisible, size);
        }

        return slotCursor;
    }

    /// <summary>
    /// Fits the regional levels to the splat budget: below the relax threshold sticky levels only
    /// decay; above it sticky levels are re-applied and the farthest regions are coarsened.
    /// </summary>
    private void ApplyRegionalBudget(KrillRuntimeSnapshot snapshot, in KrillTraversalContext context, KrillActivePacketList destination)
    {
        // For example, an expanded budget of 10,000,000 gives a fit budget of 9,000,000 and a
        // relax threshold of 7,650,000. This method reads the budget from the context directly,
        // without the ExpandedBudgetCapSplats fallback.
        long fitBudget = (long)(context.ExpandedSplatBudget * (double)FitBudgetFraction);
        long relaxThreshold = (long)(fitBudget * (double)RelaxThresholdFraction);
        ReadOnlySpan<RuntimePacketRecord> packets = snapshot.Packets.AsReadOnlySpan();
        long emittedTotal = 0;
        // The already-emitted records from paths 0 and 2 and from fallback assets count fully
        // toward the total. The regional slots add their base-level splats below.
        for (int recordIndex = 0; recordIndex < destination.Count; recordIndex++)
        {
            int packetIndex = destination.Records[recordIndex].PacketIndex;
            if ((uint)packetIndex < (uint)packets.Length)
            {
                emittedTotal += Math.Max(0, packets[packetIndex].SourceCount);
            }
        }

        long plannedTotal = emittedTotal;
        for (int entryIndex = 0; entryIndex < regionalEntries.Count; entryIndex++)
        {
            InstanceEntry entry = regionalEntries[entryIndex];
            for (int region = 0; region < entry.SlotCount; region++)
            {
                plannedTotal += RegionSplats(in entry, region, baseLevels[entry.BaseSlot + region]);
            }
        }

        probe.BudgetPassRan = true;
        probe.PlannedTotal = plannedTotal;
        probe.PostTotal = plannedTotal;
        probe.FitBudget = fitBudget;
        probe.RelaxThreshold = relaxThreshold;
        int viewport = context.ViewportIndex;
        float projectionScale = context.Camera.ProjectionScalePixels;
        // Under the relax threshold, no region is coarsened. Each sticky level steps one available
        // level back toward its base.
        if (plannedTotal <= relaxThreshold)
        {
            probe.FullRelax = true;
            if (stickyRecordCount > 0)
            {
                for (int entryIndex = 0; entryIndex < regionalEntries.Count; entryIndex++)
                {
                    InstanceEntry entry = regionalEntries[entryIndex];
                    if (stickyLevelIndices.TryGetValue((entry.InstanceId, viewport), out LevelStore? store))
                    {
                        float[] levelErrors = entry.Scratch.LevelErrors;
                        int[] stickyLevels = store.Levels;
                        int limit = Math.Min(entry.SlotCount, stickyLevels.Length);
                        for (int region = 0; region < limit; region++)
                        {
                            int sticky = stickyLevels[region];
                            if (sticky < 0)
                            {
                                continue;
                            }

                            int slot = entry.BaseSlot + region;
                            int baseLevel = baseLevels[slot];
                            int decayed = sticky - 1;
                            // Levels marked with negative infinity are unavailable and are passed
                            // over. For example, sticky 4, base 1, and level 3 unavailable give a
                            // decayed level of 2.
                            while (decayed > baseLevel && decayed > 0 && float.IsNegativeInfinity(levelErrors[region * KrillRuntimeSnapshot.MaxLodLevels + decayed]))
                            {
                                decayed--;
                            }

                            // Once the decay reaches the base level, or the region has no base
                            // level, the sticky entry is cleared and the region uses its base
                            // level from now on.
                            if (baseLevel < 0 || decayed <= baseLevel)
                            {
                                stickyLevels[region] = -1;
                                stickyRecordCount--;
                                probe.StickyCleared++;
                            }
                            else
                            {
                                stickyLevels[region] = decayed;
                                // Invalid and edited regions keep their staged level, even though
                                // their sticky record decays.
                                if (candidateLevels[slot] >= 0 && !IsEditedRegion(in entry, region))
                                {
                                    candidateLevels[slot] = decayed;
                                }

                                probe.StickyDecayed++;
                            }
                        }
                    }
                }
            }

            probe.StickyMapCount = stickyRecordCount;
            // The early return skips coarsening and the final sticky write, so relaxed frames can
            // only lower or clear sticky levels.
            return;
        }

        long postTotal = plannedTotal;
        // Above the relax threshold, earlier coarsening is re-applied, so regions do not fall back
        // to fine detail and then get coarsened again on the next frame.
        if (stickyRecordCount > 0)
        {
            for (int entryIndex = 0; entryIndex < regionalEntries.Count; entryIndex++)
            {
                InstanceEntry entry = regionalEntries[entryIndex];
                if (stickyLevelIndices.TryGetValue((entry.InstanceId, viewport), out LevelStore? store))
                {
                    float[] levelErrors = entry.Scratch.LevelErrors;
                    int[] stickyLevels = store.Levels;
                    int limit = Math.Min(entry.SlotCount, stickyLevels.Length);
                    for (int region = 0; region < limit; region++)
                    {
                        int slot = entry.BaseSlot + region;
                        int selected = candidateLevels[slot];
                        int sticky = stickyLevels[region];
                        // A sticky level is re-applied only if it is coarser than the current
                        // choice, exists for the region, and the region is not edited.
                        if (selected >= 0
                            && sticky >= 0
                            && sticky > selected
                            && sticky < entry.LevelCount
                            && !float.IsNegativeInfinity(levelErrors[region * KrillRuntimeSnapshot.MaxLodLevels + sticky])
                            && !IsEditedRegion(in entry, region))
                        {
                            float distance = MathF.Max(slotDistances[slot], 0.0001f);
                            // A sticky level whose projected error at this distance now exceeds
                            // RelaxEndSize is dropped instead of re-applied, so regions that are
                            // near or magnified regain detail.
                            if (levelErrors[region * KrillRuntimeSnapshot.MaxLodLevels + sticky] * entry.MaxScale * projectionScale / distance > RelaxEndSize)
                            {
                                stickyLevels[region] = -1;
                                stickyRecordCount--;
                                probe.StickyProtectDropped++;
                            }
                            else
                            {
                                // The planned total falls by the splat difference between the
                                // finer and coarser level of the region.
                                postTotal -= RegionSplats(in entry, region, selected) - RegionSplats(in entry, region, sticky);
                                candidateLevels[slot] = sticky;
                                probe.StickyReapplied++;
                            }
                        }
                    }
                }
            }
        }

        if (postTotal > fitBudget)
        {
            int coarsenCount = 0;
            for (int entryIndex = 0; entryIndex < regionalEntries.Count; entryIndex++)
            {
                InstanceEntry entry = regionalEntries[entryIndex];
                for (int region = 0; region < entry.SlotCount; region++)
                {
                    int slot = entry.BaseSlot + region;
                    // Only visible, valid, unedited regions can be coarsened.
                    if (candidateLevels[slot] < 0 || !slotVisible[slot] || IsEditedRegion(in entry, region))
                    {
                        continue;
                    }

                    if (packetCoarsenKeys.Length < coarsenCount + 1)
                    {
                        // The key arrays grow to at least 64 entries and otherwise double.
                        int size = Math.Max(coarsenCount + 1, Math.Max(64, packetCoarsenKeys.Length * 2));
                        Array.Resize(ref packetCoarsenKeys, size);
                        Array.Resize(ref packetCoarsenEntries, size);
                        Array.Resize(ref packetCoarsenRegions, size);
                    }

                    float distance = slotDistances[slot];
                    // Non-finite distances map to float.MaxValue and negative ones to 0. The bit
                    // patterns of non-negative floats sort in value order, so inverting them puts
                    // the farthest region first after an ascending sort.
                    uint distanceBits = BitConverter.SingleToUInt32Bits(float.IsFinite(distance) ? MathF.Max(distance, 0f) : float.MaxValue);
                    // The low 24 bits hold the insertion index, so equal distances keep their
                    // insertion order and the index can be recovered after sorting.
                    packetCoarsenKeys[coarsenCount] = ((long)~distanceBits << 24) | (uint)(coarsenCount & 0xFFFFFF);
                    packetCoarsenEntries[coarsenCount] = entryIndex;
                    packetCoarsenRegions[coarsenCount] = region;
                    coarsenCount++;
                }
            }

            // Only the keys are sorted. The entry and region arrays stay in insertion order and
            // are reached through the index in each key.
            Array.Sort(packetCoarsenKeys, 0, coarsenCount);
            // Each sweep moves every candidate by at most one available level, farthest first, and
            // stops as soon as the total fits. There are at most seven sweeps, and a sweep with no
            // change ends the loop.
            for (int sweep = 0; sweep < 7 && postTotal > fitBudget; sweep++)
            {
                probe.CoarsenSweeps = sweep + 1;
                bool changed = false;
                for (int order = 0; order < coarsenCount && postTotal > fitBudget; order++)
                {
                    int item = (int)(packetCoarsenKeys[order] & 0xFFFFFFL);
                    InstanceEntry entry = regionalEntries[packetCoarsenEntries[item]];
                    int region = packetCoarsenRegions[item];
                    int slot = entry.BaseSlot + region;
                    int current = candidateLevels[slot];
                    if (current < 0)
                    {
                        continue;
                    }

                    float[] levelErrors = entry.Scratch.LevelErrors;
                    int coarser = -1;
                    // This finds the next coarser level the region actually has, skipping levels
                    // marked unavailable.
                    for (int level = current + 1; level < entry.LevelCount; level++)
                    {
                        if (!float.IsNegativeInfinity(levelErrors[region * KrillRuntimeSnapshot.MaxLodLevels + level]))
                        {
                            coarser = level;
                            break;
                        }
                    }

                    if (coarser >= 0)
                    {
                        float distance = MathF.Max(slotDistances[slot], 0.0001f);
                        // A coarser level is accepted only while its projected error stays within
                        // RelaxEndSize, so nearby regions keep their detail even when the budget
                        // is still exceeded.
                        if (!(levelErrors[region * KrillRuntimeSnapshot.MaxLodLevels + coarser] * entry.MaxScale * projectionScale / distance > RelaxEndSize))
                        {
                            postTotal -= RegionSplats(in entry, region, current) - RegionSplats(in entry, region, coarser);
                            candidateLevels[slot] = coarser;
                            changed = true;
                        }
                    }
                }

                if (!changed)
                {
                    break;
                }
            }
        }

        // Regions left above their base level record that level as sticky for the next frames. All
        // other regions clear any sticky entry they had.
        for (int entryIndex = 0; entryIndex < regionalEntries.Count; entryIndex++)
        {
            InstanceEntry entry = regionalEntries[entryIndex];
            int[]? stickyLevels = stickyLevelIndices.TryGetValue((entry.InstanceId, viewport), out LevelStore? store) ? store.Levels : null;
            for (int region = 0; region < entry.SlotCount; region++)
            {
                int slot = entry.BaseSlot + region;
                if (candidateLevels[slot] > baseLevels[slot])
                {
                    // The sticky store for an instance is created or grown only when one of its
                    // regions actually needs a record.
                    if (stickyLevels == null || stickyLevels.Length < entry.SlotCount)
                    {
                        stickyLevels = GetOrCreateLevelStore(stickyLevelIndices, entry.InstanceId, viewport, entry.SlotCount, ref stickyLevelIndexSlots);
                    }

                    if (stickyLevels[region] < 0)
                    {
                        stickyRecordCount++;
                    }

                    stickyLevels[region] = candidateLevels[slot];
                    probe.ForcedRegionCount++;
                }
                else if (stickyLevels != null && region < stickyLevels.Length && stickyLevels[region] >= 0)
                {
                    stickyLevels[region] = -1;
                    stickyRecordCount--;
                }
            }
        }

        probe.PostTotal = postTotal;
        probe.StickyMapCount = stickyRecordCount;
    }

    private static int SelectRegionLevel(in KrillTraversalContext context, int[] regionLevels, float[] levelErrors, int region, int levelCount, float maxScale, float distance)
    {
        // The band runs from the coarsest level within the tight limit to the coarsest within the
        // loose limit. A previous level inside the band is kept, which stops levels from
        // flickering near the limit.
        RegionLevelBand(in context.Camera, levelErrors, region, levelCount, maxScale, distance, out int looseLevel, out int tightLevel);
        int lowest = Math.Min(tightLevel, looseLevel);
        int highest = Math.Max(tightLevel, looseLevel);
        int previous = regionLevels[region];
        // Example with a reveal step of 1: level 3 projects to 1.0 and level 2 to 0.5, so the band
        // is levels 2 to 3. A previous level of 3 stays at 3, while a previous level of 1 rises to
        // 2.
        int level = previous >= 0
            ? Math.Clamp(previous, lowest, highest)
            : CoarsestRegionLevelWithin(in context.Camera, levelErrors, region, levelCount, maxScale, distance, revealStep);
        // If the clamped level is unavailable for this region, the choice is remade without
        // hysteresis.
        if (level != 0 && float.IsNegativeInfinity(levelErrors[region * KrillRuntimeSnapshot.MaxLodLevels + level]))
        {
            level = CoarsestRegionLevelWithin(in context.Camera, levelErrors, region, levelCount, maxScale, distance, revealStep);
        }

        // The result becomes the region's hint for the next call.
        regionLevels[region] = level;
        return level;
    }

    private static void RegionLevelBand(in KrillCameraProjection camera, float[] levelErrors, int region, int levelCount, float maxScale, float distance, out int looseLevel, out int tightLevel)
    {
        // The loose and tight limits sit 3% above and below the reveal step.
        float looseLimit = revealStep * 1.03f;
        float tightLimit = revealStep * 0.97f;
        looseLevel = 0;
        tightLevel = 0;
        bool foundLoose = false;
        int rowStart = region * KrillRuntimeSnapshot.MaxLodLevels;
        // The search goes from coarsest to finest. The first level within the loose limit sets
        // looseLevel, and the first within the tight limit sets tightLevel and ends the search.
        // Either one stays 0 when no level qualifies.
        for (int level = levelCount - 1; level >= 1; level--)
        {
            float error = levelErrors[rowStart + level];
            if (float.IsNegativeInfinity(error))
            {
                continue;
            }

            float scaledError = error * maxScale;
            float projected = camera.IsOrthographic
                ? scaledError * camera.ProjectionScalePixels
                : scaledError * camera.ProjectionScalePixels / distance;
            if (!foundLoose && projected <= looseLimit)
            {
                looseLevel = level;
                foundLoose = true;
            }

            if (projected <= tightLimit)
            {
                tightLevel = level;
                return;
            }
        }
    }

    /// <summary>
    /// Returns the coarsest available level whose projected error is within the limit, or 0 when
    /// none is. Orthographic cameras ignore distance.
    /// </summary>
    private static int CoarsestRegionLevelWithin(in KrillCameraProjection camera, float[] levelErrors, int region, int levelCount, float maxScale, float distance, float limit)
    {
        int rowStart = region * KrillRuntimeSnapshot.MaxLodLevels;
        for (int level = levelCount - 1; level >= 1; level--)
        {
            float error = levelErrors[rowStart + level];
            if (float.IsNegativeInfinity(error))
            {
                continue;
            }

            float scaledError = error * maxScale;
            float projected = camera.IsOrthographic
                ? scaledError * camera.ProjectionScalePixels
                : scaledError * camera.ProjectionScalePixels / distance;
            if (projected <= limit)
            {
                return level;
            }
        }

        return 0;
    }

    /// <summary>
    /// Creates a store on first use and grows it to the requested count or double its length. New
    /// entries are filled with -1, meaning no record, and the growth is added to the caller's slot
    /// counter so Build can clear stores that have become too large.
    /// </summary>
    private static int[] GetOrCreateLevelStore(Dictionary<(Guid Id, int Viewport), LevelStore> stores, Guid instanceId, int viewport, int count, ref int slotTotal)
    {
        if (!stores.TryGetValue((instanceId, viewport), out LevelStore? store))
        {
            store = new LevelStore();
            stores[(instanceId, viewport)] = store;
        }

        int[] levels = store.Levels;
        if (levels.Length < count)
        {
            int oldLength = levels.Length;
            Array.Resize(ref levels, Math.Max(count, oldLength * 2));
            levels.AsSpan(oldLength).Fill(-1);
            store.Levels = levels;
            slotTotal += levels.Length - oldLength;
        }

        return levels;
    }

    /// <summary>
    /// Reallocates without copying, because the array holds scratch values for one instance at a
    /// time.
    /// </summary>
    private void EnsureRegionDistanceCapacity(int count)
    {
        if (regionDistances.Length < count)
        {
            regionDistances = new float[Math.Max(count, regionDistances.Length * 2)];
        }
    }

    private static void EmitPacket(
        KrillRuntimeSnapshot snapshot,
        in KrillTraversalContext context,
        in RuntimeInstanceRecord instance,
        int instanceIndex,
        int packetIndex,
        in KrillAabb worldPacketBounds,
        float volumeExpansion,
        KrillActivePacketList destination)
    {
        int volumeStart = 0;
        int volumeCount = 0;
        if (context.EnableVolumeCulling)
        {
            // The packet bounds are grown by the expansion on every axis before the volume tests.
            KrillAabb cullBounds = volumeExpansion > 0f
                ? new KrillAabb(
                    new KrillVector3(worldPacketBounds.Min.X - volumeExpansion, worldPacketBounds.Min.Y - volumeExpansion, worldPacketBounds.Min.Z - volumeExpansion),
                    new KrillVector3(worldPacketBounds.Max.X + volumeExpansion, worldPacketBounds.Max.Y + volumeExpansion, worldPacketBounds.Max.Z + volumeExpansion))
                : worldPacketBounds;
            VolumeVerdict verdict = EvaluateVolumes(snapshot, instance, in cullBounds, context.ViewportIndex);
            // A skip verdict returns without a record, which is why callers compare the
            // destination count before and after the call.
            if (verdict.ShouldSkip)
            {
                return;
            }

            // Partial overlap attaches the instance's whole volume range to the record.
            if (verdict.HasPartialVolume)
            {
                volumeStart = instance.VolumeStart;
                volumeCount = instance.VolumeCount;
            }
        }
        else if (context.IsVolumeEditTintEnabled && instance.VolumeCount > 0)
        {
            // With volume culling off, the edit tint still needs the instance's volume range on
            // the record.
            volumeStart = instance.VolumeStart;
            volumeCount = instance.VolumeCount;
        }

        VisiblePacketRecord record = new()
        {
            InstanceIndex = instanceIndex,
            PacketIndex = packetIndex,
            VolumeStart = volumeStart,
            VolumeCount = volumeCount,
        };
        destination.Records.Add(in record);
    }

    /// <summary>
    /// Instances with an invalid camera, a bad asset index, a single level, or LOD tables too short
    /// for the asset's levels always use level 0.
    /// </summary>
    private int SelectInstanceLevel(KrillRuntimeSnapshot snapshot, in KrillTraversalContext context, in RuntimeInstanceRecord instance, int lodBase)
    {
        if (!context.Camera.IsValid)
        {
            return 0;
        }

        int assetIndex = instance.AssetIndex;
        if (assetIndex < 0 || assetIndex >= snapshot.AssetLodLevelCounts.Count)
        {
            return 0;
        }

        int levelCount = snapshot.AssetLodLevelCounts[assetIndex];
        if (levelCount <= 1
            || lodBase + levelCount > snapshot.AssetLodPacketCounts.Count
            || lodBase + levelCount > snapshot.AssetLodErrorMetrics.Count)
        {
            return 0;
        }

        int forced = ForcedLevel;
        // The sentinel reuses the last stored level, clamped into range, or 0 if none was stored.
        // The stored level is not updated in this case.
        if (forced == CachedLevelSentinel)
        {
            if (!stickyLodLevels.TryGetValue((instance.InstanceId, context.ViewportIndex), out int cached))
            {
                return 0;
            }

            return Math.Clamp(cached, 0, levelCount - 1);
        }

        // A forced level is capped at the asset's last level. It drops to 0 if that level has no
        // packets.
        if (forced >= 0)
        {
            int forcedLevel = Math.Min(forced, levelCount - 1);
            if (snapshot.AssetLodPacketCounts[lodBase + forcedLevel] <= 0)
            {
                forcedLevel = 0;
            }

            return forcedLevel;
        }

        float maxScale = MaxAxisScale(in instance.LocalToWorld);
        float distance = 1f;
        if (!context.Camera.IsOrthographic)
        {
            distance = MathF.Max(DistanceToBounds(in instance.WorldBounds, in context.Camera.Position), 0.0001f);
        }

        // Unlike the region band, the asset band uses fixed limits of 1.03 and 0.97 that do not
        // depend on the reveal step. An instance seen for the first time uses a limit of exactly
        // 1.
        int looseLevel = CoarsestAssetLevelWithin(snapshot, lodBase, levelCount, maxScale, distance, in context.Camera, 1.03f);
        int tightLevel = CoarsestAssetLevelWithin(snapshot, lodBase, levelCount, maxScale, distance, in context.Camera, 0.97f);
        int lowest = Math.Min(tightLevel, looseLevel);
        int highest = Math.Max(tightLevel, looseLevel);
        (Guid Id, int Viewport) key = (instance.InstanceId, context.ViewportIndex);
        int selected = stickyLodLevels.TryGetValue(key, out int previous)
            ? Math.Clamp(previous, lowest, highest)
            : CoarsestAssetLevelWithin(snapshot, lodBase, levelCount, maxScale, distance, in context.Camera, 1f);
        // A level with no packets falls back to the leaf.
        if (snapshot.AssetLodPacketCounts[lodBase + selected] <= 0)
        {
            selected = 0;
        }

        // Stored for hysteresis on the next call. PruneStickyLodLevels later removes entries whose
        // instance is gone.
        stickyLodLevels[key] = selected;
        return selected;
    }

    /// <summary>
    /// Walks from coarsest to finest, skipping levels that have no packets, and returns the first
    /// whose projected asset error is within the limit. It returns 0 otherwise.
    /// </summary>
    private static int CoarsestAssetLevelWithin(KrillRuntimeSnapshot snapshot, int lodBase, int levelCount, float maxScale, float distance, in KrillCameraProjection camera, float limit)
    {
        for (int level = levelCount - 1; level >= 1; level--)
        {
            int slot = lodBase + level;
            if (snapshot.AssetLodPacketCounts[slot] <= 0)
            {
                continue;
            }

            float scaledError = snapshot.AssetLodErrorMetrics[slot] * maxScale;
            float projected = camera.IsOrthographic
                ? scaledError * camera.ProjectionScalePixels
                : scaledError * camera.ProjectionScalePixels / distance;
            if (projected <= limit)
            {
                return level;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns the coarsest level that has packets, with the level count capped at MaxLodLevels.
    /// When only the leaf has packets, or the asset index is out of range, the caller's level is
    /// returned.
    /// </summary>
    private static int CoarsestAvailableLevel(KrillRuntimeSnapshot snapshot, int lodBase, int assetIndex, int fallback)
    {
        if (assetIndex < 0 || assetIndex >= snapshot.AssetLodLevelCounts.Count)
        {
            return fallback;
        }

        for (int level = Math.Min(snapshot.AssetLodLevelCounts[assetIndex], KrillRuntimeSnapshot.MaxLodLevels) - 1; level >= 1; level--)
        {
            int slot = lodBase + level;
            if (slot < snapshot.AssetLodPacketCounts.Count && snapshot.AssetLodPacketCounts[slot] > 0)
            {
                return level;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Returns the length of the longest of the three basis columns of the matrix. For example, a
    /// uniform scale of 2 with any rotation gives 2.
    /// </summary>
    private static float MaxAxisScale(in KrillMatrix4x4 localToWorld)
    {
        float scaleX = MathF.Sqrt(localToWorld.M00 * localToWorld.M00 + localToWorld.M10 * localToWorld.M10 + localToWorld.M20 * localToWorld.M20);
        float scaleY = MathF.Sqrt(localToWorld.M01 * localToWorld.M01 + localToWorld.M11 * localToWorld.M11 + localToWorld.M21 * localToWorld.M21);
        float scaleZ = MathF.Sqrt(localToWorld.M02 * localToWorld.M02 + localToWorld.M12 * localToWorld.M12 + localToWorld.M22 * localToWorld.M22);
        return MathF.Max(scaleX, MathF.Max(scaleY, scaleZ));
    }

    /// <summary>
    /// Returns the distance from the point to the nearest point of the box, which is 0 inside it.
    /// For example, the point (5,0,0) and the box from -1 to 1 on every axis give 4.
    /// </summary>
    private static float DistanceToBounds(in KrillAabb bounds, in KrillVector3 point)
    {
        float dx = MathF.Max(MathF.Max(bounds.Min.X - point.X, point.X - bounds.Max.X), 0f);
        float dy = MathF.Max(MathF.Max(bounds.Min.Y - point.Y, point.Y - bounds.Max.Y), 0f);
        float dz = MathF.Max(MathF.Max(bounds.Min.Z - point.Z, point.Z - bounds.Max.Z), 0f);
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private void PruneStickyLodLevels(KrillRuntimeSnapshot snapshot)
    {
        int instanceCount = snapshot.Instances.Count;
        // Pruning runs only past 4096 entries and past 16 per instance. For example, 300 instances
        // give a limit of 4800.
        if (stickyLodLevels.Count <= StickyLodPruneMinEntries || stickyLodLevels.Count <= StickyLodPruneEntriesPerInstance * Math.Max(1, instanceCount))
        {
            return;
        }

        liveInstanceIds.Clear();
        for (int instanceIndex = 0; instanceIndex < instanceCount; instanceIndex++)
        {
            liveInstanceIds.Add(snapshot.Instances[instanceIndex].InstanceId);
        }

        staleLodLevelKeys.Clear();
        foreach ((Guid Id, int Viewport) key in stickyLodLevels.Keys)
        {
            if (!liveInstanceIds.Contains(key.Id))
            {
                staleLodLevelKeys.Add(key);
            }
        }

        for (int keyIndex = 0; keyIndex < staleLodLevelKeys.Count; keyIndex++)
        {
            stickyLodLevels.Remove(staleLodLevelKeys[keyIndex]);
        }
    }

    /// <summary>
    /// The Visible flag must be set and neither hide flag may be set.
    /// </summary>
    private static bool IsVisible(KrillVisibilityFlags flags)
    {
        return (flags & KrillVisibilityFlags.Visible) != 0
            && (flags & (KrillVisibilityFlags.HiddenByRhino | KrillVisibilityFlags.HiddenByKrill)) == 0;
    }

    /// <summary>
    /// Non-crop volumes remove what they cover: an outside plane result, containment in a box, or
    /// containment in a shape skips the packet at once. Crop volumes keep only what they touch, so
    /// a packet touching none of the active crops is skipped. Any partial overlap asks for
    /// per-packet volume data.
    /// </summary>
    private static VolumeVerdict EvaluateVolumes(KrillRuntimeSnapshot snapshot, RuntimeInstanceRecord instance, in KrillAabb worldPacketBounds, int viewport)
    {
        bool hasCrop = false;
        bool cropContains = false;
        bool cropPartial = false;
        bool partial = false;
        for (int offset = 0; offset < instance.VolumeCount; offset++)
        {
            int volumeIndex = snapshot.InstanceVolumeIndices[instance.VolumeStart + offset];
            RuntimeVolumeRecord volume = snapshot.Volumes[volumeIndex];
            if (!IsVolumeActive(in volume, viewport))
            {
                continue;
            }

            if (volume.Mode == KrillVolumeMode.Crop)
            {
                hasCrop = true;
                // Against a crop plane, a box on the positive side counts as contained and also
                // marks the packet partial.
                if (volume.EvalKind == KrillVolumeEvalKind.Plane)
                {
                    switch (ClassifyAgainstPlane(in worldPacketBounds, in volume.WorldPlane))
                    {
                        case PlaneSide.Inside:
                            cropContains = true;
                            partial = true;
                            break;
                        case PlaneSide.Straddles:
                            cropPartial = true;
                            partial = true;
                            break;
                    }

                    continue;
                }

                if (volume.EvalKind == KrillVolumeEvalKind.Aabb)
                {
                    if (volume.WorldBounds.Contains(in worldPacketBounds))
                    {
                        cropContains = true;
                    }
                    else if (volume.WorldBounds.Intersects(in worldPacketBounds))
                    {
                        cropPartial = true;
                    }

                    continue;
                }

                // The cheap bounds test runs before the shape classification.
                if (!volume.WorldBounds.Intersects(in worldPacketBounds))
                {
                    continue;
                }

                switch (ClassifyAgainstShape(snapshot, in volume, in worldPacketBounds))
                {
                    case VolumeSide.Contained:
                        cropContains = true;
                        break;
                    case VolumeSide.Partial:
                        cropPartial = true;
                        break;
                }

                continue;
            }

            // For a removing plane, a box wholly on the negative side is skipped.
            if (volume.EvalKind == KrillVolumeEvalKind.Plane)
            {
                switch (ClassifyAgainstPlane(in worldPacketBounds, in volume.WorldPlane))
                {
                    case PlaneSide.Outside:
                        return new VolumeVerdict(true, false);
                    case PlaneSide.Inside:
                    case PlaneSide.Straddles:
                        partial = true;
                        break;
                }

                continue;
            }

            if (volume.EvalKind == KrillVolumeEvalKind.Aabb)
            {
                if (volume.WorldBounds.Contains(in worldPacketBounds))
                {
                    return new VolumeVerdict(true, false);
                }

                if (volume.WorldBounds.Intersects(in worldPacketBounds))
                {
                    partial = true;
                }
            }
            else if (volume.WorldBounds.Intersects(in worldPacketBounds))
            {
                switch (ClassifyAgainstShape(snapshot, in volume, in worldPacketBounds))
                {
                    case VolumeSide.Contained:
                        return new VolumeVerdict(true, false);
                    case VolumeSide.Partial:
                        partial = true;
                        break;
                }
            }
        }

        // With crop volumes, a packet that is only partially inside them is flagged partial.
        if (hasCrop)
        {
            if (!cropContains && !cropPartial)
            {
                return new VolumeVerdict(true, false);
            }

            if (!cropContains && cropPartial)
            {
                partial = true;
            }
        }

        return new VolumeVerdict(false, partial);
    }

    private static bool IsVolumeActive(in RuntimeVolumeRecord volume, int viewport)
    {
        if ((volume.RuntimeFlags & KrillVolumeRuntimeFlags.Enabled) == 0)
        {
            return false;
        }

        // Viewports outside 0 to 63 have no mask bit, so every enabled volume counts as active for
        // them.
        if (viewport < 0 || viewport >= 64)
        {
            return true;
        }

        // For example, viewport 3 tests bit value 8 of the mask.
        ulong viewportBit = 1ul << viewport;
        return (volume.ViewportMask & viewportBit) != 0ul;
    }

    /// <summary>
    /// Uses the box corners nearest to and farthest from the plane along its normal. If the far
    /// corner is negative the whole box is on the negative side, and if the near corner is
    /// non-negative the whole box is on the positive side.
    /// </summary>
    private static PlaneSide ClassifyAgainstPlane(in KrillAabb bounds, in KrillPlane plane)
    {
        KrillVector3 nearCorner = new(
            plane.Normal.X >= 0f ? bounds.Min.X : bounds.Max.X,
            plane.Normal.Y >= 0f ? bounds.Min.Y : bounds.Max.Y,
            plane.Normal.Z >= 0f ? bounds.Min.Z : bounds.Max.Z);
        KrillVector3 farCorner = new(
            plane.Normal.X >= 0f ? bounds.Max.X : bounds.Min.X,
            plane.Normal.Y >= 0f ? bounds.Max.Y : bounds.Min.Y,
            plane.Normal.Z >= 0f ? bounds.Max.Z : bounds.Min.Z);
        float nearDistance = plane.SignedDistance(in nearCorner);
        if (plane.SignedDistance(in farCorner) < 0f)
        {
            return PlaneSide.Outside;
        }

        if (nearDistance >= 0f)
        {
            return PlaneSide.Inside;
        }

        return PlaneSide.Straddles;
    }

    private static VolumeSide ClassifyAgainstShape(KrillRuntimeSnapshot snapshot, in RuntimeVolumeRecord volume, in KrillAabb bounds)
    {
        if (volume.EvalKind == KrillVolumeEvalKind.Obb)
        {
            return ClassifyAgainstObb(in bounds, in volume.WorldOrientedBounds);
        }

        if (volume.EvalKind == KrillVolumeEvalKind.ConvexPieceUnion)
        {
            return ClassifyAgainstConvexPieces(snapshot, in volume, in bounds);
        }

        // Other evaluation kinds are treated as partial overlap.
        return VolumeSide.Partial;
    }

    private static VolumeSide ClassifyAgainstObb(in KrillAabb bounds, in KrillObb obb)
    {
        float dotXY = obb.AxisX.X * obb.AxisY.X + obb.AxisX.Y * obb.AxisY.Y + obb.AxisX.Z * obb.AxisY.Z;
        float dotYZ = obb.AxisY.X * obb.AxisZ.X + obb.AxisY.Y * obb.AxisZ.Y + obb.AxisY.Z * obb.AxisZ.Z;
        float dotXZ = obb.AxisX.X * obb.AxisZ.X + obb.AxisX.Y * obb.AxisZ.Y + obb.AxisX.Z * obb.AxisZ.Z;
        // If the axes are not orthogonal within 0.001, the result is conservatively partial.
        if (MathF.Abs(dotXY) > 0.001f || MathF.Abs(dotYZ) > 0.001f || MathF.Abs(dotXZ) > 0.001f)
        {
            return VolumeSide.Partial;
        }

        KrillVector3 center = bounds.Center;
        float halfX = (bounds.Max.X - bounds.Min.X) * 0.5f;
        float halfY = (bounds.Max.Y - bounds.Min.Y) * 0.5f;
        float halfZ = (bounds.Max.Z - bounds.Min.Z) * 0.5f;
        float offsetX = center.X - obb.Center.X;
        float offsetY = center.Y - obb.Center.Y;
        float offsetZ = center.Z - obb.Center.Z;
        // Each oriented-box axis is tested in turn. A separation on any of them means outside, and
        // containment on all three means contained.
        VolumeSide sideX = ClassifyAlongAxis(in obb.AxisX, obb.Extents.X, offsetX, offsetY, offsetZ, halfX, halfY, halfZ);
        if (sideX == VolumeSide.Outside)
        {
            return VolumeSide.Outside;
        }

        VolumeSide sideY = ClassifyAlongAxis(in obb.AxisY, obb.Extents.Y, offsetX, offsetY, offsetZ, halfX, halfY, halfZ);
        if (sideY == VolumeSide.Outside)
        {
            return VolumeSide.Outside;
        }

        VolumeSide sideZ = ClassifyAlongAxis(in obb.AxisZ, obb.Extents.Z, offsetX, offsetY, offsetZ, halfX, halfY, halfZ);
        if (sideZ == VolumeSide.Outside)
        {
            return VolumeSide.Outside;
        }

        if (sideX == VolumeSide.Contained && sideY == VolumeSide.Contained && sideZ == VolumeSide.Contained)
        {
            return VolumeSide.Contained;
        }

        // These reaches are the half-sizes of the oriented box's world-aligned bounds. If those
        // bounds miss the box, the result is outside; otherwise it is partial.
        float reachX = MathF.Abs(obb.AxisX.X) * obb.Extents.X + MathF.Abs(obb.AxisY.X) * obb.Extents.Y + MathF.Abs(obb.AxisZ.X) * obb.Extents.Z;
        float reachY = MathF.Abs(obb.AxisX.Y) * obb.Extents.X + MathF.Abs(obb.AxisY.Y) * obb.Extents.Y + MathF.Abs(obb.AxisZ.Y) * obb.Extents.Z;
        float reachZ = MathF.Abs(obb.AxisX.Z) * obb.Extents.X + MathF.Abs(obb.AxisY.Z) * obb.Extents.Y + MathF.Abs(obb.AxisZ.Z) * obb.Extents.Z;
        if (obb.Center.X - reachX > bounds.Max.X
            || obb.Center.X + reachX < bounds.Min.X
            || obb.Center.Y - reachY > bounds.Max.Y
            || obb.Center.Y + reachY < bounds.Min.Y
            || obb.Center.Z - reachZ > bounds.Max.Z
            || obb.Center.Z + reachZ < bounds.Min.Z)
        {
            return VolumeSide.Outside;
        }

        return VolumeSide.Partial;
    }

    /// <summary>
    /// Projects the box centre offset and the box half-sizes onto the axis, then compares the
    /// interval with [-extent, extent]. For example, an offset of 0.5, a half-size of 1 and an
    /// extent of 2 give [-0.5, 1.5], which is contained.
    /// </summary>
    private static VolumeSide ClassifyAlongAxis(in KrillVector3 axis, float extent, float offsetX, float offsetY, float offsetZ, float halfX, float halfY, float halfZ)
    {
        float projectedOffset = axis.X * offsetX + axis.Y * offsetY + axis.Z * offsetZ;
        float projectedRadius = MathF.Abs(axis.X) * halfX + MathF.Abs(axis.Y) * halfY + MathF.Abs(axis.Z) * halfZ;
        if (projectedOffset - projectedRadius > extent || projectedOffset + projectedRadius < -extent)
        {
            return VolumeSide.Outside;
        }

        if (projectedOffset - projectedRadius >= -extent && projectedOffset + projectedRadius <= extent)
        {
            return VolumeSide.Contained;
        }

        return VolumeSide.Partial;
    }

    private static VolumeSide ClassifyAgainstConvexPieces(KrillRuntimeSnapshot snapshot, in RuntimeVolumeRecord volume, in KrillAabb bounds)
    {
        int pieceCount = snapshot.ConvexPieces.Count;
        int planeCount = snapshot.Planes.Count;
        // Piece and plane ranges are clamped to the snapshot tables, so ranges that are out of
        // bounds shrink instead of throwing.
        int firstPiece = Math.Clamp(volume.FirstConvexPiece, 0, pieceCount);
        int endPiece = Math.Clamp(volume.FirstConvexPiece + volume.ConvexPieceCount, firstPiece, pieceCount);
        bool anyPartial = false;
        for (int pieceIndex = firstPiece; pieceIndex < endPiece; pieceIndex++)
        {
            RuntimeConvexPieceRecord piece = snapshot.ConvexPieces[pieceIndex];
            // A piece with invalid bounds is still tested plane by plane.
            if (!piece.WorldBounds.IsValid || piece.WorldBounds.Intersects(in bounds))
            {
                int firstPlane = Math.Clamp(piece.FirstPlane, 0, planeCount);
                int endPlane = Math.Clamp(piece.FirstPlane + piece.PlaneCount, firstPlane, planeCount);
                if (endPlane > firstPlane)
                {
                    bool separated = false;
                    bool contained = true;
                    for (int planeIndex = firstPlane; planeIndex < endPlane; planeIndex++)
                    {
                        PlaneSide side = ClassifyAgainstPlane(in bounds, in snapshot.Planes[planeIndex].Plane);
                        // A box entirely on a plane's non-negative side is separated from this
                        // piece, so the remaining planes are not checked.
                        if (side == PlaneSide.Inside)
                        {
                            separated = true;
                            break;
                        }

                        if (side == PlaneSide.Straddles)
                        {
                            contained = false;
                        }
                    }

                    if (!separated)
                    {
                        // A box within every plane of one piece is contained in the union, and the
                        // method returns at once.
                        if (contained)
                        {
                            return VolumeSide.Contained;
                        }

                        anyPartial = true;
                    }
                }
            }
        }

        // Pieces with no planes, and pieces that are separated or missed, add nothing. If no piece
        // overlaps, the result is outside.
        if (!anyPartial)
        {
            return VolumeSide.Outside;
        }

        return VolumeSide.Partial;
    }

    public void Dispose()
    {
        assemblyStack.Dispose();
    }

    /// <summary>
    /// Overwrites an existing buffer slot when there is one, so the buffer is not cleared between
    /// pushes.
    /// </summary>
    private void PushAssembly(int assemblyIndex, ref int depth)
    {
        if (depth < assemblyStack.Count)
        {
            assemblyStack[depth] = assemblyIndex;
        }
        else
        {
            assemblyStack.Add(in assemblyIndex);
        }

        depth++;
    }

    /// <summary>
    /// Returns 0 for an invalid level or an invisible region. Counts are read at region times
    /// MaxLodLevels plus level, and an index out of range also gives 0.
    /// </summary>
    private long RegionSplats(in InstanceEntry entry, int region, int level)
    {
        if (level < 0 || !slotVisible[entry.BaseSlot + region])
        {
            return 0L;
        }

        int[] splatCounts = entry.Scratch.LevelSplatCounts;
        int index = region * KrillRuntimeSnapshot.MaxLodLevels + level;
        return (uint)index < (uint)splatCounts.Length ? splatCounts[index] : 0;
    }

    /// <summary>
    /// A level of -1 in Levels means no record for that region.
    /// </summary>
    private sealed class LevelStore
    {
        public int[] Levels = [];
    }

    /// <summary>
    /// Per-asset region data. LevelErrors and LevelSplatCounts are laid out as rows of MaxLodLevels
    /// entries per region, and a negative-infinity error marks a level the region does not have.
    /// </summary>
    private sealed class AssetRegionTable
    {
        public int FirstPacket;
        public int RegionCount;
        public bool UseFallback;
        public KrillAabb[] RegionBounds = [];
        public float[] LevelErrors = [];
        public int[] LevelSplatCounts = [];
        public int[] RunStarts = [];
        public int[] PacketOffsets = [];
    }

    /// <summary>
    /// A skip verdict always carries no partial flag.
    /// </summary>
    private readonly struct VolumeVerdict
    {
        private readonly bool shouldSkip;
        private readonly bool hasPartialVolume;

        public VolumeVerdict(bool shouldSkip, bool hasPartialVolume)
        {
            this.shouldSkip = shouldSkip;
            this.hasPartialVolume = hasPartialVolume;
        }

        public bool ShouldSkip => shouldSkip;

        public bool HasPartialVolume => hasPartialVolume;
    }

    /// <summary>
    /// Staged state for one regional instance; its slots are BaseSlot to BaseSlot + SlotCount - 1.
    /// </summary>
    private struct InstanceEntry
    {
        public int InstanceIndex;
        public Guid InstanceId;
        public int BaseSlot;
        public int SlotCount;
        public int LevelCount;
        public float MaxScale;
        public float VolumeExpansion;
        public int AssetFirstPacket;
        public AssetRegionTable Scratch;
        public bool[]? EditedRegions;
    }

    /// <summary>
    /// Where a box lies relative to a plane's signed distance: wholly negative, wholly
    /// non-negative, or across the plane.
    /// </summary>
    private enum PlaneSide : byte
    {
        Outside = 0,
        Inside = 1,
        Straddles = 2,
    }

    /// <summary>
    /// The result of a box-against-shape test.
    /// </summary>
    private enum VolumeSide : byte
    {
        Outside = 0,
        Contained = 1,
        Partial = 2,
    }
}
