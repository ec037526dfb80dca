/*
 * Keeps a debounced, cached harvest of the visible mesh-like geometry of one Rhino document and
 * queues it onto KrillRelightState.PendingUploads as occluder payloads. Start subscribes to
 * document, layer, block-definition and idle events. Each handler only evicts affected cache
 * entries and calls MarkDirty, and the real work runs in OnIdle once 400 ms pass with no mutation.
 * Harvest walks doc.Objects under one shared triangle budget: it flattens each block definition
 * once into a shared group and caches each loose object's mesh by Id and bounding box.
 * ShipLooseObjects then sends one concatenated payload when its fingerprint changes, and
 * ShipGroups sends group meshes, instance transforms and removals. All state is static and Stop
 * resets it.
 */
namespace Krill.Rendering.Relight
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using App.Mathematics;
    using App.Resources;
    using Krill.Data;
    using Krill.Diagnostics;
    using Rhino;
    using Rhino.DocObjects;
    using Rhino.Geometry;
    using Rhino.Display;
    using Rhino.DocObjects.Tables;

    // Harvests visible Rhino scene meshes as relight occluders (doc events + 400ms idle debounce)
    // and queues them for upload: loose objects as one concatenated payload, block definitions
    // as instanced mesh groups.
    public static class KrillRelightMeshHarvester
    {
        // Triangle extraction is capped per harvest pass; past the cap the harvest stops adding
        // meshes and warns that shadows may be incomplete.
        private const long PayloadBudget = 5000000L;

        /// <summary>
        /// Object kinds harvested as loose geometry and inside block definitions; any other kind is
        /// skipped unless it is a block instance, which is handled before this mask is tested.
        /// </summary>
        private const ObjectType MeshObjectTypes =
            ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD | ObjectType.Brep;

        // Quiet window after the last doc mutation before shipping — live drags fire
        // hundreds of events a second and every pass enumerates the document.
        private const double DebounceMilliseconds = 400.0;

        /// <summary>
        /// Guards Start against double subscription and turns every handler into a no-op after
        /// Stop.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Runtime serial of the document passed to Start; OnIdle harvests only while that document
        /// is the active one.
        /// </summary>
        private static uint s_runtimeSerial;
        /// <summary>
        /// Set by MarkDirty and cleared by OnIdle just before a harvest, so a pass that throws is
        /// not retried until another mutation arrives.
        /// </summary>
        private static bool s_dirty;
        /// <summary>
        /// Stopwatch ticks of the latest MarkDirty; zero, as set by Start, means no mutation yet,
        /// and OnIdle treats that as already quiet.
        /// </summary>
        private static long s_lastMutationTimestamp;
        private static bool s_idleAttached;
        /// <summary>
        /// Fingerprint of the last loose-object payload queued; Stop resets it to zero, and
        /// computed fingerprints are never zero, so the first pass after a restart always ships.
        /// </summary>
        private static int s_lastFingerprint;
        /// <summary>
        /// Bumped whenever a loose object is re-extracted, so a re-extraction that keeps identical
        /// buffer sizes still changes the fingerprint.
        /// </summary>
        private static long s_contentGeneration;

        /// <summary>
        /// Flat triangle mesh: Positions holds x, y, z per vertex and Indices holds three vertex
        /// indices per triangle, local to this mesh. With no vertices the Min/Max fields stay an
        /// inverted box; Bounds is filled only for loose objects and is used for change detection.
        /// </summary>
        private sealed class CachedMesh
        {
            public float[] Positions = Array.Empty<float>();
            public uint[] Indices = Array.Empty<uint>();
            public float MinX = float.MaxValue, MinY = float.MaxValue, MinZ = float.MaxValue;
            public float MaxX = float.MinValue, MaxY = float.MinValue, MaxZ = float.MinValue;
            /// <summary>
            /// Integer division is exact here because MeshAccumulator always appends indices in
            /// whole triples.
            /// </summary>
            public long TriangleCount => this.Indices.Length / 3;
            public BoundingBox Bounds = BoundingBox.Empty;
        }

        // Collects meshes into flat position/index buffers until the triangle budget is spent.
        private sealed class MeshAccumulator
        {
            /// <summary>
            /// Triangles this accumulator may hold; clamped at zero so a negative remainder makes
            /// every AddMesh refuse.
            /// </summary>
            private readonly long budget;
            /// <summary>
            /// Set when a mesh was refused or cut short by the budget; callers OR it into the
            /// pass's truncation flag.
            /// </summary>
            public bool BudgetExceeded;
            private readonly List<float> positions = new List<float>();
            private readonly List<uint> indices = new List<uint>();
            private float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            private float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

            public MeshAccumulator(long budget)
            {
                this.budget = Math.Max(0L, budget);
            }

            public long TriangleCount => this.indices.Count / 3;

            /// <summary>
            /// Appends one mesh, transformed into the caller's space, to the shared buffers.
            /// Returns false for a null or empty mesh and when the budget is already spent;
            /// otherwise it returns true, even if the budget ran out partway through the faces.
            /// </summary>
            public bool AddMesh(Mesh mesh, Transform transform)
            {
                if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                {
                    return false;
                }
                // The budget is checked before any vertex is copied, so a refused mesh leaves the
                // buffers and bounds untouched.
                if (this.TriangleCount >= this.budget)
                {
                    this.BudgetExceeded = true;
                    return false;
                }

                // Vertices from earlier meshes occupy the indices below baseIndex; after a
                // 4-vertex mesh (12 floats), the next mesh's vertex 0 becomes index 4.
                uint baseIndex = (uint)(this.positions.Count / 3);
                // Lets the untransformed case, used for loose objects and top-level definition
                // geometry, skip the per-vertex transform.
                bool identity = transform.Equals(Transform.Identity);
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    Point3d point = mesh.Vertices[i];
                    if (!identity)
                    {
                        point.Transform(transform);
                    }
                    // Narrowed to float for the upload buffers; the bounds are tracked on the
                    // narrowed values, so they match the stored positions exactly.
                    float x = (float)point.X;
                    float y = (float)point.Y;
                    float z = (float)point.Z;
                    this.positions.Add(x);
                    this.positions.Add(y);
                    this.positions.Add(z);
                    if (x < this.minX)
                    {
                        this.minX = x;
                    }
                    if (y < this.minY)
                    {
                        this.minY = y;
                    }
                    if (z < this.minZ)
                    {
                        this.minZ = z;
                    }
                    if (x > this.maxX)
                    {
                        this.maxX = x;
                    }
                    if (y > this.maxY)
                    {
                        this.maxY = y;
                    }
                    if (z > this.maxZ)
                    {
                        this.maxZ = z;
                    }
                }

                // Each triangle adds three indices; a quad A, B, C, D is split along its A–C
                // diagonal into A, B, C and A, C, D.
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    MeshFace face = mesh.Faces[i];
                    this.indices.Add(baseIndex + (uint)face.A);
                    this.indices.Add(baseIndex + (uint)face.B);
                    this.indices.Add(baseIndex + (uint)face.C);
                    if (face.IsQuad)
                    {
                        this.indices.Add(baseIndex + (uint)face.A);
                        this.indices.Add(baseIndex + (uint)face.C);
                        this.indices.Add(baseIndex + (uint)face.D);
                    }
                    // Checked after each face, so a quad can push the count at most one triangle
                    // past the budget. Every vertex of the mesh is kept even when later faces are
                    // dropped.
                    if (this.TriangleCount >= this.budget)
                    {
                        this.BudgetExceeded = true;
                        break;
                    }
                }

                return true;
            }

            /// <summary>
            /// Copies the accumulated lists into a new CachedMesh; Bounds stays BoundingBox.Empty
            /// for the caller to fill.
            /// </summary>
            public CachedMesh Build()
            {
                return new CachedMesh
                {
                    Positions = this.positions.ToArray(),
                    Indices = this.indices.ToArray(),
                    MinX = this.minX,
                    MinY = this.minY,
                    MinZ = this.minZ,
                    MaxX = this.maxX,
                    MaxY = this.maxY,
                    MaxZ = this.maxZ,
                };
            }
        }

        /// <summary>
        /// Loose-object meshes keyed by object Id, already in world coordinates; event handlers
        /// evict entries and Harvest refills them.
        /// </summary>
        private static readonly Dictionary<Guid, CachedMesh> s_objectMeshes = new Dictionary<Guid, CachedMesh>();

        /// <summary>
        /// Only the first call after load or after Stop takes effect; a document passed while
        /// already hooked is ignored.
        /// </summary>
        public static void Start(RhinoDoc doc)
        {
            if (doc == null || s_hooked)
            {
                return;
            }

            s_hooked = true;
            s_runtimeSerial = doc.RuntimeSerialNumber;
            // Marking dirty with a zero timestamp makes the first idle tick harvest at once,
            // without waiting out the debounce.
            s_dirty = true;
            s_lastMutationTimestamp = 0;

            RhinoDoc.AddRhinoObject += OnObjectAddRemove;
            RhinoDoc.DeleteRhinoObject += OnObjectAddRemove;
            RhinoDoc.UndeleteRhinoObject += OnObjectAddRemove;
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.BeforeTransformObjects += OnBeforeTransform;
            RhinoDoc.AfterTransformObjects += OnAfterTransform;
            RhinoDoc.ModifyObjectAttributes += OnModifyAttributes;
            RhinoDoc.LayerTableEvent += OnLayerTableEvent;
            RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;
            RhinoApp.Idle += OnIdle;
            s_idleAttached = true;

            KrillLogger.Info("Relight: Rhino harvester started.");
        }

        /// <summary>
        /// Unsubscribes the same handler set Start attached, then drops every cache, so a later
        /// Start re-extracts and re-ships everything.
        /// </summary>
        public static void Stop()
        {
            if (!s_hooked)
            {
                return;
            }

            s_hooked = false;

            RhinoDoc.AddRhinoObject -= OnObjectAddRemove;
            RhinoDoc.DeleteRhinoObject -= OnObjectAddRemove;
            RhinoDoc.UndeleteRhinoObject -= OnObjectAddRemove;
            RhinoDoc.ReplaceRhinoObject -= OnReplace;
            RhinoDoc.BeforeTransformObjects -= OnBeforeTransform;
            RhinoDoc.AfterTransformObjects -= OnAfterTransform;
            RhinoDoc.ModifyObjectAttributes -= OnModifyAttributes;
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
            RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
            if (s_idleAttached)
            {
                RhinoApp.Idle -= OnIdle;
                s_idleAttached = false;
            }

            // Group IsUploaded flags are discarded with the group cache; no removal payloads are
            // queued here.
            s_objectMeshes.Clear();
            s_groupCache.Clear();
            s_lastFingerprint = 0;
            s_contentGeneration = 0;
            s_dirty = false;

            KrillLogger.Info("Relight: Rhino harvester stopped.");
        }

        /// <summary>
        /// Shared by add, delete and undelete: the object's cached mesh is evicted, so an undeleted
        /// or re-added object is extracted afresh.
        /// </summary>
        private static void OnObjectAddRemove(object sender, RhinoObjectEventArgs e)
        {
            if (!s_hooked)
            {
                return;
            }
            if (e.TheObject is not null)
            {
                s_objectMeshes.Remove(((ModelComponent)e.TheObject).Id);
            }
            MarkDirty();
        }

        /// <summary>
        /// Evicts the cache under both the event's ObjectId and the new object's Id before marking
        /// dirty.
        /// </summary>
        private static void OnReplace(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (!s_hooked)
            {
                return;
            }
            // Snap point cloud swaps are not scene content changes.
            if (SnapPointManager.IsSnapCloudId(e.ObjectId)
                || (e.NewRhinoObject is not null && SnapPointManager.IsSnapCloudId(((ModelComponent)e.NewRhinoObject).Id)))
            {
                return;
            }
            if (e.ObjectId != Guid.Empty)
            {
                s_objectMeshes.Remove(e.ObjectId);
            }
            if (e.NewRhinoObject is not null)
            {
                s_objectMeshes.Remove(((ModelComponent)e.NewRhinoObject).Id);
            }
            MarkDirty();
        }

        /// <summary>
        /// Evicts the moving objects before the transform applies. This also covers a transform
        /// that leaves the bounding box unchanged, which the BoundsMatch test in Harvest alone
        /// would not catch.
        /// </summary>
        private static void OnBeforeTransform(object sender, RhinoTransformObjectsEventArgs e)
        {
            if (!s_hooked)
            {
                return;
            }
            // Any exception while enumerating the objects is swallowed; MarkDirty still runs, and
            // the bounding-box test in Harvest still catches objects whose box moved.
            try
            {
                foreach (RhinoObject objectValue in e.Objects)
                {
                    if (objectValue is not null)
                    {
                        s_objectMeshes.Remove(((ModelComponent)objectValue).Id);
                    }
                }
            }
            catch (Exception)
            {
            }
            MarkDirty();
        }

        /// <summary>
        /// Eviction already happened in OnBeforeTransform; this restarts the debounce window when
        /// the transform ends.
        /// </summary>
        private static void OnAfterTransform(object sender, RhinoAfterTransformObjectsEventArgs e)
        {
            if (!s_hooked)
            {
                return;
            }
            MarkDirty();
        }

        /// <summary>
        /// Attribute changes evict nothing; they only trigger a pass, where the visibility filter
        /// and the fingerprint decide what ships.
        /// </summary>
        private static void OnModifyAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (!s_hooked)
            {
                return;
            }
            MarkDirty();
        }

        /// <summary>
        /// Layer changes can alter which objects pass ObjectVisibility.IsObjectVisible in the next
        /// pass.
        /// </summary>
        private static void OnLayerTableEvent(object sender, LayerTableEventArgs e)
        {
            if (!s_hooked)
            {
                return;
            }
            MarkDirty();
        }

        private static void OnInstanceDefinitionTableEvent(object sender, InstanceDefinitionTableEventArgs e)
        {
            if (!s_hooked)
            {
                return;
            }
            // A block definition changed: every group drops its cached mesh so the next pass
            // re-extracts and ships fresh positions.
            foreach (MeshGroupState entry in s_groupCache.Values)
            {
                entry.Mesh = null;
            }
            MarkDirty();
        }

        /// <summary>
        /// Each call restarts the 400 ms quiet window, so a steady stream of events keeps pushing
        /// the harvest back until it stops.
        /// </summary>
        private static void MarkDirty()
        {
            s_dirty = true;
            s_lastMutationTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Runs on every Rhino idle tick but does work only when dirty, past the debounce, and with
        /// the hooked document active.
        /// </summary>
        private static void OnIdle(object sender, EventArgs e)
        {
            if (!s_hooked || !s_dirty)
            {
                return;
            }
            // Converts ticks to milliseconds: with a 10 MHz frequency, 5,000,000 elapsed ticks
            // give 500 ms, which passes the 400 ms debounce.
            double elapsed = s_lastMutationTimestamp == 0
                ? double.MaxValue
                : (Stopwatch.GetTimestamp() - s_lastMutationTimestamp) * 1000.0 / Stopwatch.Frequency;
            if (elapsed < DebounceMilliseconds)
            {
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // s_dirty stays set here, so the pass runs once the hooked document is active again.
            if (doc == null || doc.RuntimeSerialNumber != s_runtimeSerial)
            {
                return;
            }

            // Cleared before harvesting, so any MarkDirty raised during the pass re-arms the next
            // one instead of being lost.
            s_dirty = false;
            try
            {
                // The harvest queues payloads first, then the proxy manager refreshes, then the
                // views are redrawn.
                Harvest(doc);
                KrillRelightProxyManager.Refresh(doc);
                doc.Views.Redraw();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("Relight: Rhino harvest failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks every document object once, sorting each into a block group or the loose cache,
        /// then ships loose objects and groups, and warns if the triangle cap was hit.
        /// </summary>
        private static void Harvest(RhinoDoc doc)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Running total across loose objects and block groups for this pass; each new
            // accumulator gets only what remains of PayloadBudget.
            long triangles = 0;
            bool truncated = false;
            // Ids of loose objects kept this pass, in document order; that order fixes both the
            // concatenation order and the fingerprint.
            var live = new List<Guid>();
            // Per-group transform lists, shipped after the object loop.
            var groupTransforms = new Dictionary<Guid, List<float>>();
            var seenDefinitions = new HashSet<Guid>();

            foreach (RhinoObject objectValue in doc.Objects)
            {
                if (objectValue == null || IsKrillGenerated(objectValue))
                {
                    continue;
                }

                // Hidden objects are skipped before caching, so hiding an object drops it from the
                // payload and, for blocks, from the seen set.
                if (!ObjectVisibility.IsObjectVisible(doc, objectValue))
                {
                    continue;
                }

                if (objectValue is InstanceObject instance)
                {
                    InstanceDefinition definition = instance.InstanceDefinition;
                    // A null definition and any definition carrying a Krill block type are skipped
                    // entirely.
                    if (definition == null || Krill.Data.KrillUserStringKeys.ReadKrillBlockType(definition) != null)
                    {
                        continue;
                    }
                    // Block instances share one mesh group per definition plus the instance
                    // transform; the group key is the definition Id.
                    Guid key = ((ModelComponent)definition).Id;
                    // Recorded before any geometry test, so a definition that yields no triangles
                    // still keeps its group alive for this pass.
                    seenDefinitions.Add(key);
                    if (!s_groupCache.TryGetValue(key, out MeshGroupState entry))
                    {
                        entry = new MeshGroupState();
                        s_groupCache[key] = entry;
                    }
                    // Mesh is null for a new group or after a definition-table event, so a
                    // definition is flattened at most once until invalidated; later instances only
                    // add a transform.
                    if (entry.Mesh == null)
                    {
                        // With 4,800,000 triangles already counted, this flattening may add at
                        // most about 200,000 more.
                        var accumulator = new MeshAccumulator(PayloadBudget - triangles);
                        var visitedDefinitions = new HashSet<int>();
                        CollectDefinitionGeometry(definition, Transform.Identity, accumulator, visitedDefinitions, 0);
                        truncated |= accumulator.BudgetExceeded;
                        entry.Mesh = accumulator.Build();
                        // Flags the fresh mesh for upload in ShipGroups, which also restarts its
                        // transform hash.
                        entry.IsUploaded = false;
                    }
                    // Counted per instance rather than per definition: ten instances of a
                    // 1,000-triangle block use 10,000 of the budget, though the mesh is stored
                    // once.
                    triangles += entry.Mesh.TriangleCount;
                    if (!groupTransforms.TryGetValue(key, out List<float> floats))
                    {
                        floats = new List<float>(16);
                        groupTransforms[key] = floats;
                    }
                    // Each instance's transform is appended to its definition's list in document
                    // order; ShipGroups hashes and ships the whole list.
                    KrillRelightProxyManager.AppendTransform(floats, instance.InstanceXform);
                    continue;
                }

                if ((objectValue.ObjectType & MeshObjectTypes) == 0)
                {
                    continue;
                }

                // Per-object cache — a static building is extracted once per session;
                // only objects whose bbox changed (and new objects) re-extract this pass.
                Guid guidKey = ((ModelComponent)objectValue).Id;
                live.Add(guidKey);
                // Box of the object's own geometry; null geometry gives BoundingBox.Empty, which
                // is invalid.
                BoundingBox currentBbox = objectValue.Geometry?.GetBoundingBox(false) ?? BoundingBox.Empty;
                // Re-extract when the object is uncached or its box corners moved by 1e-6 or more.
                if (!s_objectMeshes.TryGetValue(guidKey, out CachedMesh cached) || !BoundsMatch(cached.Bounds, currentBbox))
                {
                    var accumulator = new MeshAccumulator(PayloadBudget - triangles);
                    Mesh[] meshes = ShadedMeshes(objectValue);
                    if (meshes != null)
                    {
                        foreach (Mesh meshValue in meshes)
                        {
                            accumulator.AddMesh(meshValue, Transform.Identity);
                        }
                    }
                    truncated |= accumulator.BudgetExceeded;
                    cached = accumulator.Build();
                    // Stores the live box so that later passes can detect movement without
                    // re-meshing.
                    cached.Bounds = currentBbox;
                    s_objectMeshes[guidKey] = cached;
                    s_contentGeneration++;
                }
                // Reused cached meshes still count against this pass's budget, so a later new
                // object may be cut short even when nothing old changed.
                triangles += cached.TriangleCount;
            }

            // Order is prune, loose payload, then groups; only the group step queues removals.
            PruneStaleObjectMeshes(live);
            ShipLooseObjects(doc, live, stopwatch);
            ShipGroups(groupTransforms, seenDefinitions);

            if (truncated)
            {
                string warning = "Relight: Rhino geometry capped at "
                    + PayloadBudget.ToString("N0")
                    + " triangles — shadows may be incomplete.";
                RhinoApp.WriteLine(warning);
                KrillLogger.Warn(StringTable.GetText529() + warning);
            }
        }

        /// <summary>
        /// Two invalid boxes count as equal, so an object without a valid box stays cached until an
        /// event evicts it. A min corner moved by 0.001 fails the 1e-6 tolerance and forces
        /// re-extraction.
        /// </summary>
        private static bool BoundsMatch(BoundingBox a, BoundingBox b)
        {
            if (a.IsValid != b.IsValid)
            {
                return false;
            }
            if (!a.IsValid)
            {
                return true;
            }
            return a.Min.DistanceTo(b.Min) < 1e-6 && a.Max.DistanceTo(b.Max) < 1e-6;
        }

        // Drops cached meshes of objects no longer harvested once the cache outgrows the live set.
        private static void PruneStaleObjectMeshes(List<Guid> live)
        {
            // Pruning is lazy: with 100 live objects, the cache must exceed 264 entries before
            // stale Ids are removed.
            if (s_objectMeshes.Count <= live.Count * 2 + 64)
            {
                return;
            }
            var liveSet = new HashSet<Guid>(live);
            var stale = new List<Guid>();
            foreach (Guid key in s_objectMeshes.Keys)
            {
                if (!liveSet.Contains(key))
                {
                    stale.Add(key);
                }
            }
            foreach (Guid key in stale)
            {
                s_objectMeshes.Remove(key);
            }
        }

        // Concatenates the cached per-object meshes into one occluder payload. Change detection
        // hashes the cached buffer sizes plus the content generation; an unchanged fingerprint
        // skips the upload.
        private static void ShipLooseObjects(RhinoDoc doc, List<Guid> live, Stopwatch stopwatch)
        {
            // Rolling 17/31 hash over the generation, then each live Id and its buffer lengths in
            // live order; int overflow wraps under C#'s default unchecked arithmetic.
            int fingerprint = 17;
            long positionCount = 0;
            long indexCount = 0;
            // Folds the 64-bit generation into 32 bits by XORing its high half into its low half.
            fingerprint = fingerprint * 31 + (int)(s_contentGeneration ^ (s_contentGeneration >> 32));
            foreach (Guid guid in live)
            {
                // Live objects with no cache entry add nothing to the hash or the totals.
                if (s_objectMeshes.TryGetValue(guid, out CachedMesh entry))
                {
                    fingerprint = fingerprint * 31 + guid.GetHashCode();
                    fingerprint = fingerprint * 31 + entry.Positions.Length;
                    fingerprint = fingerprint * 31 + entry.Indices.Length;
                    positionCount += entry.Positions.Length;
                    indexCount += entry.Indices.Length;
                }
            }
            // Zero is the value Stop leaves behind, so a computed zero is mapped to 1 and still
            // differs from it.
            if (fingerprint == 0)
            {
                fingerprint = 1;
            }
            // Because each step multiplies by 31, reordering live objects also changes the
            // fingerprint, even with the same set.
            if (fingerprint == s_lastFingerprint)
            {
                return;
            }
            s_lastFingerprint = fingerprint;

            // Array sizes come from the first loop's totals over all cached live entries.
            var payload = new KrillRelightState.OccluderPayload
            {
                Positions = new float[positionCount],
                Indices = new uint[indexCount],
            };
            long positionsWritten = 0;
            long indicesWritten = 0;
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (Guid guid in live)
            {
                if (!s_objectMeshes.TryGetValue(guid, out CachedMesh entry) || entry.TriangleCount == 0)
                {
                    continue;
                }
                // Each mesh's indices are rebased onto the vertices accumulated so far.
                uint baseIndex = (uint)(positionsWritten / 3);
                Array.Copy(
                    entry.Positions,
                    0,
                    payload.Positions,
                    positionsWritten,
                    entry.Positions.Length);
                for (int j = 0; j < entry.Indices.Length; j++)
                {
                    // If 10 vertices (30 floats) were written before this mesh, its local index 0
                    // becomes 10 and index 3 becomes 13.
                    payload.Indices[indicesWritten + j] = entry.Indices[j] + baseIndex;
                }
                positionsWritten += entry.Positions.Length;
                indicesWritten += entry.Indices.Length;

                minX = Math.Min(minX, entry.MinX);
                maxX = Math.Max(maxX, entry.MaxX);
                minY = Math.Min(minY, entry.MinY);
                maxY = Math.Max(maxY, entry.MaxY);
                minZ = Math.Min(minZ, entry.MinZ);
                maxZ = Math.Max(maxZ, entry.MaxZ);
            }
            // With no triangles written, AabbMin and AabbMax stay unset rather than carrying the
            // inverted sentinel box.
            if (indicesWritten > 0)
            {
                payload.AabbMin = new[] { minX, minY, minZ };
                payload.AabbMax = new[] { maxX, maxY, maxZ };
            }
            // ExtractMs covers the whole pass from the start of Harvest up to this point.
            payload.ExtractMs = stopwatch.Elapsed.TotalMilliseconds;
            // SourceObjects counts every live loose object, including any that produced no
            // triangles.
            payload.SourceObjects = live.Count;
            KrillRelightState.PendingUploads.Enqueue(payload);
        }

        // Uploads each block-definition mesh group once, its instance transforms whenever they
        // change, and removes groups whose definition no longer appears in the scene.
        private static void ShipGroups(Dictionary<Guid, List<float>> groupTransforms, HashSet<Guid> seenDefinitions)
        {
            // Keys are collected first because s_groupCache cannot be modified while its keys are
            // being enumerated.
            List<Guid> removed = null;
            foreach (Guid key in s_groupCache.Keys)
            {
                if (!seenDefinitions.Contains(key))
                {
                    if (removed == null)
                    {
                        removed = new List<Guid>();
                    }
                    removed.Add(key);
                }
            }
            if (removed != null)
            {
                foreach (Guid key in removed)
                {
                    // A geometry-less removal payload is queued only for groups that were marked
                    // uploaded; others are dropped without any message.
                    if (s_groupCache[key].IsUploaded)
                    {
                        KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupPayload
                        {
                            Registry = KrillRelightState.MeshGroupRegistry.RhinoOccluder,
                            GroupKey = key,
                            Label = StringTable.GetText530(),
                        });
                    }
                    s_groupCache.Remove(key);
                }
            }

            foreach (Guid key in seenDefinitions)
            {
                // Harvest builds a mesh for every seen definition, so this skips only groups that
                // are missing or still unbuilt.
                if (!s_groupCache.TryGetValue(key, out MeshGroupState entry) || entry.Mesh == null)
                {
                    continue;
                }
                if (!entry.IsUploaded)
                {
                    // An empty flattened definition is marked uploaded with no payload, and no
                    // transforms are ever shipped for it.
                    if (entry.Mesh.TriangleCount == 0)
                    {
                        entry.IsUploaded = true;
                        entry.TransformsHash = 0;
                        continue;
                    }
                    // The label combines a StringTable prefix with the first eight characters of
                    // the definition Id formatted by a StringTable format string.
                    KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupPayload
                    {
                        Registry = KrillRelightState.MeshGroupRegistry.RhinoOccluder,
                        GroupKey = key,
                        Positions = entry.Mesh.Positions,
                        Indices = entry.Mesh.Indices,
                        LocalAabbMin = new[] { entry.Mesh.MinX, entry.Mesh.MinY, entry.Mesh.MinZ },
                        LocalAabbMax = new[] { entry.Mesh.MaxX, entry.Mesh.MaxY, entry.Mesh.MaxZ },
                        Label = StringTable.GetText531() + key.ToString(StringTable.GetText514()).Substring(0, 8),
                    });
                    entry.IsUploaded = true;
                    // The stored hash restarts at zero for a newly uploaded mesh; the comparison
                    // below runs against that value.
                    entry.TransformsHash = 0;
                }
                if (entry.Mesh.TriangleCount != 0)
                {
                    // Every seen definition got a transform list in the same pass, so the empty
                    // fallback is reached only if that pairing breaks.
                    float[] transforms = groupTransforms.TryGetValue(key, out List<float> floats)
                        ? floats.ToArray()
                        : Array.Empty<float>();
                    int transformsHash = KrillRelightProxyManager.HashFloats(transforms);
                    // Moving, adding or removing any instance changes the hash and re-ships the
                    // full transform array; an unchanged set sends nothing.
                    if (transformsHash != entry.TransformsHash)
                    {
                        entry.TransformsHash = transformsHash;
                        KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupInstancesPayload
                        {
                            Registry = KrillRelightState.MeshGroupRegistry.RhinoOccluder,
                            GroupKey = key,
                            Transforms = transforms,
                        });
                    }
                }
            }
        }

        // ----------------------------- per-definition groups -----------------------------

        /// <summary>
        /// One keyed RhinoOccluder group per block DEFINITION: its flattened mesh ships once;
        /// per-sweep transform payloads place its instances.
        /// </summary>
        private sealed class MeshGroupState
        {
            public CachedMesh Mesh; // null = needs a fresh extraction
            /// <summary>
            /// True once the mesh was queued, or found empty; ShipGroups checks it to decide
            /// whether a removal payload is needed.
            /// </summary>
            public bool IsUploaded;
            /// <summary>
            /// Hash of the last transform array queued for this group.
            /// </summary>
            public int TransformsHash;
        }
        /// <summary>
        /// Keyed by definition Id; an entry lasts until no visible instance of that definition
        /// remains in a pass, or until Stop clears it.
        /// </summary>
        private static readonly Dictionary<Guid, MeshGroupState> s_groupCache = new Dictionary<Guid, MeshGroupState>();

        // Flattens a block definition into one mesh. Nested block references compose their
        // transforms recursively.
        private static bool CollectDefinitionGeometry(InstanceDefinition definition, Transform outer, MeshAccumulator accumulator, HashSet<int> visitedDefinitions, int depth)
        {
            // A definition that contains an instance of itself is refused on its second visit, and
            // a chain deeper than depth 8 is cut off.
            if (depth > 8 || !visitedDefinitions.Add(((ModelComponent)definition).Index))
            {
                return false;
            }

            bool any = false;
            foreach (RhinoObject child in definition.GetObjects())
            {
                // Once the budget is exceeded, the remaining children are skipped without meshing.
                if (child == null || IsKrillGenerated(child) || accumulator.BudgetExceeded)
                {
                    continue;
                }
                if (child is InstanceObject nested)
                {
                    InstanceDefinition nestedDefinition = nested.InstanceDefinition;
                    if (nestedDefinition != null && Krill.Data.KrillUserStringKeys.ReadKrillBlockType(nestedDefinition) == null)
                    {
                        // outer * nested.InstanceXform applies the child placement first and the
                        // parent's after it, so nested geometry lands in the top definition's
                        // space.
                        any |= CollectDefinitionGeometry(nestedDefinition, outer * nested.InstanceXform, accumulator, visitedDefinitions, depth + 1);
                    }
                    continue;
                }
                if ((child.ObjectType & MeshObjectTypes) == 0)
                {
                    continue;
                }
                Mesh[] meshes = ShadedMeshes(child);
                if (meshes == null)
                {
                    continue;
                }
                foreach (Mesh meshValue in meshes)
                {
                    any |= accumulator.AddMesh(meshValue, outer);
                }
            }

            // Popped on exit, so the visited set guards only against cycles, not against repeats.
            visitedDefinitions.Remove(((ModelComponent)definition).Index);
            return any;
        }

        // The object's render meshes; when none are cached yet they are created with the fast
        // render settings. Null = nothing renderable.
        private static Rhino.Geometry.Mesh[] ShadedMeshes(RhinoObject objectValue)
        {
            try
            {
                Mesh[] meshes = objectValue.GetMeshes(MeshType.Render);
                if (meshes != null && meshes.Length > 0)
                {
                    return meshes;
                }
                // A positive return is the number of meshes created; otherwise the object yields
                // nothing renderable, reported as null.
                if (objectValue.CreateMeshes(MeshType.Render,
                    MeshingParameters.FastRenderMesh, false) > 0)
                {
                    return objectValue.GetMeshes(MeshType.Render);
                }
                return null;
            }
            catch (Exception ex)
            {
                // Exceptions from native meshing are logged at info level and treated as nothing
                // renderable, so the rest of the pass continues.
                KrillLogger.Info("[RelightSkip] native extraction threw id=" + ((ModelComponent)objectValue).Id + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// True when any of three user strings, whose keys come from StringTable, is non-empty;
        /// Harvest skips such objects both at top level and inside block definitions.
        /// </summary>
        private static bool IsKrillGenerated(RhinoObject objectValue)
        {
            ObjectAttributes attributes = objectValue.Attributes;
            if (attributes == null)
            {
                return false;
            }
            return !string.IsNullOrEmpty(attributes.GetUserString(StringTable.GetString50()))
                || !string.IsNullOrEmpty(attributes.GetUserString(StringTable.GetText501()))
                || !string.IsNullOrEmpty(attributes.GetUserString(StringTable.GetText533()));
        }
    }
}
