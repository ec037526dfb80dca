using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Resources;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Krill.Conduits;
using Krill.Diagnostics;
using Krill.UI;
using Krill.Domain;

namespace Krill.Data
{
    /// <summary>
    /// Handles transform events for splat proxies, clipping volumes and containers.
    /// Keeps a per-proxy transform history so that undo/redo can restore the splat model transform,
    /// moves the children of transformed containers, and adopts copied proxies and volumes.
    /// </summary>
    public static class TransformEventHandler
    {
        private const string ProxyKey = "Krill_Proxy";
        private const string FilePathKey = "Krill_FilePath";
        private const string RelativePathKey = "Krill_RelativePath";
        private const string DisplayNameKey = "Krill_DisplayName";
        private const string EnabledKey = "Krill_Enabled";
        private const string ModelMatrixKey = "Krill_ModelMatrix";
        private const string SplatIdKey = "Krill_SplatId";
        private const bool DefaultEnabled = true;

        /// <summary>
        /// Guards Initialize and Cleanup so the handlers are attached at most once and detached
        /// only after they were attached.
        /// </summary>
        private static bool _isInitialized = false;

        // Armed before a transform of proxies or containers; read back while the drag is drawn
        private static bool _dynamicDragActive = false;

        // Set while child objects of a container are transformed programmatically
        private static bool _isPerformingTransform = false;

        // Container transforms recorded before the transform, keyed by container id
        private static Dictionary<Guid, Transform> _pendingContainerTransforms = new Dictionary<Guid, Transform>();

        // Cutters and crop volumes whose GPU cache entry must be invalidated after the transform
        private static HashSet<Guid> _transformedVolumeIds = new HashSet<Guid>();

        /// <summary>
        /// Set only when the UndoRedo subscription succeeded; OnEndCommand then leaves undo and
        /// redo to OnUndoRedo and does not start its delayed fallback.
        /// </summary>
        private static bool _isInUndoRedoEventHandler = false;
        /// <summary>
        /// True only while OnUndoRedo runs its steps; exposed through IsUndoRedoInProgress and read
        /// by OnEndCommand so its fallback does not start a second pass at the same time.
        /// </summary>
        private static bool _isUndoRedoInProgress = false;

        /// <summary>
        /// Per-proxy transform reported by GetDynamicTransform during a drag, keyed by proxy id;
        /// when it holds anything, it wins over _currentTransforms as the delta applied in the
        /// after event.
        /// </summary>
        private static Dictionary<Guid, Transform> _dynamicTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Per-proxy matrix read from the before-event arguments; the after event uses it as the
        /// delta only when no dynamic transform was captured.
        /// </summary>
        private static Dictionary<Guid, Transform> _currentTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// ModelTransform of each proxy as it was when the current operation began; only the first
        /// before event of an operation fills an entry, and the after event clears all entries.
        /// </summary>
        private static Dictionary<Guid, Transform> _originalTransforms = new Dictionary<Guid, Transform>();
        /// <summary>
        /// Proxy geometry bounding box taken together with _originalTransforms;
        /// ProxyGeometryMatchesTransform compares it with the box after the transform to tell a
        /// moved proxy from an unmoved one.
        /// </summary>
        private static Dictionary<Guid, BoundingBox> _originalBoundingBoxes = new Dictionary<Guid, BoundingBox>();

        /// <summary>
        /// Per-proxy history of ModelTransform values: each applied delta pushes the previous value
        /// on the undo stack and empties the redo stack, and ReplayTransformGroup moves entries
        /// between the two on undo and redo.
        /// </summary>
        private static Dictionary<Guid, Stack<Transform>> _proxyTransformUndoStacks = new Dictionary<Guid, Stack<Transform>>();
        private static Dictionary<Guid, Stack<Transform>> _proxyTransformRedoStacks = new Dictionary<Guid, Stack<Transform>>();

        // Groups of proxy ids that were transformed together, one entry per transform step
        private static Stack<List<Guid>> _transformGroupUndoStack = new Stack<List<Guid>>();
        /// <summary>
        /// Emptied whenever PushTransformGroup records a new step, so a fresh transform drops all
        /// group redo history.
        /// </summary>
        private static Stack<List<Guid>> _transformGroupRedoStack = new Stack<List<Guid>>();

        /// <summary>
        /// Initializes transform event handlers.
        /// </summary>
        public static void Initialize()
        {
            // Repeat calls return here, which keeps each handler from being attached twice and
            // running twice per event.
            if (_isInitialized)
                return;

            // The before and after transform events bracket each operation; state gathered in the
            // first is consumed and cleared in the second, so both must stay subscribed together.
            RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
            RhinoDoc.AfterTransformObjects += OnTransformObjects;
            Command.EndCommand += OnEndCommand;
            RhinoDoc.EndOpenDocument += OnDocumentLoaded;
            try
            {
                // Subscribed inside a try so a failure leaves the handler without the UndoRedo
                // path; the flag set next then stays false and OnEndCommand falls back to its
                // delayed undo/redo handling.
                Command.UndoRedo += OnUndoRedo;
                _isInUndoRedoEventHandler = true;
                KrillLogger.Info("[TransformEventHandler] ✓ Subscribed to UndoRedo event");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("[TransformEventHandler] ✗ Failed to subscribe to UndoRedo event: " + ex.Message);
            }
            // Post-draw runs on every redraw; OnPostDrawObjects returns at once unless a proxy or
            // container transform has armed _dynamicDragActive.
            DisplayPipeline.PostDrawObjects += OnPostDrawObjects;

            _isInitialized = true;
            KrillLogger.Info("[TransformEventHandler] Initialized successfully (MoveCommand + RefreshXform subscribed)");
        }

        // true from OnBeforeTransformObjects → OnTransformObjects
        private static bool _isTransformInProgress = false;
        /// <summary>
        /// Set at the start of OnBeforeTransformObjects and reset in the finally block of
        /// OnTransformObjects, so it spans the whole operation even when the inner after handler
        /// throws.
        /// </summary>
        public static bool IsTransformInProgress => _isTransformInProgress;

        /// <summary>
        /// True when the current transform is a Copy operation.
        /// </summary>
        private static bool _isCurrentTransformCopy = false;
        /// <summary>
        /// Taken from ObjectsWillBeCopied in the before event and reset together with
        /// IsTransformInProgress in the after event.
        /// </summary>
        public static bool IsCurrentTransformCopy => _isCurrentTransformCopy;

        public static bool IsUndoRedoInProgress => _isUndoRedoInProgress;

        /// <summary>
        /// Initializes transform tracking for a proxy object.
        /// Call this when a proxy object is added or loaded.
        /// </summary>
        public static void InitializeTransformHistory(SplatObject splatObject)
        {
            // Null objects and an empty proxy id are ignored, because every history entry is keyed
            // by that id.
            if (splatObject == null || splatObject.ProxyObjectId == Guid.Empty)
                return;

            // Both stacks are created together here, so the redo stack exists whenever the undo
            // stack does.
            if (!_proxyTransformUndoStacks.ContainsKey(splatObject.ProxyObjectId))
            {
                _proxyTransformUndoStacks[splatObject.ProxyObjectId] = new Stack<Transform>();
                _proxyTransformRedoStacks[splatObject.ProxyObjectId] = new Stack<Transform>();
            }

            // Push current transform as initial state if stack is empty
            if (_proxyTransformUndoStacks[splatObject.ProxyObjectId].Count == 0)
            {
                // The current ModelTransform becomes the bottom entry only when the undo stack is
                // empty, so calling this again for a proxy that already has history leaves that
                // history unchanged.
                _proxyTransformUndoStacks[splatObject.ProxyObjectId].Push(splatObject.ModelTransform);
            }

            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug("[TransformEventHandler] Initialized for: " + splatObject.DisplayName + " (undo stack: 1, redo stack: 0)");
        }

        /// <summary>
        /// Ensures transform stacks exist for the given ProxyObjectId.
        /// </summary>
        private static void EnsureStacksForProxyId(Guid proxyObjectId)
        {
            // Unlike InitializeTransformHistory this only creates empty stacks and pushes nothing;
            // RestoreUndeletedProxies uses it for proxies that reappear.
            if (proxyObjectId == Guid.Empty) return;
            if (!_proxyTransformUndoStacks.ContainsKey(proxyObjectId))
                _proxyTransformUndoStacks[proxyObjectId] = new Stack<Transform>();
            if (!_proxyTransformRedoStacks.ContainsKey(proxyObjectId))
                _proxyTransformRedoStacks[proxyObjectId] = new Stack<Transform>();
        }

        /// <summary>
        /// Clears transform history for a proxy object.
        /// Call this when a proxy object is removed.
        /// </summary>
        public static void ClearTransformHistory(Guid proxyObjectId)
        {
            // Drops both stacks and every pending transform entry kept for the id; the group
            // stacks are not touched.
            if (_proxyTransformUndoStacks.ContainsKey(proxyObjectId))
            {
                _proxyTransformUndoStacks[proxyObjectId].Clear();
                _proxyTransformUndoStacks.Remove(proxyObjectId);
            }
            if (_proxyTransformRedoStacks.ContainsKey(proxyObjectId))
            {
                _proxyTransformRedoStacks[proxyObjectId].Clear();
                _proxyTransformRedoStacks.Remove(proxyObjectId);
            }
            _dynamicTransforms.Remove(proxyObjectId);
            _currentTransforms.Remove(proxyObjectId);
            _originalTransforms.Remove(proxyObjectId); // Clean up stored original transform
            _originalBoundingBoxes.Remove(proxyObjectId); // Clean up stored bounding boxes
        }

        /// <summary>
        /// Mirror of Initialize: removes the same handlers and resets both flags, so a later
        /// Initialize subscribes again.
        /// </summary>
        public static void Cleanup()
        {
            if (!_isInitialized)
                return;

            RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
            RhinoDoc.AfterTransformObjects -= OnTransformObjects;
            Command.EndCommand -= OnEndCommand;
            RhinoDoc.EndOpenDocument -= OnDocumentLoaded;
            try
            {
                Command.UndoRedo -= OnUndoRedo;
                _isInUndoRedoEventHandler = false;
            }
            catch { }
            DisplayPipeline.PostDrawObjects -= OnPostDrawObjects;

            _isInitialized = false;
        }

