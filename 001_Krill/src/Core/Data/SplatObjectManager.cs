using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Rhino.DocObjects;
using Krill.Conduits;
using Krill.Diagnostics;
using App.Mathematics;
using Rhino;

namespace Krill.Data
{
    /// <summary>
    /// Per-Rhino-document manager that owns one <see cref="SplatObject"/> per
    /// krill_block IRef in that document, and the reference-counted registry of
    /// runtime buffers shared by IRef instances that point at the same file.
    ///
    /// Each open Rhino document gets its own SplatObjectManager fetched via
    /// <see cref="ForDoc"/>.
    ///
    /// Threading: internal operations are NOT thread-safe. Callers are expected
    /// to use the manager from the UI thread.
    /// </summary>
    public sealed class SplatObjectManager : IDisposable
    {
        // ------------------------------------------------------------------
        // Per-doc factory / registry.
        // ------------------------------------------------------------------

        private static readonly Dictionary<uint, SplatObjectManager> s_byDocId =
            new Dictionary<uint, SplatObjectManager>();
        private static readonly object s_factoryLock = new object();

        /// <summary>
        /// Fetch or create the SplatObjectManager for a Rhino document.
        /// When <paramref name="doc"/> is null a detached, unregistered manager
        /// without a document is returned.
        /// </summary>
        public static SplatObjectManager ForDoc(RhinoDoc doc)
        {
            if(doc == null)
            {
                return new SplatObjectManager(null);
            }
            uint docId = doc.RuntimeSerialNumber;
            lock(s_factoryLock)
            {
                if(s_byDocId.TryGetValue(docId, out var existing))
                {
                    return existing;
                }
                var fresh = new SplatObjectManager(doc);
                s_byDocId[docId] = fresh;
                return fresh;
            }
        }

        /// <summary>
        /// Release the manager for a Rhino document and dispose it.
        /// </summary>
        public static void ReleaseForDoc(RhinoDoc doc)
        {
            if(doc == null)
            {
                return;
            }
            uint docId = doc.RuntimeSerialNumber;
            SplatObjectManager existing;
            lock(s_factoryLock)
            {
                if(!s_byDocId.TryGetValue(docId, out existing))
                {
                    return;
                }
                s_byDocId.Remove(docId);
            }
            existing.Dispose();
        }

        /// <summary>Owning document. Null for detached managers.</summary>
        public RhinoDoc Doc => _doc;
        private readonly RhinoDoc _doc;

        private SplatObjectManager(RhinoDoc doc)
        {
            _doc = doc;
        }

        // ------------------------------------------------------------------

        private readonly Dictionary<Guid, SplatObject> _splatObjects = new Dictionary<Guid, SplatObject>();

        private readonly Dictionary<Guid, Guid> _proxyToSplatIndex = new Dictionary<Guid, Guid>();

        private readonly Dictionary<string, SogRuntimeEntry> _fileRuntimeBuffers =
            new Dictionary<string, SogRuntimeEntry>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<Guid, List<(Guid iRefId, string filePath)>> _definitionToIRefs =
            new Dictionary<Guid, List<(Guid, string)>>();

        // Pending tombstone scheduling. Defer the "0 references" verdict to
        // Idle so Rhino's undo/redo event ordering has a chance to complete
        // before we decide the def is genuinely gone. Keyed by InstanceDef Id.
        private readonly Dictionary<Guid, long> _pendingTombstoneChecks = new Dictionary<Guid, long>();
        private bool _pendingTombstoneIdleSubscribed;

        /// <summary>
        /// Fires when a Splat object is added.
        /// </summary>
        public event EventHandler<SplatObjectEventArgs> ObjectAdded;

        /// <summary>
        /// Fires when a Splat object is removed.
        /// </summary>
        public event EventHandler<SplatObjectEventArgs> ObjectRemoved;

        /// <summary>
        /// Fires when a Splat object is updated.
        /// </summary>
        public event EventHandler<SplatObjectEventArgs> ObjectUpdated;

        /// <summary>
        /// Returns all Splat objects.
        /// </summary>
        public IEnumerable<SplatObject> GetAllObjects()
        {
            return _splatObjects.Values.ToList();
        }

        /// <summary>
        /// Gets only enabled Splat objects.
        /// </summary>
        public IEnumerable<SplatObject> GetEnabledObjects()
        {
            return _splatObjects.Values.Where(s => s.IsEnabled);
        }

        /// <summary>
        /// Gets a Splat object by its ID.
        /// </summary>
        public SplatObject GetObject(Guid id)
        {
            _splatObjects.TryGetValue(id, out var obj);
            return obj;
        }

