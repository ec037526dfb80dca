/*
 * Turns the visible splat references of a Rhino document into a flat runtime scene snapshot of
 * assets, instances, single-instance assemblies and clip volumes, and publishes an appearance slot
 * table. SubmitScene drives the whole pass: it clears the destination and the per-submit maps,
 * filters and sorts the entries, and appends the document-wide volumes once. Then, for each entry,
 * it reuses or builds an asset and appends one instance with its own assembly and its own volume
 * range. Assets are shared through a fingerprint made of the file path, sidecar path, file size
 * and timestamp, splat count and bounds, and their ids are hashed from that fingerprint.
 * Deletion-to-region results and display radii are cached per splat across submissions, and a
 * scene version counter grows with each call.
 */
using App.Mathematics;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Data.Sog;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Krill.Rendering.Volumes;
using Krill.Runtime.Scene;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Security.Cryptography;
using System.Text;

namespace Clipping
{
    /// <summary>
    /// Builds the persistent per-Rhino-document runtime scene from active KRILL renderables.
    /// </summary>
    internal sealed partial class SceneAssetBuilder
    {
        /// <summary>
        /// Opens SOG sidecar readers when deletion masks are mapped to packet regions.
        /// </summary>
        private readonly SogFileCache _sogFileCache;
        /// <summary>
        /// Running total of the splat counts of assets built in the current submit. Each new asset
        /// records the value before its own count is added, and SubmitScene resets it to zero.
        /// </summary>
        private uint _globalSplatOffset;
        /// <summary>
        /// Incremented once per SubmitScene and never reset, so each published snapshot carries a
        /// larger version than the one before.
        /// </summary>
        private long _sceneVersion;
        /// <summary>
        /// Maps a fingerprint to an asset index within the current submit. Distinct splat objects
        /// with the same file, timestamp, count and bounds therefore share one asset record.
        /// </summary>
        private readonly Dictionary<string, int> _assetByFingerprint = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a splat id to an asset index within the current submit, so repeated references to
        /// one splat skip fingerprinting.
        /// </summary>
        private readonly Dictionary<Guid, int> _assetByResolvedObjectId = new();
        /// <summary>
        /// Source maps of newly built assets in creation order, copied into the submit result.
        /// </summary>
        private readonly List<KrillAssetSourceMap> _assetMaps = new();
        /// <summary>
        /// Maps an asset id to its prepared sidecar path, only for assets that have one; cleared
        /// per submit.
        /// </summary>
        private readonly Dictionary<Guid, string> _metadataPaths = new();
        /// <summary>
        /// Per-splat cache of the derived display radius. SubmitScene does not clear it, so entries
        /// last for the builder's lifetime.
        /// </summary>
        private readonly Dictionary<Guid, float> _approximateMaximumDisplayRadiusBySplatId = new();
        /// <summary>
        /// Per-splat cache of the region mask, keyed by the deletion mask version and the leaf
        /// order version. A null mask is cached too, so a failed mapping is not retried until
        /// either version changes. SubmitScene does not clear it.
        /// </summary>
        private readonly Dictionary<Guid, (int DeletionVersion, int LeafOrderVersion, bool[]? RegionMask)> _editedRegionsBySplatId = new();
        private readonly HashSet<Guid> _allowedQuantRangeSplatIds = new();
        private readonly HashSet<(Guid AssetId, bool EnablePartialUpload)> _assetUploadPolicyWarnings = new();
        private readonly HashSet<(Guid AssetId, int Count)> _assetLodWarnings = new();

        public SceneAssetBuilder(SogFileCache sogFileCache)
        {
            _sogFileCache = sogFileCache ?? throw new ArgumentNullException(nameof(sogFileCache));
        }