        /// <summary>
        /// Called BEFORE any transform is applied.
        /// Stores the original transforms so we can detect the delta in the after event.
        /// </summary>
        private static void OnBeforeTransformObjects(object? sender, RhinoTransformObjectsEventArgs e)
        {
            // Set before any early return, so IsTransformInProgress is true for every operation,
            // even one with no objects.
            _isTransformInProgress = true;
            // A null argument counts as not a copy; the flag later keeps copies from updating the
            // block definition transform and from moving container children.
            _isCurrentTransformCopy = e != null && e.ObjectsWillBeCopied;
            if (e == null || e.Objects == null || e.ObjectCount == 0)
                return;

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            // The event args expose the matrix Rhino is applying to the objects.
            Transform? previewTransform = null;
            // The matrix is read by reflection from a property named Transform or XForm; if
            // neither exists or the value is another type, previewTransform stays null, proxies
            // get no preview delta and containers are queued with Identity.
            var argsType = e.GetType();
            var xformProp = argsType.GetProperty("Transform") ?? argsType.GetProperty("XForm");
            if (xformProp != null)
            {
                var xformVal = xformProp.GetValue(e);
                if (xformVal is Transform xform)
                {
                    previewTransform = xform;
                }
            }

            // The edit state decides whether a proxy inside the block editor updates the
            // definition transform instead of its own ModelTransform.
            var editState = KrillPlugin.GetEditState(RhinoDoc.ActiveDoc);
            bool inEdit = editState != null && editState.InEdit;
            bool anyCloudTransformed = false;

            // First pass over the objects handles proxies: instances of registered definitions are
            // skipped, proxies in the block editor update InDefTransform, and other proxies record
            // their starting state.
            for (int i = 0; i < e.ObjectCount; i++)
            {
                RhinoObject? rhinoObject = e.Objects[i];
                if (rhinoObject == null)
                    continue;

                // Block instances of registered definitions are handled by Rhino's native undo.
                if (rhinoObject is InstanceObject instObj)
                {
                    // An instance whose definition is in the registry skips only the rest of this
                    // pass; the container and volume passes below still see it.
                    KrillDefRegistry? r = KrillPlugin.GetDefRegistry(RhinoDoc.ActiveDoc);
                    if (r != null && instObj.InstanceDefinition != null)
                    {
                        if (r.TryGet(instObj.InstanceDefinition.Id).HasValue) continue;
                    }
                }

                // Inside the block editor the definition transform of the edited splat is updated directly
                if (inEdit && rhinoObject.Geometry is PointCloud && Krill.Commands.ProxyFileStatusHelper.IsKrillProxy(rhinoObject))
                {
                    // Copies and operations without a readable matrix are not applied to the
                    // definition, and the edit state must name both the instance reference and the
                    // definition being edited.
                    if (!_isCurrentTransformCopy && previewTransform.HasValue && editState != null
                        && editState.EditingIRefId != Guid.Empty && editState.EditingDefId != Guid.Empty)
                    {
                        try
                        {
                            ApplyDefTransformToSplatObjects(doc, editState.EditingDefId, editState.EditingIRefId, previewTransform.Value);
                        }
                        catch (Exception ex)
                        {
                            KrillLogger.Warn("[TransformEventHandler] Failed to update InDefTransform in editor: " + ex.Message);
                        }
                    }
                }
                else
                {
                    // Any object that is the proxy of a SplatObject counts as a cloud transform
                    // and later arms drag tracking.
                    SplatObject? splatObject = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(rhinoObject.Id);
                    if (splatObject != null)
                    {
                        anyCloudTransformed = true;
                        // Only the first before event for a proxy stores its starting transform
                        // and box; the after event clears both, so each operation starts fresh.
                        if (!_originalTransforms.ContainsKey(splatObject.ProxyObjectId))
                        {
                            _originalTransforms[splatObject.ProxyObjectId] = splatObject.ModelTransform;

                            // Store original geometry bounding box
                            RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                            if (proxyObject != null)
                            {
                                // GetBoundingBox(true) asks for an accurate box; an invalid box is
                                // not stored, and ProxyGeometryMatchesTransform then skips its box
                                // comparison for this proxy.
                                BoundingBox bbox = proxyObject.Geometry.GetBoundingBox(true);
                                if (bbox.IsValid)
                                {
                                    _originalBoundingBoxes[splatObject.ProxyObjectId] = bbox;
                                }
                            }
                        }
                        // The latest matrix replaces any earlier one for the proxy, so only the
                        // last before event's matrix serves as the fallback delta.
                        if (previewTransform.HasValue)
                        {
                            _currentTransforms[splatObject.ProxyObjectId] = previewTransform.Value;
                        }
                    }
                }
            }

            // Second pass queues each transformed container by id; ApplyContainerTransforms
            // consumes and clears this queue in the after event.
            bool anyContainerTransformed = false;
            for (int i = 0; i < e.ObjectCount; i++)
            {
                RhinoObject? rhinoObject = e.Objects[i];
                if (rhinoObject != null && Krill.Commands.ProxyFileStatusHelper.IsKrillContainer(rhinoObject))
                {
                    anyContainerTransformed = true;
                    if (previewTransform.HasValue)
                    {
                        _pendingContainerTransforms[rhinoObject.Id] = previewTransform.Value;
                    }
                    else
                    {
                        // Identity marks a container whose matrix could not be read here; the
                        // after event substitutes its own matrix when it has one and otherwise
                        // skips the container.
                        _pendingContainerTransforms[rhinoObject.Id] = Transform.Identity;
                    }
                }
            }

            // Cutter and crop ids assigned to any live SplatObject, plus the document-wide lists,
            // are gathered once so the loop below does set lookups instead of rescanning every
            // SplatObject per object.
            var cutIds = new HashSet<Guid>(SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().Where(s => s != null && !s.IsDeleted && s.Cutters != null).SelectMany(s => s.Cutters).Where(id => id != Guid.Empty));
            var cropIds = new HashSet<Guid>(SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().Where(s => s != null && !s.IsDeleted && s.CropVolumes != null).SelectMany(s => s.CropVolumes).Where(id => id != Guid.Empty));
            var globalCutIds = new HashSet<Guid>(CutterAssignmentHelper.GetGlobalCutIds(doc));
            var globalCropIds = new HashSet<Guid>(CropVolumeAssignmentHelper.GetGlobalCropIds(doc));

            // Third pass marks volumes: objects that are neither proxies nor containers but carry
            // a matching status string, a non-empty role string, or appear in any assignment list.
            for (int i = 0; i < e.ObjectCount; i++)
            {
                RhinoObject? rhinoObj = e.Objects[i];
                if (rhinoObj != null
                    && SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(rhinoObj.Id) == null
                    && !Krill.Commands.ProxyFileStatusHelper.IsKrillContainer(rhinoObj))
                {
                    // A non-empty role string alone is enough for the object to be treated as a
                    // volume here.
                    string role = rhinoObj.Attributes.GetUserString(StringTable.GetText501());
                    bool isCutterStatus = string.Equals(rhinoObj.Attributes.GetUserString(StringTable.GetText533()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase);
                    bool isCutterRole = !string.IsNullOrEmpty(role);
                    if (isCutterStatus | isCutterRole || cutIds.Contains(rhinoObj.Id) || cropIds.Contains(rhinoObj.Id)
                        || globalCutIds.Contains(rhinoObj.Id) || globalCropIds.Contains(rhinoObj.Id))
                    {
                        _transformedVolumeIds.Add(rhinoObj.Id);
                    }
                }
            }

            // Arming the drag flag lets OnPostDrawObjects capture dynamic transforms while Rhino
            // draws the moving objects.
            if (anyCloudTransformed | anyContainerTransformed)
            {
                _dynamicDragActive = true;
            }
        }

        /// <summary>
        /// Hooked into the display pipeline to capture the dynamic transforms of proxies while they are dragged.
        /// </summary>
        private static void OnPostDrawObjects(object? sender, DrawEventArgs e)
        {
            // Cheap exit for ordinary redraws; only a proxy or container transform arms the flag.
            if (!_dynamicDragActive)
                return;

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            // A drag is active when any proxy reports a dynamic transform; queued containers are
            // checked only if no proxy does.
            bool anyActiveDrag = false;
            var activeObjects = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList();

            foreach (var splatObject in activeObjects)
            {
                if (splatObject.ProxyObjectId == Guid.Empty) continue;
                RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                if (proxyObject != null && proxyObject.HasDynamicTransform)
                {
                    anyActiveDrag = true;
                    break;
                }
            }

            // A queued container with a dynamic transform keeps the drag alive even when no proxy
            // has one of its own.
            if (!anyActiveDrag && _pendingContainerTransforms.Count > 0)
            {
                foreach (var kvp in _pendingContainerTransforms)
                {
                    RhinoObject? c = doc.Objects.FindId(kvp.Key);
                    if (c != null && c.HasDynamicTransform)
                    {
                        anyActiveDrag = true;
                        break;
                    }
                }
            }

            if (anyActiveDrag)
            {
                // Each proxy with a dynamic transform overwrites its entry, so the last drawn
                // frame wins; the after event reads these once more before using them.
                foreach (var splatObject in activeObjects)
                {
                    if (splatObject.ProxyObjectId == Guid.Empty) continue;
                    RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                    if (proxyObject != null && proxyObject.GetDynamicTransform(out Transform xform))
                    {
                        _dynamicTransforms[splatObject.ProxyObjectId] = xform;
                    }
                }

                // Refreshing the conduit box every frame keeps the splat bounds following the
                // moving proxies.
                RefreshBoundingBoxFromTransforms(doc);
            }
            else
            {
                // Drag stopped
                _dynamicDragActive = false;
            }
        }

        /// <summary>
        /// Applies a transform made inside the block editor to the InDefTransform of the edited SplatObject
        /// and records the previous value on its InDefTransform undo stack.
        /// </summary>
        private static void ApplyDefTransformToSplatObjects(RhinoDoc? doc, Guid editingDefId, Guid editingIRefId, Transform newDeltaXform)
        {
            // Only the first live SplatObject whose DefId matches the edited definition is
            // updated.
            if (doc == null || editingDefId == Guid.Empty)
                return;

            var manager = SplatObjectManager.ForDoc(doc);
            SplatObject? item = null;
            foreach (var obj in manager.GetAllObjects())
            {
                if (obj != null && !obj.IsDeleted && obj.DefId == editingDefId)
                {
                    item = obj;
                    break;
                }
            }
            if (item == null)
            {
                KrillLogger.Warn("[TransformEventHandler] ApplyDefTransformToSplatObjects: SplatObject not found for Definition " + editingDefId.ToString(StringTable.GetString152()) + ".");
                return;
            }

            // Convert the delta from the editor space to the block definition space: d_def = inverse(editXform) * d_edit * editXform
            Transform deltaLocal = newDeltaXform;
            try
            {
                // The edited instance reference supplies the frame; if it is not found, is not an
                // instance, or its transform has no inverse, the delta is used as given.
                var jObj = doc.Objects.FindId(editingIRefId) as InstanceObject;
                if (jObj != null)
                {
                    Transform edXform = jObj.InstanceXform;
                    if (edXform.TryGetInverse(out Transform inv))
                    {
                        // Example: with the instance rotated 90 degrees about Z and a world move
                        // of 5 along X, the conjugation turns the move into 5 along negative Y in
                        // definition space; for a purely translated instance and a pure move the
                        // translations cancel and the delta is unchanged.
                        deltaLocal = inv * newDeltaXform * edXform;
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("[TransformEventHandler] ApplyDefTransformToSplatObjects failed to convert coordinates: " + ex.Message);
            }

            // Record the current InDefTransform onto the Undo stack before updating it
            Transform baseTransform = item.InDefTransform;
            // The InDef history uses lists as stacks with the newest entry last; a new step
            // empties the redo list, the same rule the proxy stacks follow.
            item.InDefTransformUndoStack.Add(baseTransform);
            item.InDefTransformRedoStack.Clear();

            // Mark that an InDefTransform-changing drag happened during this edit session.
            try
            {
                KrillBlockEditState? editState = KrillPlugin.GetEditState(doc);
                if (editState != null) editState.AnyInDefDragOccurred = true;
            }
            catch { }

            // Combine transformations: InDef_new = delta_local * InDef_old
            Transform updatedTransform = deltaLocal * item.InDefTransform;
            // Example: an old InDefTransform translating by (2, 0, 0) and a local delta of (0, -5,
            // 0) give a translation of (2, -5, 0); with rotations the order matters, since the
            // delta acts after the old transform.
            item.InDefTransform = updatedTransform;

            // Only the conduit bounds are refreshed here; this method writes the new value to no
            // attribute.
            SplatConduit.Instance?.UpdateBoundingBoxFromTransforms();
            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug(StringTable.CachedString2067() + editingDefId.ToString(StringTable.GetString152()) + StringTable.GetString153()
                    + StringTable.CachedString2068() + FormatTranslation(newDeltaXform) + StringTable.CachedString1411()
                    + StringTable.CachedString2069() + FormatTranslation(baseTransform) + StringTable.CachedString1411()
                    + StringTable.CachedString2070() + FormatTranslation(updatedTransform) + StringTable.CachedString1411()
                    + StringTable.CachedString2071() + item.InDefTransformUndoStack.Count);
        }

        /// <summary>
        /// Writes the serialized InDefTransform of every SplatObject of the definition onto the
        /// attributes of the definition's instance references where it differs.
        /// </summary>
        internal static void SyncDefinitionTransformAttributes(RhinoDoc? doc, Guid defId)
        {
            // Returns early for a null document, an empty id, an unknown or deleted definition, or
            // a definition without references.
            if (doc == null || defId == Guid.Empty)
                return;

            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug(StringTable.CachedString2072() + defId.ToString(StringTable.GetString152()));

            InstanceDefinition? def = doc.InstanceDefinitions.FindId(defId);
            if (def == null || def.IsDeleted)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2073() + defId.ToString(StringTable.GetString152()) + StringTable.CachedString2074());
                return;
            }

            InstanceObject[]? refs;
            // A GetReferences call that throws is treated the same as no references.
            try { refs = def.GetReferences(0); } catch { refs = null; }
            if (refs == null || refs.Length == 0)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2073() + defId.ToString(StringTable.GetString152()) + StringTable.CachedString2075());
                return;
            }

            var manager = SplatObjectManager.ForDoc(doc);
            string defXformKey = StringTable.CachedString2076();
            int matchedCount = 0;
            int updatedCount = 0;
            int unchangedCount = 0;
            try
            {
                // Every live SplatObject of the definition writes to every reference in turn, so
                // with more than one such SplatObject each reference ends up holding the last
                // one's value.
                foreach (var item in manager.GetAllObjects())
                {
                    if (item == null || item.IsDeleted || item.DefId != defId)
                        continue;

                    matchedCount++;
                    string serialized = SerializeTransform(item.InDefTransform);
                    foreach (var io in refs)
                    {
                        if (io == null || io.IsDeleted) continue;
                        string? existing = io.Attributes?.GetUserString(defXformKey);
                        // Ordinal text equality detects an unchanged serialized matrix, so such a
                        // reference is counted but not modified.
                        if (string.Equals(existing, serialized, StringComparison.Ordinal))
                        {
                            unchangedCount++;
                        }
                        else if (io.Attributes != null)
                        {
                            // Attributes are changed on a duplicate and handed to ModifyAttributes
                            // rather than edited in place.
                            ObjectAttributes attributes = io.Attributes.Duplicate();
                            attributes.SetUserString(defXformKey, serialized);
                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug(StringTable.CachedString2077() + io.Id.ToString(StringTable.GetString152()) + StringTable.GetString153()
                                    + StringTable.CachedString2078() + item.DisplayName + StringTable.CachedString2079()
                                    + (existing ?? StringTable.CachedString2080()) + StringTable.GetString73());
                            doc.Objects.ModifyAttributes(io, attributes, true);
                            updatedCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.CachedString2081() + defId.ToString(StringTable.GetString152()) + StringTable.GetText500() + ex.Message);
            }

            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug(StringTable.CachedString2073() + defId.ToString(StringTable.GetString152()) + StringTable.GetString153()
                    + StringTable.CachedString2082() + matchedCount + StringTable.CachedString2083() + updatedCount
                    + StringTable.CachedString2084() + unchangedCount + StringTable.GetString153()
                    + StringTable.CachedString2085() + refs.Length);
        }

        /// <summary>
        /// Steps the InDefTransform of SplatObjects through their undo/redo stacks after Ctrl+Z / Ctrl+Shift+Z.
        /// The definition being edited uses the stacks (or its snapshot on undo); all other definitions
        /// re-read their InDefTransform from the stored attributes.
        /// </summary>
        internal static void ApplyUndoRedoStep(RhinoDoc? doc, bool isRedo)
        {
            if (doc == null) return;

            try
            {
                var manager = SplatObjectManager.ForDoc(doc);
                KrillBlockEditState? currentEdit = KrillPlugin.GetEditState(doc);
                bool inEdit = currentEdit != null && currentEdit.InEdit;
                // Empty when not editing; only SplatObjects of the definition being edited use the
                // InDef undo and redo lists.
                Guid editingDefId = currentEdit?.EditingDefId ?? Guid.Empty;

                int transformsApplied = 0;
                int pushesApplied = 0;

                foreach (var item in manager.GetAllObjects())
                {
                    // SplatObjects outside any definition have no InDefTransform to step and are
                    // skipped.
                    if (item == null || item.IsDeleted || item.DefId == Guid.Empty)
                        continue;

                    if (inEdit && item.DefId == editingDefId)
                    {
                        if (!isRedo && item.InDefTransformUndoStack.Count > 0)
                        {
                            // Undo takes the last list entry, pushes the current value onto the
                            // redo list and makes the taken value current; one entry per undo
                            // step.
                            int index = item.InDefTransformUndoStack.Count - 1;
                            var prev = item.InDefTransformUndoStack[index];
                            item.InDefTransformUndoStack.RemoveAt(index);
                            item.InDefTransformRedoStack.Add(item.InDefTransform);
                            item.InDefTransform = prev;
                            transformsApplied++;

                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug(StringTable.CachedString2086() + item.DisplayName + StringTable.GetText355()
                                    + StringTable.CachedString2087() + FormatTranslation(prev) + StringTable.CachedString1201()
                                    + StringTable.CachedString2071() + item.InDefTransformUndoStack.Count + StringTable.GetString142()
                                    + StringTable.CachedString2088() + item.InDefTransformRedoStack.Count + StringTable.GetString9());
                            continue;
                        }
                        // Redo is the mirror image: the last redo entry becomes current and the
                        // current value goes onto the undo list.
                        if (isRedo && item.InDefTransformRedoStack.Count > 0)
                        {
                            int index = item.InDefTransformRedoStack.Count - 1;
                            var next = item.InDefTransformRedoStack[index];
                            item.InDefTransformRedoStack.RemoveAt(index);
                            item.InDefTransformUndoStack.Add(item.InDefTransform);
                            item.InDefTransform = next;
                            transformsApplied++;

                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug(StringTable.CachedString2089() + item.DisplayName + StringTable.GetText355()
                                    + StringTable.CachedString2087() + FormatTranslation(next) + StringTable.CachedString1201()
                                    + StringTable.CachedString2071() + item.InDefTransformUndoStack.Count + StringTable.GetString142()
                                    + StringTable.CachedString2088() + item.InDefTransformRedoStack.Count + StringTable.GetString9());
                            continue;
                        }
                        // With an empty undo list, undo falls back to the snapshot; a snapshot
                        // identical to the current value means there is nothing to restore and the
                        // SplatObject is skipped.
                        if (!isRedo)
                        {
                            Transform? snap = item.InDefTransformSnapshot;
                            if (snap.HasValue)
                            {
                                Transform restored = snap.Value;
                                if (AreTransformsIdentical(item.InDefTransform, restored))
                                    continue;
                                item.InDefTransform = restored;
                                transformsApplied++;
                                if (KrillLogger.IsDebugEnabled)
                                    KrillLogger.Debug(StringTable.CachedString2090() + item.DisplayName + StringTable.GetText355()
                                        + StringTable.CachedString2091() + StringTable.GetString198() + FormatTranslation(restored) + StringTable.GetString330());
                                continue;
                            }
                        }
                    }

                    // Everything that took no stack or snapshot step, including a redo with an
                    // empty redo list, re-reads its value from stored attributes;
                    // ResolveDefinitionTransform assigns it directly.
                    InstanceDefinition? def = doc.InstanceDefinitions.FindId(item.DefId);
                    if (def != null && !def.IsDeleted)
                    {
                        Transform oldTransform = item.InDefTransform;
                        Transform expected = ResolveDefinitionTransform(doc, item, def);
                        // The comparison only counts changes for the log; the assignment already
                        // happened inside ResolveDefinitionTransform.
                        if (!AreTransformsIdentical(oldTransform, expected))
                            pushesApplied++;
                    }
                }

                if (transformsApplied > 0 || pushesApplied > 0)
                {
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.CachedString2092() + transformsApplied + StringTable.CachedString2093()
                            + StringTable.CachedString2094() + pushesApplied + StringTable.CachedString2095() + isRedo
                            + StringTable.CachedString2096() + inEdit + StringTable.GetString9());
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.CachedString2097() + ex.Message);
            }
        }