        /// <summary>
        /// Gets a Splat object by its CustomSplatProxy object ID.
        /// </summary>
        public SplatObject GetObjectByProxyId(Guid proxyObjectId)
        {
            if(proxyObjectId == Guid.Empty)
                return null;

            if(_proxyToSplatIndex.TryGetValue(proxyObjectId, out Guid splatId))
            {
                if(_splatObjects.TryGetValue(splatId, out SplatObject obj))
                    return obj;
            }
            var result = _splatObjects.Values.FirstOrDefault(s => s.ProxyObjectId == proxyObjectId);
            if(result != null)
            {
                _proxyToSplatIndex[proxyObjectId] = result.Id;
            }
            return result;
        }

        /// <summary>
        /// Gets a Splat object by its IRef document-object Id.
        /// </summary>
        public SplatObject GetObjectByIRefId(Guid irefObjectId)
        {
            if(irefObjectId == Guid.Empty)
                return null;

            return _splatObjects.Values.FirstOrDefault(s => s.IRefObjectId == irefObjectId);
        }

        /// <summary>
        /// Adds a Splat object.
        /// </summary>
        public bool AddObject(SplatObject splatObject)
        {
            if(splatObject == null)
                throw new ArgumentNullException(nameof(splatObject));

            if(_splatObjects.ContainsKey(splatObject.Id))
            {
                KrillLogger.Warn($"Splat object with ID {splatObject.Id} already exists");
                return false;
            }

            _splatObjects[splatObject.Id] = splatObject;

            if(splatObject.ProxyObjectId != Guid.Empty)
            {
                _proxyToSplatIndex[splatObject.ProxyObjectId] = splatObject.Id;
            }

            ObjectAdded?.Invoke(this, new SplatObjectEventArgs(splatObject));

            KrillLogger.Info($"Splat object added: {splatObject.DisplayName} (ID: {splatObject.Id})");
            return true;
        }

        /// <summary>
        /// Removes a Splat object.
        /// </summary>
        public bool RemoveObject(Guid id)
        {
            if(!_splatObjects.TryGetValue(id, out var splatObject))
            {
                return false;
            }

            _splatObjects.Remove(id);

            if(splatObject.ProxyObjectId != Guid.Empty &&
                _proxyToSplatIndex.TryGetValue(splatObject.ProxyObjectId, out var mapped) &&
                mapped == id)
            {
                _proxyToSplatIndex.Remove(splatObject.ProxyObjectId);
            }

            ObjectRemoved?.Invoke(this, new SplatObjectEventArgs(splatObject));

            KrillLogger.Info($"Splat object removed: {splatObject.DisplayName} (ID: {id})");
            return true;
        }

        /// <summary>
        /// Removes a Splat object by its CustomSplatProxy object ID.
        /// </summary>
        public bool RemoveObjectByProxyId(Guid proxyObjectId)
        {
            var splatObject = GetObjectByProxyId(proxyObjectId);
            return splatObject != null && RemoveObject(splatObject.Id);
        }

        /// <summary>
        /// Updates a Splat object.
        /// </summary>
        public bool UpdateObject(SplatObject splatObject)
        {
            if(splatObject == null)
                throw new ArgumentNullException(nameof(splatObject));

            if(!_splatObjects.ContainsKey(splatObject.Id))
            {
                return false;
            }

            var existing = _splatObjects[splatObject.Id];
            if(existing.ProxyObjectId != Guid.Empty &&
                _proxyToSplatIndex.TryGetValue(existing.ProxyObjectId, out var mapped) &&
                mapped == splatObject.Id)
            {
                _proxyToSplatIndex.Remove(existing.ProxyObjectId);
            }

            _splatObjects[splatObject.Id] = splatObject;
            if(splatObject.ProxyObjectId != Guid.Empty)
            {
                _proxyToSplatIndex[splatObject.ProxyObjectId] = splatObject.Id;
            }

            ObjectUpdated?.Invoke(this, new SplatObjectEventArgs(splatObject));
            return true;
        }

        /// <summary>
        /// Removes all Splat objects.
        /// </summary>
        public void Clear()
        {
            var removed = _splatObjects.Values.ToList();
            _splatObjects.Clear();
            _proxyToSplatIndex.Clear();

            foreach(var filePath in _fileRuntimeBuffers.Keys.ToList())
            {
                MarkSogRuntimeMissing(filePath, "Cleared");
            }

            _fileRuntimeBuffers.Clear();
            _definitionToIRefs.Clear();

            foreach(var splat in removed)
            {
                ObjectRemoved?.Invoke(this, new SplatObjectEventArgs(splat));
            }

            KrillLogger.Info("Cleared all Splat objects");
        }