        /// <summary>
        /// Rebuilds destination from scratch for the given entries and returns the asset maps,
        /// sidecar paths and appearance slots it produced. A null doc, entries, splat manager or
        /// destination throws before any state is touched; editState and the legacy index map are
        /// passed on unchecked.
        /// </summary>
        public KrillSceneSubmitResult SubmitScene(
            RhinoDoc doc,
            IReadOnlyList<IRefSubmitEntry> entries,
            Guid krillRootInstanceId,
            KrillBlockEditState editState,
            IReadOnlyDictionary<Guid, int> legacySourceIndexByObjectId,
            SplatObjectManager splatManager,
            KrillRuntimeSnapshot destination)
        {
            ArgumentNullException.ThrowIfNull(doc);
            ArgumentNullException.ThrowIfNull(entries);
            ArgumentNullException.ThrowIfNull(splatManager);
            ArgumentNullException.ThrowIfNull(destination);

            // Clearing per-submit state first makes asset indices, packet indices and the splat
            // offset all start at zero. The region and radius caches are kept across submits.
            destination.Clear();
            _assetByFingerprint.Clear();
            _assetByResolvedObjectId.Clear();
            _assetMaps.Clear();
            _metadataPaths.Clear();
            _globalSplatOffset = 0;

            // Sequential indices for every visible splat in manager order, used as each new
            // asset's legacy object index.
            Dictionary<Guid, int> fallbackIndices = BuildFallbackIndices(doc, splatManager);
            List<(IRefSubmitEntry Entry, SplatObject Splat)> visible = new(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                IRefSubmitEntry entry = entries[i];
                // Entries rejected by the render gate, unresolved splats, deleted splats and
                // splats hidden in the document are dropped before any asset work.
                if (!KrillRenderGate.IsVisible(
                        entry,
                        krillRootInstanceId,
                        doc,
                        editState,
                        legacySourceIndexByObjectId,
                        out _))
                    continue;

                SplatObject? splat = Resolve(splatManager, entry);
                if (splat is { IsDeleted: false } && ObjectVisibility.IsSplatVisible(doc, splat))
                    visible.Add((entry, splat));
            }

            // Sorting by splat id, then by proxy id, makes asset creation order, packet order and
            // splat offsets independent of the order in which entries arrive.
            visible.Sort(static (a, b) =>
            {
                int compare = a.Splat.Id.CompareTo(b.Splat.Id);
                return compare != 0 ? compare : a.Entry.ProxyObjectId.CompareTo(b.Entry.ProxyObjectId);
            });

            // Document-wide crop volumes, cut volumes and clipping planes are appended once, in
            // that order, transformed only by their own LocalToScope. Their indices are later
            // copied into every instance's volume range.
            List<int> globalClipVolumeIndices = new();
            KrillVolumeComposition.AppendGlobalCropVolumes(doc, volume =>
                globalClipVolumeIndices.Add(AppendVolume(destination, volume, KrillMatrix4x4.FromRhinoTransform(volume.LocalToScope))));
            KrillVolumeComposition.AppendGlobalCutVolumes(doc, volume =>
                globalClipVolumeIndices.Add(AppendVolume(destination, volume, KrillMatrix4x4.FromRhinoTransform(volume.LocalToScope))));
            KrillVolumeComposition.AppendClippingPlanes(
                doc,
                volume => globalClipVolumeIndices.Add(AppendVolume(
                    destination,
                    volume,
                    KrillMatrix4x4.FromRhinoTransform(volume.LocalToScope))),
                legacySourceIndexByObjectId);

            // Reused buffer that AppendRefInstance clears and refills for each entry.
            List<int> localVolumeIndices = new(8);
            // Each distinct splat gets one slot the first time it is seen. Slot numbers start at 1
            // so that 0 can mean no slot.
            Dictionary<Guid, uint> slotNonceBySplatId = new();
            List<KrillAppearanceRuntime.SlotEntry> slotEntries = new(8);
            for (int visibleIndex = 0; visibleIndex < visible.Count; visibleIndex++)
            {
                (IRefSubmitEntry entry, SplatObject splat) = visible[visibleIndex];
                // The first reference to a splat builds or reuses an asset; later references to
                // the same splat go straight to the cached index.
                if (!_assetByResolvedObjectId.TryGetValue(splat.Id, out int assetIndex))
                {
                    assetIndex = BuildOrReuseAsset(splat, destination, fallbackIndices);
                    _assetByResolvedObjectId[splat.Id] = assetIndex;
                }

                if (!slotNonceBySplatId.TryGetValue(splat.Id, out uint editSlotNonce))
                {
                    // Slots 1 to 95 are available. Example: with 95 slots already taken, next is
                    // 96, so this splat gets nonce 0 and a warning instead of a slot.
                    int next = slotEntries.Count + 1;
                    if (next < 96)
                    {
                        editSlotNonce = (uint)next;
                        slotEntries.Add(new KrillAppearanceRuntime.SlotEntry
                        {
                            SplatId = splat.Id, ProxyObjectId = splat.ProxyObjectId, IRefId = Guid.Empty, SlotIndex = next
                        });
                    }
                    else
                    {
                        editSlotNonce = 0;
                        KrillLogger
                            .Warn(
                                $"[RuntimeSceneBuilder] >95 splat objects in one KRILL document; leaf id uploaded as 0 for " +
                                $"'{splat.DisplayName}'. Per-IRef leaf color/post-FX is not enabled for this leaf.");
                    }

                    slotNonceBySplatId[splat.Id] = editSlotNonce;
                }

                uint slotNonce = editSlotNonce;
                // An entry counts as the edit target only when it has a leaf IRef id and that id
                // equals the runtime's current edit target.
                bool isEditTarget = entry.LeafIRefId != Guid.Empty &&
                                    KrillAppearanceRuntime.EditTargetIRefId == entry.LeafIRefId;
                if (entry.LeafIRefId != Guid.Empty)
                {
                    // A leaf IRef gets its own slot when it is the edit target or its Rhino object
                    // carries any appearance key. That slot overrides the splat slot for this
                    // instance.
                    bool hasAppearance = isEditTarget;
                    if (!hasAppearance && doc.Objects.FindId(entry.LeafIRefId) is { } ir)
                        hasAppearance = KrillAppearanceSettings.HasAnyAppearanceKey(ir.Attributes);

                    if (hasAppearance)
                    {
                        // IRef slots share the 1-to-95 numbering with splat slots, so both kinds
                        // count against the same limit.
                        int nextIr = slotEntries.Count + 1;
                        if (nextIr < 96)
                        {
                            slotNonce = (uint)nextIr;
                            slotEntries.Add(new KrillAppearanceRuntime.SlotEntry
                            {
                                SplatId = splat.Id, ProxyObjectId = splat.ProxyObjectId, IRefId = entry.LeafIRefId,
                                SlotIndex = nextIr
                            });
                        }
                        else
                        {
                            // When slots run out, slotNonce keeps the splat's own nonce, which may
                            // itself be 0.
                            KrillLogger
                                .Warn(
                                    $"[RuntimeSceneBuilder] >95 appearance-tagged IRefs; leaf slot uploaded as legacy 0 " +
                                    $"for IRef '{splat.DisplayName}' (splat slot, if any, still applies).");
                        }
                    }
                }

                // slotNonce ends up in the Reserved0 field of the instance record.
                AppendRefInstance(doc, entry, splat, assetIndex, editState, destination, globalClipVolumeIndices,
                    localVolumeIndices, slotNonce);
            }

            // The version is assigned after all records are appended. The same slot array is
            // published to the runtime and returned in the result.
            destination.SceneVersion = ++_sceneVersion;
            KrillAppearanceRuntime.SlotEntry[] frozenSlots = slotEntries.ToArray();
            KrillAppearanceRuntime.PublishSlots(frozenSlots);
            return new KrillSceneSubmitResult
            {
                AssetSourceMaps = _assetMaps.ToArray(),
                AssetMetadataPaths = new Dictionary<Guid, string>(_metadataPaths),
                AppearanceSlots = frozenSlots
            };
        }

