using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Mathematics;
using Krill.Domain;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;

namespace Clipping;

/// <summary>
/// Turns a runtime snapshot and its visible packets into the GPU tables of a <see cref="SplitPathPlan"/>.
/// </summary>
internal static class SplitPathPlanner
{
    /// <summary>
    /// Fills <paramref name="plan"/>. Chunk transform i describes runtime packet i (Y = owning asset); an asset whose
    /// SOG sidecar opens with one render packet per runtime packet takes them from the sidecar, matched by packet id. Object record i spans
    /// asset i's transforms (Index/Count) and its splats in the merged buffer (Offset/Size). Chunk meta k is visible
    /// packet k (Index = instance, Count = packet, Capacity/Mask = its volume range).
    /// </summary>
    public static void Populate(
        IReadOnlyDictionary<Guid, string> assetSidecarPaths,
        KrillRuntimeSnapshot snapshot,
        KrillActivePacketList activePackets,
        SogFileCache sogFiles,
        SplitPathPlan plan,
        ulong frameNumber)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(activePackets);
        ArgumentNullException.ThrowIfNull(plan);
        plan.Clear();
        ReadOnlySpan<RuntimePacketRecord> packets = snapshot.Packets.AsReadOnlySpan();
        plan.ChunkTransforms().SetCount(packets.Length);
        Span<ChunkTransform> transforms = plan.ChunkTransforms().AsSpan();
        var archivedAssets = new bool[snapshot.Assets.Count];
        for (int assetIndex = 0; assetIndex < snapshot.Assets.Count; assetIndex++)
        {
            RuntimeAssetRecord asset = snapshot.Assets[assetIndex];
            int first = Math.Clamp(asset.FirstPacket, 0, packets.Length);
            int count = Math.Clamp(asset.PacketCount, 0, packets.Length - first);
            ReadOnlySpan<ChunkTransform> archived = default;
            if (count > 0 && sogFiles != null && assetSidecarPaths != null &&
                assetSidecarPaths.TryGetValue(asset.AssetId, out string? path) &&
                sogFiles.TryOpen(path, out SogFileReader reader, out _) && reader.RenderPacketSpan.Length == count)
            {
                archived = reader.RenderPacketSpan;
                archivedAssets[assetIndex] = true;
            }

            long sourceEnd = 0;
            for (int i = 0; i < count; i++)
            {
                RuntimePacketRecord packet = packets[first + i];
                ChunkTransform transform = (uint)packet.PacketId < (uint)archived.Length && archived[packet.PacketId].PacketId == packet.PacketId
                    ? archived[packet.PacketId]
                    : FromPacket(in packet);
                transform.AssetIndex = assetIndex;
                transforms[first + i] = transform;
                sourceEnd = Math.Max(sourceEnd, (long)packet.SourceStartIndex + packet.SourceCount);
            }

            plan.ObjectRecords().Add(new RecordEntry
            {
                FirstPacket = first,
                PacketCount = (uint)count,
                GlobalSplatOffset = asset.GlobalSplatOffset,
                SourceSplatEnd = (uint)sourceEnd,
                LocalBounds = BoundingBoxF.FromAabb(in asset.LocalBounds),
            });
        }

        SplitPathPlan.Diagnostics stats = default;
        ReadOnlySpan<VisiblePacketRecord> visible = activePackets.Records.AsReadOnlySpan();
        for (int k = 0; k < visible.Length; k++)
        {
            VisiblePacketRecord record = visible[k];
            if ((uint)record.PacketIndex >= (uint)packets.Length || (uint)record.InstanceIndex >= (uint)snapshot.Instances.Count)
            {
                stats.UnresolvableCount++;
                continue;
            }

            plan.ChunkMetas().Add(new ChunkMeta
            {
                InstanceIndex = record.InstanceIndex,
                PacketIndex = record.PacketIndex,
                VolumeStart = record.VolumeStart,
                VolumeCount = (uint)Math.Max(0, record.VolumeCount),
            });
            stats.TotalCandidateCount++;
            if (record.VolumeCount > 0)
            {
                stats.CandidatesInsideVolumeCount++;
            }

            int owner = transforms[record.PacketIndex].AssetIndex;
            if ((uint)owner < (uint)archivedAssets.Length && archivedAssets[owner])
            {
                stats.ArchivedCount++;
            }
        }