        /// <summary>
        /// Gets the count of Splat objects.
        /// </summary>
        public int Count => _splatObjects.Count;

        /// <summary>
        /// Gets the count of enabled Splat objects.
        /// </summary>
        public int EnabledCount => _splatObjects.Values.Count(s => s.IsEnabled);

        /// <summary>
        /// Handle IRef added event.
        /// Only registers IRefs with krill_block tag.
        /// </summary>
        public void OnIRefAdded(InstanceObject iref)
        {
            if(iref == null)
                return;

            var def = iref.InstanceDefinition;
            if(def == null)
                return;

            if(KrillUserStringKeys.ReadKrillBlockType(def) == null)
            {
                // Not a krill block — skip per-def tracking.
                return;
            }

            var pairs = ExtractAndRefFileBuffers(def);
            foreach((Guid rhinoObjectId, string absolutePath) in pairs)
            {
                IncrementBlockRef(absolutePath);

                if(!_definitionToIRefs.TryGetValue(def.Id, out var list))
                {
                    list = new List<(Guid, string)>();
                    _definitionToIRefs[def.Id] = list;
                }
                if(!list.Contains((rhinoObjectId, absolutePath)))
                {
                    list.Add((rhinoObjectId, absolutePath));
                }
            }

            MarkSogRuntimeReadyByDefinition(def.Id);
        }

        /// <summary>
        /// Handle IRef removed event. When no IRef references the definition
        /// any more, tombstone its splat objects so the conduit stops drawing
        /// the block. The file buffer is released when the ref count drops to zero.
        /// </summary>
        public void OnIRefRemoved(InstanceObject iref)
        {
            if(iref == null)
                return;

            var def = iref.InstanceDefinition;
            if(def == null)
                return;

            if(KrillUserStringKeys.ReadKrillBlockType(def) == null)
                return;

            // Decrement refcounts for this definition's file pair(s) so buffers are
            // eventually released when no IRefs reference the file.
            if(_definitionToIRefs.TryGetValue(def.Id, out var list))
            {
                foreach((Guid _, string path) in list)
                {
                    DecrementBlockRef(path);
                }
            }

            // During a transform or undo/redo the "0 remaining refs" state may be
            // transient, so defer the tombstone decision to Idle.
            bool ops = TransformEventHandler.IsTransformInProgress ||
                       (_doc != null && (_doc.UndoActive || _doc.RedoActive));

            if(ops)
            {
                ScheduleTombstoneCheck(def.Id);
                return;
            }

            try
            {
                var refs = def.GetReferences(0);
                int remaining = refs?.Length ?? 0;
                if(remaining == 0)
                {
                    MarkSogRuntimeMissingByDefinition(def.Id, "User deleted");
                }
            }
            catch(Exception ex)
            {
                KrillLogger.Warn("Failed to enumerate remaining refs: " + ex.Message);
            }
        }

        /// <summary>
        /// Register an InstanceDefinition as pending-tombstone-check so the Idle
        /// handler re-verifies ref state after Rhino finishes its undo/redo
        /// event chain.
        /// </summary>
        private void ScheduleTombstoneCheck(Guid defId)
        {
            if(defId == Guid.Empty)
                return;

            if(!_pendingTombstoneChecks.ContainsKey(defId))
                _pendingTombstoneChecks[defId] = Interlocked.Read(ref SplatSceneCache.BuildCount);

            if(!_pendingTombstoneIdleSubscribed)
            {
                _pendingTombstoneIdleSubscribed = true;
                Rhino.RhinoApp.Idle += OnTombstoneIdle;
            }

            if(KrillLogger.IsDebugEnabled)
                KrillLogger.Debug($"ScheduleTombstoneCheck: queued def {defId:D}");
        }