        /// <summary>
        /// Finds the splat for an entry by proxy id, then by splat id. If nothing is found, or the
        /// found object's definition differs, it falls back to the first object whose definition id
        /// matches. When the entry's definition id is empty, a mismatched object is kept. A
        /// resolved object whose proxy id differs is rebound to the entry's proxy and written back
        /// through the manager, so this lookup changes manager state.
        /// </summary>
        private static SplatObject? Resolve(SplatObjectManager splatManager, IRefSubmitEntry entry)
        {
            SplatObject? splat = splatManager.GetObjectByProxyId(entry.ProxyObjectId);
            if (splat is null && entry.SplatId != Guid.Empty)
                splat = splatManager.GetObject(entry.SplatId);
            if (splat is null || splat.DefId != entry.KrillDefId)
            {
                if (entry.KrillDefId != Guid.Empty)
                    splat = splatManager.GetAllObjects().FirstOrDefault(candidate => candidate.DefId == entry.KrillDefId);
            }

            if (splat is not null && splat.ProxyObjectId != entry.ProxyObjectId)
            {
                splat.ProxyObjectId = entry.ProxyObjectId;
                splatManager.UpdateObject(splat);
            }

            return splat;
        }

        /// <summary>
        /// Returns the index of an asset record for the splat: either an existing record with the
        /// same fingerprint in this submit, or a new one appended to destination with its packets,
        /// quantization ranges and eligible packet ranges. In this method, the partial-upload
        /// evaluation runs only when an existing asset is reused.
        /// </summary>
        private int BuildOrReuseAsset(
            SplatObject splat,
            KrillRuntimeSnapshot destination,
            Dictionary<Guid, int> fallbackIndices)
        {
            int splatCount = splat.SplatData?.Length ?? 0;
            KrillAabb bounds = GetLocalBounds(splat);
            string sogSourcePath = GetSogSidecarSourcePath(splat.FilePath);
            KrillAssetBuildMetadata explicitMetadata = CreateBuildMetadata(splat, splatCount);
            string fingerprint = GetAssetFingerprint(splat, sogSourcePath, explicitMetadata, bounds, splatCount);
            // A null fingerprint, which comes from a blank file path, never matches, so such
            // splats always get a fresh asset here.
            if (!string.IsNullOrEmpty(fingerprint) && _assetByFingerprint.TryGetValue(fingerprint, out int existingIndex))
            {
                EvaluateAssetPartialUploadPolicy(splat, sogSourcePath, existingIndex, destination);
                return existingIndex;
            }

            // A fingerprinted asset gets an id hashed from its fingerprint, so the same file state
            // yields the same id across submits. Other assets derive an id from the splat id with
            // salt 'A'.
            Guid assetId = !string.IsNullOrEmpty(fingerprint)
                ? DeterministicGuid(fingerprint)
                : DeterministicSplatGuid(splat.Id, (byte)'A');
            // Indices are captured before appending so the record points at the packets that
            // AppendSyntheticPackets adds next.
            int assetIndex = destination.Assets.Count;
            int firstPacket = destination.Packets.Count;
            int packetCount = AppendSyntheticPackets(splat, sogSourcePath, assetIndex, destination);
            SplatQuantRange? quantRange = splat.GetQuantRange();
            // Without a quantization range, all twelve bounds are zero. Any range present must
            // have at least three elements per vector.
            float[] quantMin = quantRange?.PosMin ?? ZeroQuantVector;
            float[] quantMax = quantRange?.PosMax ?? ZeroQuantVector;
            float[] scaleMin = quantRange?.ScaleMin ?? ZeroQuantVector;
            float[] scaleMax = quantRange?.ScaleMax ?? ZeroQuantVector;
            // AssetPacketRanges stays parallel to Assets, with one entry per asset, possibly null.
            destination.AssetPacketRanges.Add(splat.GetEligiblePacketRanges()?.Ranges);
            destination.Assets.Add(new RuntimeAssetRecord
            {
                AssetId = assetId,
                FirstPacket = firstPacket,
                PacketCount = packetCount,
                GlobalSplatOffset = _globalSplatOffset,
                LocalBounds = bounds,
                QuantPosMinX = quantMin[0], QuantPosMinY = quantMin[1], QuantPosMinZ = quantMin[2],
                QuantPosMaxX = quantMax[0], QuantPosMaxY = quantMax[1], QuantPosMaxZ = quantMax[2],
                QuantScaleMinX = scaleMin[0], QuantScaleMinY = scaleMin[1], QuantScaleMinZ = scaleMin[2],
                QuantScaleMaxX = scaleMax[0], QuantScaleMaxY = scaleMax[1], QuantScaleMaxZ = scaleMax[2],
            });
            // Example: assets of 1000 and 500 splats get offsets 0 and 1000, leaving the running
            // total at 1500. A negative count is treated as zero.
            _globalSplatOffset += (uint)Math.Max(0, splatCount);
            // Splats missing from the fallback map get legacy index 0.
            int sourceIndex = fallbackIndices.TryGetValue(splat.Id, out int legacy) ? legacy : 0;
            _assetMaps.Add(new KrillAssetSourceMap
            {
                AssetId = assetId,
                LegacyObjectIndex = sourceIndex,
                SplatCount = splatCount
            });
            if (!string.IsNullOrEmpty(fingerprint))
                _assetByFingerprint[fingerprint] = assetIndex;
            if (!string.IsNullOrWhiteSpace(sogSourcePath))
                _metadataPaths[assetId] = sogSourcePath;
            return assetIndex;
        }

