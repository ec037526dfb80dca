namespace Krill.Runtime.Hlod;

using Krill.Domain;
using Krill.Runtime.Scene;

/// <summary>
/// Emission half of the builder: the regional (path 1) per-region level tables and their final
/// emission, the whole-asset aggregate (path 2) and the plain asset fallback.
/// </summary>
public sealed partial class KrillActivePacketListBuilder
{
    /// <summary>Most regions one asset may split into before the regional path falls back.</summary>
    private const int MaxRegionsPerAsset = 65536;

    /// <summary>
    /// Groups the asset's packets by (region, level). The scratch is cached per asset id and rebuilt
    /// when the asset's packet span moved or changed length. Packets without a region or with a level
    /// outside 0..6, or a region without leaf packets, make the asset use the fallback.
    /// </summary>
    private AssetRegionTable GetAssetRegionTable(in RuntimeAssetRecord asset, ReadOnlySpan<RuntimePacketRecord> packets, int firstPacket, int endPacket)
    {
        int packetCount = endPacket - firstPacket;
        if (assetRegionTables.TryGetValue(asset.AssetId, out AssetRegionTable? cached)
            && cached.FirstPacket == firstPacket
            && cached.PacketOffsets.Length == packetCount)
        {
            return cached;
        }

        var scratch = new AssetRegionTable { FirstPacket = firstPacket, PacketOffsets = new int[packetCount] };
        assetRegionTables[asset.AssetId] = scratch;
        int regionCount = 0;
        for (int i = firstPacket; i < endPacket; i++)
        {
            RuntimePacketRecord packet = packets[i];
            if (packet.RegionId < 0 || packet.RegionId >= MaxRegionsPerAsset || packet.LodLevel < 0 || packet.LodLevel >= KrillRuntimeSnapshot.MaxLodLevels)
            {
                scratch.UseFallback = true;
                return scratch;
            }

            regionCount = Math.Max(regionCount, packet.RegionId + 1);
        }

        int slots = regionCount * KrillRuntimeSnapshot.MaxLodLevels;
        scratch.RegionCount = regionCount;
        scratch.RegionBounds = new KrillAabb[regionCount];
        Array.Fill(scratch.RegionBounds, KrillAabb.Empty);
        scratch.LevelErrors = new float[slots];
        Array.Fill(scratch.LevelErrors, float.NegativeInfinity);
        scratch.LevelSplatCounts = new int[slots];
        scratch.RunStarts = new int[slots + 1];
        for (int i = firstPacket; i < endPacket; i++)
        {
            RuntimePacketRecord packet = packets[i];
            int slot = packet.RegionId * KrillRuntimeSnapshot.MaxLodLevels + packet.LodLevel;
            scratch.RunStarts[slot + 1]++;
            scratch.LevelSplatCounts[slot] += Math.Max(0, packet.SourceCount);
            scratch.LevelErrors[slot] = MathF.Max(scratch.LevelErrors[slot], packet.ErrorMetric);
            KrillAabb bounds = scratch.RegionBounds[packet.RegionId];
            scratch.RegionBounds[packet.RegionId] = !bounds.IsValid
                ? packet.LocalBounds
                : packet.LocalBounds.IsValid
                    ? new KrillAabb(KrillVector3.Min(bounds.Min, packet.LocalBounds.Min), KrillVector3.Max(bounds.Max, packet.LocalBounds.Max))
                    : bounds;
        }

        for (int region = 0; region < regionCount; region++)
        {
            if (scratch.RunStarts[region * KrillRuntimeSnapshot.MaxLodLevels + 1] == 0)
            {
                scratch.UseFallback = true;
                return scratch;
            }
        }

        // Prefix sums: ScratchLevels[slot] .. ScratchLevels[slot + 1] is the slot's run in ChildIndices.
        for (int slot = 0; slot < slots; slot++)
        {
            scratch.RunStarts[slot + 1] += scratch.RunStarts[slot];
        }

        int[] cursor = scratch.RunStarts[..slots];
        for (int i = firstPacket; i < endPacket; i++)
        {
            RuntimePacketRecord packet = packets[i];
            scratch.PacketOffsets[cursor[packet.RegionId * KrillRuntimeSnapshot.MaxLodLevels + packet.LodLevel]++] = i - firstPacket;
        }

        return scratch;
    }