        /// <summary>
        /// True when all sixteen entries of <paramref name="a"/> and <paramref name="b"/> are exactly equal.
        /// </summary>
        private static bool AreTransformsIdentical(Transform a, Transform b)
        {
            // Exact comparison with no tolerance: entries that differ by 1e-12 count as different,
            // unlike in TransformsApproximatelyEqual.
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    if (a[row, col] != b[row, col])
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the stored InDefTransform of a SplatObject, preferring the proxy object's user string and
        /// falling back to the definition's instance references, assigns it to the SplatObject and returns it.
        /// </summary>
        internal static Transform ResolveDefinitionTransform(
            RhinoDoc doc,
            SplatObject item,
            InstanceDefinition def)
        {
            // Null inputs return Identity without touching the SplatObject; every later path
            // except the exception path assigns the result to item.InDefTransform before
            // returning.
            if (item == null || def == null)
                return Transform.Identity;

            try
            {
                string defXformKey = StringTable.CachedString2076();
                string? serialized = null;

                // Prefer the current proxy object's user string
                if (doc != null && item.ProxyObjectId != Guid.Empty)
                {
                    // The proxy's own user string wins over the instance references; a deleted or
                    // absent proxy is passed over.
                    var proxy = doc.Objects.FindId(item.ProxyObjectId);
                    if (proxy != null && !proxy.IsDeleted)
                    {
                        string? proxyUs = proxy.Attributes?.GetUserString(defXformKey);
                        if (!string.IsNullOrEmpty(proxyUs))
                            serialized = proxyUs;
                    }
                }

                // Falls back to the first live reference carrying a non-empty string, in the order
                // GetReferences returns them.
                if (string.IsNullOrEmpty(serialized))
                {
                    InstanceObject[]? refs = null;
                    try { refs = def.GetReferences(0); } catch { }
                    if (refs != null)
                    {
                        foreach (var io in refs)
                        {
                            if (io == null || io.IsDeleted) continue;
                            string? us = io.Attributes?.GetUserString(defXformKey);
                            if (!string.IsNullOrEmpty(us))
                            {
                                serialized = us;
                                break;
                            }
                        }
                    }
                }

                // With no stored string anywhere, the SplatObject is reset to Identity.
                if (string.IsNullOrEmpty(serialized))
                {
                    item.InDefTransform = Transform.Identity;
                    return Transform.Identity;
                }

                // A string that parses but yields an invalid matrix is replaced with Identity as
                // well.
                Transform stored = ParseTransform(serialized);
                if (!stored.IsValid)
                    stored = Transform.Identity;
                item.InDefTransform = stored;
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2098() + def.Id.ToString(StringTable.GetString152()) + StringTable.GetString153()
                        + StringTable.GetString198() + FormatTranslation(stored) + StringTable.GetString73());
                return stored;
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.CachedString2099() + def.Id.ToString(StringTable.GetString152()) + StringTable.GetText500() + ex.Message);
                return Transform.Identity;
            }
        }

        /// <summary>
        /// Formats the translation part of a transform for log messages.
        /// </summary>
        private static string FormatTranslation(Transform x)
        {
            // M03, M13 and M23 form the translation column, so only the move part appears in the
            // logs; rotation and scale are not shown.
            string format = StringTable.GetString199();
            return x.M03.ToString(format) + StringTable.GetString118() + x.M13.ToString(format) + StringTable.GetString118() + x.M23.ToString(format);
        }

        /// <summary>
        /// Serialize a Transform as 16 separated doubles with
        /// <see cref="System.Globalization.CultureInfo.InvariantCulture"/>. Read back via
        /// <see cref="ParseTransform"/>.
        /// </summary>
        private static string SerializeTransform(Transform x)
        {
            // Invariant culture keeps the decimal point independent of the user's locale, which
            // ParseTransform needs to read the values back.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            string sep = StringTable.GetString118();
            return
                  x.M00.ToString(ci) + sep + x.M01.ToString(ci) + sep + x.M02.ToString(ci) + sep + x.M03.ToString(ci) + sep +
                  x.M10.ToString(ci) + sep + x.M11.ToString(ci) + sep + x.M12.ToString(ci) + sep + x.M13.ToString(ci) + sep +
                  x.M20.ToString(ci) + sep + x.M21.ToString(ci) + sep + x.M22.ToString(ci) + sep + x.M23.ToString(ci) + sep +
                  x.M30.ToString(ci) + sep + x.M31.ToString(ci) + sep + x.M32.ToString(ci) + sep + x.M33.ToString(ci);
        }

        /// <summary>
        /// Reads sixteen values in row-major order, the order SerializeTransform writes them; null,
        /// empty, a token count other than 16, or any token double.Parse rejects all return
        /// Identity, so callers cannot tell a stored Identity from a failed parse.
        /// </summary>
        private static Transform ParseTransform(string? serialized)
        {
            if (string.IsNullOrEmpty(serialized))
                return Transform.Identity;
            try
            {
                // Example: a string with 15 values fails the count check and yields Identity
                // rather than a partly filled matrix.
                var tokens = serialized.Split(',');
                if (tokens.Length != 16)
                    return Transform.Identity;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                // Starts from a default struct and then sets all sixteen entries, so no default
                // value survives a successful parse.
                var xt = new Transform();
                xt.M00 = double.Parse(tokens[0], ci); xt.M01 = double.Parse(tokens[1], ci); xt.M02 = double.Parse(tokens[2], ci); xt.M03 = double.Parse(tokens[3], ci);
                xt.M10 = double.Parse(tokens[4], ci); xt.M11 = double.Parse(tokens[5], ci); xt.M12 = double.Parse(tokens[6], ci); xt.M13 = double.Parse(tokens[7], ci);
                xt.M20 = double.Parse(tokens[8], ci); xt.M21 = double.Parse(tokens[9], ci); xt.M22 = double.Parse(tokens[10], ci); xt.M23 = double.Parse(tokens[11], ci);
                xt.M30 = double.Parse(tokens[12], ci); xt.M31 = double.Parse(tokens[13], ci); xt.M32 = double.Parse(tokens[14], ci); xt.M33 = double.Parse(tokens[15], ci);
                return xt;
            }
            catch
            {
                return Transform.Identity;
            }
        }

        /// <summary>
        /// Moves the latest transform group between the undo and redo stacks when the proxies show that
        /// Rhino has undone or redone it, and restores the ModelTransform of its proxies from the per-proxy stacks.
        /// Without a matching group every proxy's ModelTransform is re-read from its stored user string.
        /// </summary>
        private static void ReplayTransformGroup(RhinoDoc doc, bool isRedo = false, bool isUndoRedo = false)
        {
            // Loads all SplatObjects once; an empty manager returns early.
            var manager = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc);
            List<SplatObject> allObjects = manager.GetAllObjects().ToList();
            if (allObjects.Count == 0)
                return;
            // Only undo/redo callers pass isUndoRedo true; any other call, such as the one after a
            // document opens, returns here without changes.
            if (!isUndoRedo)
                return;

            var affectedIds = new HashSet<Guid>();
            List<Guid>? group = null;
            // Redo pops a group only if at least one of its proxies shows the step; otherwise the
            // group stays on its stack and the method returns with nothing changed.
            if (isRedo)
            {
                if (_transformGroupRedoStack.Count > 0)
                {
                    List<Guid> candidate = _transformGroupRedoStack.Peek();
                    bool matches = false;
                    // One matching proxy is enough to accept the whole group.
                    foreach (Guid proxyId in candidate)
                    {
                        if (GroupStepMatches(doc, manager, proxyId, _proxyTransformRedoStacks))
                        {
                            matches = true;
                            break;
                        }
                    }
                    if (!matches)
                        return;

                    // Moving the group onto the undo stack keeps the two group stacks mirrored, so
                    // the next undo finds it on top.
                    group = _transformGroupRedoStack.Pop();
                    _transformGroupUndoStack.Push(group);
                    foreach (Guid id in group)
                        affectedIds.Add(id);
                }
            }
            else if (_transformGroupUndoStack.Count > 0)
            {
                // Undo checks the top group against the per-proxy undo stacks and, if accepted,
                // moves it to the redo stack.
                List<Guid> candidate = _transformGroupUndoStack.Peek();
                bool matches = false;
                foreach (Guid proxyId in candidate)
                {
                    if (GroupStepMatches(doc, manager, proxyId, _proxyTransformUndoStacks))
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                    return;

                group = _transformGroupUndoStack.Pop();
                _transformGroupRedoStack.Push(group);
                foreach (Guid id in group)
                    affectedIds.Add(id);
            }

            bool anyChanged = false;
            // Reached only when the relevant group stack is empty, since a non-matching group
            // returns earlier: each plain proxy whose stored matrix differs from its
            // ModelTransform by 1e-6 or more in any entry takes the stored matrix, while block
            // SplatObjects are left to the definition logic.
            if (isUndoRedo && affectedIds.Count == 0)
            {
                KrillLogger.Debug(StringTable.CachedString2100());
                foreach (var splatObject in allObjects)
                {
                    if (splatObject.IsDeleted || splatObject.ProxyObjectId == Guid.Empty || IsBlockSplatObject(splatObject, doc))
                        continue;
                    RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                    if (proxyObject == null)
                        continue;
                    string stored = proxyObject.Attributes.GetUserString(StringTable.GetString133());
                    if (string.IsNullOrEmpty(stored))
                        continue;
                    Transform storedTransform = ParseTransform(stored);
                    if (TransformsApproximatelyEqual(splatObject.ModelTransform, storedTransform, 1e-6))
                        continue;

                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.CachedString2101() + splatObject.DisplayName + StringTable.CachedString2102());
                    splatObject.ModelTransform = storedTransform;
                    if (splatObject.OriginalBoundingBox.HasValue)
                    {
                        BoundingBox newBbox = splatObject.OriginalBoundingBox.Value;
                        newBbox.Transform(storedTransform);
                        splatObject.BoundingBox = newBbox;
                    }
                    // Seeds the undo stack with the restored value only if that stack was empty.
                    InitializeTransformHistory(splatObject);
                    manager.UpdateObject(splatObject);
                    anyChanged = true;
                }
                if (anyChanged)
                {
                    SplatConduit.Instance?.MarkMergedDataDirty();
                    doc.Views.Redraw();
                }
                return;
            }

            anyChanged = false;
            // Each proxy of the accepted group pops one entry from its source stack and pushes its
            // current ModelTransform onto the opposite stack, keeping undo and redo symmetric per
            // proxy.
            foreach (Guid proxyId in affectedIds)
            {
                SplatObject? splatObject = manager.GetObjectByProxyId(proxyId);
                if (splatObject == null || IsBlockSplatObject(splatObject, doc))
                    continue;
                RhinoObject? proxyObject = doc.Objects.FindId(proxyId);
                // Only point-cloud proxies are replayed; any other object found under the id is
                // skipped.
                if (proxyObject == null || !(proxyObject.Geometry is PointCloud))
                    continue;

                Transform target = Transform.Identity;
                bool found = false;
                var sourceStacks = isRedo ? _proxyTransformRedoStacks : _proxyTransformUndoStacks;
                var targetStacks = isRedo ? _proxyTransformUndoStacks : _proxyTransformRedoStacks;
                if (sourceStacks.ContainsKey(splatObject.ProxyObjectId) && sourceStacks[splatObject.ProxyObjectId].Count > 0)
                {
                    // Example: after a move from A to B the undo stack holds A; undo pops A,
                    // pushes B onto redo and sets ModelTransform to A, and a following redo pops B
                    // and pushes A back.
                    target = sourceStacks[splatObject.ProxyObjectId].Pop();
                    if (!targetStacks.ContainsKey(splatObject.ProxyObjectId))
                        targetStacks[splatObject.ProxyObjectId] = new Stack<Transform>();
                    targetStacks[splatObject.ProxyObjectId].Push(splatObject.ModelTransform);
                    found = true;
                }
                if (!found && isUndoRedo)
                {
                    // A proxy without a stack entry falls back to its stored matrix string; its
                    // history is seeded with the current ModelTransform before the stored one
                    // replaces it.
                    string stored = proxyObject.Attributes.GetUserString(StringTable.GetString133());
                    if (!string.IsNullOrEmpty(stored))
                    {
                        target = ParseTransform(stored);
                        found = true;
                        InitializeTransformHistory(splatObject);
                        if (KrillLogger.IsDebugEnabled)
                            KrillLogger.Debug(StringTable.CachedString2104() + splatObject.DisplayName + StringTable.CachedString2105());
                    }
                }
                if (found)
                {
                    splatObject.ModelTransform = target;
                    if (splatObject.OriginalBoundingBox.HasValue)
                    {
                        BoundingBox newBbox = splatObject.OriginalBoundingBox.Value;
                        newBbox.Transform(target);
                        splatObject.BoundingBox = newBbox;
                    }
                    // The chosen matrix is written back to the proxy string so the string and
                    // ModelTransform agree after the step.
                    proxyObject.Attributes.SetUserString(StringTable.GetString133(), SerializeTransform(target));
                    proxyObject.CommitChanges();
                    manager.UpdateObject(splatObject);
                    anyChanged = true;
                }
            }