        private void OnTombstoneIdle(object sender, EventArgs e)
        {
            Rhino.RhinoApp.Idle -= OnTombstoneIdle;
            _pendingTombstoneIdleSubscribed = false;

            if(_pendingTombstoneChecks.Count == 0)
                return;

            var batch = _pendingTombstoneChecks.ToArray();
            _pendingTombstoneChecks.Clear();

            var doc = _doc ?? RhinoDoc.ActiveDoc;
            if(doc == null)
                return;

            bool anyChanged = false;

            foreach(var kvp in batch)
            {
                Guid defId = kvp.Key;

                try
                {
                    var def = doc.InstanceDefinitions.FindId(defId);

                    // Def really gone? Trigger the same path used sync in OnIRefRemoved.
                    if(def == null || def.IsDeleted)
                    {
                        KrillLogger.Info("Idle tombstone verify — def gone → marking missing defId=" + defId.ToString("D"));
                        MarkSogRuntimeMissingByDefinition(defId, "Idle: def not found");
                        continue;
                    }

                    int remaining = def.GetReferences(0)?.Length ?? 0;
                    if(remaining == 0)
                    {
                        KrillLogger.Info("Idle tombstone verify — still 0 refs → marking missing defId=" + defId.ToString("D"));
                        MarkSogRuntimeMissingByDefinition(defId, "Idle: 0 remaining refs");
                    }
                    else
                    {
                        KrillLogger.Info($"Idle tombstone verify — defId={defId.ToString("D")} still has {remaining} ref(s)");
                        long nowStamp = Interlocked.Read(ref SplatSceneCache.BuildCount);
                        if(nowStamp != kvp.Value)
                        {
                            KrillLogger.Info(
                                $"Idle tombstone verify — mutation occurred (stamp delta={nowStamp - kvp.Value}). " +
                                $"Bypassing debounce for defId={defId.ToString("D")}.");
                            Clipping.IdleDispatcher.Invalidate("Tombstone Verify");
                            anyChanged = true;
                        }
                    }
                }
                catch(Exception ex)
                {
                    KrillLogger.Warn("Idle tombstone verify failed: " + ex.Message);
                }
            }

            if(anyChanged)
            {
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Definition added hook. Reads the block type tag of the definition.
        /// </summary>
        public void OnDefAdded(InstanceDefinition def)
        {
            if(def == null)
                return;

            KrillUserStringKeys.ReadKrillBlockType(def);
        }

        /// <summary>
        /// Definition deleted hook. Drops the file refs tracked for the
        /// definition, which its instances released as they were removed (or
        /// releases the hinted file when nothing is tracked), and tombstones
        /// its splat objects.
        /// </summary>
        public void OnDefDeleted(Guid defId, string fileHint)
        {
            if(_definitionToIRefs.ContainsKey(defId))
            {
                _definitionToIRefs.Remove(defId);
            }
            else if(!string.IsNullOrEmpty(fileHint))
            {
                var key = NormalizeFilePath(fileHint);
                if(_fileRuntimeBuffers.ContainsKey(key))
                {
                    DecrementBlockRef(key);
                }
            }

            MarkSogRuntimeMissingByDefinition(defId, "Definition deleted");
        }

        /// <summary>
        /// Tombstone every SplatObject referencing a specific definition.
        /// </summary>
        private void MarkSogRuntimeMissingByDefinition(Guid defId, string reason)
        {
            if(defId == Guid.Empty)
                return;

            bool anyChanged = false;
            foreach(var splat in _splatObjects.Values)
            {
                if(splat == null || splat.IsDeleted || splat.DefId != defId)
                    continue;

                splat.IsDeleted = true;
                anyChanged = true;
                ObjectUpdated?.Invoke(this, new SplatObjectEventArgs(splat));

                if(KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"Splat object '{splat.DisplayName}' tombstoned ({reason}, defId={defId.ToString("D")})");
            }
            if(anyChanged)
                SplatConduit.Instance?.MarkMergedDataDirty();
        }

        /// <summary>
        /// Inverse of <see cref="MarkSogRuntimeMissingByDefinition"/> — rehydrate
        /// every tombstoned SplatObject that references the given definition.
        /// Called when an IRef of the definition is added.
        /// </summary>
        private void MarkSogRuntimeReadyByDefinition(Guid defId)
        {
            if(defId == Guid.Empty)
                return;

            bool anyChanged = false;
            foreach(var splat in _splatObjects.Values)
            {
                if(splat == null || !splat.IsDeleted || splat.DefId != defId)
                    continue;

                splat.IsDeleted = false;
                anyChanged = true;
                ObjectUpdated?.Invoke(this, new SplatObjectEventArgs(splat));

                if(KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"Splat object '{splat.DisplayName}' rehydrated (defId={defId.ToString("D")})");
            }
            if(anyChanged)
                SplatConduit.Instance?.MarkMergedDataDirty();
        }

        /// <summary>
        /// OnDefModified hook — intentionally a no-op.
        /// </summary>
        public void OnDefModified(InstanceDefinition def)
        {
        }

        /// <summary>
        /// Undelete hook — intentionally a no-op.
        /// </summary>
        public void OnUndelete(InstanceDefinition def)
        {
        }

        /// <summary>
        /// Gets the current runtime buffer for a file key, if any.
        /// </summary>
        public SogRuntimeEntry TryGetBuffer(string filePath)
        {
            if(string.IsNullOrEmpty(filePath))
                return null;

            var key = NormalizeFilePath(filePath);
            return _fileRuntimeBuffers.TryGetValue(key, out var entry) ? entry : null;
        }

        internal IReadOnlyDictionary<string, SogRuntimeEntry> RuntimeEntriesView() => _fileRuntimeBuffers;

        // Precondition: path is already canonical (produced by NormalizeFilePath).
        private void IncrementBlockRef(string path)
        {
            if(!_fileRuntimeBuffers.TryGetValue(path, out var entry))
            {
                entry = new SogRuntimeEntry
                {
                    FilePath = path,
                    RefCount = 0,
                    RuntimeBuffer = null,
                    IsMissing = !System.IO.File.Exists(path)
                };
                _fileRuntimeBuffers[path] = entry;
            }

            entry.RefCount++;
        }

        // Precondition: path is already canonical (produced by NormalizeFilePath).
        private void DecrementBlockRef(string path)
        {
            if(!_fileRuntimeBuffers.TryGetValue(path, out var entry))
                return;

            entry.RefCount--;
            if(entry.RefCount <= 0)
            {
                MarkSogRuntimeMissing(path, "Last IRef removed");
                _fileRuntimeBuffers.Remove(path);
            }
        }

        private static void MarkSogRuntimeMissing(string filePath, string reason)
        {
            if(KrillLogger.IsDebugEnabled)
                KrillLogger.Debug($"SogRuntime tombstoned (key: {filePath}), reason: {reason}");
        }

        private static List<(Guid rhinoObjectId, string absolutePath)> ExtractAndRefFileBuffers(InstanceDefinition def)
        {
            var pairs = new List<(Guid, string)>();

            try
            {
                var objects = def.GetObjects();
                if(objects == null)
                    return pairs;

                foreach(var rhinoObj in objects)
                {
                    if(rhinoObj == null)
                        continue;

                    var originPath = rhinoObj.Attributes.GetUserString(KrillUserStringKeys.KRILL_ORIGIN_PATH_KEY);
                    if(string.IsNullOrEmpty(originPath))
                        continue;

                    var absolutePath = NormalizeFilePath(originPath);
                    pairs.Add((rhinoObj.Id, absolutePath));
                }
            }
            catch(Exception ex)
            {
                KrillLogger.Warn($"Failed to enumerate def {def.Name} origins: {ex.Message}");
            }

            return pairs;
        }

        // Canonicalizes a path so two different strings that refer to the same
        // file — different slash direction, case, or a redundant relative
        // segment — collapse to the same refcount key. Without this a user who
        // typed C:/foo.sog for two IRefs and C:\foo.sog for a third would get
        // three separate refcount entries and the runtime buffer wouldn't
        // release on removal.
        private static string NormalizeFilePath(string path)
        {
            if(string.IsNullOrEmpty(path))
                return string.Empty;
            try
            {
                return System.IO.Path.GetFullPath(path).ToLowerInvariant();
            }
            catch
            {
                return path.ToLowerInvariant();
            }
        }

        public void Dispose()
        {
            if(_pendingTombstoneIdleSubscribed)
            {
                Rhino.RhinoApp.Idle -= OnTombstoneIdle;
                _pendingTombstoneIdleSubscribed = false;
            }
            _pendingTombstoneChecks.Clear();
            Clear();
        }
    }

    /// <summary>
    /// Registry entry for one on-disk block asset (SPZ, SOG, or SOG_FOLDER).
    /// Tracks the per-absolute-path reference count across every IRef instance
    /// pointing at that file, plus the decoded runtime buffer.
    /// </summary>
    public sealed class SogRuntimeEntry
    {
        public string FilePath { get; init; } = string.Empty;

        public int RefCount { get; set; }

        public object RuntimeBuffer { get; set; }

        public bool IsMissing { get; set; }
    }

    /// <summary>
    /// Event arguments for Splat object events.
    /// </summary>
    public class SplatObjectEventArgs : EventArgs
    {
        public SplatObject SplatObject { get; }

        public SplatObjectEventArgs(SplatObject splatObject)
        {
            SplatObject = splatObject;
        }
    }
}