    /// <summary>Fits the regional levels to the budget, then emits each visible region at its chosen level.</summary>
    private void FinalizeRegionalSelections(KrillRuntimeSnapshot snapshot, in KrillTraversalContext context, KrillActivePacketList destination)
    {
        probe.FrontierInstanceCount = regionalEntries.Count;
        probe.PlannedRegionCount = slotCursor;
        if (regionalEntries.Count == 0)
        {
            return;
        }

        if (context.ExpandedSplatBudget > 0)
        {
            ApplyRegionalBudget(snapshot, in context, destination);
        }

        ReadOnlySpan<RuntimePacketRecord> packets = snapshot.Packets.AsReadOnlySpan();
        for (int entryIndex = 0; entryIndex < regionalEntries.Count; entryIndex++)
        {
            InstanceEntry entry = regionalEntries[entryIndex];
            RuntimeInstanceRecord instance = snapshot.Instances[entry.InstanceIndex];
            AssetRegionTable scratch = entry.Scratch;
            for (int region = 0; region < entry.SlotCount; region++)
            {
                int slot = entry.BaseSlot + region;
                int level = candidateLevels[slot];
                if (level < 0 || !slotVisible[slot])
                {
                    continue;
                }

                int run = region * KrillRuntimeSnapshot.MaxLodLevels + level;
                for (int i = scratch.RunStarts[run]; i < scratch.RunStarts[run + 1]; i++)
                {
                    int packetIndex = entry.AssetFirstPacket + scratch.PacketOffsets[i];
                    KrillAabb worldBounds = packets[packetIndex].LocalBounds.Transform(in instance.LocalToWorld);
                    if (slotFullyVisible[slot] || context.Frustum.Intersects(in worldBounds))
                    {
                        EmitPacket(snapshot, in context, in instance, entry.InstanceIndex, packetIndex, in worldBounds, entry.VolumeExpansion, destination);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Path 2: the leaf set is too large for the budget share, so the instance takes the finest coarser
    /// level that fits the share; without one it takes its leaf packets nearest first until the share is spent.
    /// </summary>
    private void EmitAggregatePackets(
        KrillRuntimeSnapshot snapshot,
        in KrillTraversalContext context,
        in RuntimeInstanceRecord instance,
        int instanceIndex,
        int lodBase,
        float volumeExpansion,
        KrillActivePacketList destination)
    {
        long share = AggregateBudgetThreshold(in context);
        ReadOnlySpan<RuntimePacketRecord> packets = snapshot.Packets.AsReadOnlySpan();
        int levelCount = Math.Min(snapshot.AssetLodLevelCounts[instance.AssetIndex], KrillRuntimeSnapshot.MaxLodLevels);
        for (int level = 1; level < levelCount && lodBase + level < snapshot.AssetLodPacketCounts.Count; level++)
        {
            int first = snapshot.AssetLodFirstPackets[lodBase + level];
            int count = snapshot.AssetLodPacketCounts[lodBase + level];
            if (count <= 0 || first < 0 || first + count > packets.Length)
            {
                continue;
            }

            long total = 0;
            for (int i = first; i < first + count; i++)
            {
                total += Math.Max(0, packets[i].SourceCount);
            }

            if (total <= share)
            {
                EmitVisiblePackets(snapshot, in context, in instance, instanceIndex, first, first + count, -1, volumeExpansion, destination);
                return;
            }
        }

        int leafFirst = snapshot.AssetLodFirstPackets[lodBase];
        int leafCount = snapshot.AssetLodPacketCounts[lodBase];
        if (sortScratch.Length < leafCount)
        {
            sortScratch = new long[Math.Max(leafCount, sortScratch.Length * 2)];
        }

        int candidates = 0;
        for (int i = 0; i < leafCount; i++)
        {
            KrillAabb worldBounds = packets[leafFirst + i].LocalBounds.Transform(in instance.LocalToWorld);
            if (!context.Frustum.Intersects(in worldBounds))
            {
                continue;
            }

            float distance = context.Camera.IsValid && !context.Camera.IsOrthographic
                ? DistanceToBounds(in worldBounds, in context.Camera.Position)
                : 0f;
            sortScratch[candidates++] = ((long)BitConverter.SingleToUInt32Bits(MathF.Max(distance, 0f)) << 32) | (uint)i;
        }

        Array.Sort(sortScratch, 0, candidates);
        long emitted = 0;
        for (int k = 0; k < candidates && emitted < share; k++)
        {
            int packetIndex = leafFirst + (int)(sortScratch[k] & 0xFFFFFFFFL);
            KrillAabb worldBounds = packets[packetIndex].LocalBounds.Transform(in instance.LocalToWorld);
            int countBefore = destination.Count;
            EmitPacket(snapshot, in context, in instance, instanceIndex, packetIndex, in worldBounds, volumeExpansion, destination);
            if (destination.Count > countBefore)
            {
                emitted += Math.Max(0, packets[packetIndex].SourceCount);
            }
        }

        probe.PreviewEmitted += emitted;
    }

    /// <summary>Fallback of the regional path: the asset's leaf packets (all of them when it has no leaf level).</summary>
    private void EmitAssetPackets(
        KrillRuntimeSnapshot snapshot,
        in KrillTraversalContext context,
        in RuntimeInstanceRecord instance,
        int instanceIndex,
        ReadOnlySpan<RuntimePacketRecord> packets,
        int firstPacket,
        int endPacket,
        float volumeExpansion,
        KrillActivePacketList destination)
    {
        bool hasLeaves = false;
        for (int i = firstPacket; i < endPacket && !hasLeaves; i++)
        {
            hasLeaves = packets[i].LodLevel == 0;
        }

        EmitVisiblePackets(snapshot, in context, in instance, instanceIndex, firstPacket, endPacket, hasLeaves ? 0 : -1, volumeExpansion, destination);
    }

    /// <summary>Emits the packets of [first, end) on the given level (-1 = any) that the frustum reaches.</summary>
    private void EmitVisiblePackets(
        KrillRuntimeSnapshot snapshot,
        in KrillTraversalContext context,
        in RuntimeInstanceRecord instance,
        int instanceIndex,
        int first,
        int end,
        int level,
        float volumeExpansion,
        KrillActivePacketList destination)
    {
        for (int packetIndex = first; packetIndex < end; packetIndex++)
        {
            RuntimePacketRecord packet = snapshot.Packets[packetIndex];
            if (level >= 0 && packet.LodLevel != level)
            {
                continue;
            }

            KrillAabb worldBounds = packet.LocalBounds.Transform(in instance.LocalToWorld);
            if (context.Frustum.Intersects(in worldBounds))
            {
                EmitPacket(snapshot, in context, in instance, instanceIndex, packetIndex, in worldBounds, volumeExpansion, destination);
            }
        }
    }
}