        /// <summary>
        /// Writes one asset's seven-level LOD summary into flat lists indexed by assetIndex * 7 +
        /// level, padding earlier slots with first packet -1, count 0 and error 0. Each level's
        /// stored error is its summed error divided by its packet count. The level count is one
        /// past the highest level that has packets, and at least 1. Example: counts 4, 2, 0, 1, 0,
        /// 0, 0 give 4, and all zeros give 1. The spans must hold at least seven elements.
        /// </summary>
        private static void CopyLodSummaryForAsset(
            KrillRuntimeSnapshot destination,
            int assetIndex,
            ReadOnlySpan<int> firstBySource,
            ReadOnlySpan<int> countBySource,
            ReadOnlySpan<double> errorBySource)
        {
            // Grows the per-asset list until assetIndex is addressable.
            while (destination.AssetLodLevelCounts.Count <= assetIndex)
                destination.AssetLodLevelCounts.Add(0);
            int start = assetIndex * 7;
            while (destination.AssetLodFirstPackets.Count < start + 7)
            {
                destination.AssetLodFirstPackets.Add(-1);
                destination.AssetLodPacketCounts.Add(0);
                destination.AssetLodErrorMetrics.Add(0f);
            }

            int occupied = 0;
            for (int level = 0; level < 7; level++)
            {
                int count = countBySource[level];
                destination.AssetLodFirstPackets[start + level] = firstBySource[level];
                destination.AssetLodPacketCounts[start + level] = count;
                destination.AssetLodErrorMetrics[start + level] =
                    count > 0 ? (float)(errorBySource[level] / count) : 0f;
                if (count > 0)
                    occupied = level + 1;
            }

            destination.AssetLodLevelCounts[assetIndex] = Math.Max(1, occupied);
        }

        /// <summary>
        /// Marks which packet regions of an asset are touched by the splat's deletion mask. Both
        /// per-asset lists are first padded to reach assetIndex, even when there is nothing to
        /// mark. When no region mask can be computed, the asset is flagged to force leaf levels
        /// instead.
        /// </summary>
        private void EvaluateAssetPartialUploadPolicy(
            SplatObject splat,
            string assetFilePath,
            int assetIndex,
            KrillRuntimeSnapshot destination)
        {
            while (destination.AssetForceLeafLevels.Count <= assetIndex)
                destination.AssetForceLeafLevels.Add(false);
            while (destination.AssetEditedRegions.Count <= assetIndex)
                destination.AssetEditedRegions.Add(null);

            KrillSplatDeletionMask mask = splat.DeletionMask;
            if (mask is null || mask.IsEmpty)
                return;
            bool[]? editedRegions = MapDeletionToRegions(splat, mask, assetFilePath);
            if (editedRegions is null)
            {
                destination.AssetForceLeafLevels[assetIndex] = true;
                return;
            }

            // Several splats can share one asset, so their masks are OR-ed together, and the
            // merged array is as long as the longer input. When the existing array is the same
            // instance, it is simply reassigned.
            bool[]? existing = destination.AssetEditedRegions[assetIndex];
            if (existing is not null && existing != editedRegions)
            {
                bool[] merged = new bool[Math.Max(existing.Length, editedRegions.Length)];
                for (int i = 0; i < existing.Length; i++)
                    merged[i] = existing[i];
                for (int i = 0; i < editedRegions.Length; i++)
                    merged[i] |= editedRegions[i];
                destination.AssetEditedRegions[assetIndex] = merged;
            }
            else
            {
                destination.AssetEditedRegions[assetIndex] = editedRegions;
            }
        }

        /// <summary>
        /// Returns the cached region mask while both the deletion mask version and the splat's leaf
        /// order version match the cached pair. Otherwise it recomputes the mask and caches the
        /// result, null included.
        /// </summary>
        private bool[]? MapDeletionToRegions(SplatObject splat, KrillSplatDeletionMask mask, string assetFilePath)
        {
            int leafVersion = splat.LeafOrderVersion;
            if (_editedRegionsBySplatId.TryGetValue(splat.Id, out var cached) &&
                cached.DeletionVersion == mask.Version &&
                cached.LeafOrderVersion == leafVersion)
            {
                return cached.RegionMask;
            }

            bool[]? computed = ComputeEditedRegions(splat, mask, assetFilePath);
            _editedRegionsBySplatId[splat.Id] = (mask.Version, leafVersion, computed);
            return computed;
        }

        /// <summary>
        /// Converts hidden source indices into a per-region flag array using the level-0 packets of
        /// the SOG sidecar. Returns null when there is no sidecar path, the splat index lacks
        /// stable identity, the sidecar cannot be opened, there are no level-0 packets or regions,
        /// a level-0 packet has a negative region, or level-0 start indices decrease.
        /// </summary>
        private bool[]? ComputeEditedRegions(SplatObject splat, KrillSplatDeletionMask mask, string assetFilePath)
        {
            if (string.IsNullOrWhiteSpace(assetFilePath))
                return null;
            KrillSplatDefIndex? defIndex = KrillSplatIndexService.TryGetDefIndex(splat);
            if (defIndex is not { HasStableIdentity: true })
                return null;
            if (!_sogFileCache.TryOpen(assetFilePath, out SogFileReader? reader, out string? openError) || reader is null)
                return null;

            ReadOnlySpan<KrillSogPacketRecord> packets = reader.PacketSpan;
            int eligibleCount = 0;
            int maxRegion = -1;
            // The first pass sizes the arrays. It finds the highest region id over packets of
            // every level and counts the level-0 packets.
            for (int i = 0; i < packets.Length; i++)
            {
                if (packets[i].RegionId > maxRegion)
                    maxRegion = packets[i].RegionId;
                if (packets[i].LodLevel == 0)
                    eligibleCount++;
            }

            if (eligibleCount == 0 || maxRegion < 0)
                return null;

            int[] starts = new int[eligibleCount];
            int[] counts = new int[eligibleCount];
            int[] regionIds = new int[eligibleCount];
            int index = 0;
            int previousStart = int.MinValue;
            // The second pass copies level-0 packet ranges in file order. Starts must not
            // decrease, because the binary search below depends on that order.
            for (int i = 0; i < packets.Length; i++)
            {
                if (packets[i].LodLevel != 0)
                    continue;
                int regionId = packets[i].RegionId;
                if (regionId < 0)
                    return null;
                starts[index] = packets[i].SourceStartIndex;
                counts[index] = packets[i].SourceCount;
                regionIds[index] = regionId;
                if (starts[index] < previousStart)
                {
                    KrillLogger.Warn(
                        $"[RuntimeSceneBuilder] SOG sidecar '{splat.DisplayName}' packet ranges are not monotonic. " +
                        "Hole-punch cache will fall back to a full upload.");
                    return null;
                }
                previousStart = starts[index];
                index++;
            }

            // One flag per region id, from 0 to the highest seen. A region stays false unless a
            // hidden splat falls inside one of its level-0 packets.
            var regionMask = new bool[maxRegion + 1];
            foreach (uint sourceIndex in mask.HiddenSourceIndices)
            {
                // Hidden indices that the splat index cannot map are ignored.
                if (!defIndex.TryGetArrayIndex(sourceIndex, out int globalIndex))
                    continue;
                // Binary search for the last packet whose start is at or below globalIndex.
                // Example: starts 0, 100, 250 with counts 100, 150, 50. Index 120 matches packet 1
                // and marks its region, while 310 matches packet 2 but lies past 250 + 50 and
                // marks nothing.
                int lo = 0, hi = eligibleCount - 1, match = -1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    int start = starts[mid];
                    if (start <= globalIndex)
                    {
                        match = mid;
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid - 1;
                    }
                }

                if (match >= 0 && globalIndex < starts[match] + counts[match])
                    regionMask[regionIds[match]] = true;
            }