        stats.DiscardedCount = (uint)Math.Max(0, packets.Length - (int)stats.TotalCandidateCount);
        AppendInstances(snapshot, plan);
        AppendVolumes(snapshot, plan, ref stats);
        plan.Stats = stats;
        plan.GeometryHash = HashTransforms(transforms);
    }

    private static ChunkTransform FromPacket(in RuntimePacketRecord packet) => new()
    {
        PacketId = packet.PacketId,
        FirstBlock = packet.FirstBlock,
        BlockCount = (uint)Math.Max((short)0, packet.BlockCount),
        LodLevel = (uint)Math.Max((short)0, packet.LodLevel),
        SourceStartIndex = packet.SourceStartIndex,
        SourceCount = packet.SourceCount,
        SortClass = (ushort)packet.SortClass,
        PacketFlags = (ushort)packet.Flags,
        LocalBounds = BoundingBoxF.FromAabb(in packet.LocalBounds),
        ErrorMetric = packet.ErrorMetric,
    };

    private static void AppendInstances(KrillRuntimeSnapshot snapshot, SplitPathPlan plan)
    {
        for (int i = 0; i < snapshot.Instances.Count; i++)
        {
            RuntimeInstanceRecord instance = snapshot.Instances[i];
            RuntimeAssetRecord asset = (uint)instance.AssetIndex < (uint)snapshot.Assets.Count
                ? snapshot.Assets[instance.AssetIndex]
                : default;
            plan.SceneDescs().Add(new SceneDesc
            {
                WorldOrigin = new Vector3d2 { X = instance.WorldOriginX, Y = instance.WorldOriginY, Z = instance.WorldOriginZ },
                VisibilityFlags = (int)instance.VisibilityFlags,
                OwningAssemblyIndex = instance.OwningAssemblyIndex,
                Reserved0 = instance.Reserved0,
                AssetIndex = instance.AssetIndex,
                VolumeStart = (uint)Math.Max(0, instance.VolumeStart),
                VolumeCount = (uint)Math.Max(0, instance.VolumeCount),
                PacketCount = (uint)Math.Max(0, asset.PacketCount),
                GlobalSplatOffset = asset.GlobalSplatOffset,
                LocalToWorld = MatrixConverter.FromMatrix(in instance.LocalToWorld),
                WorldBounds = BoundingBoxF.FromAabb(in instance.WorldBounds),
            });
        }

        for (int i = 0; i < snapshot.Assemblies.Count; i++)
        {
            RuntimeAssemblyRecord assembly = snapshot.Assemblies[i];
            plan.ChunkHeaders().Add(new ChunkHeader
            {
                WorldOrigin = new Vector3d2 { X = assembly.LocalToWorld.M03, Y = assembly.LocalToWorld.M13, Z = assembly.LocalToWorld.M23 },
                FirstInstance = assembly.FirstInstance,
                InstanceCount = assembly.InstanceCount,
                VisibilityFlags = (int)assembly.VisibilityFlags,
                FirstChild = (uint)Math.Max(0, assembly.FirstChild),
                ChildCount = (uint)Math.Max(0, assembly.ChildCount),
                LocalToWorld = MatrixConverter.FromMatrix(in assembly.LocalToWorld),
                WorldBounds = BoundingBoxF.FromAabb(in assembly.WorldBounds),
            });
        }
    }

    private static void AppendVolumes(KrillRuntimeSnapshot snapshot, SplitPathPlan plan, ref SplitPathPlan.Diagnostics stats)
    {
        for (int i = 0; i < snapshot.Volumes.Count; i++)
        {
            RuntimeVolumeRecord volume = snapshot.Volumes[i];
            if ((volume.RuntimeFlags & KrillVolumeRuntimeFlags.Enabled) != 0)
            {
                stats.ActiveVolumeCount++;
            }

            KrillObb obb = volume.WorldOrientedBounds;
            plan.ChunkDescriptors().Add(new ChunkDescriptor
            {
                Center = new Vector3d2 { X = obb.Center.X, Y = obb.Center.Y, Z = obb.Center.Z },
                Extents = new Vector3d2 { X = obb.Extents.X, Y = obb.Extents.Y, Z = obb.Extents.Z },
                EvalKind = (uint)volume.EvalKind,
                Mode = (uint)volume.Mode,
                ScopeKind = (uint)volume.ScopeKind,
                ShapeKind = (uint)volume.ShapeKind,
                RuntimeFlags = (uint)volume.RuntimeFlags,
                FirstConvexPiece = volume.FirstConvexPiece,
                ConvexPieceCount = (uint)Math.Max(0, volume.ConvexPieceCount),
                ViewportMask = volume.ViewportMask,
                WorldBounds = BoundingBoxF.FromAabb(in volume.WorldBounds),
                WorldPlane = ToPlaneF(in volume.WorldPlane),
                ColorR = volume.Color.R,
                ColorG = volume.Color.G,
                ColorB = volume.Color.B,
            });
        }

        for (int i = 0; i < snapshot.ConvexPieces.Count; i++)
        {
            RuntimeConvexPieceRecord piece = snapshot.ConvexPieces[i];
            plan.ChunkTags().Add(new ChunkTag
            {
                FirstPlane = piece.FirstPlane,
                PlaneStride = (uint)Marshal.SizeOf<ChunkRef>(),
                PlaneCount = (uint)Math.Max(0, piece.PlaneCount),
                Flags = piece.WorldBounds.IsValid ? 1u : 0u,
            });
        }

        for (int i = 0; i < snapshot.Planes.Count; i++)
        {
            plan.ChunkRefs().Add(new ChunkRef { Plane = ToPlaneF(in snapshot.Planes[i].Plane) });
        }
    }

    private static PlaneF ToPlaneF(in KrillPlane plane) => new(plane.Normal.X, plane.Normal.Y, plane.Normal.Z, plane.D);

    private static ulong HashTransforms(ReadOnlySpan<ChunkTransform> transforms)
    {
        ulong hash = Fnv1aHash.HashPair(transforms.Length, 0);
        foreach (uint word in MemoryMarshal.Cast<ChunkTransform, uint>(transforms))
        {
            hash = Fnv1aHash.MixWord(hash, word);
        }

        return hash != 0UL ? hash : 1UL;
    }
}