            if (anyChanged)
            {
                SplatConduit.Instance?.MarkMergedDataDirty();
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// True when the proxy's stored transform differs from its SplatObject and equals the top of the given stack.
        /// </summary>
        private static bool GroupStepMatches(RhinoDoc doc, SplatObjectManager manager, Guid proxyId, Dictionary<Guid, Stack<Transform>> stacks)
        {
            // Decides whether a proxy shows that an undo or redo step reached it: it must differ
            // from its SplatObject and its stored matrix must equal the top of the supplied stack.
            SplatObject? splatObject = manager.GetObjectByProxyId(proxyId);
            if (splatObject == null)
                return false;
            RhinoObject? proxyObject = doc.Objects.FindId(proxyId);
            if (proxyObject == null)
                return false;

            Transform stored = ParseTransform(proxyObject.Attributes.GetUserString(StringTable.GetString133()));
            // A difference of 1e-6 or more in any matrix entry counts as changed.
            bool changed = !TransformsApproximatelyEqual(stored, splatObject.ModelTransform, 1e-6);
            if (!changed)
            {
                // When the matrices agree, the geometry is checked too: a box center more than
                // 0.001 away from where ModelTransform maps the world origin also counts as
                // changed.
                BoundingBox bbox = proxyObject.Geometry.GetBoundingBox(true);
                Point3d center = bbox.Center;
                Point3d origin = splatObject.ModelTransform * Point3d.Origin;
                if (center.DistanceTo(origin) > 0.001)
                    changed = true;
            }
            if (!changed)
                return false;

            // A step where the stored matrix, the model and the stack top are all Identity is
            // rejected, even if the geometry check above flagged a change.
            bool storedIsIdentity = TransformsApproximatelyEqual(stored, Transform.Identity, 1e-6);
            bool modelIsIdentity = TransformsApproximatelyEqual(splatObject.ModelTransform, Transform.Identity, 1e-6);
            if (stacks.ContainsKey(splatObject.ProxyObjectId) && stacks[splatObject.ProxyObjectId].Count > 0)
            {
                Transform top = stacks[splatObject.ProxyObjectId].Peek();
                bool storedMatchesTop = TransformsApproximatelyEqual(stored, top, 1e-6);
                bool topIsIdentity = TransformsApproximatelyEqual(top, Transform.Identity, 1e-6);
                if (storedMatchesTop && !(storedIsIdentity & modelIsIdentity & topIsIdentity))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the id list, so later changes to the caller's list do not alter the recorded
        /// group.
        /// </summary>
        private static void PushTransformGroup(List<Guid> proxyIds)
        {
            if (proxyIds == null || proxyIds.Count == 0)
                return;

            var group = new List<Guid>(proxyIds);
            _transformGroupUndoStack.Push(group);
            // A new step makes all redo groups stale, the same rule the per-proxy stacks follow.
            _transformGroupRedoStack.Clear();
            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug(StringTable.CachedString2106() + group.Count + StringTable.CachedString2107() + _transformGroupUndoStack.Count);
        }

        /// <summary>
        /// Computes a rigid transform (rotation and translation) that maps the original points onto the
        /// actual points, using two orthonormal frames built from the most distant centered point pairs.
        /// Falls back to a translation between centroids for degenerate point sets.
        /// </summary>
        private static Transform SolveRigidTransform(Point3d[] originalPoints, Point3d[] actualPoints)
        {
            // Empty or mismatched arrays return Identity rather than a partial fit.
            if (originalPoints == null || actualPoints == null ||
                originalPoints.Length == 0 || actualPoints.Length == 0 ||
                originalPoints.Length != actualPoints.Length)
            {
                return Transform.Identity;
            }

            int n = Math.Min(originalPoints.Length, actualPoints.Length);

            // 1. Compute centroids (center of point cloud mass)
            Point3d centroidOrig = Point3d.Origin;
            Point3d centroidActual = Point3d.Origin;

            for (int i = 0; i < n; i++)
            {
                centroidOrig += originalPoints[i];
                centroidActual += actualPoints[i];
            }

            // Example: points (0, 0, 0) and (2, 0, 0) have centroid (1, 0, 0); after both move by
            // (5, 0, 0) the actual centroid is (6, 0, 0).
            centroidOrig /= n;
            centroidActual /= n;

            // 2. Compute centered vectors
            Vector3d[] origCentered = new Vector3d[n];
            Vector3d[] actualCentered = new Vector3d[n];

            for (int i = 0; i < n; i++)
            {
                origCentered[i] = originalPoints[i] - centroidOrig;
                actualCentered[i] = actualPoints[i] - centroidActual;
            }

            // 3. Compute covariance matrix H = sum(origCentered_i * actualCentered_i^T)
            double[,] H = new double[3, 3];
            for (int i = 0; i < n; i++)
            {
                H[0, 0] += origCentered[i].X * actualCentered[i].X;
                H[0, 1] += origCentered[i].X * actualCentered[i].Y;
                H[0, 2] += origCentered[i].X * actualCentered[i].Z;

                H[1, 0] += origCentered[i].Y * actualCentered[i].X;
                H[1, 1] += origCentered[i].Y * actualCentered[i].Y;
                H[1, 2] += origCentered[i].Y * actualCentered[i].Z;

                H[2, 0] += origCentered[i].Z * actualCentered[i].X;
                H[2, 1] += origCentered[i].Z * actualCentered[i].Y;
                H[2, 2] += origCentered[i].Z * actualCentered[i].Z;
            }

            // 4. Choose the farthest LHS/RHS pair as the primary anchored axis so a tiny
            //    point cannot seed an undefined frame.
            Vector3d bestL0 = Vector3d.Zero;
            Vector3d bestR0 = Vector3d.Zero;
            double bestBasePairLengthSq = 0.0;

            for (int i = 0; i < n; i++)
            {
                // The score multiplies both squared lengths, so a point far from the centroid in
                // both sets wins; points within 0.001 of the original centroid are never chosen.
                double pairLengthSq = origCentered[i].SquareLength * actualCentered[i].SquareLength;
                if (pairLengthSq > bestBasePairLengthSq && origCentered[i].Length > 0.001)
                {
                    bestBasePairLengthSq = pairLengthSq;
                    bestL0 = origCentered[i];
                    bestR0 = actualCentered[i];
                }
            }

            // Both anchor vectors must be longer than 0.001 before they are unitized; otherwise
            // the frame method is skipped and the translation fallback is used.
            if (bestL0.Length > 0.001 && bestR0.Length > 0.001)
            {
                bestL0.Unitize();
                bestR0.Unitize();

                Vector3d bestL1 = Vector3d.Zero;
                Vector3d bestR1 = Vector3d.Zero;
                double bestPairLengthSq = 0.0;

                for (int i = 0; i < n; i++)
                {
                    // Removes each centered vector's component along the first axis (dot product
                    // times the axis), leaving the perpendicular part that seeds the second axis.
                    Vector3d l1 = origCentered[i] - origCentered[i] * bestL0 * bestL0;
                    Vector3d r1 = actualCentered[i] - actualCentered[i] * bestR0 * bestR0;

                    if (l1.Length > 0.001)
                    {
                        double pairLengthSq = l1.SquareLength * r1.SquareLength;
                        if (pairLengthSq > bestPairLengthSq)
                        {
                            bestPairLengthSq = pairLengthSq;
                            bestL1 = l1;
                            bestR1 = r1;
                        }
                    }
                }

                // If every point lies on one line through the centroid there is no perpendicular
                // part, so collinear sets end in the translation fallback.
                if (bestL1.Length > 0.001 && bestR1.Length > 0.001)
                {
                    bestL1.Unitize();
                    bestR1.Unitize();

                    // The cross products complete right-handed frames in both sets, so the result
                    // is always a proper rotation; a mirrored point set is still fitted with a
                    // rotation.
                    Vector3d bestL2 = Vector3d.CrossProduct(bestL0, bestL1);
                    Vector3d bestR2 = Vector3d.CrossProduct(bestR0, bestR1);

                    if (bestL2.Length > 0.001 && bestR2.Length > 0.001)
                    {
                        bestL2.Unitize();
                        bestR2.Unitize();

                        // 5. Ensure exact orthonormal bases
                        bestL1 = Vector3d.CrossProduct(bestL2, bestL0);
                        bestR1 = Vector3d.CrossProduct(bestR2, bestR0);

                        if (bestL1.Length > 0.001 && bestR1.Length > 0.001)
                        {
                            bestL1.Unitize();
                            bestR1.Unitize();

                            // 6. Build normalized frames O and A
                            Plane planeOrig = new Plane(centroidOrig, bestL0, bestL1);
                            // Each plane has its origin at its set's centroid and its axes along
                            // the two fitted directions; an invalid plane drops to the fallback.
                            Plane planeActual = new Plane(centroidActual, bestR0, bestR1);

                            if (planeOrig.IsValid && planeActual.IsValid)
                            {
                                // 7. Compute the orientation change between the two frames
                                Transform rotation = Transform.PlaneToPlane(planeOrig, planeActual);

                                // 8. Reset the translation component of this rotation block to zero
                                rotation.M03 = 0;
                                rotation.M13 = 0;
                                rotation.M23 = 0;

                                // 9. Calculate pure translation vector between centroids after applying the rotation
                                Point3d rotatedOrigCentroid = centroidOrig;
                                rotatedOrigCentroid.Transform(rotation);
                                // Zeroing the translation leaves a rotation about the world
                                // origin, so the rotated original centroid is moved onto the
                                // actual one by this vector. Example: for a pure move by (5, 0, 0)
                                // both frames match, the rotation is Identity and the translation
                                // is (5, 0, 0).
                                Vector3d translationVector = centroidActual - rotatedOrigCentroid;

                                Transform translation = Transform.Translation(translationVector);

                                // 10. Compose into final transformation T = Translation * Rotation
                                return translation * rotation;
                            }
                        }
                    }
                }
            }

            // Fallback: if the PointCloud is extremely small or degenerate, use simple translation-only
            return Transform.Translation(centroidActual - centroidOrig);
        }

        /// <summary>
        /// Multiplies the captured dynamic transforms into the ModelTransform of each proxy's SplatObject
        /// and records the previous transform on the undo stack.
        /// </summary>
        private static void ApplyDynamicTransforms(RhinoDoc doc)
        {
            // Each SplatObject with a captured dynamic transform gets that delta multiplied in;
            // previous values go on the per-proxy undo stacks and the touched ids become one
            // group.
            List<SplatObject> activeObjects = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList();
            bool anyApplied = false;
            var transformedIds = new List<Guid>();
            foreach (var splatObject in activeObjects)
            {
                if (splatObject.ProxyObjectId == Guid.Empty || !_dynamicTransforms.TryGetValue(splatObject.ProxyObjectId, out Transform deltaXform))
                    continue;

                Transform oldTransform = splatObject.ModelTransform;
                RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                // If the proxy's points still equal its starting transform applied to
                // OriginalPoints, the proxy did not move and no delta is applied, even though a
                // dynamic transform was captured.
                if (proxyObject != null
                    && _originalTransforms.TryGetValue(splatObject.ProxyObjectId, out Transform originalTransform)
                    && ProxyGeometryMatchesTransform(splatObject, proxyObject, originalTransform))
                    continue;

                // The delta acts after the existing transform. Example: a model translation of (1,
                // 0, 0) and a delta translation of (0, 2, 0) give (1, 2, 0).
                Transform newTransform = deltaXform * splatObject.ModelTransform;
                double determinant = newTransform.Determinant;
                // Near-singular results are rejected. Example: uniform scale 0.009 gives a
                // determinant of about 7.3e-7 and is skipped, while 0.1 gives 0.001 and passes.
                if (Math.Abs(determinant) < 1e-6)
                {
                    KrillLogger.Warn(StringTable.CachedString2108() + determinant.ToString(StringTable.CachedString2109()) + StringTable.GetString73());
                    continue;
                }

                splatObject.ModelTransform = newTransform;
                if (splatObject.OriginalBoundingBox.HasValue)
                {
                    BoundingBox newBbox = splatObject.OriginalBoundingBox.Value;
                    newBbox.Transform(splatObject.ModelTransform);
                    splatObject.BoundingBox = newBbox;
                }
                // An invalid product resets the model to Identity; the undo entry pushed below
                // still holds the value from before the delta.
                if (!splatObject.ModelTransform.IsValid)
                {
                    KrillLogger.Warn(StringTable.CachedString2110());
                    splatObject.ModelTransform = Transform.Identity;
                }

                if (!_proxyTransformUndoStacks.ContainsKey(splatObject.ProxyObjectId))
                {
                    _proxyTransformUndoStacks[splatObject.ProxyObjectId] = new Stack<Transform>();
                    _proxyTransformRedoStacks[splatObject.ProxyObjectId] = new Stack<Transform>();
                }
                // The pre-delta value is pushed even for a proxy with no history, creating both
                // stacks first; the redo stack is emptied because a new step makes it stale.
                _proxyTransformUndoStacks[splatObject.ProxyObjectId].Push(oldTransform);
                _proxyTransformRedoStacks[splatObject.ProxyObjectId].Clear();
                transformedIds.Add(splatObject.ProxyObjectId);

                if (proxyObject != null)
                {
                    // The serialized model is stored on the proxy so ReplayTransformGroup,
                    // GroupStepMatches and the copy logic can read it back from the user string.
                    proxyObject.Attributes.SetUserString(StringTable.GetString133(), SerializeTransform(splatObject.ModelTransform));
                    proxyObject.CommitChanges();
                }
                else
                {
                    KrillLogger.Warn(StringTable.CachedString2111());
                }
                SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(splatObject);
                anyApplied = true;
            }

            if (anyApplied)
            {
                KrillLogger.Debug(StringTable.CachedString2112());
                RefreshBoundingBoxFromTransforms(doc);
                // Only proxies that actually received a delta form the group, so skipped or
                // rejected proxies are not replayed with it.
                PushTransformGroup(transformedIds);
            }
        }

        /// <summary>
        /// Called AFTER the transform has been applied.
        /// </summary>
        private static void OnTransformObjects(object? sender, RhinoAfterTransformObjectsEventArgs e)
        {
            // Wrapper that resets both operation flags even if the inner handler throws.
            try
            {
                OnTransformObjectsInner(sender, e);
            }
            finally
            {
                _isTransformInProgress = false;
                _isCurrentTransformCopy = false;
            }
        }

        private static void OnTransformObjectsInner(object? sender, RhinoAfterTransformObjectsEventArgs e)
        {
            if (e == null)
                return;

            // Prevent recursion: if we're programmatically transforming, skip
            if (_isPerformingTransform)
                return;

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            LogTransactionSelectionState(doc, "OnTransformObjects(start)");
            // Container children are moved before the proxy deltas are applied;
            // ApplyContainerTransforms sets the recursion guard while it transforms them.
            ApplyContainerTransforms(doc, e);

            bool anyCloudTransformed = false;
            bool anyVolumeTransformed = false;
            var idsToRefresh = new HashSet<Guid>();
            // Assignment sets are rebuilt from the current SplatObjects rather than reused from
            // the before event.
            var allObjs = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList();
            var cutIds = new HashSet<Guid>(allObjs.Where(so => so != null && !so.IsDeleted && so.Cutters != null).SelectMany(so => so.Cutters).Where(c => c != Guid.Empty));
            var cropIds = new HashSet<Guid>(allObjs.Where(so => so != null && !so.IsDeleted && so.CropVolumes != null).SelectMany(so => so.CropVolumes).Where(c => c != Guid.Empty));
            var globalCutIds = new HashSet<Guid>(CutterAssignmentHelper.GetGlobalCutIds(doc));
            var globalCropIdsForRelated = new HashSet<Guid>(CropVolumeAssignmentHelper.GetGlobalCropIds(doc));

            // The object list is read by reflection; if the property is absent, the cloud flag
            // comes only from the drag state and volumes only from ids recorded in the before
            // event.
            var objectsProp = e.GetType().GetProperty("Objects");
            if (objectsProp != null)
            {
                var objs = objectsProp.GetValue(e) as IEnumerable;
                if (objs != null)
                {
                    foreach (var objObj in objs)
                    {
                        if (objObj is RhinoObject ro)
                        {
                            // The loop stops at the first proxy, so volumes listed after it add
                            // nothing in this pass; those rely on the ids recorded in the before
                            // event.
                            if (SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(ro.Id) != null) { anyCloudTransformed = true; break; }
                            try
                            {
                                string status = ro.Attributes.GetUserString(StringTable.GetText533());
                                string role = ro.Attributes.GetUserString(StringTable.GetText501());
                                bool isStatus = string.Equals(status, StringTable.GetString51(), StringComparison.OrdinalIgnoreCase);
                                bool isRole = !string.IsNullOrEmpty(role);
                                bool isCut = cutIds.Contains(ro.Id);
                                bool isCrop = cropIds.Contains(ro.Id);
                                bool isGCut = globalCutIds.Contains(ro.Id);
                                bool isGCrop = globalCropIdsForRelated.Contains(ro.Id);
                                if (isStatus | isRole | isCut | isCrop | isGCut | isGCrop)
                                {
                                    anyVolumeTransformed = true;
                                    idsToRefresh.Add(ro.Id);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            // An armed drag counts as a cloud transform even if no proxy appeared in the list.
            if (!anyCloudTransformed && _dynamicDragActive) anyCloudTransformed = true;
            // Dynamic transforms are read once more after the operation, overwriting values from
            // the last drawn frame.
            if (anyCloudTransformed || _dynamicDragActive || _dynamicTransforms.Count > 0)
            {
                foreach (var splatObject in allObjs)
                {
                    if (splatObject.ProxyObjectId == Guid.Empty) continue;
                    RhinoObject? proxy = doc.Objects.FindId(splatObject.ProxyObjectId);
                    if (proxy != null && proxy.GetDynamicTransform(out Transform xform))
                    {
                        _dynamicTransforms[splatObject.ProxyObjectId] = xform;
                    }
                }
            }
            // The drag flag is disarmed here for every operation, whichever branch follows.
            _dynamicDragActive = false;

            // With no proxy involved, all proxy state gathered in the before event is dropped.
            if (!anyCloudTransformed)
            {
                _dynamicTransforms.Clear();
                _currentTransforms.Clear();
                _originalTransforms.Clear();
                _originalBoundingBoxes.Clear();
                LogTransactionSelectionState(doc, StringTable.CachedString2115());
            }
            else if (_dynamicTransforms.Count > 0)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2116() + _dynamicTransforms.Count + StringTable.CachedString2117());
                // Dynamic transforms take priority; the preview matrices are discarded once these
                // have been applied.
                ApplyDynamicTransforms(doc);
                _dynamicTransforms.Clear();
                _currentTransforms.Clear();
            }
            else if (_currentTransforms.Count > 0)
            {
                // Fallback for transforms without a captured dynamic transform: the matrix read in
                // the before event is applied with the same skip, determinant, undo and
                // persistence rules as ApplyDynamicTransforms.
                KrillLogger.Debug(StringTable.CachedString2118());
                bool anyApplied = false;
                var transformedIds = new List<Guid>();
                foreach (var splatObject in allObjs)
                {
                    if (splatObject.ProxyObjectId == Guid.Empty || !_currentTransforms.TryGetValue(splatObject.ProxyObjectId, out Transform deltaXform))
                        continue;

                    Transform oldTransform = splatObject.ModelTransform;
                    RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                    if (proxyObject != null
                        && _originalTransforms.TryGetValue(splatObject.ProxyObjectId, out Transform originalTransform)
                        && ProxyGeometryMatchesTransform(splatObject, proxyObject, originalTransform))
                        continue;

                    // Same delta order as ApplyDynamicTransforms: the before-event matrix acts
                    // after the existing ModelTransform.
                    Transform newTransform = deltaXform * splatObject.ModelTransform;
                    double determinant = newTransform.Determinant;
                    if (Math.Abs(determinant) < 1e-6)
                    {
                        KrillLogger.Warn(StringTable.CachedString2119() + splatObject.DisplayName + StringTable.CachedString2120()
                            + determinant.ToString(StringTable.CachedString2109()) + StringTable.GetString73());
                        continue;
                    }

                    splatObject.ModelTransform = newTransform;
                    if (splatObject.OriginalBoundingBox.HasValue)
                    {
                        BoundingBox newBbox = splatObject.OriginalBoundingBox.Value;
                        newBbox.Transform(splatObject.ModelTransform);
                        splatObject.BoundingBox = newBbox;
                    }
                    if (!splatObject.ModelTransform.IsValid)
                    {
                        KrillLogger.Warn(StringTable.CachedString2121() + splatObject.DisplayName + StringTable.CachedString2122());
                        splatObject.ModelTransform = Transform.Identity;
                    }

                    if (!_proxyTransformUndoStacks.ContainsKey(splatObject.ProxyObjectId))
                    {
                        _proxyTransformUndoStacks[splatObject.ProxyObjectId] = new Stack<Transform>();
                        _proxyTransformRedoStacks[splatObject.ProxyObjectId] = new Stack<Transform>();
                    }
                    _proxyTransformUndoStacks[splatObject.ProxyObjectId].Push(oldTransform);
                    _proxyTransformRedoStacks[splatObject.ProxyObjectId].Clear();
                    transformedIds.Add(splatObject.ProxyObjectId);

                    if (proxyObject != null)
                    {
                        proxyObject.Attributes.SetUserString(StringTable.GetString133(), SerializeTransform(splatObject.ModelTransform));
                        proxyObject.CommitChanges();
                    }
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(splatObject);
                    anyApplied = true;
                }

                if (anyApplied)
                {
                    KrillLogger.Debug(StringTable.CachedString2123());
                    RefreshBoundingBoxFromTransforms(doc);
                    PushTransformGroup(transformedIds);
                }
                // Preview matrices are cleared whether or not any proxy took one.
                _currentTransforms.Clear();
            }
            else
            {
                KrillLogger.Debug(StringTable.CachedString2124());
            }

            // Volumes flagged in either event are merged; each gets its GPU cutter cache entry
            // invalidated so the changed shape is used on the next draw.
            bool refreshVolumes = anyVolumeTransformed || _transformedVolumeIds.Count > 0;
            foreach (Guid id in _transformedVolumeIds)
                idsToRefresh.Add(id);

            if (refreshVolumes && idsToRefresh.Count > 0)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2125() + string.Join(StringTable.GetString118(), idsToRefresh));
                // Without a GPU renderer no cache entry is touched, but the views still redraw.
                var renderer = SplatConduit.Instance?.GetGpuRenderer();
                if (renderer != null)
                {
                    foreach (Guid id in idsToRefresh)
                        renderer.InvalidateCutterCacheEntry(id);
                }
                doc.Views.Redraw();
                LogTransactionSelectionState(doc, StringTable.CachedString2126());
            }

            // Per-operation state is always cleared at the end, so the next before event records
            // fresh starting values.
            _transformedVolumeIds.Clear();
            _originalTransforms.Clear();
            _originalBoundingBoxes.Clear();
            LogTransactionSelectionState(doc, StringTable.CachedString2127());
        }

        /// <summary>
        /// Logs the selected object ids under a label; any exception is logged at debug level and
        /// swallowed.
        /// </summary>
        private static void LogTransactionSelectionState(RhinoDoc doc, string label)
        {
            if (doc == null)
                return;

            try
            {
                IEnumerable<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false);
                List<RhinoObject>? selectedList = selected?.ToList();
                int count = selectedList?.Count ?? 0;
                string ids = selectedList == null
                    ? string.Empty
                    : string.Join(StringTable.GetString118(), selectedList.Where(o => o != null).Select(o => o.Id.ToString(StringTable.GetString152())));
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(label + StringTable.CachedString2128() + count + StringTable.CachedString2129() + ids + StringTable.GetString349());
            }
            catch (Exception ex)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(label + StringTable.CachedString2130() + ex.Message);
            }
        }

        /// <summary>
        /// True when the proxy geometry already equals the original points under <paramref name="transform"/>,
        /// i.e. the proxy was not moved by the transform.
        /// </summary>
        private static bool ProxyGeometryMatchesTransform(SplatObject splatObject, RhinoObject proxyObject, Transform transform)
        {
            // A stored starting box that differs by more than 0.001 in any corner coordinate from
            // the current box shows the proxy moved, so this returns false early.
            if (_originalBoundingBoxes.TryGetValue(splatObject.ProxyObjectId, out BoundingBox originalBbox))
            {
                BoundingBox currentBbox = proxyObject.Geometry.GetBoundingBox(true);
                if (originalBbox.IsValid && currentBbox.IsValid && !BoundingBoxesApproximatelyEqual(originalBbox, currentBbox, 0.001))
                    return false;
            }

            // Without OriginalPoints, or when the proxy is not a point cloud or has a different
            // point count, the proxy is treated as moved.
            if (splatObject.OriginalPoints == null || splatObject.OriginalPoints.Length == 0)
                return false;

            PointCloud? cloud = proxyObject?.Geometry as PointCloud;
            if (cloud == null)
                return false;

            Point3d[] points = cloud.GetPoints();
            if (points == null)
                return false;
            if (points.Length != splatObject.OriginalPoints.Length)
                return false;

            int count = points.Length;
            if (count == 0)
                return false;

            // Samples about 64 evenly spaced points. Example: 1000 points give step 1000 / 64 = 15
            // and check indices 0, 15, ..., 990, which is 67 points; 10 points give step 1 and
            // check every point.
            int sampleCount = Math.Min(64, count);
            int step = Math.Max(1, count / sampleCount);
            for (int i = 0; i < count; i += step)
            {
                Point3d expected = splatObject.OriginalPoints[i];
                expected.Transform(transform);
                if (expected.DistanceTo(points[i]) > 0.001)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Per-coordinate comparison with an inclusive tolerance, unlike the strict tolerance in
        /// TransformsApproximatelyEqual.
        /// </summary>
        private static bool BoundingBoxesApproximatelyEqual(BoundingBox a, BoundingBox b, double tolerance)
        {
            return Math.Abs(a.Min.X - b.Min.X) <= tolerance
                && Math.Abs(a.Min.Y - b.Min.Y) <= tolerance
                && Math.Abs(a.Min.Z - b.Min.Z) <= tolerance
                && Math.Abs(a.Max.X - b.Max.X) <= tolerance
                && Math.Abs(a.Max.Y - b.Max.Y) <= tolerance
                && Math.Abs(a.Max.Z - b.Max.Z) <= tolerance;
        }

        /// <summary>
        /// Marks SplatObjects whose proxy object no longer exists in the document as deleted.
        /// </summary>
        private static void MarkMissingProxiesDeleted(RhinoDoc doc)
        {
            // Flags a SplatObject deleted when FindId no longer returns its proxy; it never clears
            // the flag, RestoreUndeletedProxies does that.
            if (doc == null)
                return;

            Stopwatch stopwatch = Stopwatch.StartNew();
            List<SplatObject> allObjects = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList();
            bool anyChanged = false;
            int checkedCount = 0;
            int deletedCount = 0;
            foreach (var splatObject in allObjects)
            {
                if (splatObject.IsDeleted)
                    continue;

                checkedCount++;
                if (doc.Objects.FindId(splatObject.ProxyObjectId) == null)
                {
                    splatObject.IsDeleted = true;
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(splatObject);
                    anyChanged = true;
                    deletedCount++;
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.CachedString2131() + splatObject.DisplayName + StringTable.CachedString2132() + splatObject.ProxyObjectId + StringTable.GetString73());
                }
            }
            stopwatch.Stop();

            if (anyChanged)
            {
                SplatConduit.Instance?.MarkMergedDataDirty();
                KrillLogger.Debug(StringTable.CachedString2133());
            }
            // Timing is logged when something changed or the scan took 50 ms or more.
            if (anyChanged || stopwatch.ElapsedMilliseconds >= 50L)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2134() + checkedCount + StringTable.CachedString2135() + deletedCount
                        + StringTable.CachedString2136() + stopwatch.Elapsed.TotalMilliseconds.ToString(StringTable.GetString302()) + StringTable.GetText560());
            }
        }

        private static void OnDocumentLoaded(object? sender, DocumentOpenEventArgs e)
        {
            if (e?.Document == null)
                return;

            // Passes isUndoRedo false, so ReplayTransformGroup returns before changing anything.
            ReplayTransformGroup(e.Document, false, false);
        }

        /// <summary>
        /// Runs after every command: finds its name, handles undo and redo when the UndoRedo event
        /// is not subscribed, prunes deleted proxies and volumes, and adopts copied proxies and
        /// volumes.
        /// </summary>
        private static void OnEndCommand(object? sender, CommandEventArgs e)
        {
            if (e == null)
                return;

            string? commandName = null;
            try
            {
                Type argsType = e.GetType();
                // The name is found by reflection, first on the arguments, then on their command
                // object through two property names; any exception leaves whatever was found so
                // far, possibly null.
                PropertyInfo? nameProp = argsType.GetProperty(StringTable.CachedString2137(), BindingFlags.Instance | BindingFlags.Public);
                if (nameProp != null)
                    commandName = nameProp.GetValue(e) as string;

                if (string.IsNullOrEmpty(commandName))
                {
                    PropertyInfo? commandProp = argsType.GetProperty(StringTable.CachedString2138(), BindingFlags.Instance | BindingFlags.Public);
                    if (commandProp != null)
                    {
                        object? command = commandProp.GetValue(e);
                        if (command != null)
                        {
                            PropertyInfo? englishNameProp = command.GetType().GetProperty(StringTable.CachedString1726(), BindingFlags.Instance | BindingFlags.Public);
                            if (englishNameProp != null)
                                commandName = englishNameProp.GetValue(command) as string;
                            if (string.IsNullOrEmpty(commandName))
                            {
                                PropertyInfo? localNameProp = command.GetType().GetProperty(StringTable.CachedString1728(), BindingFlags.Instance | BindingFlags.Public);
                                if (localNameProp != null)
                                    commandName = localNameProp.GetValue(command) as string;
                            }
                        }
                    }
                }

                // Last resort: the first public string property whose value contains either the
                // undo or the redo table text becomes the command name.
                if (string.IsNullOrEmpty(commandName))
                {
                    foreach (PropertyInfo prop in argsType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (prop.PropertyType != typeof(string))
                            continue;
                        string? value = prop.GetValue(e) as string;
                        if (string.IsNullOrEmpty(value))
                            continue;
                        if (value.Contains(StringTable.CachedString1506(), StringComparison.OrdinalIgnoreCase)
                            || value.Contains(StringTable.CachedString1507(), StringComparison.OrdinalIgnoreCase))
                        {
                            commandName = value;
                            break;
                        }
                    }
                }
            }
            catch { }

            // Matching is case-insensitive containment, so longer command names that include the
            // undo or redo text also count.
            bool isUndo = !string.IsNullOrEmpty(commandName)
                && (commandName.Equals(StringTable.CachedString1506(), StringComparison.OrdinalIgnoreCase)
                    || commandName.Contains(StringTable.CachedString1506(), StringComparison.OrdinalIgnoreCase));
            bool isRedo = !string.IsNullOrEmpty(commandName)
                && (commandName.Equals(StringTable.CachedString1507(), StringComparison.OrdinalIgnoreCase)
                    || commandName.Contains(StringTable.CachedString1507(), StringComparison.OrdinalIgnoreCase));

            if (isUndo || isRedo)
            {
                // The UndoRedo event handles these when it is available
                if (_isInUndoRedoEventHandler)
                    return;

                // The fallback is not started while OnUndoRedo is running; it runs on a
                // thread-pool task after a 50 ms delay and reads the active document again after
                // that delay.
                if (!_isUndoRedoInProgress)
                {
                    Task.Run(async () =>
                    {
                        await Task.Delay(50);
                        RhinoDoc? activeDoc = RhinoDoc.ActiveDoc;
                        if (activeDoc == null)
                            return;

                        // Same steps as OnUndoRedo except that enabled and volume syncing come
                        // after the replay and the InDef step is not run.
                        bool restoredAny = RestoreUndeletedProxies(activeDoc);
                        MarkMissingProxiesDeleted(activeDoc);
                        if (!restoredAny)
                            ReplayTransformGroup(activeDoc, isRedo, true);
                        SyncEnabledStateFromProxies(activeDoc);
                        SyncVolumeAssignmentsFromProxies(activeDoc);
                        RefreshBoundingBoxFromTransforms(activeDoc);
                        KrillPanel.RequestRefresh();
                    });
                }
            }

            // An empty command name also triggers the pruning, so commands whose name could not be
            // found still clean up deleted proxies and volumes.
            if (string.IsNullOrEmpty(commandName)
                || commandName.Contains(StringTable.CachedString1505(), StringComparison.OrdinalIgnoreCase)
                || commandName.Equals(StringTable.CachedString1505(), StringComparison.OrdinalIgnoreCase))
            {
                RhinoDoc? doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    MarkMissingProxiesDeleted(doc);
                    CutterAssignmentHelper.RemoveMissingCutters(doc);
                    CropVolumeAssignmentHelper.RemoveMissingCropVolumes(doc);
                    KrillPanel.RequestRefresh();
                }
            }

            // Undo and redo never adopt copies; every other command tries both proxy and volume
            // adoption.
            if (!isUndo && !isRedo)
            {
                RhinoDoc? doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    AdoptCopiedProxyClouds(doc, commandName);
                    AdoptCopiedVolumes(doc, commandName);
                }
            }
        }

