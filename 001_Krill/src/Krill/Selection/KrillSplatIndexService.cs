/*
 * Builds and caches the lookup structures used for splat selection: a per-splat definition index,
 * a per-splat bitmap of hidden rows, and one document-wide point index of visible splat positions.
 * TryGetWorldIndex hands out the index only when no build is running and the stored serial number
 * and content hash still match the document. EnsureWorldIndexBuild computes that hash and gathers
 * the visible instances, with their transforms, hidden bitmaps and clip volumes, on the calling
 * thread. It then samples, filters and builds an R-tree on a background task and publishes the
 * result and its version on the UI thread. Per-splat caches live in weak tables, so each entry
 * lasts only as long as its SplatObject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Clipping;
using Krill.Diagnostics;
using Krill.Rendering;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Data.Selection
{
    public static class KrillSplatIndexService
    {
        /// <summary>
        /// Cap on the coarse point subset: coarse stride is ceil(n / MaxIndexPoints), so 250,000
        /// accepted points give stride 3 and 83,334 coarse points.
        /// </summary>
        internal const int MaxIndexPoints = 100000;
        /// <summary>
        /// Splats with opacity below this value are left out of the index.
        /// </summary>
        private const float OpacityThreshold = 0.05f;
        /// <summary>
        /// Budget of rows read across all instances; above it every instance is sampled at stride
        /// ceil(total / budget), e.g. 45,000,000 rows gives stride 3.
        /// </summary>
        private const long TargetVisibleSamples = 20_000_000L;

        /// <summary>
        /// Published index, replaced whole and never mutated; it is valid only together with the
        /// version and serial number below, which record the document state it was built from.
        /// </summary>
        private static volatile KrillSplatWorldIndex _worldIndex;
        private static int _worldIndexVersion;
        private static uint _worldIndexSerialNumber;
        /// <summary>
        /// Set before the background task starts and cleared when it finishes or fails; while set,
        /// TryGetWorldIndex returns null and EnsureWorldIndexBuild returns at once.
        /// </summary>
        private static volatile bool _isBuilding;

        /// <summary>
        /// Weak table, so a cached DefIndex is dropped when its SplatObject is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<SplatObject, KrillSplatDefIndex> _defLocalCache = new();

        /// <summary>Cached hidden-row bitmap keyed by SplatObject. Rebuilds when the
        /// deletion mask version or DefIndex changes.</summary>
        private sealed class HiddenBitmapEntry
        {
            public required bool[] Bitmap;
            public required int MaskVersion;
            public required KrillSplatDefIndex DefIndex;
        }
        private static readonly ConditionalWeakTable<SplatObject, HiddenBitmapEntry> _hiddenBitmapCache = new();

        /// <summary>
        /// Returns null when there is no data; otherwise reuses the cached index while
        /// MatchesSplatData holds, and rebuilds and replaces it when it does not.
        /// </summary>
        public static KrillSplatDefIndex TryGetDefIndex(SplatObject splat)
        {
            if (splat?.SplatData == null || splat.SplatData.Length == 0) return null;
            if (_defLocalCache.TryGetValue(splat, out var cached) && cached.MatchesSplatData(splat))
                return cached;

            var index = KrillSplatDefIndex.Build(splat);
            _defLocalCache.AddOrUpdate(splat, index);
            return index;
        }

        /// <summary>
        /// Returns a cached dense bitmap (one bool per SplatData row) where
        /// <c>bitmap[arrayIdx] == true</c> means the splat at that row has been
        /// hidden via <c>SplatDeletionMask</c>. Cache is keyed by SplatObject;
        /// rebuilds when the mask's Version or DefIndex changes. Returns null
        /// when the splat has no deletion mask, no DefIndex, or no SplatData —
        /// callers can then skip the entire mask-test branch and use the
        /// pre-mask opacity-only path.
        /// </summary>
        public static bool[] TryGetHiddenBitmap(SplatObject splat)
        {
            var mask = splat?.DeletionMask;
            var data = splat?.SplatData;
            if (mask == null || mask.IsEmpty || data == null || data.Length == 0) return null;
            var def = TryGetDefIndex(splat);
            // Hidden source indices can be mapped to rows only through a DefIndex with stable
            // identity, so without one the caller falls back to the opacity-only path.
            if (def == null || !def.HasStableIdentity) return null;

            // Reference equality on the DefIndex means a rebuilt index for changed data forces a
            // new bitmap even when the mask version is unchanged.
            if (_hiddenBitmapCache.TryGetValue(splat, out var cached)
                && cached.MaskVersion == mask.Version
                && ReferenceEquals(cached.DefIndex, def))
            {
                return cached.Bitmap;
            }

            var bitmap = new bool[data.Length];
            foreach (var srcIdx in mask.HiddenSourceIndices)
            {
                // Source indices with no row in the current data are skipped, so the bitmap always
                // has exactly one entry per SplatData row.
                if (def.TryGetArrayIndex(srcIdx, out int arrayIdx))
                    bitmap[arrayIdx] = true;
            }

            _hiddenBitmapCache.AddOrUpdate(splat, new HiddenBitmapEntry
            {
                Bitmap = bitmap,
                MaskVersion = mask.Version,
                DefIndex = def
            });
            return bitmap;
        }

        /// <summary>
        /// Returns true when the world-index at the document's current state has been built.
        /// </summary>
        public static bool IsWorldIndexReady(RhinoDoc doc)
        {
            return TryGetWorldIndex(doc) != null;
        }

        public static KrillSplatWorldIndex TryGetWorldIndex(RhinoDoc doc)
        {
            var idx = _worldIndex;
            if (_isBuilding || idx == null || idx.Count == 0) return null;

            // Checking the version recomputes the content hash, which enumerates every visible
            // instance and its related volumes on each call.
            if (_worldIndexSerialNumber != doc.RuntimeSerialNumber || _worldIndexVersion != GetWorldIndexVersion(doc))
                return null;

            return idx;
        }

        public static void EnsureWorldIndexBuild(RhinoDoc doc)
        {
            if (_isBuilding) return;

            int version = GetWorldIndexVersion(doc);
            uint serialNumber = doc.RuntimeSerialNumber;
            // A document whose hash and serial number match the recorded ones is not rebuilt,
            // including when the recorded result was an empty index.
            if (version == _worldIndexVersion && serialNumber == _worldIndexSerialNumber) return;

            Dictionary<Guid, int> viewportMap;
            try
            {
                // If the viewport map cannot be built, clip volumes are collected against an empty
                // map.
                viewportMap = KrillViewportIndexMap.Build(doc);
            }
            catch
            {
                viewportMap = new Dictionary<Guid, int>();
            }

            // The document is read here on the calling thread; the background task sees only the
            // captured arrays, transforms, bitmaps and clip volumes. An instance whose clip
            // collection fails is indexed without clipping.
            var activeSplats = EnumerateVisibleSplatInstances(doc)
                .Select(tuple =>
                {
                    List<VolumeClipping.PreparedVolume> clipVolumes = null;
                    try
                    {
                        clipVolumes = VolumeClipping.CollectVolumes(doc, tuple.objGuid, tuple.worldXform, tuple.splat, viewportMap);
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn($"[WorldIndex] clip volume collection failed: {ex.Message}");
                    }
                    return (tuple.allData, tuple.limit, tuple.worldXform, TryGetHiddenBitmap(tuple.splat), clipVolumes);
                })
                .ToList();

            // The version is recorded with a null index, so repeated calls on the same empty state
            // return early.
            if (activeSplats.Count == 0)
            {
                _worldIndexVersion = version;
                _worldIndexSerialNumber = serialNumber;
                _worldIndex = null;
                return;
            }

            _isBuilding = true;
            var buildWatch = Stopwatch.StartNew();

            Task.Run(() =>
            {
                try
                {
                    long totalSamples = 0;
                    foreach (var splat in activeSplats)
                    {
                        totalSamples += splat.limit;
                    }

                    int sampleStride = totalSamples > TargetVisibleSamples
                        ? (int)Math.Ceiling((double)totalSamples / TargetVisibleSamples)
                        : 1;

                    // Capacity is the expected sample count, clamped to int range.
                    var pointsList = new List<Point3d>((int)Math.Min((totalSamples / sampleStride) + 1, int.MaxValue));

                    long skippedOpacity = 0;
                    long skippedDeleted = 0;
                    long skippedClipped = 0;

                    foreach (var (allSplats, limit, transform, hiddenBitmap, clipVolumes) in activeSplats)
                    {
                        bool isIdentity = transform.IsIdentity;
                        // A bitmap is used only if its length matches the data array it was built
                        // for.
                        bool hasBitmap = hiddenBitmap != null && hiddenBitmap.Length == allSplats.Length;
                        bool hasClipVolumes = clipVolumes is { Count: > 0 };

                        // The stride restarts at row 0 for each instance, so stride 3 with limit
                        // 10 reads rows 0, 3, 6 and 9.
                        for (int i = 0; i < limit; i += sampleStride)
                        {
                            // The hidden test comes before the splat is read, so deleted rows cost
                            // no struct access.
                            if (hasBitmap && hiddenBitmap[i]) { skippedDeleted++; continue; }

                            var splat = allSplats[i];

                            // 1. Opacity (alpha) threshold
                            if (splat.Opacity < OpacityThreshold) { skippedOpacity++; continue; }

                            var pt = new Point3d(splat.PositionX, splat.PositionY, splat.PositionZ);
                            // Identity transforms skip the point transform.
                            if (!isIdentity) pt.Transform(transform);

                            if (hasClipVolumes && VolumeClipping.IsPointClipped(clipVolumes, pt))
                            {
                                skippedClipped++;
                                continue;
                            }

                            pointsList.Add(pt);
                        }
                    }

                    var allPoints = pointsList.ToArray();

                    // With nothing left after filtering, the version is still recorded and the
                    // flag cleared on the UI thread, leaving no index.
                    if (allPoints.Length == 0)
                    {
                        RhinoApp.InvokeOnUiThread((Action)(() =>
                        {
                            _worldIndexVersion = version;
                            _worldIndexSerialNumber = serialNumber;
                            _worldIndex = null;
                            _isBuilding = false;
                        }));
                        return;
                    }

                    // The R-tree covers every accepted point; the coarse array is a separate
                    // strided subset of the same points.
                    var allTree = RTree.CreateFromPointArray(allPoints);

                    int coarseStride = allPoints.Length > MaxIndexPoints ? (int)Math.Ceiling((double)allPoints.Length / MaxIndexPoints) : 1;
                    var coarsePoints = new Point3d[(allPoints.Length + coarseStride - 1) / coarseStride];
                    int coarseCount = 0;
                    for (int ii = 0; ii < allPoints.Length; ii += coarseStride)
                        coarsePoints[coarseCount++] = allPoints[ii];
                    if (coarseCount != coarsePoints.Length)
                        Array.Resize(ref coarsePoints, coarseCount);

                    // Index, version, serial number and flag are all set in one UI-thread
                    // callback, so readers on that thread see them change together.
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                    {
                        _worldIndex = new KrillSplatWorldIndex(allPoints, coarsePoints, allTree);
                        _worldIndexVersion = version;
                        _worldIndexSerialNumber = serialNumber;
                        _isBuilding = false;
                        buildWatch.Stop();
                        KrillLogger.Info(
                            $"[WorldIndex] built: {allPoints.Length:N0} visible bits " +
                            $"(opacity: skipped {skippedOpacity:N0} below {OpacityThreshold}, deleted: skipped {skippedDeleted:N0}, " +
                            $"clipped: skipped {skippedClipped:N0}, stride {sampleStride}), " +
                            $"elapsed {buildWatch.Elapsed.TotalSeconds:0.0}s");
                        // The proxy reconcile is scheduled only after the new index has been
                        // published.
                        KrillSplatProxyMaskSync.ScheduleProxyReconcile(doc);
                    }));
                }
                catch (Exception ex)
                {
                    // On failure the flag is cleared from the background thread and no version is
                    // recorded, so the next call tries the build again.
                    _isBuilding = false;
                    KrillLogger.Warn($"[WorldIndex] build failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Clears the index and recorded state but leaves _isBuilding alone, so a build already
        /// running still publishes its result afterwards.
        /// </summary>
        public static void EvictWorldIndex()
        {
            _worldIndex = null;
            _worldIndexVersion = 0;
            _worldIndexSerialNumber = 0;
        }

        /// <summary>
        /// Yields one entry per visible, non-deleted reference of the splat's instance definition,
        /// with that reference's transform and id. A splat with no such reference yields one entry
        /// with its own ModelTransform and id. Splats are ordered by Id, so the hash built from
        /// this list does not depend on enumeration order.
        /// </summary>
        private static List<(SplatObject splat, SplatData[] allData, int limit, Transform worldXform, Guid objGuid)> EnumerateVisibleSplatInstances(RhinoDoc doc)
        {
            var result = new List<(SplatObject, SplatData[], int, Transform, Guid)>();
            var activeSplats = SplatObjectManager.ForDoc(doc).GetAllObjects()
                .Where(o => o != null && o.IsEnabled && !o.IsDeleted && o.SplatData != null && o.SplatData.Length > 0)
                .OrderBy(o => o.Id);

            foreach (var splat in activeSplats)
            {
                // Only the first EffectiveLeafCount rows are indexed, never more than the data
                // holds.
                int limit = Math.Min(splat.EffectiveLeafCount, splat.SplatData.Length);
                if (limit <= 0) continue;

                InstanceObject[] refs = null;
                try
                {
                    // A missing definition or a lookup failure is treated as having no references.
                    var def = splat.DefId != Guid.Empty ? doc.InstanceDefinitions.FindId(splat.DefId) : null;
                    refs = def?.GetReferences(0);
                }
                catch
                {
                    refs = null;
                }

                bool added = false;
                if (refs != null)
                {
                    foreach (var instRef in refs)
                    {
                        if (instRef == null || instRef.IsDeleted || !instRef.Visible) continue;
                        result.Add((splat, splat.SplatData, limit, instRef.InstanceXform, instRef.Id));
                        added = true;
                    }
                }

                if (!added)
                {
                    result.Add((splat, splat.SplatData, limit, splat.ModelTransform, splat.Id));
                }
            }

            return result;
        }

        /// <summary>
        /// Combines each instance's id, row limit, transform, data length and deletion-mask version
        /// with the ids and bounds of related clip objects; any change to these yields a different
        /// value in the usual case.
        /// </summary>
        private static int GetWorldIndexVersion(RhinoDoc doc)
        {
            var hash = new HashCode();
            var relatedDefIds = new HashSet<Guid>();

            foreach (var (splat, allData, limit, transform, objId) in EnumerateVisibleSplatInstances(doc))
            {
                hash.Add(objId);
                hash.Add(limit);
                hash.Add(transform.GetHashCode());
                hash.Add(allData.Length);
                hash.Add(splat.DeletionMask?.Version ?? 0);
                if (splat.DefId != Guid.Empty)
                {
                    relatedDefIds.Add(splat.DefId);
                }
            }

            AddRelatedObjectBoundsToHash(doc, relatedDefIds, ref hash);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Adds the cut and crop volumes resolved for each referenced definition, plus every clip
        /// plane in the document, so moving or replacing one changes the version. Any enumeration
        /// failure leaves the hash with the instance data only.
        /// </summary>
        private static void AddRelatedObjectBoundsToHash(RhinoDoc doc, HashSet<Guid> defIds, ref HashCode hash)
        {
            try
            {
                var seenIds = new HashSet<Guid>();

                foreach (var defId in defIds)
                {
                    var effective = VolumeScopeResolver.ResolveEffectiveVolumesForSplatDef(doc, defId);
                    foreach (var cutId in effective.CutIds) AddObjectId(doc, cutId, seenIds, ref hash);
                    foreach (var cropId in effective.CropIds) AddObjectId(doc, cropId, seenIds, ref hash);
                }

                var clipPlanes = doc.Objects.FindByObjectType(ObjectType.ClipPlane);
                foreach (var clipPlane in clipPlanes)
                {
                    if (clipPlane == null) continue;
                    AddObjectId(doc, clipPlane.Id, seenIds, ref hash);
                }
            }
            catch
            {
                // Best-effort: if related object state cannot be enumerated, the splat
                // instance versions still protect ordinary world-index invalidation.
            }
        }

        private static void AddObjectId(RhinoDoc doc, Guid id, HashSet<Guid> seenIds, ref HashCode hash)
        {
            // seenIds keeps an object that is both a cut and a crop volume from being hashed
            // twice.
            if (id == Guid.Empty || !seenIds.Add(id)) return;

            hash.Add(id);
            var obj = doc.Objects.FindId(id);
            // An id whose object is no longer found contributes only the id itself.
            if (obj == null) return;

            hash.Add(obj.RuntimeSerialNumber);
            var bbox = obj.Geometry?.GetBoundingBox(false) ?? BoundingBox.Unset;
            // Objects without valid bounds contribute only their id and serial number.
            if (bbox.IsValid)
            {
                hash.Add(bbox.Min.X);
                hash.Add(bbox.Min.Y);
                hash.Add(bbox.Min.Z);
                hash.Add(bbox.Max.X);
                hash.Add(bbox.Max.Y);
                hash.Add(bbox.Max.Z);
            }
        }
    }
}