            return regionMask;
        }

        /// <summary>
        /// Estimates the largest splat extent as three times e raised to the largest per-axis scale
        /// value over the first EffectiveLeafCount splats. Example: a largest scale value of -1
        /// gives 3 * e^-1, about 1.10. A splat with no data returns 0 without caching, and an empty
        /// range caches 0.
        /// </summary>
        private float GetApproximateMaximumDisplayRadius(SplatObject splat)
        {
            if (splat?.SplatData is not { Length: > 0 })
                return 0f;
            if (_approximateMaximumDisplayRadiusBySplatId.TryGetValue(splat.Id, out float cached))
                return cached;

            int count = splat.EffectiveLeafCount;
            float maxAxisLog = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                ref SplatData data = ref splat.SplatData[i];
                float axis = MathF.Max(data.ScaleX, MathF.Max(data.ScaleY, data.ScaleZ));
                if (axis > maxAxisLog)
                    maxAxisLog = axis;
            }

            float radius = float.IsNegativeInfinity(maxAxisLog) || float.IsNaN(maxAxisLog)
                ? 0f
                : 3f * MathF.Exp(maxAxisLog);
            _approximateMaximumDisplayRadiusBySplatId[splat.Id] = radius;
            return radius;
        }

        /// <summary>
        /// Grows valid bounds by radius on every side; invalid bounds, or a radius of zero or less,
        /// come back unchanged. Example: min (0,0,0) and max (1,1,1) with radius 0.5 become
        /// (-0.5,-0.5,-0.5) to (1.5,1.5,1.5).
        /// </summary>
        internal static KrillAabb InflateAabb(KrillAabb bounds, float radius)
        {
            if (!bounds.IsValid || radius <= 0.0f)
                return bounds;
            return new KrillAabb(
                new KrillVector3(bounds.Min.X - radius, bounds.Min.Y - radius, bounds.Min.Z - radius),
                new KrillVector3(bounds.Max.X + radius, bounds.Max.Y + radius, bounds.Max.Z + radius));
        }

        /// <summary>
        /// Appends one instance for an entry, together with a root assembly that owns only that
        /// instance. The instance gets a contiguous range in InstanceVolumeIndices that holds the
        /// global volumes followed by its own local and block-local volumes.
        /// </summary>
        private static void AppendRefInstance(
            RhinoDoc doc,
            IRefSubmitEntry entry,
            SplatObject splat,
            int assetIndex,
            KrillBlockEditState editState,
            KrillRuntimeSnapshot destination,
            List<int> globalClipVolumeIndices,
            List<int> localVolumeIndices,
            uint slotNonce)
        {
            // Ids are hashed from the leaf IRef, proxy and splat ids. The trailing 16 and 17 keep
            // the assembly and instance ids distinct for the same triple, and the same triple
            // gives the same ids on every submit.
            Guid assemblyId = DeterministicGuid($"{entry.LeafIRefId:N}|{entry.ProxyObjectId:N}|{splat.Id:N}|16");
            Guid instanceId = DeterministicGuid($"{entry.LeafIRefId:N}|{entry.ProxyObjectId:N}|{splat.Id:N}|17");
            Transform directXform = GetRenderTransform(doc, entry);
            Transform splatXform = GetInDefTransform(doc, entry, splat, editState);
            // Rhino composes right to left, so the in-definition transform applies first and the
            // render transform second.
            Transform worldXform = directXform * splatXform;
            var assemblyToWorld = KrillMatrix4x4.FromRhinoTransform(directXform);
            var splatInDefXform = KrillMatrix4x4.FromRhinoTransform(splatXform);
            var worldTransform = KrillMatrix4x4.FromRhinoTransform(worldXform);

            // Local volumes are placed through assemblyToWorld, not the full world transform, so
            // the in-definition splat transform does not move them.
            localVolumeIndices.Clear();
            KrillVolumeComposition.AppendLocalVolumes(
                doc,
                volume => localVolumeIndices.Add(AppendVolume(
                    destination,
                    volume,
                    KrillMatrix4x4.Multiply(
                        assemblyToWorld,
                        KrillMatrix4x4.FromRhinoTransform(volume.LocalToScope)))),
                assemblyId,
                directXform,
                splat);
            KrillVolumeComposition.AppendBlockLocalVolumesForSplat(
                doc,
                volume => localVolumeIndices.Add(AppendVolume(
                    destination,
                    volume,
                    KrillMatrix4x4.Multiply(
                        assemblyToWorld,
                        KrillMatrix4x4.FromRhinoTransform(volume.LocalToScope)))),
                assemblyId,
                directXform,
                splat,
                entry.LeafIRefId);

            // A default placeholder reserves the assembly index so the instance can refer to it.
            // The placeholder is overwritten in place once the instance index is known.
            int assemblyIndex = destination.Assemblies.Add(default);
            int firstInstanceVolume = destination.AssemblyInstances.Count;
            int globalStart = destination.InstanceVolumeIndices.Count;
            for (int i = 0; i < globalClipVolumeIndices.Count; i++)
                destination.InstanceVolumeIndices.Add(globalClipVolumeIndices[i]);
            for (int i = 0; i < localVolumeIndices.Count; i++)
                destination.InstanceVolumeIndices.Add(localVolumeIndices[i]);
            // Example: three global volumes and two local volumes give a range of five that starts
            // where the list ended before this instance.
            int volumeCount = destination.InstanceVolumeIndices.Count - globalStart;

            RuntimeAssetRecord asset = destination.Assets[assetIndex];
            var visibilityFlags = ResolveVisibilityFlags(doc, splat);
            // Both the instance bounds and the assembly bounds are the asset's local bounds
            // carried through the full world transform.
            KrillAabb assemblyBounds = asset.LocalBounds.Transform(worldTransform);
            KrillAabb worldBounds = assemblyBounds;
            // WorldOrigin is taken from the translation column of the world transform. Reserved0
            // carries the appearance slot number, where 0 means none.
            int instanceIndex = destination.Instances.Add(new RuntimeInstanceRecord
            {
                InstanceId = instanceId,
                AssetId = asset.AssetId,
                AssetIndex = assetIndex,
                OwningAssemblyIndex = assemblyIndex,
                VolumeStart = globalStart,
                VolumeCount = volumeCount,
                VisibilityFlags = visibilityFlags,
                Reserved0 = slotNonce,
                LocalToWorld = worldTransform,
                WorldOriginX = worldXform.M03, WorldOriginY = worldXform.M13, WorldOriginZ = worldXform.M23,
                WorldBounds = worldBounds
            });
            destination.AssemblyInstances.Add(instanceIndex);
            ref RuntimeAssemblyRecord assembly = ref destination.Assemblies[assemblyIndex];
            // The assembly is a root with no parent and no children, owning exactly the one
            // instance just added. Its owner is the leaf IRef id, which may be empty.
            assembly = new RuntimeAssemblyRecord
            {
                AssemblyId = assemblyId,
                RhinoOwnerId = entry.LeafIRefId,
                ParentAssemblyIndex = -1,
                FirstChild = destination.AssemblyChildren.Count, ChildCount = 0,
                FirstInstance = firstInstanceVolume, InstanceCount = destination.AssemblyInstances.Count - firstInstanceVolume,
                VisibilityFlags = visibilityFlags,
                LocalToWorld = assemblyToWorld,
                WorldBounds = assemblyBounds
            };
            destination.RootAssemblyIndices.Add(assemblyIndex);
        }

        /// <summary>
        /// Starts from the entry's world transform. When the leaf IRef object reports a dynamic
        /// transform, that transform is applied after the world transform.
        /// </summary>
        private static Transform GetRenderTransform(RhinoDoc doc, IRefSubmitEntry entry)
        {
            Transform xform = entry.WorldXform;
            if (doc.Objects.FindId(entry.LeafIRefId) is RhinoObject obj &&
                obj.HasDynamicTransform && obj.GetDynamicTransform(out Transform dynamicXform))
            {
                xform = dynamicXform * xform;
            }
            return xform;
        }

        /// <summary>
        /// Applies only while the entry's definition is being edited through a known IRef and a
        /// dynamic transform exists for the splat's file. The composed result applies the splat's
        /// own transform, then the owner's instance transform into world, then the delta, then the
        /// owner's inverse back into definition space. If the owner transform cannot be inverted,
        /// the stored in-definition transform is used unchanged.
        /// </summary>
        private static Transform GetInDefTransform(
            RhinoDoc doc,
            IRefSubmitEntry entry,
            SplatObject splat,
            KrillBlockEditState editState)
        {
            Transform splatXform = splat.InDefTransform;
            if (editState is not null &&
                editState.InEdit &&
                editState.EditingDefId == entry.KrillDefId &&
                editState.EditingIRefId != Guid.Empty &&
                TryGetDynamicTransform(doc, splat, out Transform editDelta) &&
                doc.Objects.FindId(editState.EditingIRefId) is InstanceObject ownerObj)
            {
                Transform editOwnerXform = ownerObj.InstanceXform;
                if (editOwnerXform.TryGetInverse(out Transform editOwnerInv))
                    splatXform = editOwnerInv * editDelta * editOwnerXform * splatXform;
            }
            return splatXform;
        }

        /// <summary>
        /// Scans point-cloud objects tagged with the splat kind and returns the dynamic transform
        /// of the first one whose stored file path equals the splat's, ignoring case. Returns false
        /// with identity when the splat has no file path or no matching object has a dynamic
        /// transform.
        /// </summary>
        private static bool TryGetDynamicTransform(RhinoDoc doc, SplatObject splat, out Transform transform)
        {
            transform = Transform.Identity;
            if (doc is null || splat is null || string.IsNullOrEmpty(splat.FilePath))
                return false;
            foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.PointSet))
            {
                if (obj is null || obj.Geometry is not PointCloud || obj.Attributes is null ||
                    !string.Equals(obj.Attributes.GetUserString(KrillInternalKeys.KrillKindKey),
                        KrillInternalKeys.KrillKindSplat, StringComparison.OrdinalIgnoreCase))
                    continue;
                string sourcePath = obj.Attributes.GetUserString(KrillInternalKeys.FilePathKey);
                if (!string.IsNullOrEmpty(sourcePath) &&
                    string.Equals(sourcePath, splat.FilePath, StringComparison.OrdinalIgnoreCase) &&
                    obj.HasDynamicTransform && obj.GetDynamicTransform(out Transform dynamicXform))
                {
                    transform = dynamicXform;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends a volume's convex pieces and their planes, all transformed by localToWorld, into
        /// the flat lists, and returns the new volume's index. Each piece records its first plane
        /// and its plane count. A null piece list adds no pieces, a null piece adds one empty
        /// piece, and pieces with invalid local bounds get empty world bounds.
        /// </summary>
        private static int AppendVolume(KrillRuntimeSnapshot destination, KrillVolume volume, KrillMatrix4x4 localToWorld)
        {
            var flags = KrillVolumeRuntimeFlags.None;
            if (volume.IsEnabled)
                flags |= KrillVolumeRuntimeFlags.Enabled;
            if (volume.InheritToChildren)
                flags |= KrillVolumeRuntimeFlags.InheritToChildren;

            int firstPiece = destination.ConvexPieces.Count;
            foreach (KrillConvexPiece piece in volume.ConvexPieces ?? Array.Empty<KrillConvexPiece>())
            {
                KrillPlane[] pieceLocalPlanes = piece?.Planes ?? Array.Empty<KrillPlane>();
                int firstWorldPlane = destination.Planes.Count;
                for (int i = 0; i < pieceLocalPlanes.Length; i++)
                {
                    destination.Planes.Add(new RuntimePlaneRecord
                    {
                        Plane = pieceLocalPlanes[i].Transform(localToWorld)
                    });
                }

                destination.ConvexPieces.Add(new RuntimeConvexPieceRecord
                {
                    FirstPlane = firstWorldPlane,
                    PlaneCount = destination.Planes.Count - firstWorldPlane,
                    WorldBounds = piece is not null && piece.LocalBounds.IsValid
                        ? piece.LocalBounds.Transform(localToWorld)
                        : KrillAabb.Empty
                });
            }

            return destination.Volumes.Add(new RuntimeVolumeRecord
            {
                VolumeId = volume.VolumeId,
                ScopeOwnerId = volume.ScopeOwnerId,
                Mode = volume.Mode,
                ScopeKind = volume.ScopeKind,
                ShapeKind = volume.ShapeKind,
                EvalKind = volume.EvalKind,
                FirstConvexPiece = firstPiece,
                ConvexPieceCount = destination.ConvexPieces.Count - firstPiece,
                ViewportMask = volume.ViewportMask,
                RuntimeFlags = flags,
                Color = volume.Color,
                WorldBounds = volume.LocalBounds.Transform(localToWorld),
                WorldOrientedBounds = volume.LocalOrientedBounds.Transform(localToWorld),
                WorldPlane = volume.PlaneEquation.Transform(localToWorld)
            });
        }

        /// <summary>
        /// Numbers visible splats 0, 1, 2 and so on in the manager's enumeration order; hidden
        /// splats get no entry.
        /// </summary>
        private static Dictionary<Guid, int> BuildFallbackIndices(RhinoDoc doc, SplatObjectManager splatManager)
        {
            var result = new Dictionary<Guid, int>();
            int sourceIndex = 0;
            foreach (SplatObject splat in splatManager.GetAllObjects())
            {
                if (ObjectVisibility.IsSplatVisible(doc, splat))
                    result[splat.Id] = sourceIndex++;
            }
            return result;
        }

        /// <summary>
        /// Prefers the original bounding box, then the min and max of positions over the first
        /// EffectiveLeafCount splats, then the current bounding box, and returns empty when none of
        /// these applies.
        /// </summary>
        private static KrillAabb GetLocalBounds(SplatObject splat)
        {
            if (splat.OriginalBoundingBox is { IsValid: true } bb)
                return KrillAabb.FromBoundingBox(bb);
            int count = splat.EffectiveLeafCount;
            if (splat.SplatData is not null && count > 0)
            {
                float minX = splat.SplatData[0].PositionX, minY = splat.SplatData[0].PositionY, minZ = splat.SplatData[0].PositionZ;
                float maxX = minX, maxY = minY, maxZ = minZ;
                for (int i = 1; i < count; i++)
                {
                    ref SplatData p = ref splat.SplatData[i];
                    if (p.PositionX < minX) minX = p.PositionX;
                    if (p.PositionY < minY) minY = p.PositionY;
                    if (p.PositionZ < minZ) minZ = p.PositionZ;
                    if (p.PositionX > maxX) maxX = p.PositionX;
                    if (p.PositionY > maxY) maxY = p.PositionY;
                    if (p.PositionZ > maxZ) maxZ = p.PositionZ;
                }
                return new KrillAabb(new KrillVector3(minX, minY, minZ), new KrillVector3(maxX, maxY, maxZ));
            }
            return splat.BoundingBox is { IsValid: true } lb ? KrillAabb.FromBoundingBox(lb) : KrillAabb.Empty;
        }

        /// <summary>
        /// Returns the prepared sidecar path for the source file, or an empty string when the
        /// source path is blank or no prepared sidecar exists.
        /// </summary>
        private static string GetSogSidecarSourcePath(string? sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                return string.Empty;
            if (SogSidecarStore.TryGetPreparedSidecarPath(sourcePath, out string preparedPath))
                return preparedPath;
            SogSidecarStore.TryGetCachedSidecarPath(sourcePath, out string metadataPath);
            return string.Empty;
        }

        /// <summary>
        /// The source stamp is the file length and the last-write ticks joined by a colon, or empty
        /// when the file is missing; it is not a hash of the contents. GPU bytes are the splat
        /// count times the per-splat record size, computed as a long.
        /// </summary>
        private static KrillAssetBuildMetadata CreateBuildMetadata(SplatObject splat, int splatCount)
        {
            string sourceContentHash = string.Empty;
            if (!string.IsNullOrWhiteSpace(splat.FilePath) && File.Exists(splat.FilePath))
            {
                var info = new FileInfo(splat.FilePath);
                sourceContentHash = $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
            }

            return new KrillAssetBuildMetadata
            {
                BuiltUtc = DateTime.UtcNow,
                SourceContentHash = sourceContentHash,
                SplatCount = splatCount,
                ApproximateGpuBytes = (long)splatCount * SplatData.SizeInBytes
            };
        }

        /// <summary>
        /// Produces the same fingerprint that BuildOrReuseAsset uses, so callers can key caches by
        /// file state. Returns null when the splat is null or has no data.
        /// </summary>
        internal static string BuildCacheKey(SplatObject splat)
        {
            if (splat?.SplatData is not { Length: > 0 } splatData)
                return null!;
            string sourcePath = GetSogSidecarSourcePath(splat.FilePath);
            KrillAssetBuildMetadata metadata = CreateBuildMetadata(splat, splatData.Length);
            KrillAabb bounds = GetLocalBounds(splat);
            return GetAssetFingerprint(splat, sourcePath, metadata, bounds, splatData.Length);
        }

        /// <summary>
        /// Joins the full file path, the sidecar path, the length:ticks stamp, the splat count and
        /// six bound values with '|' and ','. Returns null for a blank file path. The build time in
        /// the metadata is left out, so creating fresh metadata does not change the key.
        /// </summary>
        private static string GetAssetFingerprint(
            SplatObject splat,
            string sourcePath,
            KrillAssetBuildMetadata metadata,
            KrillAabb bounds,
            int splatCount)
        {
            string normalizedPath = NormalizePath(splat.FilePath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
                return null!;
            var builder = new StringBuilder(normalizedPath.Length + sourcePath.Length + 160);
            builder.Append(normalizedPath).Append('|')
                   .Append(NormalizePath(sourcePath)).Append('|')
                   .Append(metadata.SourceContentHash ?? string.Empty).Append('|')
                   .Append(splatCount).Append('|');
            AppendBounds(builder, bounds);
            return builder.ToString();
        }

        /// <summary>
        /// Writes the min and max corners with round-trip float formatting, so differing bound
        /// values give different keys. Invalid bounds write 'invalid' for all six values.
        /// </summary>
        private static void AppendBounds(StringBuilder builder, KrillAabb bounds)
        {
            builder.Append(bounds.IsValid ? bounds.Min.X.ToString("R") : "invalid").Append(',')
                   .Append(bounds.IsValid ? bounds.Min.Y.ToString("R") : "invalid").Append(',')
                   .Append(bounds.IsValid ? bounds.Min.Z.ToString("R") : "invalid").Append('|')
                   .Append(bounds.IsValid ? bounds.Max.X.ToString("R") : "invalid").Append(',')
                   .Append(bounds.IsValid ? bounds.Max.Y.ToString("R") : "invalid").Append(',')
                   .Append(bounds.IsValid ? bounds.Max.Z.ToString("R") : "invalid");
        }

        /// <summary>
        /// Resolves the path to an absolute path; if GetFullPath throws, the trimmed input is used
        /// as it is.
        /// </summary>
        private static string NormalizePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            try
            {
                return Path.GetFullPath(path.Trim());
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Hashes the upper-cased UTF-8 string with SHA-256 and takes the first 16 bytes, so inputs
        /// that differ only in letter case map to the same id.
        /// </summary>
        private static Guid DeterministicGuid(string value)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value.ToUpperInvariant()));
            return new Guid(hash.AsSpan(0, 16));
        }

        /// <summary>
        /// Copies the splat id's bytes, XORs the last byte with the salt, and XORs the first byte
        /// with salt times 17 truncated to a byte. Example: salt 'A' is 65, and 65 * 17 = 1105
        /// wraps to 81.
        /// </summary>
        private static Guid DeterministicSplatGuid(Guid splatId, byte salt)
        {
            Span<byte> bytes = stackalloc byte[16];
            splatId.TryWriteBytes(bytes);
            bytes[15] ^= salt;
            bytes[0] ^= (byte)(salt * 17);
            return new Guid(bytes);
        }

        /// <summary>
        /// Combines KRILL enablement with the Rhino visibility of the proxy object. Visible is set
        /// only when neither hides the splat; otherwise one or both hidden flags are set, plus
        /// Locked when the proxy is in locked mode. With an empty proxy id, only the KRILL flag is
        /// considered.
        /// </summary>
        private static KrillVisibilityFlags ResolveVisibilityFlags(RhinoDoc doc, SplatObject splat)
        {
            var flags = KrillVisibilityFlags.None;
            bool krillHidden = !splat.IsEnabled;
            bool rhinoHidden = false;
            if (splat.ProxyObjectId != Guid.Empty)
            {
                RhinoObject rhinoObject = doc.Objects.FindId(splat.ProxyObjectId);
                rhinoHidden = !ObjectVisibility.IsObjectVisible(doc, rhinoObject);
                if (rhinoObject is not null && rhinoObject.Attributes.Mode == ObjectMode.Locked)
                    flags |= KrillVisibilityFlags.Locked;
            }
            if (!krillHidden && !rhinoHidden)
                flags |= KrillVisibilityFlags.Visible;
            if (krillHidden)
                flags |= KrillVisibilityFlags.HiddenByKrill;
            if (rhinoHidden)
                flags |= KrillVisibilityFlags.HiddenByRhino;
            return flags;
        }

        /// <summary>
        /// Shared zero vector used for every bound when a splat has no quantization range; this
        /// code only reads from it.
        /// </summary>
        private static readonly float[] ZeroQuantVector = new float[3];
    }
}