        /// <summary>
        /// Registers copied proxy point clouds that have no SplatObject yet as new SplatObjects
        /// that share the splat data of their source.
        /// </summary>
        private static void AdoptCopiedProxyClouds(RhinoDoc doc, string? commandName)
        {
            if (doc == null)
                return;

            // Proxies copied inside the block editor are not adopted.
            KrillBlockEditState? editState = KrillPlugin.GetEditState(doc);
            if (editState != null && editState.InEdit)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2139() + StringTable.CachedString2140()
                        + editState.EditingDefId.ToString(StringTable.GetString152()) + StringTable.CachedString2141());
                return;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            var candidates = new List<RhinoObject>();
            var seenIds = new HashSet<Guid>();
            bool usedFullScan = false;
            // Selected objects are checked first; the id set keeps each object from being added
            // twice.
            IEnumerable<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false);
            if (selected != null)
            {
                foreach (var rhinoObject in selected)
                {
                    if (rhinoObject != null && IsUnregisteredProxyCloud(rhinoObject) && seenIds.Add(rhinoObject.Id))
                        candidates.Add(rhinoObject);
                }
            }

            // A full document scan happens only when nothing suitable is selected, the command
            // name matches a tracked command, and the document already holds Krill content.
            if (candidates.Count == 0)
            {
                if (!IsTrackedCommand(commandName))
                    return;
                if (!HasKrillContent(doc))
                    return;

                usedFullScan = true;
                List<RhinoObject> allDocObjects = doc.Objects.ToList();
                if (allDocObjects.Count == 0)
                    return;
                foreach (var rhinoObject in allDocObjects)
                {
                    if (rhinoObject != null && IsUnregisteredProxyCloud(rhinoObject) && seenIds.Add(rhinoObject.Id))
                        candidates.Add(rhinoObject);
                }
            }

            if (candidates.Count == 0)
                return;

            bool anyAdopted = false;
            int adoptedCount = 0;
            foreach (var rhinoObject in candidates)
            {
                if (rhinoObject == null)
                    continue;
                PointCloud? cloud = rhinoObject.Geometry as PointCloud;
                if (cloud == null || SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(rhinoObject.Id) != null)
                    continue;

                // A copy whose source cannot be found or has no splat data stays unregistered.
                SplatObject? source = FindSourceSplatObject(rhinoObject);
                if (source == null || source.SplatData == null || source.SplatData.Length == 0)
                    continue;

                // The source's ModelTransform is brought up to date from its proxy first, because
                // the copy's transform is derived from it.
                SyncSourceTransformFromProxy(doc, source);
                SplatObject? copy = CreateSplatObjectForCopy(doc, rhinoObject, cloud, source);
                if (copy != null && SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).AddObject(copy))
                {
                    // Only after AddObject succeeds is the proxy id registered for persistence and
                    // the copy given its base undo entry.
                    Krill.Commands.ImportPlyCommand.RegisterProxyIdForPersistence(doc, rhinoObject.Id);
                    InitializeTransformHistory(copy);
                    anyAdopted = true;
                    adoptedCount++;
                }
            }

            if (anyAdopted)
            {
                if (KrillLogger.IsInfoEnabled)
                    KrillLogger.Info(StringTable.CachedString2142() + adoptedCount + StringTable.CachedString2143());
                SplatConduit.Instance?.MarkMergedDataDirty();
            }

            stopwatch.Stop();
            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug(StringTable.CachedString2144() + (usedFullScan ? StringTable.CachedString2146() : StringTable.CachedString2145()) + StringTable.GetString142()
                    + StringTable.CachedString2147() + candidates.Count + StringTable.CachedString2148() + adoptedCount
                    + StringTable.CachedString2136() + stopwatch.Elapsed.TotalMilliseconds.ToString(StringTable.GetString302()) + StringTable.GetText560());
        }

        /// <summary>
        /// Case-insensitive containment against a fixed list of table names plus the literal
        /// Transform; null or blank names are never tracked.
        /// </summary>
        private static bool IsTrackedCommand(string? commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName))
                return false;

            return commandName.Contains(StringTable.CachedString1503(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains(StringTable.GetString221(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains(StringTable.CachedString2149(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains(StringTable.CachedString1496(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains(StringTable.CachedString1495(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains(StringTable.CachedString1488(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains(StringTable.CachedString1489(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains(StringTable.CachedString1491(), StringComparison.OrdinalIgnoreCase)
                || commandName.Contains("Transform", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Assigns copied cutters and crop volumes to the same SplatObjects and global lists as their source volume.
        /// </summary>
        private static void AdoptCopiedVolumes(RhinoDoc doc, string? commandName)
        {
            if (doc == null)
                return;

            // Template ids of assigned volumes are refreshed before any candidates are collected.
            RefreshVolumeTemplateIds(doc);

            var candidates = new List<RhinoObject>();
            var seenIds = new HashSet<Guid>();
            IEnumerable<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false);
            if (selected != null)
            {
                foreach (var rhinoObject in selected)
                {
                    if (rhinoObject != null && IsUnassignedVolumeCandidate(doc, rhinoObject) && seenIds.Add(rhinoObject.Id))
                        candidates.Add(rhinoObject);
                }
            }

            // Same selection-first, full-scan-second rule as AdoptCopiedProxyClouds, without the
            // block-editor check.
            if (candidates.Count == 0)
            {
                if (!IsTrackedCommand(commandName))
                    return;
                if (!HasKrillContent(doc))
                    return;

                foreach (RhinoObject rhinoObject in doc.Objects)
                {
                    if (rhinoObject != null && IsUnassignedVolumeCandidate(doc, rhinoObject) && seenIds.Add(rhinoObject.Id))
                        candidates.Add(rhinoObject);
                }
            }

            if (candidates.Count == 0)
                return;

            bool anyAdopted = false;
            int adoptedCount = 0;
            foreach (var copy in candidates)
            {
                // Only copies whose stored source id names a different, live object can be
                // adopted.
                RhinoObject? source = FindSourceVolume(doc, copy);
                if (source != null && AdoptCopiedVolume(doc, copy, source))
                {
                    anyAdopted = true;
                    adoptedCount++;
                }
            }

            if (anyAdopted)
            {
                if (KrillLogger.IsInfoEnabled)
                    KrillLogger.Info(StringTable.CachedString2142() + adoptedCount + StringTable.CachedString2150());
                SplatConduit.Instance?.MarkMergedDataDirty();
                KrillPanel.RequestRefresh();
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Any SplatObject, registered definition, or document-wide cutter or crop id counts as
        /// content.
        /// </summary>
        private static bool HasKrillContent(RhinoDoc doc)
        {
            try
            {
                if (SplatObjectManager.ForDoc(doc).Count > 0)
                    return true;
                if (KrillPlugin.GetDefRegistry(doc)?.Count > 0)
                    return true;
                if (CutterAssignmentHelper.GetGlobalCutIds(doc).Count > 0)
                    return true;
                if (CropVolumeAssignmentHelper.GetGlobalCropIds(doc).Count > 0)
                    return true;
                return false;
            }
            catch
            {
                // An exception counts as content, so the caller goes ahead with the scan instead
                // of skipping it.
                return true;
            }
        }

        /// <summary>
        /// Sets the template id of every cutter and crop volume assigned to a live SplatObject, and
        /// of every document-wide crop, to that object's own id.
        /// </summary>
        private static void RefreshVolumeTemplateIds(RhinoDoc doc)
        {
            if (doc == null)
                return;

            foreach (var splatObject in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects())
            {
                if (splatObject == null || splatObject.IsDeleted)
                    continue;

                if (splatObject.Cutters != null)
                {
                    foreach (Guid cutterId in splatObject.Cutters.Where(id => id != Guid.Empty))
                    {
                        RhinoObject? cutter = doc.Objects.FindId(cutterId);
                        if (cutter != null) CutterVisibilityHelper.SetVolumeTemplateId(doc, cutter, cutter.Id);
                    }
                }
                if (splatObject.CropVolumes != null)
                {
                    foreach (Guid cropId in splatObject.CropVolumes.Where(id => id != Guid.Empty))
                    {
                        RhinoObject? crop = doc.Objects.FindId(cropId);
                        if (crop != null) CutterVisibilityHelper.SetVolumeTemplateId(doc, crop, crop.Id);
                    }
                }
            }

            foreach (Guid cropId in CropVolumeAssignmentHelper.GetGlobalCropIds(doc).Where(id => id != Guid.Empty))
            {
                RhinoObject? cropObj = doc.Objects.FindId(cropId);
                if (cropObj != null) CutterVisibilityHelper.SetVolumeTemplateId(doc, cropObj, cropObj.Id);
            }
        }

        /// <summary>
        /// Rejects dead or non-volume objects, objects the two helper reference checks report, and
        /// ids already in the document-wide cutter list.
        /// </summary>
        private static bool IsUnassignedVolumeCandidate(RhinoDoc doc, RhinoObject rhinoObject)
        {
            if (doc == null || rhinoObject == null || rhinoObject.IsDeleted)
                return false;
            if (!IsVolumeObject(rhinoObject))
                return false;
            if (CutterAssignmentHelper.IsCutterReferenced(rhinoObject.Id))
                return false;
            if (CropVolumeAssignmentHelper.IsCropReferenced(doc, rhinoObject.Id))
                return false;
            if (CutterAssignmentHelper.GetGlobalCutIds(doc).Contains(rhinoObject.Id))
                return false;
            return true;
        }

        /// <summary>
        /// Only meshes, Breps and extrusions qualify, and only with a matching status string, the
        /// role value ReconcileVolumeObjects treats as crop, or a matching marker string.
        /// </summary>
        private static bool IsVolumeObject(RhinoObject rhinoObject)
        {
            if (rhinoObject == null || rhinoObject.Geometry == null)
                return false;
            if (!(rhinoObject.Geometry is Mesh || rhinoObject.Geometry is Brep || rhinoObject.Geometry is Extrusion))
                return false;

            string status = rhinoObject.Attributes.GetUserString(StringTable.GetText533());
            string role = rhinoObject.Attributes.GetUserString(StringTable.GetText501());
            string marker = rhinoObject.Attributes.GetUserString(StringTable.CachedString1715());
            return string.Equals(status, StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, StringTable.GetText517(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(marker, StringTable.GetString51(), StringComparison.OrdinalIgnoreCase);
        }

        private static RhinoObject? FindSourceVolume(RhinoDoc doc, RhinoObject copy)
        {
            if (doc == null || copy == null)
                return null;

            // The source id must parse, be non-empty and differ from the copy's own id; a copy
            // still pointing at itself is not adopted.
            if (Guid.TryParse(copy.Attributes.GetUserString(StringTable.CachedString1716()), out Guid sourceId)
                && sourceId != Guid.Empty && sourceId != copy.Id)
            {
                RhinoObject? source = doc.Objects.FindId(sourceId);
                if (source != null && !source.IsDeleted)
                    return source;
            }
            return null;
        }

        /// <summary>
        /// The copy joins every owner of the source: each SplatObject whose cutter or crop list
        /// holds the source, and each document-wide list the source belongs to.
        /// </summary>
        private static bool AdoptCopiedVolume(RhinoDoc doc, RhinoObject copy, RhinoObject source)
        {
            if (doc == null || copy == null || source == null)
                return false;

            bool anyChanged = false;
            bool cuttersChanged = false;
            bool cropsChanged = false;
            Guid sourceId = source.Id;
            Guid copyId = copy.Id;
            var cutterOwners = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects()
                .Where(s => s != null && !s.IsDeleted && s.Cutters != null && s.Cutters.Contains(sourceId)).ToList();
            var cropOwners = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects()
                .Where(s => s != null && !s.IsDeleted && s.CropVolumes != null && s.CropVolumes.Contains(sourceId)).ToList();
            bool isGlobalCrop = CropVolumeAssignmentHelper.GetGlobalCropIds(doc).Contains(sourceId);
            bool isGlobalCut = CutterAssignmentHelper.GetGlobalCutIds(doc).Contains(sourceId);

            // A source with no owner and no document-wide membership leaves the copy unassigned.
            if (cutterOwners.Count == 0 && cropOwners.Count == 0 && !isGlobalCrop && !isGlobalCut)
                return false;

            if (cutterOwners.Count > 0)
            {
                CutterVisibilityHelper.MoveObjectToInternalCuttersLayer(doc, copy, true);
                foreach (var owner in cutterOwners)
                {
                    if (owner.Cutters.Contains(copyId))
                        continue;
                    owner.Cutters.Add(copyId);
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(owner);
                    CutterAssignmentHelper.SyncCutterIdsToProxy(doc, owner);
                    anyChanged = true;
                    cuttersChanged = true;
                }
            }

            // Crop handling moves the copy to the internal crop layer once, then adds it to each
            // owner that does not list it yet.
            if (cropOwners.Count > 0 | isGlobalCrop)
            {
                CutterVisibilityHelper.MoveObjectToInternalCropLayer(doc, copy, true);
                foreach (var owner in cropOwners)
                {
                    if (owner.CropVolumes.Contains(copyId))
                        continue;
                    owner.CropVolumes.Add(copyId);
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(owner);
                    CropVolumeAssignmentHelper.SyncCropIdsToProxy(doc, owner);
                    anyChanged = true;
                    cropsChanged = true;
                }
                if (isGlobalCrop)
                {
                    bool added = CropVolumeAssignmentHelper.AddGlobalCropIds(doc, new Guid[] { copyId }) > 0;
                    anyChanged |= added;
                    cropsChanged |= added;
                }
            }

            // The helper's returned count decides whether the document-wide cutter addition counts
            // as a change.
            if (isGlobalCut)
            {
                CutterVisibilityHelper.MoveObjectToInternalCuttersLayer(doc, copy, true);
                bool added = CutterAssignmentHelper.AddGlobalCutIds(doc, new Guid[] { copyId }) > 0;
                anyChanged |= added;
                cuttersChanged |= added;
            }

            // Template id, state reconciliation and naming run only when the copy was actually
            // added somewhere.
            if (anyChanged)
            {
                CutterVisibilityHelper.SetVolumeTemplateId(doc, copy, copyId);
                if (cuttersChanged)
                    CutterVisibilityHelper.ReconcileCutterObjectState(doc, copyId);
                if (cropsChanged)
                    CutterVisibilityHelper.ReconcileCropObjectState(doc, copyId);
                AssignCopyName(doc, copyId, source);
            }
            return anyChanged;
        }

        /// <summary>
        /// Gives a copied volume the source's name with the next free number.
        /// </summary>
        private static void AssignCopyName(RhinoDoc doc, Guid copyId, RhinoObject source)
        {
            // Works on the name user string, not the object name; a source without one leaves the
            // copy's name unchanged.
            if (doc == null || source == null || copyId == Guid.Empty)
                return;

            string sourceName = source.Attributes.GetUserString(StringTable.CachedString1717());
            if (string.IsNullOrEmpty(sourceName))
                return;

            string baseName = sourceName;
            // When the name matches the table pattern, capture group 1 becomes the base, so a
            // numbered name shares the base of the name it was numbered from.
            Match match = Regex.Match(sourceName, StringTable.CachedString2151(), RegexOptions.IgnoreCase);
            if (match.Success)
                baseName = match.Groups[1].Value;

            string prefix = baseName + StringTable.CachedString2152();
            int highestNumber = 0;
            // Collects every volume id in any list, plus the copy itself, so numbering looks at
            // all volumes and not only those of the source's owners.
            var volumeIds = new HashSet<Guid>();
            foreach (Guid id in CutterAssignmentHelper.GetGlobalCutIds(doc))
                volumeIds.Add(id);
            foreach (Guid id in CropVolumeAssignmentHelper.GetGlobalCropIds(doc))
                volumeIds.Add(id);
            foreach (var splatObject in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects())
            {
                if (splatObject == null || splatObject.IsDeleted)
                    continue;
                if (splatObject.Cutters != null)
                {
                    foreach (Guid id in splatObject.Cutters)
                        volumeIds.Add(id);
                }
                if (splatObject.CropVolumes != null)
                {
                    foreach (Guid id in splatObject.CropVolumes)
                        volumeIds.Add(id);
                }
            }
            volumeIds.Add(copyId);

            int sameNameCount = 0;
            foreach (Guid id in volumeIds)
            {
                RhinoObject? volume = doc.Objects.FindId(id);
                if (volume == null || volume.IsDeleted)
                    continue;
                string name = volume.Attributes.GetUserString(StringTable.CachedString1717());
                if (string.IsNullOrEmpty(name))
                    continue;
                // A name counts toward the numbering only when the trimmed text after the prefix
                // parses as an integer.
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(name.Substring(prefix.Length).Trim(), out int number)
                    && number > highestNumber)
                {
                    highestNumber = number;
                }
                // Names equal to the base or to the full source name are counted separately; if
                // the copy still carries the source's name, it is counted too.
                if (string.Equals(name, baseName, StringComparison.Ordinal) || string.Equals(name, sourceName, StringComparison.Ordinal))
                    sameNameCount++;
            }

            // Example: numbered names up to 3 with one plain match give max(4, 4) = 4; no numbered
            // names but five plain matches give max(1, 5) = 5.
            int nextNumber = Math.Max(highestNumber + 1, sameNameCount > 1 ? sameNameCount : highestNumber + 1);
            string newName = baseName + StringTable.CachedString2152() + nextNumber;
            RhinoObject? copy = doc.Objects.FindId(copyId);
            if (copy != null)
            {
                copy.Attributes.SetUserString(StringTable.CachedString1717(), newName);
                copy.CommitChanges();
            }
        }

        /// <summary>
        /// A live point cloud with proxy markers that no SplatObject claims yet.
        /// </summary>
        private static bool IsUnregisteredProxyCloud(RhinoObject rhinoObject)
        {
            if (rhinoObject == null || rhinoObject.IsDeleted)
                return false;
            if (!(rhinoObject.Geometry is PointCloud))
                return false;
            if (!HasProxyMarkers(rhinoObject))
                return false;
            return SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(rhinoObject.Id) == null;
        }

        private static bool HasProxyMarkers(RhinoObject rhinoObject)
        {
            if (rhinoObject == null)
                return false;

            // Any one of the marker string, a file path or a relative path is enough; when all
            // three are absent, the object name prefix decides.
            if (!string.Equals(rhinoObject.Attributes.GetUserString(StringTable.GetString50()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(rhinoObject.Attributes.GetUserString(StringTable.GetString57()))
                && string.IsNullOrWhiteSpace(rhinoObject.Attributes.GetUserString(StringTable.GetString74())))
            {
                return rhinoObject.Attributes.Name?.StartsWith(StringTable.CachedString2153(), StringComparison.OrdinalIgnoreCase) ?? false;
            }
            return true;
        }

        /// <summary>
        /// Finds the SplatObject a copied proxy was made from: by stored id, then file path, file name, display name.
        /// </summary>
        private static SplatObject? FindSourceSplatObject(RhinoObject proxyObject)
        {
            if (proxyObject == null)
                return null;

            // A stored SplatObject id that resolves to a live SplatObject wins outright, before
            // any name matching.
            if (Guid.TryParse(proxyObject.Attributes.GetUserString(StringTable.GetText503()), out Guid splatId))
            {
                SplatObject? existing = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObject(splatId);
                if (existing != null && !existing.IsDeleted)
                    return existing;
            }

            string filePath = proxyObject.Attributes.GetUserString(StringTable.GetString57());
            string relativePath = proxyObject.Attributes.GetUserString(StringTable.GetString74());
            string displayName = proxyObject.Attributes.GetUserString(StringTable.GetString75());
            // Candidates exclude the proxy itself and SplatObjects without splat data; at each
            // stage the first match in manager order is used.
            var candidates = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects()
                .Where(s => s != null && !s.IsDeleted && s.ProxyObjectId != proxyObject.Id && s.SplatData != null).ToList();
            if (candidates.Count == 0)
                return null;

            // Full paths are compared case-insensitively after NormalizePath, which returns the
            // raw text if GetFullPath throws.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                string targetFilePath = NormalizePath(filePath);
                SplatObject? match = candidates.FirstOrDefault(s => string.Equals(NormalizePath(s.FilePath), targetFilePath, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            // The relative path is reduced to its file name and compared with the file name of
            // each candidate's FilePath.
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                string targetFileName = Path.GetFileName(relativePath);
                SplatObject? match = candidates.FirstOrDefault(s => string.Equals(Path.GetFileName(s.FilePath), targetFileName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                SplatObject? match = candidates.FirstOrDefault(s => string.Equals(s.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            return null;
        }

        private static SplatObject? CreateSplatObjectForCopy(RhinoDoc doc, RhinoObject proxyObject, PointCloud cloud, SplatObject source)
        {
            if (doc == null || proxyObject == null || cloud == null || source == null || source.SplatData == null)
                return null;

            // The copy takes the source's splat data and layout fields as they are, gets its own
            // unique display name and proxy id, and starts with empty cutter and crop lists.
            var copy = new SplatObject
            {
                FilePath = source.FilePath,
                DisplayName = MakeUniqueCopyName(source.DisplayName),
                SplatData = source.SplatData,
                LeafCount = source.LeafCount,
                LeavesInStoredOrder = source.LeavesInStoredOrder,
                PacketQuantRanges = source.PacketQuantRanges,
                SourceIndices = source.SourceIndices,
                LeafOrderVersion = source.LeafOrderVersion,
                ProxyObjectId = proxyObject.Id,
                OriginalBoundingBox = source.OriginalBoundingBox,
                IsDeleted = false,
                IsEnabled = ParseBool(proxyObject.Attributes.GetUserString(StringTable.GetString76()), source.IsEnabled),
                Cutters = new List<Guid>(),
                CropVolumes = new List<Guid>()
            };

            // Source points are reused when present; otherwise the copy proxy's current points
            // become its OriginalPoints.
            if (source.OriginalPoints != null && source.OriginalPoints.Length != 0)
                copy.OriginalPoints = source.OriginalPoints;
            else
                copy.OriginalPoints = cloud.GetPoints().ToArray();

            // The copy's box is the source's original box under the copy's own transform.
            Transform copyTransform = ComputeCopyTransform(doc, proxyObject, cloud, source);
            copy.ModelTransform = copyTransform;
            if (copy.OriginalBoundingBox.HasValue)
            {
                BoundingBox newBbox = copy.OriginalBoundingBox.Value;
                newBbox.Transform(copyTransform);
                copy.BoundingBox = newBbox;
            }

            try
            {
                // All identifying strings are rewritten on the proxy so it names the copy instead
                // of its source; a failure here is logged and the copy is still returned.
                proxyObject.Attributes.SetUserString(StringTable.GetString50(), StringTable.GetString51());
                proxyObject.Attributes.SetUserString(StringTable.GetText503(), copy.Id.ToString(StringTable.GetString152()));
                proxyObject.Attributes.SetUserString(StringTable.GetString75(), copy.DisplayName);
                proxyObject.Attributes.SetUserString(StringTable.GetString133(), SerializeTransform(copy.ModelTransform));
                proxyObject.Attributes.SetUserString(StringTable.GetString76(), copy.IsEnabled ? StringTable.GetString51() : StringTable.CachedString1722());
                proxyObject.Attributes.SetUserString(StringTable.GetString134(), CutterAssignmentHelper.SerializeCutterIds(copy.Cutters));
                proxyObject.Attributes.SetUserString(StringTable.GetString135(), CropVolumeAssignmentHelper.SerializeIds(copy.CropVolumes));
                proxyObject.Attributes.Name = StringTable.CachedString2153() + copy.DisplayName;
                proxyObject.CommitChanges();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.CachedString2154() + ex.Message);
            }

            if (KrillLogger.IsInfoEnabled)
                KrillLogger.Info(StringTable.CachedString2155() + copy.DisplayName + StringTable.CachedString2156() + copy.ProxyObjectId + StringTable.GetString330());
            return copy;
        }

        /// <summary>
        /// Brings the source SplatObject's ModelTransform in line with its proxy before a copy is derived from it.
        /// </summary>
        private static void SyncSourceTransformFromProxy(RhinoDoc doc, SplatObject source)
        {
            if (doc == null || source == null || source.ProxyObjectId == Guid.Empty)
                return;

            RhinoObject? proxyObject = doc.Objects.FindId(source.ProxyObjectId);
            if (proxyObject == null)
                return;

            Transform resolved = Transform.Identity;
            bool found = false;
            // The stored matrix string is tried first; only an invalid parse falls through to
            // fitting the proxy points against OriginalPoints.
            Transform stored = ParseTransform(proxyObject.Attributes.GetUserString(StringTable.GetString133()));
            if (stored.IsValid)
            {
                resolved = stored;
                found = true;
            }

            if (!found)
            {
                if (source.OriginalPoints == null || source.OriginalPoints.Length == 0)
                    return;
                PointCloud? cloud = proxyObject.Geometry as PointCloud;
                if (cloud == null)
                    return;
                Point3d[] points = cloud.GetPoints().ToArray();
                if (points.Length == 0 || points.Length != source.OriginalPoints.Length)
                    return;
                // The fit needs the same point count on both sides; any mismatch or invalid result
                // leaves the source unchanged.
                Transform solved = SolveRigidTransform(source.OriginalPoints, points);
                if (!solved.IsValid)
                    return;
                resolved = solved;
                found = true;
            }

            // Nothing is written when the resolved matrix is within 1e-6 of the current one in
            // every entry.
            if (!found || TransformsApproximatelyEqual(resolved, source.ModelTransform, 1e-6))
                return;

            source.ModelTransform = resolved;
            if (source.OriginalBoundingBox.HasValue)
            {
                BoundingBox newBbox = source.OriginalBoundingBox.Value;
                newBbox.Transform(resolved);
                source.BoundingBox = newBbox;
            }
            try
            {
                proxyObject.Attributes.SetUserString(StringTable.GetString133(), SerializeTransform(resolved));
                proxyObject.CommitChanges();
            }
            catch { }
            SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(source);
        }

        /// <summary>
        /// The preferred path fits the copy cloud against the source proxy cloud and applies that
        /// delta after the source's ModelTransform; it needs equal, non-zero point counts.
        /// </summary>
        private static Transform ComputeCopyTransform(RhinoDoc doc, RhinoObject proxyObject, PointCloud cloud, SplatObject source)
        {
            if (source.ProxyObjectId != Guid.Empty)
            {
                PointCloud? sourceCloud = doc.Objects.FindId(source.ProxyObjectId)?.Geometry as PointCloud;
                if (sourceCloud != null && sourceCloud.Count > 0 && sourceCloud.Count == cloud.Count
                    && TrySolveCloudTransform(sourceCloud, cloud, out Transform delta) && delta.IsValid)
                {
                    // Example: a source model translated by (1, 0, 0) and a copy offset by (0, 3,
                    // 0) from the source proxy give a translation of (1, 3, 0).
                    return delta * source.ModelTransform;
                }
            }

            // Otherwise the copy's own stored string is used, and failing that the source's
            // ModelTransform.
            Transform stored = ParseTransform(proxyObject.Attributes.GetUserString(StringTable.GetString133()));
            if (stored.IsValid)
                return stored;
            return source.ModelTransform;
        }

        private static bool TrySolveCloudTransform(PointCloud from, PointCloud to, out Transform transform)
        {
            transform = Transform.Identity;
            int count = from.Count;
            if (count <= 0 || count != to.Count)
                return false;

            // At most 512 sample pairs are used; clouds with fewer than 4 points are rejected.
            int sampleCount = Math.Min(512, count);
            if (sampleCount < 4)
                return false;

            Point3d[] sampledFrom = new Point3d[sampleCount];
            Point3d[] sampledTo = new Point3d[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                // Indices are spread evenly from first to last. Example: 1000 points and 512
                // samples give 0, 1, 3, ... and 999 for the last sample; the long cast keeps i *
                // (count - 1) from overflowing int for very large clouds.
                int sampledIndex = sampleCount == 1
                    ? 0
                    : (int)((long)i * (count - 1) / (sampleCount - 1));
                sampledFrom[i] = from[sampledIndex].Location;
                sampledTo[i] = to[sampledIndex].Location;
            }

            transform = SolveRigidTransform(sampledFrom, sampledTo);
            return transform.IsValid;
        }

        /// <summary>
        /// Null becomes empty text; if GetFullPath throws, such as for empty text, the raw text is
        /// returned.
        /// </summary>
        private static string NormalizePath(string? path)
        {
            try
            {
                return Path.GetFullPath(path ?? string.Empty).Trim();
            }
            catch
            {
                return path ?? string.Empty;
            }
        }

        /// <summary>
        /// Blank or unparsable text keeps the fallback; bool.TryParse accepts True and False in any
        /// letter case.
        /// </summary>
        private static bool ParseBool(string? value, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            if (bool.TryParse(value, out bool parsed))
                return parsed;
            return fallback;
        }

        /// <summary>
        /// Tries the base plus the copy suffix first; if taken, counts up from 2 with a second
        /// suffix until no SplatObject uses the name, compared case-insensitively.
        /// </summary>
        private static string MakeUniqueCopyName(string? displayName)
        {
            string baseName = string.IsNullOrWhiteSpace(displayName) ? StringTable.CachedString1685() : displayName;
            HashSet<string> existingNames = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects()
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.DisplayName))
                .Select(s => s.DisplayName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            string candidate = baseName + StringTable.CachedString2157();
            if (!existingNames.Contains(candidate))
                return candidate;

            int index = 2;
            while (existingNames.Contains(baseName + StringTable.CachedString2158() + index))
                index++;
            return baseName + StringTable.CachedString2158() + index;
        }

        /// <summary>
        /// A SplatObject with an instance reference id counts as a block SplatObject; otherwise its
        /// DefId must be non-empty and found in the registry, and no registry means false.
        /// </summary>
        private static bool IsBlockSplatObject(SplatObject splatObject, RhinoDoc doc)
        {
            if (splatObject == null)
                return false;
            if (splatObject.IRefObjectId != Guid.Empty)
                return true;
            if (splatObject.DefId == Guid.Empty)
                return false;

            KrillDefRegistry? registry = KrillPlugin.GetDefRegistry(doc);
            if (registry != null)
                return registry.TryGet(splatObject.DefId).HasValue;
            return false;
        }

        /// <summary>
        /// Every entry must differ by strictly less than the tolerance.
        /// </summary>
        private static bool TransformsApproximatelyEqual(Transform a, Transform b, double tolerance = 1e-6)
        {
            return Math.Abs(a.M00 - b.M00) < tolerance && Math.Abs(a.M01 - b.M01) < tolerance && Math.Abs(a.M02 - b.M02) < tolerance && Math.Abs(a.M03 - b.M03) < tolerance
                && Math.Abs(a.M10 - b.M10) < tolerance && Math.Abs(a.M11 - b.M11) < tolerance && Math.Abs(a.M12 - b.M12) < tolerance && Math.Abs(a.M13 - b.M13) < tolerance
                && Math.Abs(a.M20 - b.M20) < tolerance && Math.Abs(a.M21 - b.M21) < tolerance && Math.Abs(a.M22 - b.M22) < tolerance && Math.Abs(a.M23 - b.M23) < tolerance
                && Math.Abs(a.M30 - b.M30) < tolerance && Math.Abs(a.M31 - b.M31) < tolerance && Math.Abs(a.M32 - b.M32) < tolerance && Math.Abs(a.M33 - b.M33) < tolerance;
        }

        private static void OnUndoRedo(object? sender, UndoRedoEventArgs e)
        {
            if (e == null)
                return;
            // Acts only at the end of an undo or redo.
            if (!e.IsEndUndo && !e.IsEndRedo)
                return;

            bool isRedo = e.IsEndRedo;
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            // The flag makes OnEndCommand skip its fallback while this runs; the finally block
            // resets it.
            _isUndoRedoInProgress = true;
            try
            {
                // Restoring comes first, so proxies that reappeared are unflagged before the
                // deletion sweep runs.
                bool restoredAny = RestoreUndeletedProxies(doc);
                MarkMissingProxiesDeleted(doc);
                SyncEnabledStateFromProxies(doc);
                SyncVolumeAssignmentsFromProxies(doc);
                // When a proxy came back, its transform was just taken from its user string, so
                // the group replay is skipped for this step.
                if (!restoredAny)
                    ReplayTransformGroup(doc, isRedo, true);
                // The InDef step for block definitions runs after the proxy replay.
                ApplyUndoRedoStep(doc, isRedo);
                RefreshBoundingBoxFromTransforms(doc);
                KrillPanel.RequestRefresh();
            }
            finally
            {
                _isUndoRedoInProgress = false;
            }
        }

        private static void SyncEnabledStateFromProxies(RhinoDoc doc)
        {
            if (doc == null)
                return;

            bool anyChanged = false;
            foreach (var splatObject in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList())
            {
                if (splatObject == null || splatObject.IsDeleted || splatObject.ProxyObjectId == Guid.Empty)
                    continue;
                RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                if (proxyObject == null)
                    continue;

                // No stored string means enabled; a non-empty string that bool.TryParse rejects
                // sets enabled to false, since TryParse writes false on failure.
                bool enabled = true;
                string stored = proxyObject.Attributes.GetUserString(StringTable.GetString76());
                if (!string.IsNullOrEmpty(stored))
                    bool.TryParse(stored, out enabled);
                if (splatObject.IsEnabled != enabled)
                {
                    splatObject.IsEnabled = enabled;
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(splatObject);
                    anyChanged = true;
                }
            }

            if (anyChanged)
            {
                SplatConduit.Instance?.MarkMergedDataDirty();
                doc.Views.Redraw();
            }
        }

        private static void SyncVolumeAssignmentsFromProxies(RhinoDoc doc)
        {
            if (doc == null)
                return;

            // The single-bar OR evaluates both syncs even when the first reports a change.
            bool anyChanged = CutterAssignmentHelper.SyncAllAssignmentsFromProxy(doc) | CropVolumeAssignmentHelper.SyncAllAssignmentsFromProxy(doc);
            ReconcileVolumeObjects(doc);
            if (anyChanged)
                doc.Views.Redraw();
        }

        /// <summary>
        /// For every live object with a matching status or marker string, other than containers,
        /// the state is reconciled as crop when the role matches the crop role and as cutter
        /// otherwise.
        /// </summary>
        private static void ReconcileVolumeObjects(RhinoDoc doc)
        {
            if (doc == null)
                return;

            foreach (RhinoObject rhinoObject in doc.Objects)
            {
                if (rhinoObject == null || rhinoObject.IsDeleted)
                    continue;

                bool isStatus = string.Equals(rhinoObject.Attributes.GetUserString(StringTable.GetText533()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase);
                bool isMarked = string.Equals(rhinoObject.Attributes.GetUserString(StringTable.CachedString1715()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase);
                if (!(isStatus || isMarked))
                    continue;
                if (Krill.Commands.ProxyFileStatusHelper.IsKrillContainer(rhinoObject))
                    continue;

                if (string.Equals(rhinoObject.Attributes.GetUserString(StringTable.GetText501()), StringTable.GetText517(), StringComparison.OrdinalIgnoreCase))
                    CutterVisibilityHelper.ReconcileCropObjectState(doc, rhinoObject.Id);
                else
                    CutterVisibilityHelper.ReconcileCutterObjectState(doc, rhinoObject.Id);
            }
        }

        /// <summary>
        /// Clears the deleted flag of SplatObjects whose proxy is back in the document after an undo.
        /// Returns true if any SplatObject was restored.
        /// </summary>
        private static bool RestoreUndeletedProxies(RhinoDoc doc)
        {
            // Undeletes each flagged SplatObject whose proxy is back; only an Identity
            // ModelTransform (within 1e-9) is replaced by the stored string, and any other value
            // is kept.
            if (doc == null)
                return false;

            bool anyRestored = false;
            foreach (var splatObject in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects())
            {
                if (!splatObject.IsDeleted || splatObject.ProxyObjectId == Guid.Empty)
                    continue;
                RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                if (proxyObject == null)
                    continue;

                splatObject.IsDeleted = false;
                anyRestored = true;
                if (TransformsApproximatelyEqual(splatObject.ModelTransform, Transform.Identity, 1e-9))
                {
                    string stored = proxyObject.Attributes.GetUserString(StringTable.GetString133());
                    if (!string.IsNullOrEmpty(stored))
                        splatObject.ModelTransform = ParseTransform(stored);
                }
                if (splatObject.OriginalBoundingBox.HasValue)
                {
                    BoundingBox newBbox = splatObject.OriginalBoundingBox.Value;
                    newBbox.Transform(splatObject.ModelTransform);
                    splatObject.BoundingBox = newBbox;
                }
                try
                {
                    // Writing the model back keeps the proxy string equal to ModelTransform for
                    // later GroupStepMatches checks.
                    proxyObject.Attributes.SetUserString(StringTable.GetString133(), SerializeTransform(splatObject.ModelTransform));
                    proxyObject.CommitChanges();
                }
                catch { }
                // Stacks are created empty for the proxy; no base entry is pushed here.
                EnsureStacksForProxyId(splatObject.ProxyObjectId);
                SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(splatObject);
                if (KrillLogger.IsInfoEnabled)
                    KrillLogger.Info(StringTable.CachedString2159() + splatObject.DisplayName + StringTable.CachedString2160());
            }

            if (anyRestored)
            {
                SplatConduit.Instance?.MarkMergedDataDirty();
                doc.Views.Redraw();
                KrillLogger.Debug(StringTable.CachedString2161());
            }
            return anyRestored;
        }

        /// <summary>
        /// Refreshes the conduit bounding box and volume bounds from transforms and redraws the views.
        /// </summary>
        private static void RefreshBoundingBoxFromTransforms(RhinoDoc doc)
        {
            // Without a conduit nothing is refreshed, not even the views.
            SplatConduit? conduit = SplatConduit.Instance;
            if (conduit == null)
                return;

            conduit.UpdateBoundingBoxFromTransforms();
            doc.Views.Redraw();
        }

        /// <summary>
        /// Applies the transform of each transformed container to the objects, cutters and crop volumes that belong to it.
        /// </summary>
        private static void ApplyContainerTransforms(RhinoDoc doc, RhinoAfterTransformObjectsEventArgs e)
        {
            // Works off the queue filled in the before event; a copy operation discards it without
            // moving any children.
            if (_pendingContainerTransforms.Count == 0)
                return;
            if (_isCurrentTransformCopy)
            {
                _pendingContainerTransforms.Clear();
                return;
            }

            // The queue is copied and cleared before children are transformed, so any nested
            // transform event sees an empty queue.
            var containerTransforms = new Dictionary<Guid, Transform>(_pendingContainerTransforms);
            _pendingContainerTransforms.Clear();

            Transform? previewTransform = null;
            var argsType = e.GetType();
            var xformProp = argsType.GetProperty("Transform") ?? argsType.GetProperty("XForm");
            object? xformVal = xformProp?.GetValue(e);
            if (xformVal is Transform xform)
                previewTransform = xform;

            foreach (var kvp in containerTransforms)
            {
                Guid containerId = kvp.Key;
                Transform containerTransform = kvp.Value;
                // Identity stands for a matrix that could not be read: the after event's own
                // matrix replaces it when available, and a container still at Identity is skipped.
                if (containerTransform == Transform.Identity && previewTransform.HasValue)
                    containerTransform = previewTransform.Value;
                if (containerTransform == Transform.Identity)
                    continue;

                RhinoObject? container = doc.Objects.FindId(containerId);
                if (container == null)
                    continue;

                // Children are found through the parent id string stored on the container; a
                // container without a parseable one moves nothing.
                string parentValue = container.Attributes.GetUserString(StringTable.CachedString2162());
                if (string.IsNullOrEmpty(parentValue) || !Guid.TryParse(parentValue, out Guid parentId))
                    continue;

                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.CachedString2163() + parentId);

                // Guard set while children are transformed so OnTransformObjectsInner ignores any
                // after events these calls raise; the finally block always clears it.
                _isPerformingTransform = true;
                try
                {
                    var childIds = new List<Guid>();
                    var seenIds = new HashSet<Guid>();
                    // Hidden objects are included so hidden children move with the container;
                    // lights, grips and deleted objects are not.
                    var settings = new ObjectEnumeratorSettings
                    {
                        HiddenObjects = true,
                        IncludeLights = false,
                        IncludeGrips = false,
                        DeletedObjects = false
                    };
                    foreach (RhinoObject child in doc.Objects.GetObjectList(settings))
                    {
                        if (child == null || Krill.Commands.ProxyFileStatusHelper.IsKrillContainer(child))
                            continue;
                        Guid? childParent = KrillUserStringKeys.ReadParentId(child);
                        if (childParent.HasValue && childParent.Value == parentId && seenIds.Add(child.Id))
                            childIds.Add(child.Id);
                    }

                    // Cutters and crop volumes assigned to proxies under this parent are added
                    // too, so volumes move with their clouds even without a parent id of their
                    // own.
                    foreach (var splatObject in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList())
                    {
                        if (splatObject == null || splatObject.IsDeleted || splatObject.ProxyObjectId == Guid.Empty)
                            continue;
                        RhinoObject? proxyObject = doc.Objects.FindId(splatObject.ProxyObjectId);
                        if (proxyObject == null)
                            continue;
                        Guid? proxyParent = KrillUserStringKeys.ReadParentId(proxyObject);
                        if (!proxyParent.HasValue || proxyParent.Value != parentId)
                            continue;

                        if (splatObject.Cutters != null)
                        {
                            foreach (Guid cutterId in splatObject.Cutters)
                            {
                                if (cutterId != Guid.Empty && seenIds.Add(cutterId))
                                    childIds.Add(cutterId);
                            }
                        }
                        if (splatObject.CropVolumes != null)
                        {
                            foreach (Guid cropId in splatObject.CropVolumes)
                            {
                                if (cropId != Guid.Empty && seenIds.Add(cropId))
                                    childIds.Add(cropId);
                            }
                        }
                    }

                    bool anyUpdated = false;
                    foreach (Guid childId in childIds)
                    {
                        // Every child is transformed by the container matrix; only children that
                        // are proxies of a SplatObject then get their ModelTransform, box, stored
                        // string and undo stack updated.
                        doc.Objects.Transform(childId, containerTransform, true);
                        SplatObject? splatObject = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(childId);
                        if (splatObject == null)
                            continue;

                        Transform oldTransform = splatObject.ModelTransform;
                        // The container matrix acts after the existing model, the same order used
                        // for proxy deltas.
                        splatObject.ModelTransform = containerTransform * oldTransform;
                        if (splatObject.OriginalBoundingBox.HasValue)
                        {
                            BoundingBox newBbox = splatObject.OriginalBoundingBox.Value;
                            newBbox.Transform(splatObject.ModelTransform);
                            splatObject.BoundingBox = newBbox;
                        }
                        RhinoObject? proxyObject = doc.Objects.FindId(childId);
                        if (proxyObject != null)
                        {
                            proxyObject.Attributes.SetUserString(StringTable.GetString133(), SerializeTransform(splatObject.ModelTransform));
                            proxyObject.CommitChanges();
                        }
                        // The undo entry is pushed per proxy only; no group entry is pushed for
                        // container moves.
                        if (!_proxyTransformUndoStacks.ContainsKey(childId))
                        {
                            _proxyTransformUndoStacks[childId] = new Stack<Transform>();
                            _proxyTransformRedoStacks[childId] = new Stack<Transform>();
                        }
                        _proxyTransformUndoStacks[childId].Push(oldTransform);
                        _proxyTransformRedoStacks[childId].Clear();
                        SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(splatObject);
                        anyUpdated = true;
                    }

                    if (anyUpdated)
                        RefreshBoundingBoxFromTransforms(doc);

                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.CachedString2164() + childIds.Count + StringTable.CachedString2165());
                }
                finally
                {
                    _isPerformingTransform = false;
                }
            }
        }
    }
}
