/*
 * Imports a PLY or compressed PLY splat file into a Rhino document and keeps a process-wide cache
 * of decoded splats so repeat imports can skip parsing. ImportPlyFile drives the flow: it picks
 * source units, gets splats from LoadOrGetCachedSplatData (memory cache, then an up-to-date SOG
 * sidecar, then a fresh parse with coordinate conversion), hands them to the shared SplatConduit
 * and creates or reuses a PointCloud proxy whose user strings carry the metadata. A new proxy is
 * then wrapped in an InstanceDefinition, and a proxy cloud is rebuilt when its point count stops
 * matching the sampled, filtered leaves. All cache access goes through ImportCacheLock, and
 * RefreshImportCacheAfterBake can swap an entry to baked order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Mathematics;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Parsing;
using Krill.Conduits;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Krill.Commands
{
    /// <summary>
    /// RunCommand only ever passes a path and a document; the existing-proxy id, unit override,
    /// enabled flag and the two skip flags of ImportPlyFile are reached only through direct calls
    /// to that static method.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class ImportPlyCommand : Command
    {
        /// <summary>
        /// A cache slot is the file path plus both unit systems, because cached splats are stored
        /// after unit conversion: one file imported into a meters document and into a feet document
        /// gives two entries. Paths compare without case, and GetHashCode hashes the path with the
        /// same ordinal ignore-case comparer, so keys that are equal always hash alike.
        /// </summary>
        private readonly struct ImportCacheKey : IEquatable<ImportCacheKey>
        {
            public string AbsolutePath { get; }
            public UnitSystem SourceUnits { get; }
            public UnitSystem TargetUnits { get; }

            public ImportCacheKey(string absolutePath, UnitSystem sourceUnits, UnitSystem targetUnits)
            {
                AbsolutePath = absolutePath;
                SourceUnits = sourceUnits;
                TargetUnits = targetUnits;
            }

            public bool Equals(ImportCacheKey other) =>
                string.Equals(AbsolutePath, other.AbsolutePath, StringComparison.OrdinalIgnoreCase) &&
                SourceUnits == other.SourceUnits &&
                TargetUnits == other.TargetUnits;

            public override bool Equals(object obj) => obj is ImportCacheKey other && Equals(other);

            public override int GetHashCode() => HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(AbsolutePath),
                (int)SourceUnits,
                (int)TargetUnits);
        }

        /// <summary>
        /// One decoded import plus the file signature (write time and length) that decides whether
        /// it is still valid. LoadSource records whether Splats is in PLY order or sidecar order,
        /// which decides whether a cache hit may still be served once a sidecar exists on disk.
        /// </summary>
        private sealed class ImportCacheEntry
        {
            /// <summary>
            /// Compared on every lookup with the file's current last-write time; any difference
            /// here or in SourceLength makes the entry stale and it is removed.
            /// </summary>
            public DateTime LastWriteUtc { get; set; }
            public long SourceLength { get; set; }
            /// <summary>
            /// The reference identity of this array matters: GetOrBuildCachedBaselinePoints only
            /// reuses BaselinePoints while the entry still holds the very same array instance it
            /// sampled.
            /// </summary>
            public SplatData[] Splats { get; set; } = Array.Empty<SplatData>();
            /// <summary>
            /// On the bake-refresh path this is kept only when it holds exactly 45 entries per
            /// splat; the PLY parse path stores whatever array the parser returned.
            /// </summary>
            public byte[] ShRest { get; set; }
            /// <summary>
            /// Zero or less means the whole Splats array counts as leaves; the cache-hit path falls
            /// back to Splats.Length in that case.
            /// </summary>
            public int LeafCount { get; set; }
            public KrillPacketRangeSet PacketRanges { get; set; }
            /// <summary>
            /// Null unless a sidecar load or bake refresh supplied one entry per splat; entries
            /// decoded straight from PLY never set it.
            /// </summary>
            public uint[] SourceIndices { get; set; }
            public SogSidecarStore.SidecarLoadSource LoadSource { get; set; }
            public string SidecarPath { get; set; } = string.Empty;
            public string LoadDetail { get; set; } = string.Empty;

            /// <summary>
            /// Baseline points (transformed, downsampled) cached on first import so repeat
            /// imports of the same source can reuse them.
            /// </summary>
            public Point3d[] BaselinePoints { get; set; }
        }

        /// <summary>
        /// Every read and write of ImportCache in this class happens inside a lock on this object,
        /// while slow work such as parsing and building baseline points runs outside it.
        /// </summary>
        private static readonly object ImportCacheLock = new object();
        /// <summary>
        /// Grows without a size limit here: an entry is only overwritten for the same key, or
        /// removed when a lookup finds it stale.
        /// </summary>
        private static readonly Dictionary<ImportCacheKey, ImportCacheEntry> ImportCache
            = new Dictionary<ImportCacheKey, ImportCacheEntry>();

        /// <summary>
        /// User-string key whose value is the SplatObject id in "D" format; it is written on every
        /// import, fresh or reload, so the proxy maps back to its object.
        /// </summary>
        private const string KeySplatId = "Krill_SplatId";
        /// <summary>
        /// Holds the source unit name on the proxy; GetSourceUnitsFromProxy reads it back so a
        /// reload without an override converts from the same units as the first import.
        /// </summary>
        private const string KeySourceUnits = "Krill_SourceUnits";
        /// <summary>
        /// Half the leaves become proxy points, rounded away from zero: 7 leaves give round(3.5) =
        /// 4 points, 10,000 leaves give 5,000.
        /// </summary>
        private const double ProxyPointRatio = 0.5;
        /// <summary>
        /// Ceiling applied after the ratio: 2,000,000 leaves would give 1,000,000 points by ratio,
        /// but the proxy keeps 300,000.
        /// </summary>
        private const int ProxyPointMaxCount = 300000;

        /// <summary>Right after a background <c>.sog</c> write, swap the in-memory cache entry to SOG order.</summary>
        internal static void RefreshImportCacheAfterBake(
            string filePath,
            UnitSystem sourceUnits,
            UnitSystem targetUnits,
            SplatData[] splats,
            int leafCount,
            string sidecarPath,
            byte[] shRest = null,
            KrillPacketRangeSet packetRanges = null,
            uint[] sourceIndices = null)
        {
            // Nothing is cached without a path or splats; an empty array would never pass the
            // cache-hit test of LoadOrGetCachedSplatData anyway, so it would only be removed
            // again.
            if (string.IsNullOrWhiteSpace(filePath) || splats == null || splats.Length == 0)
                return;

            string absolutePath;
            DateTime lastWriteUtc;
            long sourceLength;
            // The signature read here must equal what LoadOrGetCachedSplatData reads on the next
            // import, or that lookup throws the refreshed entry away as stale; a missing file or
            // any I/O error simply skips the refresh.
            try
            {
                var fi = new FileInfo(Path.GetFullPath(filePath));
                if (!fi.Exists)
                    return;
                absolutePath = fi.FullName;
                lastWriteUtc = fi.LastWriteTimeUtc;
                sourceLength = fi.Length;
            }
            catch
            {
                return;
            }

            // The key uses FileInfo.FullName; since path comparison ignores case, it matches the
            // key built from the same file elsewhere in this class.
            var key = new ImportCacheKey(absolutePath, sourceUnits, targetUnits);
            lock (ImportCacheLock)
            {
                // Side arrays are kept only when their lengths fit the new splat order: ShRest
                // needs 45 entries per splat, computed as long so a large count cannot overflow
                // int, and SourceIndices one per splat; a mismatch stores null instead.
                var cachedSh = shRest != null && shRest.Length == splats.Length * 45L
                    ? shRest
                    : null;
                var cachedSrc = sourceIndices != null && sourceIndices.Length == splats.Length
                    ? sourceIndices
                    : null;
                // An existing entry is updated in place, so its BaselinePoints field survives;
                // GetOrBuildCachedBaselinePoints still rebuilds them, because it compares the
                // stored Splats reference, which now points at the new array.
                if (ImportCache.TryGetValue(key, out var entry))
                {
                    entry.LastWriteUtc = lastWriteUtc;
                    entry.SourceLength = sourceLength;
                    entry.Splats = splats;
                    entry.ShRest = cachedSh;
                    entry.LeafCount = leafCount;
                    entry.PacketRanges = packetRanges;
                    entry.SourceIndices = cachedSrc;
                    // Marking the entry Sidecar makes a later hit report CachedSidecar, which
                    // ImportPlyFile treats as stored leaf order, and keeps the hit path from
                    // dropping the entry when a sidecar file is found on disk.
                    entry.LoadSource = SogSidecarStore.SidecarLoadSource.Sidecar;
                    entry.SidecarPath = sidecarPath ?? string.Empty;
                    entry.LoadDetail = "Refreshed after background optimization (in-memory activation).";
                }
                else
                {
                    ImportCache[key] = new ImportCacheEntry
                    {
                        LastWriteUtc = lastWriteUtc,
                        SourceLength = sourceLength,
                        Splats = splats,
                        ShRest = cachedSh,
                        LeafCount = leafCount,
                        PacketRanges = packetRanges,
                        SourceIndices = cachedSrc,
                        LoadSource = SogSidecarStore.SidecarLoadSource.Sidecar,
                        SidecarPath = sidecarPath ?? string.Empty,
                        LoadDetail = "Refreshed after background optimization (in-memory activation)."
                    };
                }
            }
        }

        /// <summary>Source units assumed for PLY/3DGS files when none are stored on the proxy.</summary>
        public static UnitSystem DefaultSourceUnits { get; set; } = UnitSystem.Meters;

        /// <summary>
        /// Unit systems accepted by <c>-Krill_ImportPly SourceUnits=…</c>.
        /// </summary>
        public static readonly UnitSystem[] SupportedSourceUnits = { UnitSystem.Meters, UnitSystem.Feet, UnitSystem.Inches };

        public override string EnglishName => "KrillImportPly";

        /// <summary>
        /// Returns true once splats are loaded, given to the conduit and tied to a proxy; every
        /// failure is logged and returns false instead of throwing. With existingProxyId the proxy
        /// is reused: its stored units, display name and model matrix carry over, and its geometry
        /// is rebuilt only if the count or source path no longer matches. Without it a new
        /// PointCloud proxy is created, wrapped in a block unless skipAutoFolder is set, and views
        /// zoom to it unless skipAutoZoom is set.
        /// </summary>
        public static bool ImportPlyFile(
            string filePath,
            RhinoDoc doc = null,
            Guid? existingProxyId = null,
            bool isEnabled = true,
            UnitSystem? sourceUnitsOverride = null,
            bool skipAutoFolder = false,
            bool skipAutoZoom = false)
        {
            // A null doc falls back to the active document; the code below uses doc without
            // further null checks.
            if (doc == null) doc = RhinoDoc.ActiveDoc;

            // A missing file is rejected before the try block with one clear error;
            // LoadOrGetCachedSplatData reads the file's size and write time and needs it to exist.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                KrillLogger.Error("File does not exist: " + filePath);
                return false;
            }

            try
            {
                // 1. Determine Source Units
                // If override provided (e.g. from command line), use it.
                // If not, check if reloading an existing proxy and use its stored unit.
                // Otherwise, use default.
                UnitSystem sourceUnits;
                // Example: a proxy first imported with Feet has "Feet" stored under
                // KeySourceUnits, so reloading it with no override converts from feet again rather
                // than from DefaultSourceUnits.
                if (sourceUnitsOverride.HasValue)
                {
                    sourceUnits = sourceUnitsOverride.Value;
                }
                else
                {
                    var storedUnits = GetSourceUnitsFromProxy(doc, existingProxyId);
                    sourceUnits = storedUnits ?? DefaultSourceUnits;
                }

                // Guid.Empty counts as no proxy, so callers may pass null or Empty for a fresh
                // import; this flag gates block wrapping, zooming and the final redraw.
                bool hasExistingProxy = existingProxyId.HasValue && existingProxyId.Value != Guid.Empty;
                // Conversion targets the document's current model units; if they change between
                // imports the cache key changes too and the file is converted afresh.
                var targetUnits = doc.ModelUnitSystem;

                SplatData[] splats = LoadOrGetCachedSplatData(
                    filePath,
                    sourceUnits,
                    targetUnits,
                    out bool loadedFromCache,
                    out SogSidecarStore.SidecarLoadSource loadSource,
                    out string sidecarPath,
                    out string loadDetail,
                    out int importLeafCount,
                    out byte[] importShRest,
                    out KrillPacketRangeSet importPacketRanges,
                    out uint[] importSourceIndices);

                // An empty result comes from a file with no splats; a parse error instead throws
                // InvalidOperationException and lands in the general catch below.
                if (splats == null || splats.Length == 0)
                {
                    KrillLogger.Error("No splats found in PLY file.");
                    return false;
                }

                // Used only for the log lines; a sidecar may report fewer leaves than array
                // entries, while a PLY load reports the full array length.
                int leafCount = importLeafCount > 0 ? importLeafCount : splats.Length;
                KrillLogger.Info(
                    $"{(loadedFromCache ? "Reused cached" : "Loaded")} transformed splats: {leafCount:N0} ({Path.GetFileName(filePath)}), " +
                    $"source={SogSidecarStore.GetLoadSourceLabel(loadSource)}.");
                if (!string.IsNullOrWhiteSpace(sidecarPath) && KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug("Sidecar path: " + sidecarPath);
                if (!string.IsNullOrWhiteSpace(loadDetail) && KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug("Sidecar detail: " + loadDetail);

                // One conduit instance is shared by all imports; the first import creates and
                // registers it.
                var conduit = SplatConduit.Instance;
                if (conduit == null)
                {
                    conduit = new SplatConduit();
                    SplatConduit.Instance = conduit;
                }

                // The raw importLeafCount is passed on unchanged; the fallbacks to splats.Length
                // in this method only affect its own counters and the SplatObject.
                conduit.SetSplatData(splats, importLeafCount);
                // Keep the conduit enabled so a fresh import is always rendered.
                conduit.Enabled = true;

                // Calculate bounding box for the transformed splats
                int effectiveCount = importLeafCount > 0
                    ? Math.Min(importLeafCount, splats.Length)
                    : splats.Length;
                BoundingBox? totalBbox = null;
                // Example: a sidecar load of 1,200 array entries with a leaf count of 1,000 bounds
                // only the first 1,000 positions; a leaf count of 0 bounds all 1,200.
                if (effectiveCount > 0)
                {
                    // Seeding min and max from the first splat keeps the box finite, and a single
                    // splat gives a box whose min equals its max.
                    double minX = splats[0].PositionX, maxX = splats[0].PositionX;
                    double minY = splats[0].PositionY, maxY = splats[0].PositionY;
                    double minZ = splats[0].PositionZ, maxZ = splats[0].PositionZ;

                    for (int i = 1; i < effectiveCount; i++)
                    {
                        var s = splats[i];
                        if (s.PositionX < minX) minX = s.PositionX;
                        if (s.PositionX > maxX) maxX = s.PositionX;
                        if (s.PositionY < minY) minY = s.PositionY;
                        if (s.PositionY > maxY) maxY = s.PositionY;
                        if (s.PositionZ < minZ) minZ = s.PositionZ;
                        if (s.PositionZ > maxZ) maxZ = s.PositionZ;
                    }

                    var min = new Point3d(minX, minY, minZ);
                    var max = new Point3d(maxX, maxY, maxZ);
                    // The box is in converted coordinates with no model transform; it becomes
                    // OriginalBoundingBox and the zoom target for a fresh import.
                    totalBbox = new BoundingBox(min, max);

                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug($"BBox after transform: Min=({minX:F2}, {minY:F2}, {minZ:F2}), Max=({maxX:F2}, {maxY:F2}, {maxZ:F2}), Center=({totalBbox.Value.Center.X:F2}, {totalBbox.Value.Center.Y:F2}, {totalBbox.Value.Center.Z:F2}), Diagonal={totalBbox.Value.Diagonal.Length:F2}");
                }

                SplatObject existingObject = null;
                string previousFilePath = null;

                if (existingProxyId.HasValue && existingProxyId.Value != Guid.Empty)
                {
                    // A proxy that exists in the document but is unknown to the manager yields
                    // null here, and the import then builds a new SplatObject for that proxy.
                    existingObject = SplatObjectManager.ForDoc(doc).GetObjectByProxyId(existingProxyId.Value);
                    // Captured before FilePath is overwritten just below, so the path-change test
                    // later can compare the old and new paths.
                    previousFilePath = existingObject?.FilePath;
                }

                // Build the new SplatObject fresh from this import, since proxy attributes
                // no longer embed full splat data.
                var splatObject = existingObject ?? new SplatObject(filePath, splats);
                // A reused SplatObject keeps its Id, ModelTransform and other state; only the
                // fields assigned below are replaced by the new load.
                splatObject.FilePath = filePath;
                string importedDisplayName = null;
                if (existingProxyId.HasValue && existingProxyId.Value != Guid.Empty)
                {
                    var proxy = doc.Objects.FindId(existingProxyId.Value);
                    if (proxy != null)
                    {
                        importedDisplayName = proxy.Attributes.GetUserString("Krill_DisplayName");
                    }
                }

                // The display name stored on the proxy wins over the file name, so a renamed
                // object keeps its name across reloads.
                splatObject.DisplayName = !string.IsNullOrEmpty(importedDisplayName) ? importedDisplayName : Path.GetFileNameWithoutExtension(filePath);
                splatObject.SplatData = splats;
                splatObject.ShRest = importShRest;
                splatObject.LeafCount = importLeafCount > 0 ? importLeafCount : (splats?.Length ?? 0);
                // Sidecar data is in stored leaf order; PLY-only data is not.
                splatObject.LeavesInStoredOrder = loadSource == SogSidecarStore.SidecarLoadSource.Sidecar ||
                                                    loadSource == SogSidecarStore.SidecarLoadSource.CachedSidecar;
                splatObject.PacketQuantRanges = importPacketRanges;
                splatObject.SourceIndices = importSourceIndices;
                // A new leaf-order version is issued on every import, reload or not, so the new
                // ordering can be told apart from the one it replaces.
                splatObject.LeafOrderVersion = SplatObject.NextLeafOrderVersion();
                // Both boxes start untransformed; for a reloaded proxy with a stored matrix,
                // BoundingBox is replaced below by the box moved through the model transform.
                splatObject.BoundingBox = totalBbox;
                splatObject.OriginalBoundingBox = totalBbox;
                splatObject.IsEnabled = isEnabled;
                // Clears a deleted flag that a reused object may carry, so it is treated as live
                // again.
                splatObject.IsDeleted = false;

                Guid proxyObjectId;

                // If we have an existing proxy, REUSE it instead of deleting and recreating
                // This preserves the reference and animated transform continues correctly
                if (existingProxyId.HasValue && existingProxyId.Value != Guid.Empty)
                {
                    proxyObjectId = existingProxyId.Value;
                    var existingProxyObj = doc.Objects.FindId(proxyObjectId);

                    // A proxy id that no longer resolves ends the import here with false, before
                    // the manager is touched.
                    if (existingProxyObj == null)
                    {
                        KrillLogger.Error($"Existing proxy object {proxyObjectId} not found in document.");
                        return false;
                    }

                    // Keep the proxy ID so SplatConduit reuse check works
                    splatObject.ProxyObjectId = proxyObjectId;

                    // IMPORTANT: Load the stored transform from UserStringTable BEFORE calculating bbox
                    var storedTransform = existingProxyObj.Attributes.GetUserString("Krill_ModelMatrix");
                    if (!string.IsNullOrEmpty(storedTransform))
                    {
                        // DeserializeTransform returns Identity for a malformed string, so a
                        // damaged value leaves the splats untransformed instead of failing the
                        // import.
                        var transform = DeserializeTransform(storedTransform);
                        // Only a newly built SplatObject takes the stored matrix; an object
                        // already in the manager keeps its in-memory ModelTransform, and that is
                        // the matrix applied to the box below.
                        if (existingObject == null)
                        {
                            splatObject.ModelTransform = transform;
                        }

                        // NOW calculate bbox WITH the transform applied
                        if (splatObject.OriginalBoundingBox.HasValue)
                        {
                            // Example: a stored matrix translating by (10,0,0) turns an original
                            // box from (0,0,0)–(1,1,1) into (10,0,0)–(11,1,1), while
                            // OriginalBoundingBox keeps the untransformed box.
                            var transformedBbox = splatObject.OriginalBoundingBox.Value;
                            transformedBbox.Transform(existingObject == null ? transform : splatObject.ModelTransform);
                            splatObject.BoundingBox = transformedBbox;
                        }

                        if (KrillLogger.IsDebugEnabled)
                            KrillLogger.Debug($"Restored transform from UserStringTable for '{splatObject.DisplayName}'");
                    }

                    // Initialize transform history for undo/redo support (only if new)
                    if (existingObject == null)
                    {
                        TransformEventHandler.InitializeTransformHistory(splatObject);
                    }
                }
                else
                {
                    // Create PointCloud proxy object with file path metadata
                    proxyObjectId = CreatePointCloudProxy(splats, splatObject.DisplayName, filePath, doc, sourceUnits, splatObject.EffectiveLeafCount);
                    // A fresh proxy cloud is built with the identity transform, matching the
                    // identity matrix stored on it further down.
                    splatObject.ProxyObjectId = proxyObjectId;
                }

                // Baseline points for transform calculation, cached per import source.
                var normalizedPath = NormalizeImportPath(filePath);
                // Uses the same full-path normalisation as LoadOrGetCachedSplatData, so the lookup
                // hits the entry that load just wrote; the result is the evenly spaced,
                // untransformed, unfiltered sample, e.g. 5,000 points for 10,000 leaves.
                var originalPoints = GetOrBuildCachedBaselinePoints(
                    normalizedPath,
                    sourceUnits,
                    targetUnits,
                    splats,
                    splatObject.EffectiveLeafCount);

                if (proxyObjectId != Guid.Empty)
                {
                    var proxyObj = doc.Objects.FindId(proxyObjectId);
                    if (proxyObj != null)
                    {
                        // Written on reloads as well, so a unit override given this time replaces
                        // the stored value for later reloads.
                        proxyObj.Attributes.SetUserString(KeySourceUnits, SerializeUnitSystem(sourceUnits));
                        // Store ORIGINAL point positions for CalculateGlobalTransform
                        // This ensures CalculateGlobalTransform works even when proxy geometry is modified
                        splatObject.OriginalPoints = originalPoints;
                        if (KrillLogger.IsDebugEnabled)
                            KrillLogger.Debug($"Saved {splatObject.OriginalPoints.Length} baseline points for transform calculation.");

                        // Save initial transform to UserStringTable (Else if existing proxy, it's already restored above)
                        if (!existingProxyId.HasValue || existingProxyId.Value == Guid.Empty)
                        {
                            var initialMatrix = Transform.Identity;
                            var matrixString = SerializeTransformForUserString(initialMatrix);
                            // Numbers are written with the invariant culture, so
                            // DeserializeTransform can parse them regardless of the user's locale.
                            proxyObj.Attributes.SetUserString("Krill_ModelMatrix", matrixString);
                            proxyObj.CommitChanges();
                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug("Saved initial Identity transform to UserStringTable for undo/redo");
                        }
                        else
                        {
                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug("Preserved existing transform from UserStringTable for auto-loaded proxy");
                        }

                        // Store SplatObject ID on proxy for reverse lookup
                        proxyObj.Attributes.SetUserString(KeySplatId, splatObject.Id.ToString("D"));
                        // A separate commit is needed because on reloads the commit inside the
                        // identity-matrix branch above does not run.
                        proxyObj.CommitChanges();

                        // Restore cutter links persisted on the proxy.
                        var storedCutterIds = CutterAssignmentHelper.GetCutterIdsFromProxy(proxyObj);
                        // An empty stored list leaves cutters already on a reused SplatObject
                        // untouched; only a non-empty list replaces them, and crop volumes below
                        // follow the same rule.
                        if (storedCutterIds.Count > 0)
                        {
                            splatObject.Cutters = storedCutterIds;
                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug($"Restored {storedCutterIds.Count} cutter link(s) for '{splatObject.DisplayName}'.");
                        }

                        // Same pattern as cutters: restore crop volume links persisted on the proxy.
                        var storedCropIds = CropVolumeAssignmentHelper.GetCropIdsFromProxy(proxyObj);
                        if (storedCropIds.Count > 0)
                        {
                            splatObject.CropVolumes = storedCropIds;
                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug($"Restored {storedCropIds.Count} crop link(s) for '{splatObject.DisplayName}'.");
                        }
                    }
                }

                // Wrap the just-created doc-root Proxy in a per-instance Block Definition so it
                // becomes a Krill Block Instance with its own editable transform. Skipped when
                // the caller handles folder grouping itself (`skipAutoFolder`).
                if (!skipAutoFolder && !hasExistingProxy && proxyObjectId != Guid.Empty)
                {
                    // Runs after the metadata above is committed, so the duplicated attributes
                    // carry the splat id, units and matrix into the definition member;
                    // proxyObjectId comes back by ref as that member's id.
                    WrapProxyInKrillBlockDef(doc, splatObject, ref proxyObjectId, filePath);
                }

                // A path change must rebuild even a proxy whose point count still matches,
                // since two files with equal splat counts cannot be told apart by count alone.
                bool sourcePathChanged = hasExistingProxy && existingObject != null &&
                    !string.Equals(NormalizeImportPath(previousFilePath ?? string.Empty), NormalizeImportPath(filePath), StringComparison.OrdinalIgnoreCase);
                // The proxy is rebuilt when it is not a PointCloud, when a reload changed the
                // source path (compared case-insensitively after full-path normalisation), or when
                // its point count differs from the expected filtered sample count.
                if (ShouldRefreshExistingProxyGeometry(doc, splatObject, sourcePathChanged))
                {
                    ReplaceProxyGeometryFromSplatData(doc, splatObject);
                }

                // A reload of an object the manager already knows updates it; every other case,
                // including a proxy present in the document but absent from the manager, goes
                // through AddObject.
                if (hasExistingProxy && existingObject != null)
                {
                    // Reload/Re-import into existing within-document object.
                    SplatObjectManager.ForDoc(doc).UpdateObject(splatObject);
                    KrillLogger.Info($"Reloaded splat object '{splatObject.DisplayName}' (Proxy ID: {splatObject.ProxyObjectId})");
                }
                else if (SplatObjectManager.ForDoc(doc).AddObject(splatObject))
                {
                    KrillLogger.Info($"Created splat object '{splatObject.DisplayName}' (ID: {splatObject.Id})");

                    if (proxyObjectId != Guid.Empty && KrillLogger.IsDebugEnabled)
                    {
                        KrillLogger.Debug($"PointCloud proxy created (ID: {proxyObjectId})");
                    }
                }
                else
                {
                    // A refused add is only warned about; the proxy or block stays in the document
                    // and the method still returns true.
                    KrillLogger.Warn($"Failed to add splat object '{splatObject.DisplayName}' to manager.");
                }

                // The mask is loaded after the object is registered with the manager and its proxy
                // id has its final value.
                SplatMaskCodec.LoadMaskFromUserString(doc, splatObject);

                if (conduit != null)
                {
                    // The conduit reference was assigned above, so this call always runs.
                    conduit.MarkMergedDataDirty();
                }

                // Auto-zoom to bounding box ONLY on first-ever import
                // Skip for: existing proxy loads, or if auto-zoom disabled
                if (!skipAutoZoom && !hasExistingProxy && totalBbox.HasValue)
                {
                    // Only zoom if bbox is valid and reasonable
                    if (totalBbox.Value.IsValid)
                    {
                        // Zoom all views so every panel shows the splat bbox.
                        foreach (var view in doc.Views)
                        {
                            // Every view in the document is zoomed, not only the active one, and
                            // only for a fresh import whose box is valid.
                            view.ActiveViewport.ZoomBoundingBox(totalBbox.Value);
                        }
                    }
                }

                if (!hasExistingProxy)
                {
                    // Only fresh imports force a redraw here; reloads rely on whatever started
                    // them.
                    doc.Views.Redraw();
                }

                KrillLogger.Info($"Displaying {leafCount} splats. Use 'KrillDisable' to hide them.");
                return true;
            }
            catch (FileNotFoundException ex)
            {
                KrillLogger.Error("File not found: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Flatten the inner-exception chain into the log so a failure thrown deep inside
                // Rhino's geometry stack doesn't get reported as just its outer wrapper message.
                var diag = new System.Text.StringBuilder();
                // Up to ten inner exceptions are appended on one line, then the outer stack trace,
                // e.g. "Error importing PLY file: System.InvalidOperationException: … | inner[0]:
                // …".
                diag.Append($"Error importing PLY file: {ex.GetType().FullName}: {ex.Message}");
                var inner = ex.InnerException;
                const int maxInnerDepth = 10;
                for (int d = 0; inner != null && d < maxInnerDepth; inner = inner.InnerException, d++)
                {
                    diag.Append($" | inner[{d}]: {inner.GetType().FullName}: {inner.Message}");
                }
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    diag.Append(Environment.NewLine);
                    diag.Append(ex.StackTrace);
                }
                KrillLogger.Error(diag.ToString());
                return false;
            }
        }


        /// <summary>
        /// Asks for a path in interactive mode and passes it to ImportPlyFile with default units
        /// and flags; in other run modes no prompt appears and the path stays the default Documents
        /// folder.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A true result from EulaGate.EnsureAccepted ends the command as cancelled before any
            // prompt is shown.
            if (EulaGate.EnsureAccepted()) return Result.Cancel;

            string defaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Documents");

            var path = defaultPath;

            // In interactive mode, prompt for file path
            if (mode == RunMode.Interactive)
            {
                var go = new Rhino.Input.Custom.GetString();
                go.SetCommandPrompt("PLY file path");
                go.SetDefaultString(defaultPath);
                // AcceptNothing lets Enter return GetResult.Nothing, which keeps path at the
                // default shown in the prompt.
                go.AcceptNothing(true);
                var res = go.Get();
                if (res == Rhino.Input.GetResult.Cancel) return Result.Cancel;
                if (res == Rhino.Input.GetResult.String)
                {
                    path = go.StringResult();
                }
            }

            var imported = ImportPlyFile(path, doc);
            if (imported)
            {
                // Pre-warm the snap acceleration index at import time so the user's first
                // mouse-over against this content doesn't have to wait for it.
                try
                {
                    // Built only after a successful import; a failure here is downgraded to a
                    // warning, so the command still reports success.
                    Krill.Data.Selection.KrillSplatIndexService.EnsureWorldIndexBuild(doc);
                }
                catch (Exception ex)
                {
                    Krill.Diagnostics.KrillLogger.Warn("Snap index prewarm failed: " + ex.Message);
                }
            }
            return imported ? Result.Success : Result.Failure;
        }

        /// <summary>
        /// Convert the just-created doc-root Proxy + SplatObject pair into a per-instance Block
        /// Definition: delete the doc-root Proxy, fork its geometry into an InstanceDefinition,
        /// stamp `Krill_BlockType='splat'` on the def via <see cref="KrillDefWriter"/>, drop an
        /// Instance Reference at identity, and capture both ids on the SplatObject.
        /// </summary>
        /// <param name="doc">Document being imported into.</param>
        /// <param name="splatObject">The SplatObject just created. ProxyObjectId / DefId / IRefObjectId fields are populated on exit.</param>
        /// <param name="proxyObjectId">
        /// Input: doc-root proxy id. Out: def-instance proxy id.
        /// </param>
        /// <param name="filePath">Source PLY path — used for def name + display.</param>
        /// <remarks>
        /// Failures are logged and not rethrown.
        /// </remarks>
        private static void WrapProxyInKrillBlockDef(
            RhinoDoc doc,
            SplatObject splatObject,
            ref Guid proxyObjectId,
            string filePath)
        {
            // With missing inputs, or a proxy that cannot be found or has no geometry, nothing
            // changes and the caller keeps the doc-root proxy id.
            if (doc == null || splatObject == null || proxyObjectId == Guid.Empty)
                return;
            var proxyObj = doc.Objects.FindId(proxyObjectId);
            if (proxyObj == null || proxyObj.Geometry == null)
            {
                KrillLogger.Warn("Block-pivot: proxy missing at def-wrap time — leaving as doc-root proxy.");
                return;
            }

            // Def name draws on the source PLY basename so the user can tell at a glance which
            // imported splat an InstanceDefinition belongs to. Conflict-suffix keeps repeated
            // imports of the same file unique in the def table.
            string baseName = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrEmpty(baseName)) baseName = splatObject.DisplayName;
            if (string.IsNullOrEmpty(baseName)) baseName = "Krill Splat Block";
            // Falls back from the file name to the display name to a fixed label, then makes the
            // name unique, e.g. a second "scan" becomes "scan (2)".
            string defName = EnsureUniqueDefName(doc, baseName);

            try
            {
                // Duplicate the Proxy geometry for the def member. The doc-root Proxy is
                // deleted so the splats don't show up twice.
                var geoCopy = new Rhino.Geometry.GeometryBase[] { proxyObj.Geometry.Duplicate() };
                // Both copies are taken before the proxy is deleted, so the definition member gets
                // the proxy's cloud together with all of its committed user strings.
                var attrCopy = proxyObj.Attributes.Duplicate();
                try { attrCopy.ObjectId = Guid.Empty; } catch { /* read-only: Add() reassigns */ }
                // Preserve the original id so we can identify it after the def wrap.
                var originalProxyId = proxyObjectId;
                doc.Objects.Delete(proxyObjectId, true);

                // The base point is the world origin and the instance is placed at identity below,
                // so the splats stay where the doc-root proxy drew them.
                int defIndex = doc.InstanceDefinitions.Add(
                    defName,
                    "Krill splat block (source: " + Path.GetFileName(filePath) + ")",
                    Point3d.Origin,
                    geoCopy,
                    new ObjectAttributes[] { attrCopy });

                if (defIndex < 0)
                {
                    KrillLogger.Warn(
                        $"Block-pivot: InstanceDefinitions.Add failed for '{defName}' — proxy left at doc root (will be recreated if needed).");
                    return;
                }

                var def = doc.InstanceDefinitions[defIndex];
                if (def == null)
                {
                    KrillLogger.Warn($"Block-pivot: def index {defIndex} returned null — proxy left at doc root.");
                    return;
                }

                // Use KrillPlugin.GetDefRegistry so commit/import share the same registry instance.
                var registry = KrillPlugin.GetDefRegistry(doc);
                KrillDefWriter.Set(def, "Krill_BlockType", "splat", registry);

                // Capture def ids on the SplatObject.
                splatObject.DefId = def.Id;
                // DefId now marks the object as block-wrapped; ReplaceProxyGeometryFromSplatData
                // checks it to bake in def-local space and to rebuild through ModifyGeometry.
                var defObjs = def.GetObjects();
                Guid inDefProxyId = Guid.Empty;
                // The definition was created with exactly one member, so the first member is the
                // in-def proxy; if none comes back the tracked id becomes Empty.
                if (defObjs != null && defObjs.Length > 0 && defObjs[0] != null)
                {
                    inDefProxyId = defObjs[0].Id;
                }
                splatObject.ProxyObjectId = inDefProxyId;
                proxyObjectId = inDefProxyId;

                // Place the Instance Reference at identity.
                Guid iref = doc.Objects.AddInstanceObject(defIndex, Transform.Identity);
                // IRefObjectId stays unset when Rhino returns Empty, while DefId and the in-def
                // proxy id are already recorded.
                if (iref == Guid.Empty)
                {
                    KrillLogger.Warn($"Block-pivot: AddInstanceObject returned Empty for def '{defName}'.");
                }
                else
                {
                    splatObject.IRefObjectId = iref;
                    if (KrillLogger.IsDebugEnabled)
                    {
                        KrillLogger.Debug(
                            $"Block-pivot: created Krill block '{defName}' (def {def.Id}) + IRef {iref} at origin. "
                            + $"Original proxy {originalProxyId:D} deleted, in-def proxy {inDefProxyId:D}.");
                    }
                }
            }
            catch (Exception ex)
            {
                var diag = new System.Text.StringBuilder();
                diag.Append($"Block-pivot: block creation failed for '{defName}': {ex.GetType().FullName}: {ex.Message}");
                var inner = ex.InnerException;
                // Block failures are logged as warnings with up to five inner levels and never
                // abort the surrounding import.
                const int maxInnerDepth = 5;
                for (int d = 0; inner != null && d < maxInnerDepth; inner = inner.InnerException, d++)
                {
                    diag.Append($" | inner[{d}]: {inner.GetType().FullName}: {inner.Message}");
                }
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    diag.Append(Environment.NewLine);
                    diag.Append(ex.StackTrace);
                }
                KrillLogger.Warn(diag.ToString());
            }
        }

        private static string EnsureUniqueDefName(RhinoDoc doc, string baseName)
        {
            // Example: if "scan" and "scan (2)" both exist the result is "scan (3)"; each
            // candidate is looked up in turn, so cost grows with the number of existing copies.
            if (string.IsNullOrEmpty(baseName)) baseName = "Krill Splat Block";
            if (doc.InstanceDefinitions.Find(baseName) == null) return baseName;
            // Counter walk: "Foo" → "Foo (2)" → "Foo (3)" → ... capped at 9999 for safety.
            for (int n = 2; n < 10000; n++)
            {
                var candidate = $"{baseName} ({n})";
                if (doc.InstanceDefinitions.Find(candidate) == null) return candidate;
            }
            // Astronomically unlikely fallback — append timestamp.
            return $"{baseName} ({DateTime.UtcNow:yyyyMMddHHmmssfff})";
        }
        
        /// <summary>
        /// Create a PointCloud proxy object with metadata embedded in user attributes
        /// </summary>
        private static Guid CreatePointCloudProxy(SplatData[] splatData, string displayName, string filePath, RhinoDoc doc,
                                                   UnitSystem sourceUnits,
                                                   int leafCount = -1)
        {
            // Returns Guid.Empty when there are no splats or Rhino refuses the cloud;
            // ImportPlyFile then skips every proxy metadata write and the block wrapping.
            if (splatData == null || splatData.Length == 0)
            {
                KrillLogger.Warn("No splat data provided for PointCloud proxy creation.");
                return Guid.Empty;
            }

            var pointCloud = BuildProxyPointCloudFromSplatData(
                splatData,
                Transform.Identity,
                out int totalSplats,
                out int sampledPoints,
                leafCount);
            // Example: 1,000,000 splats sample 300,000 points, logged as 30% with a cap note
            // because the ratio target was 500,000.
            double sampleRatioPercent = totalSplats > 0
                ? (sampledPoints * 100.0 / totalSplats)
                : 0.0;
            int targetRatioCount = GetProxyRatioTargetPointCount(totalSplats);
            // No hide bitmap or mask is passed above, so sampledPoints falls short of the ratio
            // target only when ProxyPointMaxCount applied.
            string capNote = sampledPoints < targetRatioCount
                ? $", cap {ProxyPointMaxCount:N0}"
                : string.Empty;

            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug($"Created PointCloud proxy with {sampledPoints} points (from {totalSplats} splats, effective ratio {sampleRatioPercent:0.##}%{capNote}).");
            
            // Add the PointCloud to the document
            var proxyId = doc.Objects.AddPointCloud(pointCloud);
            
            if (proxyId == Guid.Empty)
            {
                KrillLogger.Warn("Failed to add PointCloud proxy to document.");
                return Guid.Empty;
            }
            
            // Get the added object and set attributes
            var proxyObj = doc.Objects.FindId(proxyId);
            if (proxyObj != null)
            {
                // Place proxy on the "Krill" layer
                int krillLayerIndex = GetOrCreateKrillLayer(doc);
                // A layer index of -1 means the layer could not be created, and the proxy then
                // stays on the current layer.
                if (krillLayerIndex >= 0)
                {
                    proxyObj.Attributes.LayerIndex = krillLayerIndex;
                }

                // Add visible name so it appears in Rhino's object panel
                proxyObj.Attributes.Name = "Krill_Proxy_" + displayName;
                // The colour comes from the object rather than the layer, so every proxy draws
                // cyan whatever layer colour applies.
                proxyObj.Attributes.ObjectColor = System.Drawing.Color.Cyan;
                proxyObj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;

                // Mark as Krill proxy
                proxyObj.Attributes.SetUserString("Krill_Proxy", "true");
                proxyObj.Attributes.SetUserString("Krill.PointSize", "10");

                // Store FilePath metadata for CheckProxyFileExistsAndStatus verification
                if (!string.IsNullOrEmpty(filePath))
                {
                    // Both path forms are stored; the relative form equals the absolute one when
                    // the document is unsaved, on another drive, or the calculation fails.
                    var absoluteFilePath = Path.GetFullPath(filePath);
                    var relativePath = CalculateRelativePath(absoluteFilePath, doc);
                    
                    // Set attributes immediately so CheckProxyFileExistsAndStatus can read them
                    proxyObj.Attributes.SetUserString("Krill_FilePath", absoluteFilePath);
                    proxyObj.Attributes.SetUserString("Krill_RelativePath", relativePath);
                    proxyObj.Attributes.SetUserString("Krill_DisplayName", displayName);
                    proxyObj.Attributes.SetUserString("Krill_Enabled", "true");
                    proxyObj.Attributes.SetUserString("Krill_ProxyVisible", "true");
                    proxyObj.Attributes.SetUserString(KeySourceUnits, SerializeUnitSystem(sourceUnits));
                    // The sort index is the number of objects the manager returns at this point,
                    // before this import adds its SplatObject, e.g. three existing objects give
                    // "3".
                    var currentSortIndex = SplatObjectManager.ForDoc(doc).GetAllObjects().Count();
                    proxyObj.Attributes.SetUserString("Krill_SortOrder", currentSortIndex.ToString());
                    
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug($"Saved metadata - FilePath: {absoluteFilePath}, RelativePath: {relativePath}");
                }

                // Keep the proxy object visible; visibility is controlled via its layer.
                proxyObj.Attributes.Visible = true;

                // All attribute edits above are applied to the document object in this single
                // commit.
                proxyObj.CommitChanges();

                // Also store in document-level StringTable for persistence across saves
                SaveProxyIdToDocument(doc, proxyId);

                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"PointCloud proxy configured (visible for debugging, layer: {doc.Layers[krillLayerIndex].Name})");
            }
            
            return proxyId;
        }

        /// <summary>
        /// Rebuilds the proxy cloud from the object's current splats so it holds the same evenly
        /// spaced samples, minus hidden and masked-out leaves, that GetExpectedProxyPointCount
        /// counts; after one rebuild ShouldRefreshExistingProxyGeometry finds the counts equal
        /// again.
        /// </summary>
        internal static void ReplaceProxyGeometryFromSplatData(RhinoDoc doc, SplatObject splatObject)
        {
            if (doc == null || splatObject == null || splatObject.ProxyObjectId == Guid.Empty || splatObject.SplatData == null)
                return;

            var proxyObj = doc.Objects.FindId(splatObject.ProxyObjectId);
            if (proxyObj == null)
            {
                KrillLogger.Warn($"#67: ReplaceProxyGeometryFromSplatData — proxy {splatObject.ProxyObjectId:D} not found via doc.Objects.FindId; skipping refresh.");
                return;
            }

            // Block-wrapped proxies live in def-local space; doc-root proxies carry the model transform.
            var bakeTransform = splatObject.DefId != Guid.Empty ? Transform.Identity : splatObject.ModelTransform;
            // Apply the hide bitmap and the per-instance mask predicate so the proxy cloud
            // agrees with what the conduit renders.
            var volumesHidden = Krill.Data.Selection.KrillSplatIndexService.TryGetHiddenBitmap(splatObject);
            // A block member is moved by its instance reference, so baking ModelTransform into it
            // as well would move the points twice; a doc-root proxy has no instance, so the matrix
            // is baked into its points.
            var cullFilter = Krill.Data.Selection.KrillSplatProxyMaskSync.BuildMaskPredicate(doc, splatObject);
            var replaceCloud = BuildProxyPointCloudFromSplatData(
                splatObject.SplatData, bakeTransform, out int replaceTotal, out int replaceSampled,
                splatObject.EffectiveLeafCount, volumesHidden, cullFilter);
            // Zero points with no filter, or with a target of zero, means there was nothing to
            // sample and the old proxy is kept; zero points with a filter active means every
            // sample was hidden or masked, and the empty cloud is written on purpose.
            if (replaceSampled <= 0)
            {
                if ((volumesHidden == null && cullFilter == null) || GetProxyTargetPointCount(replaceTotal) <= 0)
                {
                    KrillLogger.Warn($"#67: ReplaceProxyGeometryFromSplatData — BuildProxyPointCloudFromSplatData returned 0 points for '{splatObject.DisplayName}'; skipping refresh.");
                    return;
                }

                // Every sample is deleted or volume-culled: write the empty cloud so no
                // stale snap targets remain.
                KrillLogger.Info($"Proxy refresh: every sample on '{splatObject.DisplayName}' is deleted or volume-culled — writing an empty proxy cloud (no phantom snap targets).");
            }

            // Preserve selection across geometry rebuilds; Replace and ModifyGeometry both
            // produce new objects that lose the selection state.
            var wasDocSelected = proxyObj.IsSelected(false) > 0;

            // When the proxy is wrapped in a Krill InstanceDefinition, rebuild the def's
            // geometry in place via ModifyGeometry instead of replacing the proxy object,
            // so instance references keep pointing at the same def.
            bool replaced;
            // A DefId whose definition cannot be found falls back to replacing the object
            // directly, as for a doc-root proxy.
            if (splatObject.DefId != Guid.Empty)
            {
                var def = doc.InstanceDefinitions.FindId(splatObject.DefId);
                if (def == null)
                {
                    KrillLogger.Warn($"#67: def {splatObject.DefId:D} not found in InstanceDefinitions; falling back to doc.Objects.Replace.");
                    replaced = doc.Objects.Replace(splatObject.ProxyObjectId, replaceCloud);
                }
                else
                {
                    // Every member is carried over in order with its own attributes: non-proxy
                    // members are duplicated unchanged and the proxy member receives the new
                    // cloud.
                    var memberObjs = def.GetObjects() ?? Array.Empty<RhinoObject>();
                    var newGeoms = new List<Rhino.Geometry.GeometryBase>(memberObjs.Length + 1);
                    var newAttrs = new List<ObjectAttributes>(memberObjs.Length + 1);
                    bool swappedExistingProxy = false;
                    foreach (var m in memberObjs)
                    {
                        if (m == null || m.Geometry == null) continue;
                        var attrCopy = m.Attributes.Duplicate();
                        try { attrCopy.ObjectId = Guid.Empty; } catch { /* read-only */ }
                        // Members are matched by the tracked proxy id; if that id is stale, no
                        // member matches and the cloud is appended below as an extra member.
                        if (m.Id == splatObject.ProxyObjectId)
                        {
                            newGeoms.Add(replaceCloud);
                            swappedExistingProxy = true;
                        }
                        else
                        {
                            newGeoms.Add(m.Geometry.Duplicate());
                        }
                        newAttrs.Add(attrCopy);
                    }
                    // If the proxy is not among the def members, append the new cloud so it
                    // becomes a def member too.
                    if (!swappedExistingProxy)
                    {
                        var attrCopy = proxyObj.Attributes.Duplicate();
                        try { attrCopy.ObjectId = Guid.Empty; } catch { /* read-only */ }
                        newGeoms.Add(replaceCloud);
                        newAttrs.Add(attrCopy);
                    }

                    // ModifyGeometry swaps the whole member set of the same definition, so
                    // instance references to it keep their own transforms.
                    replaced = doc.InstanceDefinitions.ModifyGeometry(
                        def.Index,
                        newGeoms.ToArray(),
                        newAttrs.ToArray());

                    // ModifyGeometry replaces the member objects in the def — the OLD proxy id
                    // is no longer valid. Re-discover the PointCloud member marked Krill_Proxy
                    // and update splatObject.ProxyObjectId.
                    if (replaced)
                    {
                        var newMembers = def.GetObjects();
                        if (newMembers != null)
                        {
                            foreach (var m in newMembers)
                            {
                                // The first PointCloud member whose Krill_Proxy string is "true",
                                // in any case, becomes the tracked proxy; if none matches, the old
                                // id is left in place.
                                if (m?.Geometry is Rhino.Geometry.PointCloud &&
                                    string.Equals(m.Attributes.GetUserString("Krill_Proxy"), "true", StringComparison.OrdinalIgnoreCase))
                                {
                                    splatObject.ProxyObjectId = m.Id;
                                    break;
                                }
                            }
                        }
                    }
                    if (KrillLogger.IsDebugEnabled)
                    {
                        KrillLogger.Debug(
                            $"#67: InstanceDefinitions.ModifyGeometry(def='{def.Name}', idx={def.Index}, members={newGeoms.Count}) " +
                            $"returned {replaced}; new proxy cloud has {replaceCloud.Count} points; new ProxyObjectId={splatObject.ProxyObjectId:D}.");
                    }
                }
            }
            else
            {
                replaced = doc.Objects.Replace(splatObject.ProxyObjectId, replaceCloud);
                if (KrillLogger.IsDebugEnabled)
                {
                    KrillLogger.Debug($"#67: doc.Objects.Replace(doc-root proxy {splatObject.ProxyObjectId:D}) returned {replaced}; new cloud has {replaceCloud.Count} points.");
                }
            }

            // Only the object under the possibly updated ProxyObjectId is reselected; a failed
            // replace leaves the selection as it was.
            if (replaced && wasDocSelected)
            {
                var newProxy = doc.Objects.FindId(splatObject.ProxyObjectId);
                newProxy?.Select(true);
            }
        }

        /// <summary>
        /// Get or create the "Krill" layer for proxy and auxiliary Krill objects.
        /// </summary>
        private static int GetOrCreateKrillLayer(RhinoDoc doc)
        {
            // Only a top-level layer whose full path is "Krill" matches; the returned index is -1
            // when creation fails, which callers treat as keeping the current layer.
            int layerIndex = doc.Layers.FindByFullPath("Krill", -1);
            if (layerIndex >= 0)
                return layerIndex;

            var layer = new Layer();
            layer.Name = "Krill";
            layer.Color = System.Drawing.Color.Cyan;
            layerIndex = doc.Layers.Add(layer);
            if (layerIndex >= 0)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug("Created layer 'Krill' for proxy objects");
            }
            else
            {
                KrillLogger.Warn("Failed to create layer 'Krill', using default layer");
            }

            return layerIndex;
        }

        /// <summary>
        /// Create a transparent PointCloud container so the folder appears in the Krill layout panel.
        /// The container is on the "Krill" layer (never treated as a splat object).
        /// </summary>
        internal static Guid CreateContainerPointCloud(RhinoDoc doc, BoundingBox bbox, string folderName)
        {
            // The eight box corners become the cloud, so the container covers the folder's extent
            // while its transparent colour keeps it from showing.
            var corners = bbox.GetCorners();
            var containerGeo = new PointCloud();
            foreach (var pt in corners)
                containerGeo.Add(pt);

            int layerIdx = GetOrCreateKrillLayer(doc);

            var attrs = new ObjectAttributes();
            attrs.Name = "Krill_Container_" + folderName;
            if (layerIdx >= 0)
                attrs.LayerIndex = layerIdx;
            attrs.ObjectColor = System.Drawing.Color.Transparent;
            attrs.ColorSource = ObjectColorSource.ColorFromObject;
            CutterVisibilityHelper.ApplyWireframeOverride(attrs);
            attrs.SetUserString("Krill_Container", "true");

            // Guid.Empty comes back when the document refuses the cloud; the debug line is written
            // only on success.
            var contId = doc.Objects.AddPointCloud(containerGeo, attrs);
            if (contId != Guid.Empty && KrillLogger.IsDebugEnabled)
                KrillLogger.Debug("Created container PointCloud for '" + folderName + "'");
            return contId;
        }

        /// <summary>
        /// Accepts a member name in any case, so "feet" and "Feet" both give UnitSystem.Feet; null,
        /// empty or whitespace give null and callers fall back to a default.
        /// </summary>
        public static UnitSystem? ParseUnitSystem(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (Enum.TryParse<UnitSystem>(value, ignoreCase: true, out var unitSystem))
                return unitSystem;

            // A value Enum.TryParse rejects is tried as an integer, and only a defined member
            // value is returned; anything else gives null.
            if (int.TryParse(value, out var rawValue) &&
                Enum.IsDefined(typeof(UnitSystem), rawValue))
                return (UnitSystem)(byte)rawValue;

            return null;
        }

        /// <summary>
        /// Writes the member name, e.g. "Meters", which ParseUnitSystem reads back
        /// case-insensitively.
        /// </summary>
        public static string SerializeUnitSystem(UnitSystem unitSystem) => unitSystem.ToString();

        /// <summary>
        /// A null proxy or an absent or unreadable unit string gives null.
        /// </summary>
        public static UnitSystem? GetSourceUnitsFromProxy(RhinoObject proxyObj)
        {
            if (proxyObj == null)
                return null;

            return ParseUnitSystem(proxyObj.Attributes.GetUserString(KeySourceUnits));
        }

        private static UnitSystem? GetSourceUnitsFromProxy(RhinoDoc doc, Guid? existingProxyId)
        {
            // A missing document or a null or Empty id gives null without touching the object
            // table.
            if (doc == null || !existingProxyId.HasValue || existingProxyId.Value == Guid.Empty)
                return null;

            return GetSourceUnitsFromProxy(doc.Objects.FindId(existingProxyId.Value));
        }

        /// <summary>
        /// Relative paths resolve against the current directory; this string is the path in every
        /// cache key built by the splat and baseline lookups.
        /// </summary>
        private static string NormalizeImportPath(string filePath) =>
            Path.GetFullPath(filePath ?? string.Empty).Trim();

        /// <summary>
        /// Return the cached proxy baseline points (already transformed and downsampled)
        /// for this import. Built once on first import and stamped onto the ImportCacheEntry;
        /// subsequent imports of the same source reuse them.
        /// </summary>
        private static Point3d[] GetOrBuildCachedBaselinePoints(
            string normalizedPath,
            UnitSystem sourceUnits,
            UnitSystem targetUnits,
            SplatData[] splats,
            int leafCount = -1)
        {
            if (splats == null || splats.Length == 0)
            {
                return Array.Empty<Point3d>();
            }

            // A leafCount of -1, or one larger than the array, means the whole array; 0 is
            // honoured and yields an empty sample.
            int effectiveCount = leafCount >= 0 && leafCount <= splats.Length
                ? leafCount
                : splats.Length;
            var key = new ImportCacheKey(normalizedPath, sourceUnits, targetUnits);
            int expectedLength = GetProxyTargetPointCount(effectiveCount);

            // Fast path: hit cache.
            lock (ImportCacheLock)
            {
                // A hit needs the same array instance, not equal contents, and a baseline of the
                // length the current leaf count calls for; the same array with a different leaf
                // count therefore rebuilds.
                if (ImportCache.TryGetValue(key, out var entry)
                    && entry.Splats == splats
                    && entry.BaselinePoints != null
                    && entry.BaselinePoints.Length == expectedLength)
                {
                    return entry.BaselinePoints;
                }
            }

            // Built outside the lock so a large sample does not hold up other cache users; two
            // concurrent callers may then build the same points.
            var built = BuildProxyBaselinePoints(splats, effectiveCount);

            lock (ImportCacheLock)
            {
                // Re-acquire and verify the entry is still the same splats array
                // (may have been evicted / replaced between the build above and
                // here). Only stamp if unchanged.
                if (ImportCache.TryGetValue(key, out var entry) && entry.Splats == splats)
                {
                    entry.BaselinePoints = built;
                    return entry.BaselinePoints;
                }
            }
            // When the entry is gone or now holds another array, the points are returned but not
            // cached, so the next import builds them again.
            return built;
        }

        /// <summary>
        /// An Empty or unresolvable proxy id cannot be refreshed and returns false; a proxy whose
        /// geometry is no longer a PointCloud always returns true, before any count is compared.
        /// </summary>
        private static bool ShouldRefreshExistingProxyGeometry(
            RhinoDoc doc,
            SplatObject splatObject,
            bool sourcePathChanged)
        {
            if (doc == null || splatObject == null || splatObject.ProxyObjectId == Guid.Empty)
                return false;

            var proxyObj = doc.Objects.FindId(splatObject.ProxyObjectId);
            if (proxyObj == null)
                return false;

            if (!(proxyObj.Geometry is PointCloud existingCloud))
                return true;

            // Path change forces a refresh (see the call site). Below, leaf-count
            // parity alone cannot distinguish two files with equal splat counts.
            if (sourcePathChanged)
                return true;

            // Example: a proxy built with 5,000 points for 10,000 leaves, where 200 sampled leaves
            // have since been hidden, expects 4,800 points and is rebuilt.
            int existingCount = existingCloud.Count;
            int expectedCount = GetExpectedProxyPointCount(doc, splatObject);
            return existingCount != expectedCount;
        }

        /// <summary>
        /// Ratio target capped at ProxyPointMaxCount: 10 leaves give 5 points, 1,000,001 leaves
        /// give 500,001 by ratio and then 300,000 after the cap; zero or negative input gives 0.
        /// </summary>
        internal static int GetProxyTargetPointCount(int totalSplats)
        {
            if (totalSplats <= 0)
                return 0;

            int targetCount = GetProxyRatioTargetPointCount(totalSplats);
            if (targetCount > ProxyPointMaxCount)
                targetCount = ProxyPointMaxCount;
            if (targetCount > totalSplats)
                targetCount = totalSplats;

            return targetCount;
        }

        /// <summary>
        /// The uncapped ratio target, rounded away from zero: 1 leaf gives round(0.5) = 1 and 3
        /// leaves give round(1.5) = 2; CreatePointCloudProxy compares against it to tell when the
        /// cap applied.
        /// </summary>
        private static int GetProxyRatioTargetPointCount(int totalSplats)
        {
            if (totalSplats <= 0)
                return 0;

            int targetCount = (int)Math.Round(totalSplats * ProxyPointRatio, MidpointRounding.AwayFromZero);
            if (targetCount < 1)
                targetCount = 1;

            return targetCount;
        }

        internal static int GetProxySampleSourceIndex(int sampleIndex, int sampleCount, int totalSplats)
        {
            // With one sample or one leaf the only index is 0, which also keeps the division below
            // from using a zero divisor.
            if (sampleCount <= 1 || totalSplats <= 1)
                return 0;

            // Spreads samples evenly with the first at leaf 0 and the last at leaf totalSplats-1,
            // e.g. 3 samples over 5 leaves pick 0, 2 and 4; the product is taken as long because
            // 300,000 samples times a large leaf count overflows int.
            return (int)(((long)sampleIndex * (totalSplats - 1)) / (sampleCount - 1));
        }

        /// <summary>
        /// Unlike BuildProxyPointCloudFromSplatData this applies no transform and no hidden or mask
        /// filtering, so the baseline always has the full target count of converted, untransformed
        /// positions.
        /// </summary>
        private static Point3d[] BuildProxyBaselinePoints(SplatData[] splats, int leafCount = -1)
        {
            if (splats == null || splats.Length == 0)
            {
                return Array.Empty<Point3d>();
            }

            int totalSplats = leafCount >= 0 && leafCount <= splats.Length
                ? leafCount
                : splats.Length;
            if (totalSplats == 0)
            {
                return Array.Empty<Point3d>();
            }

            int targetCount = GetProxyTargetPointCount(totalSplats);
            var points = new Point3d[targetCount];
            for (int sampleIndex = 0; sampleIndex < targetCount; sampleIndex++)
            {
                int sourceIndex = GetProxySampleSourceIndex(sampleIndex, targetCount, totalSplats);
                var splat = splats[sourceIndex];
                points[sampleIndex] = new Point3d(splat.PositionX, splat.PositionY, splat.PositionZ);
            }

            return points;
        }

        /// <summary>
        /// Builds a proxy cloud by walking the evenly spaced sample indices, skipping hidden leaves
        /// and points the mask predicate rejects, and transforming the rest; totalSplats reports
        /// the leaves considered and sampledPoints the points actually added.
        /// </summary>
        internal static PointCloud BuildProxyPointCloudFromSplatData(
            SplatData[] splats,
            Transform modelTransform,
            out int totalSplats,
            out int sampledPoints,
            int leafCount = -1,
            bool[] hiddenLeaves = null,
            Func<Point3d, bool> keepDefLocalPoint = null)
        {
            int splatsLen = splats?.Length ?? 0;
            // A leafCount of -1, or one larger than the array, means the whole array; a null array
            // is treated as length 0 and gives an empty cloud.
            totalSplats = leafCount >= 0 && leafCount <= splatsLen
                ? leafCount
                : splatsLen;
            sampledPoints = 0;
            var pointCloud = new PointCloud();
            if (splats == null || totalSplats == 0)
            {
                return pointCloud;
            }

            int targetCount = GetProxyTargetPointCount(totalSplats);
            // The proxy must mirror the points the conduit renders: same sample
            // ratio and same exclusion of hidden leaves.
            bool filter = hiddenLeaves != null && hiddenLeaves.Length >= totalSplats;
            // Indices come from targetCount, not from how many points are kept, so filtering drops
            // points without shifting which leaves the others sample; the cloud is always a subset
            // of the unfiltered sample.
            for (int sampleIndex = 0; sampleIndex < targetCount; sampleIndex++)
            {
                int sourceIndex = GetProxySampleSourceIndex(sampleIndex, targetCount, totalSplats);
                // A hide bitmap shorter than the leaf count is ignored entirely rather than partly
                // applied, matching GetExpectedProxyPointCount.
                if (filter && hiddenLeaves[sourceIndex])
                {
                    continue;
                }

                var splat = splats[sourceIndex];
                var point = new Point3d(splat.PositionX, splat.PositionY, splat.PositionZ);
                // The predicate sees the point before the model transform, in def-local
                // coordinates, so its answer does not depend on where the instance or matrix
                // places the splats.
                if (keepDefLocalPoint != null && !keepDefLocalPoint(point))
                {
                    continue;
                }

                if (!modelTransform.IsIdentity)
                {
                    point.Transform(modelTransform);
                }

                pointCloud.Add(point);
                sampledPoints++;
            }

            return pointCloud;
        }

        /// <summary>
        /// Counts what BuildProxyPointCloudFromSplatData would keep without allocating a cloud,
        /// using the same leaf count, bitmap length test, sample indices and predicate on
        /// untransformed positions; the two must stay in step or proxies are rebuilt on every
        /// reload.
        /// </summary>
        internal static int GetExpectedProxyPointCount(
            RhinoDoc doc,
            SplatObject splatObject)
        {
            int totalSplats = splatObject?.EffectiveLeafCount ?? 0;
            if (totalSplats <= 0)
            {
                return 0;
            }

            int targetCount = GetProxyTargetPointCount(totalSplats);

            // Must match BuildProxyPointCloudFromSplatData: hide bitmap and
            // mask predicate, same sample indices.
            var hiddenLeaves = Krill.Data.Selection.KrillSplatIndexService.TryGetHiddenBitmap(splatObject);
            bool hiddenFilter = hiddenLeaves != null && hiddenLeaves.Length >= totalSplats;
            var keepFilter = Krill.Data.Selection.KrillSplatProxyMaskSync.BuildMaskPredicate(doc, splatObject);
            if (!hiddenFilter && keepFilter == null)
            {
                return targetCount;
            }

            // Without splat data the predicate cannot be evaluated, so the unfiltered target count
            // is returned.
            var splatData = splatObject.SplatData;
            if (splatData == null)
            {
                return targetCount;
            }

            int keptCount = 0;
            for (int sampleIndex = 0; sampleIndex < targetCount; sampleIndex++)
            {
                int sourceIndex = GetProxySampleSourceIndex(sampleIndex, targetCount, totalSplats);
                if (hiddenFilter && hiddenLeaves[sourceIndex])
                {
                    continue;
                }

                if (keepFilter != null)
                {
                    var splat = splatData[sourceIndex];
                    var p = new Point3d(
                        splat.PositionX,
                        splat.PositionY,
                        splat.PositionZ);
                    if (!keepFilter(p))
                    {
                        continue;
                    }
                }

                keptCount++;
            }

            return keptCount;
        }

        /// <summary>
        /// Resolves splats in three steps: a valid in-memory entry, then an up-to-date SOG sidecar,
        /// then a full PLY parse with 3DGS-to-Rhino conversion. Each step that produces data
        /// records telemetry and stores or refreshes the cache entry; the out values describe where
        /// the data came from and carry the sidecar-only arrays, which stay null for PLY data.
        /// </summary>
        private static SplatData[] LoadOrGetCachedSplatData(
            string filePath,
            UnitSystem sourceUnits,
            UnitSystem targetUnits,
            out bool loadedFromCache,
            out SogSidecarStore.SidecarLoadSource loadSource,
            out string sidecarPath,
            out string loadDetail,
            out int leafCount,
            out byte[] shRest,
            out KrillPacketRangeSet packetRanges,
            out uint[] sourceIndices)
        {
            var normalizedPath = NormalizeImportPath(filePath);
            // Write time and length form the file signature compared against the cache entry and
            // passed to the sidecar store for its own freshness test.
            var lastWriteUtc = File.GetLastWriteTimeUtc(normalizedPath);
            var sourceLength = new FileInfo(normalizedPath).Length;
            var key = new ImportCacheKey(normalizedPath, sourceUnits, targetUnits);

            loadedFromCache = false;
            loadSource = SogSidecarStore.SidecarLoadSource.None;
            sidecarPath = string.Empty;
            loadDetail = string.Empty;
            leafCount = 0;
            shRest = null;
            packetRanges = null;
            sourceIndices = null;

            lock (ImportCacheLock)
            {
                if (ImportCache.TryGetValue(key, out var cachedEntry))
                {
                    // A cached entry is considered only when the signature still matches and it
                    // holds splats; any other entry falls through to removal.
                    if (cachedEntry.LastWriteUtc == lastWriteUtc &&
                        cachedEntry.SourceLength == sourceLength &&
                        cachedEntry.Splats != null &&
                        cachedEntry.Splats.Length > 0)
                    {
                        // The in-memory cache is keyed by file signature only, so an entry
                        // captured before this file's sidecar was baked carries PLY order.
                        // Drop it once a sidecar exists so the sidecar is loaded instead.
                        bool sidecarNow = SogSidecarStore.TryGetUpToDateSidecarPath(
                            normalizedPath, sourceUnits, targetUnits,
                            lastWriteUtc, sourceLength, out _);
                        // The hit is served only when no sidecar is on disk or the entry already
                        // came from a sidecar; a PLY-order entry with a sidecar present falls
                        // through to removal and a sidecar load.
                        if (sidecarNow && cachedEntry.LoadSource != SogSidecarStore.SidecarLoadSource.Sidecar)
                        {
                            KrillLogger.Info(
                                "Import cache: dropping stale PLY-order entry (sidecar now exists) — reloading from sidecar.");
                        }
                        else
                        {
                            if (!sidecarNow)
                            {
                                // A cache hit with no sidecar on disk requests a build from the
                                // cached splats and their ShRest each time it happens.
                                SogSidecarStore.QueueBuildIfNeeded(
                                    normalizedPath,
                                    cachedEntry.Splats,
                                    sourceUnits,
                                    targetUnits,
                                    lastWriteUtc,
                                    cachedEntry.ShRest);
                            }

                            loadedFromCache = true;
                            sidecarPath = cachedEntry.SidecarPath;
                            loadDetail = string.IsNullOrWhiteSpace(cachedEntry.LoadDetail)
                                ? "Import cache hit."
                                : "Import cache hit (" + cachedEntry.LoadDetail + ")";
                            // Example: an entry stored as Sidecar is reported as CachedSidecar and
                            // one stored as Ply as CachedPly, which ImportPlyFile uses to decide
                            // LeavesInStoredOrder.
                            loadSource = cachedEntry.LoadSource == SogSidecarStore.SidecarLoadSource.Sidecar
                                ? SogSidecarStore.SidecarLoadSource.CachedSidecar
                                : SogSidecarStore.SidecarLoadSource.CachedPly;
                            SogSidecarStore.RecordLoadTelemetry(
                                loadSource,
                                normalizedPath,
                                sidecarPath,
                                cachedEntry.Splats.Length,
                                loadDetail);

                            // A non-positive stored leaf count falls back to the array length, so
                            // a hit always reports a positive count for a non-empty array.
                            leafCount = cachedEntry.LeafCount > 0 ? cachedEntry.LeafCount : cachedEntry.Splats.Length;
                            shRest = cachedEntry.ShRest;
                            packetRanges = cachedEntry.PacketRanges;
                            sourceIndices = cachedEntry.SourceIndices;
                            return cachedEntry.Splats;
                        }
                    }

                    // Reached for a changed file, an empty entry or a PLY-order entry superseded
                    // by a sidecar; the sidecar load or parse below then writes a new entry under
                    // the same key.
                    ImportCache.Remove(key);
                }
            }

            if (SogSidecarStore.TryLoadUpToDateSidecarSplats(
                normalizedPath,
                sourceUnits,
                targetUnits,
                lastWriteUtc,
                sourceLength,
                out var sidecarSplats,
                out var sidecarLeafCount,
                out var sidecarShRest,
                out var loadedSidecarPath,
                out var loadedSidecarDetail,
                out var sidecarPacketRanges,
                out var sidecarSourceIndices))
            {
                loadSource = SogSidecarStore.SidecarLoadSource.Sidecar;
                sidecarPath = loadedSidecarPath;
                loadDetail = loadedSidecarDetail;

                lock (ImportCacheLock)
                {
                    // The sidecar arrays are cached as loaded, with LeafCount possibly below the
                    // array length, and marked Sidecar so later hits report CachedSidecar.
                    ImportCache[key] = new ImportCacheEntry
                    {
                        LastWriteUtc = lastWriteUtc,
                        SourceLength = sourceLength,
                        Splats = sidecarSplats,
                        ShRest = sidecarShRest,
                        LeafCount = sidecarLeafCount,
                        PacketRanges = sidecarPacketRanges,
                        SourceIndices = sidecarSourceIndices,
                        LoadSource = SogSidecarStore.SidecarLoadSource.Sidecar,
                        SidecarPath = sidecarPath,
                        LoadDetail = loadDetail
                    };
                }

                SogSidecarStore.RecordLoadTelemetry(
                    loadSource,
                    normalizedPath,
                    sidecarPath,
                    sidecarSplats.Length,
                    loadDetail);

                leafCount = sidecarLeafCount;
                shRest = sidecarShRest;
                packetRanges = sidecarPacketRanges;
                sourceIndices = sidecarSourceIndices;
                return sidecarSplats;
            }

            SogSidecarStore.ResolveSidecarPath(normalizedPath, out _);

            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug("Parsing PLY file: " + normalizedPath);

            // Status bar progress: parsing large files can take several seconds on the UI
            // thread, so show progress. Repaints are throttled to whole-percent changes.
            var isCompressed = CompressedPlyParser.IsCompressedPly(normalizedPath);
            bool progressStarted = false;
            try
            {
                StatusBar.ShowProgressMeter(0, 100, "Krill: reading " + Path.GetFileName(normalizedPath), true, true);
                progressStarted = true;
            }
            catch
            {
                // Status bar APIs are best-effort — a host without a status bar should
                // silently no-op rather than propagating the exception.
            }

            int lastReportedPercent = -1;
            // Example: done 1,234 of total 10,000 gives 12; the meter is only repainted when that
            // whole percentage changes, so a steadily advancing parse repaints at most 101 times.
            Action<long, long> progress = (done, total) =>
            {
                // A non-positive total cannot give a percentage and is ignored; meter errors
                // inside the callback are swallowed so they cannot fail the parse.
                if (total <= 0) return;
                int percent = (int)(done * 100L / total);
                if (percent == lastReportedPercent) return;
                lastReportedPercent = percent;
                try { StatusBar.UpdateProgressMeter(percent, true); } catch { }
            };

            SplatDataResult parseResult;
            try
            {
                if (isCompressed)
                {
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug("Detected compressed PLY (SuperSplat splat-transform layout); dispatching to CompressedPlyParser.");
                    parseResult = CompressedPlyParser.ParseFull(normalizedPath, progress);
                }
                else
                {
                    parseResult = PlyParser.ParseFull(normalizedPath, progress);
                }
            }
            finally
            {
                // The meter is hidden even when the parser throws, and only when it was actually
                // shown.
                if (progressStarted)
                {
                    try { StatusBar.HideProgressMeter(); } catch { }
                }
            }

            if (!parseResult.Success)
            {
                // The thrown exception is caught by ImportPlyFile, which logs the message with its
                // inner chain and returns false.
                throw new InvalidOperationException("Error parsing PLY: " + parseResult.ErrorMessage);
            }

            if (parseResult.Splats == null || parseResult.Splats.Length == 0)
            {
                // An empty parse is returned without caching or queueing a sidecar, so every later
                // attempt parses the file again.
                return Array.Empty<SplatData>();
            }

            if (parseResult.ScaleRepair.Repaired)
            {
                // Corrupt per-splat scales were repaired during parsing: log it, record it
                // in the import health counters and announce it to the user.
                var repair = parseResult.ScaleRepair;
                KrillLogger.Info(
                    $"Import repair ({Path.GetFileName(normalizedPath)}): " +
                    Parsing.SplatScaleRepair.Describe(in repair));
                Diagnostics.KrillImportHealth.RecordRepair(normalizedPath, in repair);
                Diagnostics.KrillImportHealth.AnnounceRepair(normalizedPath, in repair);
            }

            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug(
                    $"Transforming coordinate system from 3DGS to Rhino ({sourceUnits} → {targetUnits})...");

            // Convert in place — the parser just allocated this array exclusively for this import.
            var splats = parseResult.Splats;
            // Converts every splat in place from sourceUnits to targetUnits; the Rhino enum is
            // cast through int to the host enum, so the two enums' numeric values must line up.
            SplatCoordinateConversion.ThreeDGSToRhino(splats.AsSpan(), (Krill.Host.KrillUnitSystem)(int)sourceUnits, (Krill.Host.KrillUnitSystem)(int)targetUnits);
            shRest = parseResult.ShRest;
            if (parseResult.ShClampedCoeffCount > 0)
            {
                KrillLogger.Info(
                    $"SH import: {parseResult.ShClampedCoeffCount:N0} f_rest coefficient(s) " +
                    "saturated to the fixed [-4,+4] range.");
            }
            loadSource = SogSidecarStore.SidecarLoadSource.Ply;
            // loadedSidecarDetail is the out value from the failed sidecar attempt above, so a
            // reason it reported is carried into the PLY detail, e.g. "Decoded from PLY source
            // (reason)".
            loadDetail = string.IsNullOrWhiteSpace(loadedSidecarDetail)
                ? ("Decoded from PLY source.")
                : ("Decoded from PLY source (" + loadedSidecarDetail + ")");
            sidecarPath = string.Empty;
            SogSidecarStore.RecordLoadTelemetry(
                loadSource,
                normalizedPath,
                sidecarPath,
                splats.Length,
                loadDetail);

            lock (ImportCacheLock)
            {
                // Cached in PLY order with the whole array as the leaf count; packet ranges and
                // source indices have no meaning for PLY order and stay null.
                ImportCache[key] = new ImportCacheEntry
                {
                    LastWriteUtc = lastWriteUtc,
                    SourceLength = sourceLength,
                    Splats = splats,
                    ShRest = shRest,
                    LeafCount = splats.Length,
                    // No sidecar was ever loaded; PacketRanges has no meaning here.
                    LoadSource = SogSidecarStore.SidecarLoadSource.Ply,
                    SidecarPath = sidecarPath,
                    LoadDetail = loadDetail
                };
            }

            // When no sidecar is up to date a background build is queued from the converted splats
            // and ShRest; RefreshImportCacheAfterBake can later replace this PLY-order entry with
            // the baked order.
            if (SogSidecarStore.TryGetUpToDateSidecarPath(
                normalizedPath,
                sourceUnits,
                targetUnits,
                lastWriteUtc,
                sourceLength,
                out var persistedPath))
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug("SOG sidecar up-to-date (" + Path.GetFileName(persistedPath) + ").");
            }
            else
            {
                SogSidecarStore.QueueBuildIfNeeded(
                    normalizedPath,
                    splats,
                    sourceUnits,
                    targetUnits,
                    lastWriteUtc,
                    shRest);
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug("SOG sidecar build queued (background).");
            }

            leafCount = splats.Length;
            return splats;
        }

        /// <summary>
        /// Serialize a transform matrix to string for UserStringTable storage
        /// Format: "M00,M01,M02,M03,M10,M11,M12,M13,M20,M21,M22,M23,M30,M31,M32,M33"
        /// </summary>
        public static string SerializeTransformForUserString(Transform transform)
        {
            // Writes the sixteen entries row by row with the invariant culture, so the comma
            // separator never clashes with a locale that uses commas as decimal marks.
            var invariant = CultureInfo.InvariantCulture;
            return $"{transform.M00.ToString(invariant)},{transform.M01.ToString(invariant)},{transform.M02.ToString(invariant)},{transform.M03.ToString(invariant)}," +
                   $"{transform.M10.ToString(invariant)},{transform.M11.ToString(invariant)},{transform.M12.ToString(invariant)},{transform.M13.ToString(invariant)}," +
                   $"{transform.M20.ToString(invariant)},{transform.M21.ToString(invariant)},{transform.M22.ToString(invariant)},{transform.M23.ToString(invariant)}," +
                   $"{transform.M30.ToString(invariant)},{transform.M31.ToString(invariant)},{transform.M32.ToString(invariant)},{transform.M33.ToString(invariant)}";
        }

        /// <summary>
        /// Deserialize a transform matrix from UserStringTable storage
        /// </summary>
        internal static Transform DeserializeTransform(string value)
        {
            // Empty input, a count other than sixteen, or any unparsable number gives Identity,
            // e.g. "1,0,0" has three parts and yields Identity rather than an exception.
            if (string.IsNullOrEmpty(value))
                return Transform.Identity;

            try
            {
                var parts = value.Split(',');
                if (parts.Length != 16)
                    return Transform.Identity;

                var invariant = CultureInfo.InvariantCulture;
                return new Transform
                {
                    M00 = double.Parse(parts[0], invariant), M01 = double.Parse(parts[1], invariant), M02 = double.Parse(parts[2], invariant), M03 = double.Parse(parts[3], invariant),
                    M10 = double.Parse(parts[4], invariant), M11 = double.Parse(parts[5], invariant), M12 = double.Parse(parts[6], invariant), M13 = double.Parse(parts[7], invariant),
                    M20 = double.Parse(parts[8], invariant), M21 = double.Parse(parts[9], invariant), M22 = double.Parse(parts[10], invariant), M23 = double.Parse(parts[11], invariant),
                    M30 = double.Parse(parts[12], invariant), M31 = double.Parse(parts[13], invariant), M32 = double.Parse(parts[14], invariant), M33 = double.Parse(parts[15], invariant)
                };
            }
            catch
            {
                return Transform.Identity;
            }
        }

        /// <summary>
        /// Example: with the document at C:\Proj\a.3dm, C:\Proj\scans\x.ply gives "scans\x.ply" and
        /// C:\Data\x.ply gives "..\Data\x.ply"; an unsaved document, a different drive or any
        /// exception gives the absolute path back.
        /// </summary>
        public static string CalculateRelativePath(string absolutePath, RhinoDoc doc)
        {
            if (string.IsNullOrEmpty(absolutePath))
                return absolutePath;

            try
            {
                var docPath = doc.Path;
                if (string.IsNullOrEmpty(docPath))
                {
                    // No document path (unsaved file) - return absolute path
                    return absolutePath;
                }

                var docDir = Path.GetDirectoryName(docPath) ?? "";
                if (string.IsNullOrEmpty(docDir))
                    return absolutePath;

                var absoluteRoot = Path.GetPathRoot(absolutePath) ?? "";
                var docRoot = Path.GetPathRoot(docDir) ?? "";
                // Paths on different roots cannot be expressed relative to each other, so the
                // absolute path is kept.
                if (!string.Equals(absoluteRoot, docRoot, StringComparison.OrdinalIgnoreCase))
                    return absolutePath;

                var absoluteUri = new Uri(absolutePath);
                // The placeholder file name makes MakeRelativeUri treat the document folder as a
                // directory; without it the folder's last segment would be dropped as if it were a
                // file.
                var docUri = new Uri(Path.Combine(docDir, "dummy"));
                var relativeUri = docUri.MakeRelativeUri(absoluteUri);
                // MakeRelativeUri escapes characters such as spaces as %20, so the result is
                // unescaped and its forward slashes turned into the platform separator.
                var relativePath = Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);

                return relativePath;
            }
            catch
            {
                // Fallback to absolute path if calculation fails
                return absolutePath;
            }
        }

        /// <summary>
        /// Calculate relative path from document path (doesn't require document to be open)
        /// </summary>
        public static string CalculateRelativePathFromDocumentPath(string absolutePath, string documentPath)
        {
            // Same calculation as CalculateRelativePath, driven by a document path string instead
            // of an open document; an empty absolute or document path returns the absolute path
            // unchanged.
            if (string.IsNullOrEmpty(absolutePath) || string.IsNullOrEmpty(documentPath))
                return absolutePath;

            try
            {
                var docDir = Path.GetDirectoryName(documentPath) ?? "";
                if (string.IsNullOrEmpty(docDir))
                    return absolutePath;

                var absoluteRoot = Path.GetPathRoot(absolutePath) ?? "";
                var docRoot = Path.GetPathRoot(docDir) ?? "";
                if (!string.Equals(absoluteRoot, docRoot, StringComparison.OrdinalIgnoreCase))
                    return absolutePath;

                // Unlike CalculateRelativePath, the input is first made absolute, so a relative
                // path resolves against the current directory instead of failing in the Uri
                // constructor.
                var absoluteUri = new Uri(Path.GetFullPath(absolutePath));
                var docUri = new Uri(Path.Combine(docDir, "dummy"));
                var relativeUri = docUri.MakeRelativeUri(absoluteUri);
                var relativePath = Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);

                return relativePath;
            }
            catch
            {
                // Fallback to absolute path if calculation fails
                return absolutePath;
            }
        }

        /// <summary>
        /// Public method to register a proxy ID for persistence across document saves
        /// </summary>
        public static void RegisterProxyIdForPersistence(RhinoDoc doc, Guid proxyId)
        {
            // Public entry to the same document-level id list that CreatePointCloudProxy writes
            // to.
            SaveProxyIdToDocument(doc, proxyId);
        }

        /// <summary>
        /// Save proxy ID to document StringTable for persistence across saves
        /// </summary>
        private static void SaveProxyIdToDocument(RhinoDoc doc, Guid proxyId)
        {
            // Keeps a comma-separated list of proxy ids in the document string table under
            // "Krill_ProxyIds"; an Empty id is ignored and any failure is only logged.
            if (proxyId == Guid.Empty)
                return;

            try
            {
                // Get existing proxy IDs from storage
                var existingIds = doc.Strings.GetValue("Krill_ProxyIds");
                var idList = new List<Guid>();

                if (!string.IsNullOrEmpty(existingIds))
                {
                    var ids = existingIds.Split(',');
                    foreach (var idStr in ids)
                    {
                        // Entries that fail to parse are skipped, so they disappear from the
                        // stored value the next time a new id is written.
                        if (Guid.TryParse(idStr.Trim(), out Guid id))
                        {
                            idList.Add(id);
                        }
                    }
                }

                // Add new ID if not already present
                if (!idList.Contains(proxyId))
                {
                    // The list is rewritten only when the id is new, e.g. saving an id already
                    // present leaves the stored string exactly as it was.
                    idList.Add(proxyId);
                    var newValue = string.Join(",", idList.Select(id => id.ToString()));
                    doc.Strings.SetString("Krill_ProxyIds", newValue);
                    
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug($"Saved proxy ID {proxyId} to document (total: {idList.Count} proxies)");
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("Failed to save proxy ID to document: " + ex.Message);
            }
        }
    }
}
