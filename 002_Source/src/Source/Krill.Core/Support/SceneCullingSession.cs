/*
 * Turns a scene source's instances into one packed splat snapshot and a runtime scene snapshot,
 * then builds the active packet list for a single view. TryBuild collects the instances and sorts
 * them by asset id, then by owner. TryUploadAssets packs the splats of each distinct asset into
 * one shared array, and keeps the previous pack when the same asset objects come back in the same
 * order with unchanged data versions. BuildRuntimeSnapshot then rebuilds the asset, volume,
 * instance and assembly records, using only assets that were packed. The returned result refers to
 * the session's own collections, so the next TryBuild changes what it holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Krill.Runtime.Hlod;
using Krill.Runtime.Scene;
using Licensing;

namespace Krill.Packed;

internal sealed partial class SceneCullingSession : IDisposable
{
    private readonly D3dTargetDesc _targetDesc = new();
    private readonly KrillActivePacketListBuilder _activeBuilder = new();
    private readonly KrillRuntimeSnapshot _snapshot = new();
    private readonly KrillActivePacketList _activePackets = new();
    private readonly SceneBuffers _sceneBuffers = new();
    private readonly List<KrillSceneInstanceDesc> _instances = new();
    private readonly List<KrillVolume> _globalVolumes = new();
    private readonly List<KrillSceneAsset> _uniqueAssets = new();
    /// <summary>
    /// Runs parallel to _uniqueAssets and holds each asset's DataVersion at packing time, so a
    /// changed asset prevents reuse of the pack.
    /// </summary>
    private readonly List<int> _uniqueAssetDataVersions = new();
    /// <summary>
    /// Holds one descriptor per packed asset, with its start and count in the combined splat array.
    /// </summary>
    private readonly List<ObjectDescriptor> _objects = new();
    /// <summary>
    /// Maps an asset id to its index in the runtime snapshot's Assets; it is cleared and refilled
    /// on every runtime rebuild.
    /// </summary>
    private readonly Dictionary<Guid, int> _assetIndices = new();
    /// <summary>
    /// Maps an asset id to its position in _uniqueAssets and _objects. Assets with no splats are
    /// never added, which is how the runtime pass skips them.
    /// </summary>
    private readonly Dictionary<Guid, int> _aggregateAssetIndices = new();
    /// <summary>
    /// A cached radius is reused only while the version stored beside it still equals the asset's
    /// DataVersion.
    /// </summary>
    private readonly Dictionary<Guid, float> _aggregateRadiusCache = new();
    private readonly Dictionary<Guid, int> _aggregateRadiusVersions = new();
    private readonly List<KrillAssetSourceMap> _sourceMaps = new();
    private readonly Dictionary<Guid, string> _sourcePaths = new();
    private readonly HashSet<Guid> _builtAssets = new();
    /// <summary>
    /// Holds the runtime indices of the global volumes; this whole list is appended to every
    /// instance's volume range.
    /// </summary>
    private readonly List<int> _globalVolumeIndices = new();
    private NativeSceneSnapshot _cachedSnapshot;
    private bool _hasCachedSnapshot;
    /// <summary>
    /// Goes up on each fresh pack and wraps from ulong.MaxValue to 1, so it never returns to 0.
    /// </summary>
    private ulong _sceneSnapshotVersion;
    private long _sceneEpoch;
    private KrillAabb _cachedSceneBounds = KrillAabb.Empty;
    /// <summary>
    /// A row-major 4x4 identity matrix, given to every object descriptor; placement lives in
    /// instance transforms instead.
    /// </summary>
    private static readonly float[] Identity = new[] { 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f };
    /// <summary>
    /// Three zeros, used for any quantization bound when an asset has no quant range.
    /// </summary>
    private static readonly float[] ZeroMetadata = new float[3];
    private static readonly int[] LodWorkCounts = new int[7];
    private static readonly double[] LodWorkErrors = new double[7];

    public NativeSceneSnapshot GetSceneSnapshot() => _cachedSnapshot;
    public bool IsBuilt() => _hasCachedSnapshot;
    public KrillAabb GetSceneBounds() => _cachedSceneBounds;

    /// <summary>
    /// The next TryUploadAssets can reuse the pack only while _uniqueAssets is non-empty, so
    /// clearing it forces a full repack.
    /// </summary>
    public void ClearCaches()
    {
        _uniqueAssets.Clear();
        _uniqueAssetDataVersions.Clear();
    }

    /// <summary>
    /// Returns false with a null result when packing fails or when no instance refers to a packed
    /// asset. On success, result shares the session's snapshot, packet list and maps.
    /// </summary>
    public bool TryBuild(
        IKrillSceneSource sceneSource,
        in FrustumCuller.Frustum frustum,
        in KrillCameraProjection cameraProjection,
        int viewportId,
        KrillVolumeEvaluationMode volumeMode,
        out SceneSource result)
    {
        ArgumentNullException.ThrowIfNull(sceneSource);
        result = null;

        _instances.Clear();
        _globalVolumes.Clear();
        sceneSource.CollectInstances(_instances);
        sceneSource.CollectGlobalVolumes(_globalVolumes);
        // Sorting by asset id makes all instances of an asset adjacent, and both packing loops
        // depend on that to see each asset once. The owner id gives a repeatable order among
        // instances of the same asset.
        _instances.Sort(static (left, right) =>
        {
            var asset = left.Asset.Id.CompareTo(right.Asset.Id);
            return asset != 0 ? asset : left.OwnerId.CompareTo(right.OwnerId);
        });

        // Has to run before BuildRuntimeSnapshot, because that pass keeps only assets that packing
        // put into _aggregateAssetIndices.
        if (!TryUploadAssets())
            return false;
        BuildRuntimeSnapshot();
        // A count of zero means every instance's asset lacked splats.
        if (_snapshot.Instances.Count == 0)
            return false;

        var context = new KrillTraversalContext(
            ToDomainFrustum(in frustum),
            lodScopeId: -1,
            proj: cameraProjection,
            volumeMode: volumeMode,
            viewportId: viewportId,
            debugTranslucentApprox: false);
        _activeBuilder.Build(_snapshot, in context, _activePackets);
        KrillActivePacketDebugFormatter.Format(_sourcePaths, _snapshot, _activePackets, _targetDesc, _sceneBuffers, _sceneSnapshotVersion);
        result = new SceneSource
        {
            AssetSourceIndices = _assetIndices,
            AssetSourceMaps = _sourceMaps,
            Context = context,
            Snapshot = _snapshot,
            ActivePackets = _activePackets,
            Legacy = _sceneBuffers,
        };
        return true;
    }

    private bool TryUploadAssets()
    {
        // Reuse is possible only after an earlier successful pack that had at least one asset.
        var sameSceneSet = _hasCachedSnapshot && _uniqueAssets.Count > 0;
        var comparableAssetCount = 0;
        var previous = Guid.Empty;
        var first = true;
        for (var i = 0; i < _instances.Count; ++i)
        {
            var asset = _instances[i].Asset;
            if (first || asset.Id != previous)
            {
                first = false;
                previous = asset.Id;
                if (sameSceneSet)
                {
                    // Once a mismatch sets sameSceneSet to false it stays false, but the distinct
                    // assets keep being counted.
                    sameSceneSet = comparableAssetCount < _uniqueAssets.Count
                        && ReferenceEquals(_uniqueAssets[comparableAssetCount], asset)
                        && _uniqueAssetDataVersions[comparableAssetCount] == asset.DataVersion;
                }

                ++comparableAssetCount;
            }
        }
        // The count check catches a scene with fewer or more distinct assets even when every
        // compared pair matched. A reused pack succeeds only if it has splats.
        if (sameSceneSet && comparableAssetCount == _uniqueAssets.Count)
            return _cachedSnapshot.SplatCount > 0;

        _uniqueAssets.Clear();
        _uniqueAssetDataVersions.Clear();
        _objects.Clear();
        _aggregateAssetIndices.Clear();
        previous = Guid.Empty;
        first = true;
        long totalCount = 0;
        for (var i = 0; i < _instances.Count; ++i)
        {
            var asset = _instances[i].Asset;
            // Sorting puts a repeated asset id next to its first occurrence, so the id is skipped
            // here.
            if (!first && asset.Id == previous)
                continue;
            first = false;
            previous = asset.Id;
            var count = asset.SplatData?.Length ?? 0;
            // Assets with null or empty splat data are left out of every packed list.
            if (count <= 0)
                continue;
            _aggregateAssetIndices[asset.Id] = _uniqueAssets.Count;
            _uniqueAssets.Add(asset);
            _uniqueAssetDataVersions.Add(asset.DataVersion);
            // Each start is the running total; assets with 100 and 250 splats get the ranges (0,
            // 100) and (100, 250).
            _objects.Add(new ObjectDescriptor((int)totalCount, count, Identity));
            totalCount += count;
        }

        // The sum is kept as a long so that a total beyond int.MaxValue is caught here. Dropping
        // the cached snapshot makes IsBuilt report false.
        if (totalCount <= 0 || totalCount > int.MaxValue)
        {
            _hasCachedSnapshot = false;
            _cachedSnapshot = default;
            return false;
        }

        var totalCount32 = (int)totalCount;
        // The array can start uninitialized because the object ranges are contiguous and add up to
        // the total, so the copies below fill every element.
        var splats = GC.AllocateUninitializedArray<SplatData>(totalCount32);
        var starts = new int[_uniqueAssets.Count];
        var counts = new int[_uniqueAssets.Count];
        var quantRanges = new SplatQuantRange[_uniqueAssets.Count];
        var planPackets = new PerObjectPacketPlan[_uniqueAssets.Count];
        var allScaleHeaders = true;
        for (var i = 0; i < _uniqueAssets.Count; ++i)
        {
            var asset = _uniqueAssets[i];
            var source = asset.SplatData;
            var meta = _objects[i];
            Array.Copy(source, 0, splats, meta.StartIndex, meta.Count);
            starts[i] = meta.StartIndex;
            counts[i] = meta.Count;
            quantRanges[i] = asset.GetQuantRange();
            var ranges = asset.GetEligiblePacketRanges();
            planPackets[i] = ranges is null
                ? null
                : new PerObjectPacketPlan { LocalStarts = ranges.Starts, Counts = ranges.Counts, Ranges = ranges.Ranges };
            // ShRest is carried only when every asset has exactly 45 bytes per splat; a single
            // asset without it drops it for the whole scene.
            allScaleHeaders &= asset.ShRest is { Length: var length } && length == (long)meta.Count * 45;
        }

        byte[] shRest = null;
        if (allScaleHeaders)
        {
            // Byte offsets are StartIndex * 45, so in the example above the second asset's block
            // starts at byte 4500.
            shRest = GC.AllocateUninitializedArray<byte>((int)(totalCount * 45L));
            for (var i = 0; i < _uniqueAssets.Count; ++i)
            {
                var meta = _objects[i];
                Buffer.BlockCopy(
                    _uniqueAssets[i].ShRest,
                    0,
                    shRest,
                    meta.StartIndex * 45,
                    meta.Count * 45);
            }
        }

        var packingStartedAt = Stopwatch.GetTimestamp();
        // Packs every object in one call. The bounds and quantization outputs are read as x, y, z
        // arrays below.
        SplatBatchEncoder.PackObjectRanges(
            splats,
            starts,
            counts,
            quantRanges,
            out var boundsMin,
            out var boundsMax,
            out var quantMin,
            out var quantMax,
            out var packets,
            planPackets,
            null);
        var packingMs = (Stopwatch.GetTimestamp() - packingStartedAt) * 1000d / Stopwatch.Frequency;
        // A new version is issued only when packing actually ran, not when the earlier pack was
        // reused.
        _sceneSnapshotVersion = _sceneSnapshotVersion == ulong.MaxValue ? 1UL : _sceneSnapshotVersion + 1UL;
        _cachedSnapshot = new NativeSceneSnapshot(
            _sceneSnapshotVersion,
            packets,
            _objects.ToArray(),
            new Vector3(boundsMin[0], boundsMin[1], boundsMin[2]),
            new Vector3(boundsMax[0], boundsMax[1], boundsMax[2]),
            new Vector3(quantMin[0], quantMin[1], quantMin[2]),
            new Vector3(quantMax[0], quantMax[1], quantMax[2]),
            shRest);
        _hasCachedSnapshot = true;
        // packetBytes is reported in whole MiB, because integer division truncates it.
        Krill.Diagnostics.KrillLogger.Info(
            "native_scene_pack splats=" + totalCount
            + " objects=" + _uniqueAssets.Count
            + " packingMs=" + packingMs.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " packetBytes=" + (packets.Length * (long)PackedSplatData.SizeInBytes / (1024 * 1024))
            + " version=" + _sceneSnapshotVersion);
        return true;
    }

    /// <summary>
    /// Rebuilds the runtime snapshot from scratch on every call, even when the pack was reused.
    /// Global volumes are added first so their indices exist before any instance refers to them.
    /// </summary>
    private void BuildRuntimeSnapshot()
    {
        var destination = _snapshot;
        destination.Clear();
        _assetIndices.Clear();
        _sourceMaps.Clear();
        _sourcePaths.Clear();
        _globalVolumeIndices.Clear();

        // The running global splat offset goes up by each asset's splat count, in the order assets
        // are first met.
        var cursor = 0u;
        var bounds = KrillAabb.Empty;
        for (var i = 0; i < _globalVolumes.Count; ++i)
        {
            var volume = _globalVolumes[i];
            _globalVolumeIndices.Add(AppendVolume(destination, volume, volume.LocalToScope));
        }

        for (var instanceIndex = 0; instanceIndex < _instances.Count; ++instanceIndex)
        {
            var instance = _instances[instanceIndex];
            var asset = instance.Asset;
            // Skips instances whose asset had no splats and therefore was not packed.
            if (!_aggregateAssetIndices.TryGetValue(asset.Id, out var objectIndex))
                continue;
            // The first instance of an asset creates its record; later instances of the same asset
            // reuse that index.
            if (!_assetIndices.TryGetValue(asset.Id, out var assetIndex))
            {
                assetIndex = AddAssetRuntime(asset, objectIndex, destination, ref cursor);
                _assetIndices[asset.Id] = assetIndex;
            }

            AddInstance(in instance, assetIndex, destination, ref bounds);
        }

        destination.SceneVersion = ++_sceneEpoch;
        // The bounds cover only visible instances with valid world bounds, and stay empty when
        // there are none.
        _cachedSceneBounds = bounds;
    }

    /// <summary>
    /// Records where the packets appended by UploadAssetLods begin and how many there are, along
    /// with the asset's global splat offset and quantization bounds. Then it moves cursor forward
    /// by the asset's splat count and adds a source map that links back to the packed object index.
    /// </summary>
    private int AddAssetRuntime(KrillSceneAsset asset, int objectIndex, KrillRuntimeSnapshot destination, ref uint cursor)
    {
        var count = asset.SplatData?.Length ?? 0;
        var sourcePath = SourcePath(asset.FilePath);
        var assetIndex = destination.Assets.Count;
        var firstPacket = destination.Packets.Count;
        var packetCount = UploadAssetLods(asset, sourcePath, assetIndex, destination);
        var quant = asset.GetQuantRange();
        var posMin = quant?.PosMin ?? ZeroMetadata;
        var posMax = quant?.PosMax ?? ZeroMetadata;
        var scaleMin = quant?.ScaleMin ?? ZeroMetadata;
        var scaleMax = quant?.ScaleMax ?? ZeroMetadata;
        // Adds one entry per asset even when there are no eligible ranges (null), so the list
        // stays in step with Assets by index.
        destination.AssetPacketRanges.Add(asset.GetEligiblePacketRanges()?.Ranges);
        destination.Assets.Add(new RuntimeAssetRecord
        {
            AssetId = asset.Id,
            FirstPacket = firstPacket,
            PacketCount = packetCount,
            GlobalSplatOffset = cursor,
            LocalBounds = asset.GetLocalBounds(),
            QuantPosMinX = posMin[0],
            QuantPosMinY = posMin[1],
            QuantPosMinZ = posMin[2],
            QuantPosMaxX = posMax[0],
            QuantPosMaxY = posMax[1],
            QuantPosMaxZ = posMax[2],
            QuantScaleMinX = scaleMin[0],
            QuantScaleMinY = scaleMin[1],
            QuantScaleMinZ = scaleMin[2],
            QuantScaleMaxX = scaleMax[0],
            QuantScaleMaxY = scaleMax[1],
            QuantScaleMaxZ = scaleMax[2],
        });
        cursor += (uint)Math.Max(0, count);
        _sourceMaps.Add(new KrillAssetSourceMap
        {
            AssetId = asset.Id,
            LegacyObjectIndex = objectIndex,
            SplatCount = count,
        });
        // A blank path is not stored, so there is no map entry for such an asset.
        if (!string.IsNullOrWhiteSpace(sourcePath))
            _sourcePaths[asset.Id] = sourcePath;
        return assetIndex;
    }

    /// <summary>
    /// Gives the authoring path found next to the source file; blank input and a failed lookup both
    /// give an empty string, which the caller treats as having no path.
    /// </summary>
    private static string SourcePath(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            return string.Empty;
        if (SogSidecarStore.FindSidecarFile(sourcePath, out var authoringPath))
            return authoringPath;
        SogSidecarStore.FindCachedSidecarFile(sourcePath, out _);
        return string.Empty;
    }

    private static void CopyAssetLodMetadata(
        KrillRuntimeSnapshot destination,
        int assetIndex,
        ReadOnlySpan<int> firstPackets,
        ReadOnlySpan<int> packetCounts,
        ReadOnlySpan<double> errors)
    {
        // Pads the lists first so that an asset index past their current end can be written
        // directly.
        while (destination.AssetLodLevelCounts.Count <= assetIndex)
            destination.AssetLodLevelCounts.Add(0);

        // Each asset has seven LOD slots starting at assetIndex * 7; asset 2, for example, uses
        // entries 14 to 20.
        var start = assetIndex * 7;
        while (destination.AssetLodFirstPackets.Count < start + 7)
        {
            destination.AssetLodFirstPackets.Add(-1);
            destination.AssetLodPacketCounts.Add(0);
            destination.AssetLodErrorMetrics.Add(0f);
        }

        var logicalLevels = 0;
        for (var level = 0; level < 7; ++level)
        {
            var count = packetCounts[level];
            destination.AssetLodFirstPackets[start + level] = count > 0 ? firstPackets[level] : -1;
            destination.AssetLodPacketCounts[start + level] = count;
            // An empty level gets first packet -1 and error 0. Otherwise the stored error is
            // errors[level] divided by the level's packet count.
            destination.AssetLodErrorMetrics[start + level] = count > 0 ? (float)(errors[level] / count) : 0f;
            if (count > 0)
                logicalLevels = level + 1;
        }
        // The level count is one past the highest non-empty level and at least 1: counts {5, 0, 3,
        // 0, 0, 0, 0} give 3, and all zeros give 1.
        destination.AssetLodLevelCounts[assetIndex] = Math.Max(1, logicalLevels);
    }

    /// <summary>
    /// Returns three times exp of the largest per-axis scale over the first EffectiveLeafCount
    /// splats, cached per asset id and data version. A maximum scale of ln 2 ≈ 0.693 gives a radius
    /// of 6. EffectiveLeafCount must not exceed the length of SplatData.
    /// </summary>
    private float ComputeAssetLocalRadius(KrillSceneAsset asset)
    {
        var source = asset.SplatData;
        if (source is null || source.Length == 0)
            return 0f;
        if (_aggregateRadiusCache.TryGetValue(asset.Id, out var cachedRadius)
            && _aggregateRadiusVersions.TryGetValue(asset.Id, out var cachedVersion)
            && cachedVersion == asset.DataVersion)
        {
            return cachedRadius;
        }

        var sourceCount = asset.EffectiveLeafCount;
        var maxScale = float.NegativeInfinity;
        for (var i = 0; i < sourceCount; ++i)
        {
            ref var splat = ref source[i];
            var splatMax = MathF.Max(splat.ScaleX, MathF.Max(splat.ScaleY, splat.ScaleZ));
            // NaN scales never win here because the comparison is false, so when nothing is
            // scanned the maximum stays at negative infinity and the radius becomes 0.
            if (splatMax > maxScale)
                maxScale = splatMax;
        }

        var radius = float.IsNegativeInfinity(maxScale) || float.IsNaN(maxScale)
            ? (float?)null
            : 3f * MathF.Exp(maxScale);
        var result = (radius ?? 0f);
        _aggregateRadiusCache[asset.Id] = result;
        _aggregateRadiusVersions[asset.Id] = asset.DataVersion;
        return result;
    }

    /// <summary>
    /// Makes each instance its own root assembly that holds only that instance, with every global
    /// volume attached. Assembly and instance ids come from the owner id with salts 16 and 17, so
    /// the two never collide and stay the same across rebuilds.
    /// </summary>
    private void AddInstance(
        in KrillSceneInstanceDesc instance,
        int assetIndex,
        KrillRuntimeSnapshot destination,
        ref KrillAabb bounds)
    {
        var assemblyId = DeriveGuid(instance.OwnerId, 16);
        var instanceId = DeriveGuid(instance.OwnerId, 17);
        var transform = instance.LocalToWorld;
        // A placeholder assembly is added first so that its index can go into the instance record;
        // it is filled in below.
        var assemblyIndex = destination.Assemblies.Add(new RuntimeAssemblyRecord());
        var firstInstance = destination.AssemblyInstances.Count;
        var firstInstanceVolume = destination.InstanceVolumeIndices.Count;
        for (var i = 0; i < _globalVolumeIndices.Count; ++i)
            destination.InstanceVolumeIndices.Add(_globalVolumeIndices[i]);
        // This equals the number of global volumes and becomes the instance's VolumeCount.
        var instanceCount = destination.InstanceVolumeIndices.Count - firstInstanceVolume;

        var asset = destination.Assets[assetIndex];
        var flags = instance.Visible ? KrillVisibilityFlags.Visible : KrillVisibilityFlags.HiddenByUser;
        var worldBounds = asset.LocalBounds.Transform(in transform);
        // Hidden instances still get records but do not grow the scene bounds.
        if (instance.Visible && worldBounds.IsValid)
        {
            bounds = bounds.IsValid
                ? new KrillAabb(KrillVector3.Min(bounds.Min, worldBounds.Min), KrillVector3.Max(bounds.Max, worldBounds.Max))
                : worldBounds;
        }
        var index = destination.Instances.Add(new RuntimeInstanceRecord
        {
            InstanceId = instanceId,
            AssetId = asset.AssetId,
            AssetIndex = assetIndex,
            OwningAssemblyIndex = assemblyIndex,
            VolumeStart = firstInstanceVolume,
            VolumeCount = instanceCount,
            VisibilityFlags = flags,
            Reserved0 = instance.GradeSlot,
            Reserved1 = 0,
            LocalToWorld = transform,
            WorldOriginX = instance.WorldOrigin.X,
            WorldOriginY = instance.WorldOrigin.Y,
            WorldOriginZ = instance.WorldOrigin.Z,
            WorldBounds = worldBounds,
        });

        destination.AssemblyInstances.Add(index);
        // Writing through a reference replaces the placeholder at assemblyIndex instead of adding
        // a second assembly.
        ref var assembly = ref destination.Assemblies[assemblyIndex];
        assembly = new RuntimeAssemblyRecord
        {
            AssemblyId = assemblyId,
            HostOwnerId = instance.OwnerId,
            ParentAssemblyIndex = -1,
            FirstChild = destination.AssemblyChildren.Count,
            ChildCount = 0,
            FirstInstance = firstInstance,
            InstanceCount = destination.AssemblyInstances.Count - firstInstance,
            VisibilityFlags = flags,
            LocalToWorld = transform,
            WorldBounds = worldBounds,
        };
        destination.RootAssemblyIndices.Add(assemblyIndex);
    }

    /// <summary>
    /// Adds each convex piece's planes transformed into world space, then a piece record that
    /// points at that plane range, and finally the volume record that points at its piece range;
    /// returns the volume's index. A null piece list, piece or plane array adds nothing or an empty
    /// range. A piece without valid local bounds gets empty world bounds.
    /// </summary>
    internal static int AppendVolume(KrillRuntimeSnapshot sceneSnapshot, KrillVolume volume, KrillMatrix4x4 localToWorld)
    {
        var runtimeFlags = KrillVolumeRuntimeFlags.None;
        if (volume.IsEnabled) runtimeFlags |= KrillVolumeRuntimeFlags.Enabled;
        if (volume.InheritToChildren) runtimeFlags |= KrillVolumeRuntimeFlags.InheritToChildren;
        var firstPiece = sceneSnapshot.ConvexPieces.Count;
        foreach (var piece in volume.ConvexPieces ?? Array.Empty<KrillConvexPiece>())
        {
            var planes = piece?.Planes ?? Array.Empty<KrillPlane>();
            var firstPlane = sceneSnapshot.Planes.Count;
            for (var i = 0; i < planes.Length; ++i)
                sceneSnapshot.Planes.Add(new RuntimePlaneRecord { Plane = planes[i].Transform(in localToWorld) });
            sceneSnapshot.ConvexPieces.Add(new RuntimeConvexPieceRecord
            {
                FirstPlane = firstPlane,
                PlaneCount = sceneSnapshot.Planes.Count - firstPlane,
                WorldBounds = piece?.LocalBounds is { IsValid: true } bounds ? bounds.Transform(in localToWorld) : KrillAabb.Empty,
            });
        }
        return sceneSnapshot.Volumes.Add(new RuntimeVolumeRecord
        {
            VolumeId = volume.VolumeId,
            ScopeOwnerId = volume.ScopeOwnerId,
            Mode = volume.Mode,
            ScopeKind = volume.ScopeKind,
            ShapeKind = volume.ShapeKind,
            EvalKind = volume.EvalKind,
            FirstConvexPiece = firstPiece,
            ConvexPieceCount = sceneSnapshot.ConvexPieces.Count - firstPiece,
            ViewportMask = volume.ViewportMask,
            RuntimeFlags = runtimeFlags,
            Color = volume.Color,
            WorldBounds = volume.LocalBounds.Transform(in localToWorld),
            WorldOrientedBounds = volume.LocalOrientedBounds.Transform(in localToWorld),
            WorldPlane = volume.PlaneEquation.Transform(in localToWorld),
        });
    }

    /// <summary>
    /// Xors the salt into the last byte and salt * 17, cut to a byte, into the first. Salt 16 flips
    /// both bytes by 0x10 (272 mod 256 = 16), and salt 17 flips them by 0x11 and 0x21 (289 mod 256
    /// = 33).
    /// </summary>
    internal static Guid DeriveGuid(Guid source, byte salt)
    {
        Span<byte> bytes = stackalloc byte[16];
        source.TryWriteBytes(bytes);
        bytes[15] ^= salt;
        bytes[0] ^= unchecked((byte)(salt * 17));
        return new Guid(bytes);
    }

    /// <summary>
    /// Copies the six planes one to one in left, right, bottom, top, near, far order.
    /// </summary>
    private static KrillFrustum ToDomainFrustum(in FrustumCuller.Frustum legacyFrustum)
        => new(
            ToPlane(legacyFrustum.Left),
            ToPlane(legacyFrustum.Right),
            ToPlane(legacyFrustum.Bottom),
            ToPlane(legacyFrustum.Top),
            ToPlane(legacyFrustum.Near),
            ToPlane(legacyFrustum.Far));

    private static KrillPlane ToPlane(FrustumCuller.Plane plane)
        => new(new KrillVector3(plane.NormalX, plane.NormalY, plane.NormalZ), plane.Distance);

    /// <summary>
    /// A result returned by TryBuild shares these objects, so it should not be used after the
    /// session is disposed.
    /// </summary>
    public void Dispose()
    {
        _targetDesc.Dispose();
        _activeBuilder.Dispose();
        _snapshot.Dispose();
        _activePackets.Dispose();
        _sceneBuffers.Dispose();
    }

    private sealed class AssetIndexMap : Dictionary<Guid, int>
    {
        /// <summary>
        /// Every call to GetInstance returns this same shared map.
        /// </summary>
        private static readonly AssetIndexMap Instance = new();

        public static AssetIndexMap GetInstance() => Instance;
    }
}
