/*
 * Keeps an in-memory index of the document's block definitions that carry a Krill block type,
 * keyed by definition id, with a reverse map from definition index to id. The constructor fills
 * both maps through RebuildAll. After that, Refresh, RefreshFromEvent and the OnDef handlers
 * update one entry at a time, and EvictByDefId removes one. Each change raises Changed with a
 * scope, and a single-entry change also carries the id and the before and after identities.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;
using Krill.Diagnostics;

namespace Krill.Data
{
    // Document-scoped def registry.
    public sealed class KrillDefRegistry
    {
        private readonly RhinoDoc _doc;
        /// <summary>
        /// Set by WarnOverflowOnce so the warning is logged at most once; RebuildAll and
        /// ResetOverflowWarning clear it.
        /// </summary>
        private bool _duplicateWarningEmitted;
        public RhinoDoc Doc => _doc;
        public event EventHandler<KrillDefRegistryChangedArgs> Changed;

        private readonly Dictionary<Guid, KrillDefIdentity> _byDefId
            = new Dictionary<Guid, KrillDefIdentity>();
        /// <summary>
        /// Reverse map from definition index to id, read by TryGetByIndex and updated by the
        /// refresh and evict paths.
        /// </summary>
        private readonly Dictionary<int, Guid> _byIndex
            = new Dictionary<int, Guid>();

        public KrillDefRegistry(RhinoDoc doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            // Runs before any handler can attach to Changed, so the initial Full event reaches no
            // listener.
            RebuildAll();
        }

        public KrillDefIdentity? TryGet(Guid defId)
        {
            return _byDefId.TryGetValue(defId, out var v) ? v : (KrillDefIdentity?)null;
        }

        public KrillDefIdentity? TryGetByIndex(int defIndex)
        {
            // An index with no entry, or one whose id has left the primary map, gives null.
            if (!_byIndex.TryGetValue(defIndex, out var id)) return null;
            return TryGet(id);
        }

        /// <summary>
        /// Returns the live value collection, so enumerating it while the registry changes throws.
        /// </summary>
        public IEnumerable<KrillDefIdentity> EnumerateAll() => _byDefId.Values;
        public int Count => _byDefId.Count;

        public void RebuildAll()
        {
            // Starts from empty maps, so definitions removed since the last build disappear
            // without individual Deleted events.
            _byDefId.Clear();
            _byIndex.Clear();
            _duplicateWarningEmitted = false;

            var defs = _doc.InstanceDefinitions;
            for (int i = 0; i < defs.Count; i++)
            {
                var def = defs[i];
                // Skips null, deleted and untagged definitions.
                if (def == null || def.IsDeleted) continue;
                string blockType = KrillUserStringKeys.ReadKrillBlockType(def);
                if (blockType == null) continue;

                var identity = ComposeIdentity(def, blockType);
                _byDefId[def.Id] = identity;
                _byIndex[def.Index] = def.Id;
            }
            Changed?.Invoke(this, new KrillDefRegistryChangedArgs
            {
                ChangeScope = KrillDefRegistryChangedArgs.Scope.Full,
                DefId = null, Before = null, After = null
            });
        }

        public void Refresh(Guid defId)
        {
            // Looks the definition up in the table, unlike RefreshFromEvent, which uses the object
            // it is handed.
            var def = _doc.InstanceDefinitions.FindId(defId);
            if (def == null || def.IsDeleted)
            {
                // When the id was never registered, EvictByDefId returns without raising Changed.
                EvictByDefId(defId, KrillDefRegistryChangedArgs.Scope.Deleted);
                return;
            }

            string blockType = KrillUserStringKeys.ReadKrillBlockType(def);
            var hadBefore = _byDefId.TryGetValue(defId, out var before);
            if (blockType == null)
            {
                // Def exists but lost the Krill tag → behaves like a remove
                if (hadBefore)
                    EvictByDefId(defId, KrillDefRegistryChangedArgs.Scope.Modified, before);
                return;
            }

            // The scope is Added the first time an id is seen and Modified after that; Before
            // carries the prior identity only for Modified.
            var identity = ComposeIdentity(def, blockType);
            _byDefId[defId] = identity;
            // Index may have shifted if other defs were deleted around it; rebuild
            // this one's reverse-index entry to match the current slot.
            _byIndex[def.Index] = defId;
            Changed?.Invoke(this, new KrillDefRegistryChangedArgs
            {
                ChangeScope = hadBefore
                    ? KrillDefRegistryChangedArgs.Scope.Modified
                    : KrillDefRegistryChangedArgs.Scope.Added,
                DefId = defId,
                Before = hadBefore ? (KrillDefIdentity?)before : null,
                After = identity
            });
        }

        // Refreshes one entry from the post-mutation InstanceDefinition carried
        // by an instance-definition table event.
        public void RefreshFromEvent(InstanceDefinition newState)
        {
            // Does not check IsDeleted; deletions arrive through OnDefDeleted.
            if (newState == null) return;

            string blockType = KrillUserStringKeys.ReadKrillBlockType(newState);
            var hadBefore = _byDefId.TryGetValue(newState.Id, out var before);

            if (blockType == null)
            {
                if (hadBefore)
                    EvictByDefId(newState.Id,
                        KrillDefRegistryChangedArgs.Scope.Modified,
                        before);
                return;
            }

            var identity = ComposeIdentity(newState, blockType);
            _byDefId[newState.Id] = identity;
            _byIndex[newState.Index] = newState.Id;
            Changed?.Invoke(this, new KrillDefRegistryChangedArgs
            {
                ChangeScope = hadBefore
                    ? KrillDefRegistryChangedArgs.Scope.Modified
                    : KrillDefRegistryChangedArgs.Scope.Added,
                DefId = newState.Id,
                Before = hadBefore ? (KrillDefIdentity?)before : null,
                After = identity
            });
        }

        /// <summary>
        /// Added, modified and undeleted definitions all go through the same upsert, which picks
        /// Added or Modified by whether the id is already registered.
        /// </summary>
        public void OnDefAdded(InstanceDefinition newState) => RefreshFromEvent(newState);
        public void OnDefModified(InstanceDefinition newState) => RefreshFromEvent(newState);
        public void OnDefUndeleted(InstanceDefinition newState) => RefreshFromEvent(newState);

        public void OnDefDeleted(InstanceDefinition newState)
        {
            // Ignores ids that are not registered, so deleting an untagged definition raises no
            // event.
            if (newState == null) return;
            var id = newState.Id;
            if (!_byDefId.TryGetValue(id, out var prior))
                return;
            EvictByDefId(id, KrillDefRegistryChangedArgs.Scope.Deleted, prior);
        }

        private KrillDefIdentity ComposeIdentity(InstanceDefinition def, string blockType)
        {
            // Single walk: object count + list of UsedDefIds (nested Krill blocks).
            var usedDefIds = new List<Guid>();
            // Counts every object in the definition. Ids are added once per InstanceObject with a
            // Krill-tagged definition, so three objects, two of them instances of tagged block B,
            // give a count of 3 and [B, B].
            int instanceCount = 0;
            try
            {
                var consumers = def.GetObjects();
                if (consumers != null)
                {
                    instanceCount = consumers.Length;
                    foreach (var c in consumers)
                    {
                        if (!(c is InstanceObject io)) continue;
                        var nested = io.InstanceDefinition;
                        if (nested == null) continue;
                        if (KrillUserStringKeys.ReadKrillBlockType(nested) == null) continue;
                        usedDefIds.Add(nested.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                // The identity is still built from whatever was gathered before the exception, so
                // it may hold a partial count and list.
                KrillLogger.Warn($"KrillDefRegistry.ComposeIdentity '{def.Name}' ({def.Id}): {ex.Message}");
            }

            return new KrillDefIdentity(
                def.Id,
                def.Index,
                blockType,
                def.Name,
                instanceCount,
                usedDefIds
            );
        }

        private void EvictByDefId(Guid defId, KrillDefRegistryChangedArgs.Scope scope, KrillDefIdentity? before = null)
        {
            // With neither a registered entry nor a supplied prior identity there is nothing to
            // report, so no event fires.
            if (!_byDefId.TryGetValue(defId, out var have) && before == null)
                return;
            // A supplied before takes precedence over the stored entry in the event payload.
            var migrate = before ?? have;
            _byDefId.Remove(defId);
            // Reverse-index sweep — def index is no longer stable across deletes once
            // Rhino re-packs. Identify-by-Id is the only safe key.
            int? reverseSlot = null;
            // Scans the reverse map linearly and removes only the first index found for the id.
            foreach (var kv in _byIndex)
            {
                if (kv.Value == defId) { reverseSlot = kv.Key; break; }
            }
            if (reverseSlot != null) _byIndex.Remove(reverseSlot.Value);
            Changed?.Invoke(this, new KrillDefRegistryChangedArgs
            {
                ChangeScope = scope,
                DefId = defId,
                Before = migrate,
                After = null
            });
        }

        internal void WarnOverflowOnce(string blockTypes)
        {
            if (_duplicateWarningEmitted) return;
            _duplicateWarningEmitted = true;
            // The triple braces render as literal braces around blockTypes.
            KrillLogger.Warn($"Duplicate Krill BlockType across def-table ({64}): {{{blockTypes}}} — keeping first occurrence; "
                + "UI filters per active def.");
        }

        /// <summary>
        /// Lets the next WarnOverflowOnce call log again without a full rebuild.
        /// </summary>
        internal void ResetOverflowWarning() => _duplicateWarningEmitted = false;
    }
}
