using App.Mathematics;
using Krill.Data;
using Krill.Data.Sog;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Runtime.Scene;

namespace Clipping
{
    internal sealed partial class SceneAssetBuilder
    {
        /// <summary>
        /// Appends the asset's runtime packets, level by level so that each level is one contiguous run: the packets
        /// of its SOG sidecar when one opens for the same splat count, else synthetic leaf packets (one per eligible
        /// packet range, or one for the whole cloud). Fills the asset's LOD summary, volume-cull expansion and partial
        /// upload policy. Returns the number of packets appended.
        /// </summary>
        private int AppendSyntheticPackets(SplatObject splat, string sogSourcePath, int assetIndex, KrillRuntimeSnapshot destination)
        {
            int splatCount = splat.SplatData?.Length ?? 0;
            int firstPacket = destination.Packets.Count;
            Span<int> firstByLevel = stackalloc int[KrillRuntimeSnapshot.MaxLodLevels];
            Span<int> countByLevel = stackalloc int[KrillRuntimeSnapshot.MaxLodLevels];
            Span<double> errorByLevel = stackalloc double[KrillRuntimeSnapshot.MaxLodLevels];
            firstByLevel.Fill(-1);
            if (TryGetSidecarPackets(splat, sogSourcePath, splatCount, out SogFileReader? reader))
            {
                ReadOnlySpan<KrillSogPacketRecord> packets = reader!.PacketSpan;
                for (int level = 0; level < KrillRuntimeSnapshot.MaxLodLevels; level++)
                {
                    for (int i = 0; i < packets.Length; i++)
                    {
                        KrillSogPacketRecord packet = packets[i];
                        if (packet.LodLevel != level)
                            continue;
                        AddPacket(destination, assetIndex, in packet, firstByLevel, countByLevel, errorByLevel);
                    }
                }
            }
            else if (splatCount > 0)
            {
                KrillPacketRangeSet? ranges = splat.GetEligiblePacketRanges();
                int rangeCount = ranges?.Starts.Length ?? 1;
                for (int i = 0; i < rangeCount; i++)
                {
                    int start = ranges?.Starts[i] ?? 0;
                    int count = ranges?.Counts[i] ?? splatCount;
                    var packet = new KrillSogPacketRecord
                    {
                        PacketId = i,
                        LodLevel = 0,
                        SourceStartIndex = start,
                        SourceCount = count,
                        ParentPacketId = -1,
                        RegionId = -1,
                        SortClass = KrillSortClass.Default,
                        Flags = KrillPacketFlags.Leaf,
                        LocalBounds = PositionBounds(splat.SplatData!, start, count),
                    };
                    AddPacket(destination, assetIndex, in packet, firstByLevel, countByLevel, errorByLevel);
                }
            }

            CopyLodSummaryForAsset(destination, assetIndex, firstByLevel, countByLevel, errorByLevel);
            while (destination.AssetCutBoundsExpansions.Count <= assetIndex)
                destination.AssetCutBoundsExpansions.Add(0f);
            destination.AssetCutBoundsExpansions[assetIndex] = GetApproximateMaximumDisplayRadius(splat);
            EvaluateAssetPartialUploadPolicy(splat, sogSourcePath, assetIndex, destination);
            return destination.Packets.Count - firstPacket;
        }

        private bool TryGetSidecarPackets(SplatObject splat, string sogSourcePath, int splatCount, out SogFileReader? reader)
        {
            reader = null;
            if (string.IsNullOrWhiteSpace(sogSourcePath) ||
                !_sogFileCache.TryOpen(sogSourcePath, out reader, out _) || reader is null)
            {
                return false;
            }

            if (reader.GetHeader().SplatCount == splatCount && reader.PacketSpan.Length > 0)
                return true;
            if (_assetLodWarnings.Add((splat.Id, splatCount)))
            {
                KrillLogger.Warn(
                    $"[RuntimeSceneBuilder] SOG sidecar '{sogSourcePath}' holds {reader.GetHeader().SplatCount} splats, " +
                    $"'{splat.DisplayName}' has {splatCount}; using synthetic packets.");
            }

            reader = null;
            return false;
        }

        private static void AddPacket(KrillRuntimeSnapshot destination, int assetIndex, in KrillSogPacketRecord packet,
            Span<int> firstByLevel, Span<int> countByLevel, Span<double> errorByLevel)
        {
            int index = destination.Packets.Add(new RuntimePacketRecord
            {
                PacketId = packet.PacketId,
                AssetIndex = assetIndex,
                FirstBlock = packet.FirstBlock,
                BlockCount = (short)packet.BlockCount,
                LodLevel = (short)packet.LodLevel,
                SourceStartIndex = packet.SourceStartIndex,
                SourceCount = packet.SourceCount,
                LocalBounds = packet.LocalBounds,
                LocalOrientedBounds = KrillObb.FromAabb(packet.LocalBounds),
                ErrorMetric = packet.ErrorMetric,
                SortClass = packet.SortClass,
                Flags = packet.Flags,
                ParentPacketId = packet.ParentPacketId,
                RegionId = packet.RegionId
            });
            if (firstByLevel[packet.LodLevel] < 0)
                firstByLevel[packet.LodLevel] = index;
            countByLevel[packet.LodLevel]++;
            errorByLevel[packet.LodLevel] += packet.ErrorMetric;
        }

        private static KrillAabb PositionBounds(SplatData[] splats, int start, int count)
        {
            KrillAabb bounds = KrillAabb.Empty;
            for (int i = start; i < start + count; i++)
            {
                var p = new KrillVector3(splats[i].PositionX, splats[i].PositionY, splats[i].PositionZ);
                bounds = new KrillAabb(KrillVector3.Min(bounds.Min, p), KrillVector3.Max(bounds.Max, p));
            }

            return bounds;
        }
    }
}
