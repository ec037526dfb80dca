/*
 * Turns a Rhino document's block instances into a flat list of submission entries and caches that
 * list. Each top-level instance object, hidden ones included, is walked recursively through its
 * definition's objects, composing transforms and tracking the layer, instance-id and volume-id
 * path it was reached through. A definition whose block type is the leaf IRef type yields one
 * entry per qualifying point-cloud child. The cache stays valid while dirtyCounter matches the
 * counter value saved at the last rebuild; each event handler bumps the counter, and GetOrRebuild
 * rebuilds lazily on the next read. Block types are memoized per definition id across rebuilds and
 * dropped only by definition events, InvalidateAll or Dispose.
 */
using System;
using System.Collections.Generic;
using Krill.Data;
using Krill.Diagnostics;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Rendering
{
    /// <summary>
    /// Snapshot of one leaf IRef's identity, its world transform and the nesting path it was reached through.
    /// Captured during rebuild of the <see cref="SceneGraphCache"/>.
    /// </summary>
    public readonly record struct IRefSubmitEntry(
        Guid LeafIRefId,
        Guid KrillDefId,
        Guid ProxyObjectId,
        Guid SplatId,
        Transform WorldXform,
        IReadOnlyList<int> NestingPathLayerIndices,
        IReadOnlyList<Guid> NestingPathIRefIds,
        IReadOnlyList<Guid> BlockLocalVolumeIds) : IEquatable<IRefSubmitEntry>;

    /// <summary>
    /// Per-document cache of the Rhino scene graph as Krill submission-ready data.
    /// One instance per <see cref="RhinoDoc"/>; exposes handlers for the doc-level events that
    /// can invalidate the cached graph.
    /// </summary>
    public sealed class SceneGraphCache : IDisposable
    {
        /// <summary>
        /// Bounds the recursion in Walk: top-level instances are depth 0, so depths 0 to 63 are
        /// walked and an instance at depth 64 is skipped. This also stops a definition that leads
        /// back to itself from recursing without end.
        /// </summary>
        private const int MaxInstanceNestingDepth = 64;

        private readonly RhinoDoc doc;
        private readonly KrillDefRegistry registry;
        /// <summary>
        /// dirtyCounter only ever increases; builtAt holds its value at the last rebuild, and -1
        /// means not built, because the counter starts at 0.
        /// </summary>
        private long dirtyCounter;
        private long builtAt = -1;
        /// <summary>
        /// Null until the first rebuild and again after InvalidateAll or Dispose. Each rebuild
        /// assigns a new list, so a list returned earlier is not altered by a later rebuild.
        /// </summary>
        private List<IRefSubmitEntry> entries;
        /// <summary>
        /// Not cleared by Rebuild, so a block type read once is reused until a definition event,
        /// InvalidateAll or Dispose drops it.
        /// </summary>
        private readonly Dictionary<Guid, string> blockTypeMemo = new();
        /// <summary>
        /// Refilled on every rebuild; an instance id is added once per path it is reached through,
        /// so a nested, reused instance can appear more than once.
        /// </summary>
        private readonly Dictionary<int, List<Guid>> leafIRefIdsByDefIndex = new();
        /// <summary>
        /// Reset at the start of each rebuild, so the depth warning is logged at most once per
        /// rebuild.
        /// </summary>
        private bool capHitWarnedOnce;

        public SceneGraphCache(RhinoDoc doc, KrillDefRegistry registry)
        {
            this.doc = doc ?? throw new ArgumentNullException(nameof(doc));
            this.registry = registry;
        }

        public RhinoDoc Doc => doc;

        public long DirtyCounter => dirtyCounter;

        public bool IsBuilt => entries != null && builtAt == dirtyCounter;

        /// <summary>
        /// Returns the cached submission entries, rebuilding the cache if dirty.
        /// Returns an empty list if the document is unavailable or has no leaf IRefs.
        /// </summary>
        public IReadOnlyList<IRefSubmitEntry> GetOrRebuild()
        {
            // For example, with the counter at 3 and builtAt at 3 the cached list is returned; one
            // BumpDirty makes the counter 4, and the next call rebuilds.
            if (entries != null && builtAt == dirtyCounter)
                return entries;

            Rebuild();
            return entries;
        }

        /// <summary>
        /// Internal diagnostic access to the index of leaf IRef ids keyed by instance definition index.
        /// </summary>
        internal IReadOnlyDictionary<int, List<Guid>> GetInstanceIdsByDefIndex()
        {
            // Returns the live dictionary, whose contents are replaced by the next rebuild.
            return leafIRefIdsByDefIndex;
        }

        /// <summary>Internal access to the BlockType memo dict.</summary>
        internal IReadOnlyDictionary<Guid, string> BlockTypeMemo => blockTypeMemo;

        /// <summary>
        /// Marks the cache dirty without rebuilding immediately. Next
        /// <see cref="GetOrRebuild"/> call will rebuild.
        /// </summary>
        public void BumpDirty()
        {
            dirtyCounter++;
        }

        /// <summary>
        /// Drops the BlockType memo for the given def so the next status-check re-reads from the live def.
        /// </summary>
        public void InvalidateBlockTypeMemo(Guid defId)
        {
            // Removing an absent id does nothing, but the bump still forces the entries to be
            // rebuilt against the fresh block type.
            blockTypeMemo.Remove(defId);
            BumpDirty();
        }

        public void InvalidateAll()
        {
            // Resets the memo, the leaf index and the entries together; builtAt -1 and null
            // entries make IsBuilt false until a rebuild.
            blockTypeMemo.Clear();
            leafIRefIdsByDefIndex.Clear();
            entries = null;
            builtAt = -1;
            BumpDirty();
        }

        // ───── Doc-event handlers ─────

        public void OnDefAdded(Guid defId)
        {
            // Each per-definition event drops only that definition's memoized block type and marks
            // the cache dirty.
            InvalidateBlockTypeMemo(defId);
        }

        public void OnDefModified(Guid defId)
        {
            InvalidateBlockTypeMemo(defId);
        }

        public void OnDefDeleted(Guid defId)
        {
            InvalidateBlockTypeMemo(defId);
        }

        public void OnDefUndeleted(Guid defId)
        {
            InvalidateBlockTypeMemo(defId);
        }

        public void OnDefSorted()
        {
            // Reordering definitions is handled by a full reset, which also empties the
            // index-keyed leaf map.
            InvalidateAll();
        }

        public void OnAddRhinoObject(Guid objectId)
        {
            // Object, layer and view events only mark the cache dirty; the block type memo is
            // kept.
            BumpDirty();
        }

        public void OnDeleteRhinoObject(Guid objectId)
        {
            BumpDirty();
        }

        public void OnUndeleteRhinoObject(Guid objectId)
        {
            BumpDirty();
        }

        public void OnReplaceRhinoObject(Guid objectId)
        {
            BumpDirty();
        }

        public void OnModifyObjectAttributes(Guid objectId)
        {
            BumpDirty();
        }

        public void OnLayerTableEvent(int layerIndex)
        {
            BumpDirty();
        }

        public void OnViewsChanged()
        {
            BumpDirty();
        }

        private void Rebuild()
        {
            entries = new List<IRefSubmitEntry>();
            leafIRefIdsByDefIndex.Clear();
            capHitWarnedOnce = false;

            if (doc == null)
            {
                builtAt = dirtyCounter;
                return;
            }

            // The three stacks are shared by the whole walk. Walk pushes on entry and pops in its
            // finally block, so they are empty again before each top-level object.
            var layerStackScratch = new List<int>();
            var leafIdStackScratch = new List<Guid>();
            var volumeIdStackScratch = new List<Guid>();

            var settings = new ObjectEnumeratorSettings { HiddenObjects = true };
            foreach (var rhinoObj in doc.Objects.GetObjectList(settings))
            {
                if (rhinoObj is not InstanceObject instObj)
                    continue;
                // Top-level instances start from the identity transform; nested instances are
                // reached only through recursion in Walk.
                Walk(instObj, Transform.Identity, layerStackScratch, leafIdStackScratch, volumeIdStackScratch, depth: 0);
            }

            builtAt = dirtyCounter;
        }

        private void Walk(
            InstanceObject io,
            Transform parentXform,
            List<int> layerStack,
            List<Guid> leafIdStack,
            List<Guid> volumeIdStack,
            int depth)
        {
            if (io == null || io.IsDeleted) return;

            // Logs once per rebuild and skips this instance together with everything below it.
            if (depth >= MaxInstanceNestingDepth)
            {
                WarnCapHitOnce(io);
                return;
            }

            var idef = io.InstanceDefinition;
            if (idef == null) return;

            Transform childXform;
            try
            {
                // The instance transform applies first, then the parent's. For example, a child
                // scale of 2 inside a parent translation of (10,0,0) maps (1,0,0) to (2,0,0) and
                // then to (12,0,0).
                childXform = parentXform * io.InstanceXform;
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"SceneGraphCache: failed to compose xform for InstanceObject {io.Id}: {ex.Message}");
                return;
            }

            // These pushes come before the try, so the finally block pops exactly these entries.
            // volumePushed records the count to truncate back to.
            layerStack.Add(io.Attributes.LayerIndex);
            leafIdStack.Add(io.Id);
            int volumePushed = volumeIdStack.Count;
            try
            {
                string blockType = GetBlockType(idef);

                // Harvest candidate Volumes declared inside this def so IRefs in nested
                // scopes see them as their reachable set.
                var objectsInDef = SafeGetObjects(idef);
                // Returning here still runs the finally block, so the stacks stay balanced.
                if (objectsInDef == null) return;

                foreach (var child in objectsInDef)
                {
                    if (child == null) continue;
                    // Only children with a non-empty MemberOf string count as volumes. Because
                    // they stay on the stack during recursion, entries at deeper levels also list
                    // the volumes of every enclosing definition.
                    if (string.IsNullOrEmpty(child.Attributes.GetUserString(KrillUserStringKeys.MemberOf))) continue;
                    volumeIdStack.Add(child.Id);
                }

                if (string.Equals(blockType, KrillBlockTypes.LeafIRef, StringComparison.OrdinalIgnoreCase))
                {
                    if (!leafIRefIdsByDefIndex.TryGetValue(idef.Index, out var bucket))
                    {
                        bucket = new List<Guid>();
                        leafIRefIdsByDefIndex[idef.Index] = bucket;
                    }
                    // The leaf instance is indexed even when none of its children produces an
                    // entry.
                    bucket.Add(io.Id);

                    // Build a submission entry per proxy or splat PointCloud child inside the leaf.
                    foreach (var child in objectsInDef)
                    {
                        if (child?.Attributes == null) continue;
                        if (child.Geometry is not PointCloud) continue;

                        string proxy = child.Attributes.GetUserString(KrillUserStringKeys.Proxy);
                        string role = child.Attributes.GetUserString(KrillUserStringKeys.Role);
                        string splatId = child.Attributes.GetUserString(KrillUserStringKeys.SplatId);

                        bool isProxy = string.Equals(proxy, KrillUserStringValues.True, StringComparison.OrdinalIgnoreCase);
                        // A point cloud qualifies as a proxy when its Proxy string equals the True
                        // value, ignoring case, or as a splat when both Role and SplatId are
                        // non-empty.
                        bool isSplat = !string.IsNullOrEmpty(role) && !string.IsNullOrEmpty(splatId);

                        if (!isProxy && !isSplat)
                            continue;

                        Guid parsedSplatId = Guid.Empty;
                        // A missing or unparsable SplatId leaves SplatId as Guid.Empty.
                        if (!string.IsNullOrEmpty(splatId))
                            Guid.TryParse(splatId, out parsedSplatId);

                        var entry = new IRefSubmitEntry(
                            LeafIRefId: io.Id,
                            KrillDefId: idef.Id,
                            ProxyObjectId: child.Id,
                            SplatId: parsedSplatId,
                            WorldXform: childXform,
                            NestingPathLayerIndices: layerStack.ToArray(),
                            NestingPathIRefIds: leafIdStack.ToArray(),
                            BlockLocalVolumeIds: volumeIdStack.ToArray());

                        entries.Add(entry);
                    }
                }

                // Recurse into child InstanceObjects.
                foreach (var child in objectsInDef)
                {
                    if (child is InstanceObject nestedInst)
                        Walk(nestedInst, childXform, layerStack, leafIdStack, volumeIdStack, depth + 1);
                }
            }
            finally
            {
                layerStack.RemoveAt(layerStack.Count - 1);
                leafIdStack.RemoveAt(leafIdStack.Count - 1);
                // Truncating to the saved count removes only the volumes this level pushed; deeper
                // levels have already removed their own.
                if (volumeIdStack.Count > volumePushed)
                    volumeIdStack.RemoveRange(volumePushed, volumeIdStack.Count - volumePushed);
            }
        }

        private string GetBlockType(InstanceDefinition idef)
        {
            // Any result read once, null included, is returned from the memo until invalidated.
            if (blockTypeMemo.TryGetValue(idef.Id, out var memo))
                return memo;

            string bt = KrillUserStringKeys.ReadKrillBlockType(idef);
            blockTypeMemo[idef.Id] = bt;
            return bt;
        }

        private static RhinoObject[] SafeGetObjects(InstanceDefinition idef)
        {
            try
            {
                // A failure here is logged and turned into null, which Walk treats as a definition
                // with nothing to walk.
                return idef.GetObjects();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"SceneGraphCache: GetObjects failed for def '{idef.Name}' (id={idef.Id}): {ex.Message}");
                return null;
            }
        }

        private void WarnCapHitOnce(InstanceObject io)
        {
            // capHitWarnedOnce is reset only by Rebuild.
            if (capHitWarnedOnce)
                return;
            capHitWarnedOnce = true;
            KrillLogger.Warn($"SceneGraphCache: MaxInstanceNestingDepth = {MaxInstanceNestingDepth} reached at InstanceObject {io.Id} (def '{io.InstanceDefinition?.Name}'); deeper IRefs through this scope will not render. The InstanceObject cycle-detection is suspected; this is E1's Step C cap-warning scaffolding.");
        }

        public void Dispose()
        {
            // With entries null, a later GetOrRebuild rebuilds rather than returning the old list.
            entries = null;
            blockTypeMemo.Clear();
            leafIRefIdsByDefIndex.Clear();
        }
    }
}
