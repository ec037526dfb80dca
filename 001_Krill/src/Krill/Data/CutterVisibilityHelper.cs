/*
 * Moves Krill-marked Rhino objects onto hidden internal hosting layers and back again. Before
 * moving an object it records the object's layer, color source, color and visibility as user
 * strings, which RestoreObjectToNativeState later reads to undo the move. The layer getters build
 * a root, internal and host layer chain on demand, and add a root-level layer when that chain
 * cannot be built. MarkObjectAsKrillCutter backs up native state once, picks a display color
 * (fixed gray for crops, a per-object hue kept apart from other volumes for cutters), tags and
 * moves the object, then applies a wireframe override. The Reconcile, refresh and migration
 * methods decide per object whether to mark, restore or relayer it.
 */
using System;
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Krill.Diagnostics;
using App.Resources;

namespace Krill.Data
{
    /// <summary>
    /// Helper class for managing visibility of cutters and crop objects.
    /// Cutters are new blocker/source objects with hide/unhide behaviors.
    /// Crop objects are geometry-bearing crop fabrics.
    /// Legacy: "Krill_EditVolume" tracked old 3D volume boxes.
    /// </summary>
    public static class CutterVisibilityHelper
    {
        // Current canonical cutter UserText
        private const string CutterMarkerKey = "Krill_Cutter";
        // Legacy marker for old 3D volume boxes.
        private const string LegacyEditVolumeKey = "Krill_EditVolume";
        private const string VolumeKindKey = "Krill_VolumeKind";
        public const string KeyVolumeTemplateId = "Krill_VolumeTemplateId";
        public const string KeyVolumeColorArgb = "Krill_VolumeColorArgb";
        // Native state backup keys.
        private const string KeyOriginalLayerIndex = "Krill_CutterOriginalLayerIndex";
        private const string KeyOriginalColorSource = "Krill_CutterOriginalColorSource";
        private const string KeyOriginalObjectColorArgb = "Krill_CutterOriginalObjectColorArgb";
        private const string KeyOriginalVisible = "Krill_CutterOriginalVisible";

        // Layer names - using quoted paths to support :: separator
        private const string RootLayerName = "Krill";
        public const string InternalCuttersFullPath = "Krill::Internal::Cutters";
        public const string InternalLayerPrefix = "Krill::Internal";
        // Previous internal layer path retained for migration from earlier cutter support layout.
        private const string PreviousInternalCuttersLayerName = "Krill_Internal_Cutters";

        public const string GlobalVolumesFullPath = "Krill::Internal::GlobalVolumes";
        public const string BlockLocalVolumesFullPath = "Krill::Internal::BlockLocalVolumes";
        // Previous hosting layer paths retained for migration from earlier hosting splits.
        private const string PreviousGlobalVolumesLayerName = "Krill_Internal_GlobalVolumes";
        private const string PreviousBlockLocalVolumesLayerName = "Krill_Internal_BlockLocalVolumes";

        /// <summary>
        /// Opaque mid-gray used for every crop object. It is also written as the stored volume
        /// color, so comparing against it is how GetDisplayColor and RefreshSupportedCutterColors
        /// tell a crop color from a cutter color.
        /// </summary>
        private static readonly Color CropDisplayColor = Color.FromArgb(255, 128, 128, 128);

        /// <summary>
        /// Gets or creates the internal layer for storing Krill-managed cutter hosts.
        /// </summary>
        /// <param name="doc">The Rhino document.</param>
        /// <returns>The layer index, or -1 if creation fails.</returns>
        public static int GetOrCreateInternalCuttersLayer(RhinoDoc doc)
        {
            // Each stage of the chain checks its index and drops to the fallback lookups when it
            // fails. A null document, an exception, or a failed last-resort Add all yield -1.
            if (doc == null) return -1;

            try
            {
                // First check for canonical full path namespace.
                var layerIndex = doc.Layers.FindByFullPath(StringTable.GetString176(), -1);
                // An existing layer at this full path short-circuits everything, so repeated calls
                // do not add further layers under it.
                if (layerIndex >= 0) return layerIndex;

                // Ensure parent layers exist
                // Create root layer if doesn't exist
                var rootIndex = doc.Layers.FindByFullPath(StringTable.GetString12(), -1);
                // The root is created only when it is missing. If Add fails, rootIndex stays
                // negative, the whole chain is skipped and control goes to the fallback below.
                if (rootIndex < 0)
                {
                    var rootLayer = new Layer { Name = StringTable.GetString12(), Color = Color.Cyan };
                    rootIndex = doc.Layers.Add(rootLayer);
                }

                if (rootIndex >= 0)
                {
                    var rootLayer = doc.Layers[rootIndex];
                    if (rootLayer != null)
                    {
                        // Create Internal layer if doesn't exist
                        var internalIndex = doc.Layers.FindByFullPath(StringTable.GetString175(), -1);
                        // The internal layer is meant to sit under the root. The ParentLayerId
                        // assignment is wrapped, so a failure there still adds the layer, just
                        // without that parent.
                        if (internalIndex < 0)
                        {
                            var internalLayer = new Layer
                            {
                                Name = StringTable.QS(),
                                Color = Color.Cyan
                            };
                            try { internalLayer.ParentLayerId = rootLayer.Id; } catch { }
                            internalIndex = doc.Layers.Add(internalLayer);
                        }

                        // When the internal layer could not be added (negative index), the cutters
                        // layer is parented directly to the root instead.
                        var internalLayerRef = internalIndex >= 0 ? doc.Layers[internalIndex] : rootLayer;

                        // Finally create the Cutters layer.
                        if (internalLayerRef != null)
                        {
                            // Only the full-path check at the top guards against duplicates, so
                            // reaching this point always adds a new layer.
                            var newLayer = new Layer
                            {
                                Name = StringTable.Qs(),
                                Color = Color.Cyan,
                                // Cutter hosts stay hidden unless Krill re-enables them for
                                // placement or inspection.
                                IsVisible = false
                            };
                            try { newLayer.ParentLayerId = internalLayerRef.Id; } catch { }
                            layerIndex = doc.Layers.Add(newLayer);
                            // A negative index from Add falls through to the fallback lookups
                            // rather than returning failure straight away.
                            if (layerIndex >= 0) return layerIndex;
                        }
                    }
                }

                // Fallback: find in any case
                var foundIndex = doc.Layers.FindByFullPath(StringTable.QT(), -1);
                // The fallback uses a different StringTable path than the first lookup. A layer
                // added by the last-resort branch on an earlier call is found and reused here.
                if (foundIndex >= 0) return foundIndex;

                // Last resort: create at root level
                var fallbackLayer = new Layer
                {
                    Name = StringTable.QT(),
                    Color = Color.Cyan,
                    IsVisible = false
                };
                // The last-resort layer has no parent and is hidden. Add's result, including a
                // negative one, is returned unchanged.
                return doc.Layers.Add(fallbackLayer);
            }
            catch
            {
                // Any exception from the layer table, including one raised inside the chain above,
                // is reported as -1.
                return -1;
            }
        }

        /// <summary>
        /// Re-marks crop and cutter objects whose colors are out of date, then re-hides the
        /// internal cutters layer. That order matters: re-marking sets each object's Visible flag
        /// to true, and the layer must be hidden afterwards.
        /// </summary>
        public static void RefreshKrillVolumeColors(RhinoDoc doc)
        {
            if (doc == null) return;
            RefreshSupportedCutterColors(doc);
            EnforceInternalLayerHidden(doc);
        }

        /// <summary>
        /// Keeps the cutter support layer hidden even after Rhino/File-menu document
        /// visibility actions. Cutter/cluster/input citizens must not become a visible
        /// workbench layer merely because a user inspected a support object.
        /// </summary>
        public static void EnforceInternalLayerHidden(RhinoDoc doc)
        {
            if (doc == null) return;

            // Only the layer at this one full path is hidden here. The global and block-local
            // hosting layers are not touched.
            var layerIndex = doc.Layers.FindByFullPath(StringTable.GetString176(), -1);
            if (layerIndex < 0) return;

            try
            {
                var layer = doc.Layers[layerIndex];
                // Returning early when the layer is already hidden avoids a Modify call, and the
                // layer-table change it causes, on every refresh.
                if (layer == null || !layer.IsVisible) return;
                layer.IsVisible = false;
                // The final argument asks Rhino to apply the change quietly.
                doc.Layers.Modify(layer, layerIndex, true);
            }
            catch { }
        }

        /// <summary>
        /// Creates both hosting layers up front. The returned indices are discarded, so callers can
        /// only rely on the layers existing afterwards.
        /// </summary>
        public static void EnsureInternalLayerHosting(RhinoDoc doc)
        {
            if (doc == null) return;
            GetOrCreateGlobalVolumesLayer(doc);
            GetOrCreateBlockLocalVolumesLayer(doc);
        }

        public static int GetOrCreateGlobalVolumesLayer(RhinoDoc doc)
        {
            // Hosting layer for globally scoped volumes, addressed by its StringTable leaf name,
            // full path and root-level fallback name.
            return GetOrCreateHostingLayer(doc, StringTable.Qt(), StringTable.GetString177(), StringTable.QU(), System.Drawing.Color.FromArgb(255, 255, 140, 0));
        }

        public static int GetOrCreateBlockLocalVolumesLayer(RhinoDoc doc)
        {
            // Hosting layer for volumes whose scope equals the block-local value tested in
            // GetOrCreateHostingLayerIndexForScope.
            return GetOrCreateHostingLayer(doc, StringTable.Qu(), StringTable.GetString178(), StringTable.QV(), System.Drawing.Color.FromArgb(255, 0, 180, 120));
        }

        /// <summary>
        /// Follows the same root, internal, leaf and fallback rules as
        /// GetOrCreateInternalCuttersLayer, parameterised by leaf name, full path, fallback name
        /// and color. Both the leaf and the fallback layer are created hidden.
        /// </summary>
        private static int GetOrCreateHostingLayer(RhinoDoc doc, string layerName, string fullPath, string fallbackName, Color color)
        {
            if (doc == null) return -1;
            try
            {
                var existingIndex = doc.Layers.FindByFullPath(fullPath, -1);
                // An existing layer at the full path is reused, so repeated calls from
                // EnsureInternalLayerHosting, the migration and the Move methods add nothing new.
                if (existingIndex >= 0) return existingIndex;
                var rootIndex = doc.Layers.FindByFullPath(StringTable.GetString12(), -1);
                if (rootIndex < 0)
                {
                    var newRoot = new Layer { Name = StringTable.GetString12(), Color = Color.Cyan };
                    rootIndex = doc.Layers.Add(newRoot);
                }
                if (rootIndex >= 0)
                {
                    var rootLayer = doc.Layers[rootIndex];
                    if (rootLayer != null)
                    {
                        var internalIndex = doc.Layers.FindByFullPath(StringTable.GetString175(), -1);
                        if (internalIndex < 0)
                        {
                            var internalLayer = new Layer { Name = StringTable.QS(), Color = Color.Cyan };
                            try { internalLayer.ParentLayerId = rootLayer.Id; } catch { }
                            internalIndex = doc.Layers.Add(internalLayer);
                        }
                        // Falls back to parenting the leaf under the root when the internal layer
                        // could not be added.
                        var parentLayer = internalIndex >= 0 ? doc.Layers[internalIndex] : rootLayer;
                        if (parentLayer != null)
                        {
                            var hostLayer = new Layer { Name = layerName, Color = color, IsVisible = false };
                            try { hostLayer.ParentLayerId = parentLayer.Id; } catch { }
                            var hostIndex = doc.Layers.Add(hostLayer);
                            if (hostIndex >= 0) return hostIndex;
                        }
                    }
                }
                // Reached only when the chain produced no host layer. The fallback name is first
                // looked up as a full path and reused before a new root-level layer is added.
                var fallbackIndex = doc.Layers.FindByFullPath(fallbackName, -1);
                if (fallbackIndex >= 0) return fallbackIndex;
                var fallbackLayer = new Layer { Name = fallbackName, Color = color, IsVisible = false };
                return doc.Layers.Add(fallbackLayer);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Relayers marked volumes from the old cutters layer onto the two scope-specific hosting
        /// layers and returns how many objects changed layer.
        /// </summary>
        public static int MigrateLegacyCuttersLayerVolumes(RhinoDoc doc)
        {
            if (doc == null) return 0;
            var srcIndex = doc.Layers.FindByFullPath(StringTable.GetString176(), -1);
            // With no source layer there is nothing to migrate, and the hosting layers are not
            // created in that case.
            if (srcIndex < 0) return 0;
            var globalIndex = GetOrCreateGlobalVolumesLayer(doc);
            var localIndex = GetOrCreateBlockLocalVolumesLayer(doc);
            // Both destinations must exist before anything moves. A single failed layer creation
            // leaves every object where it was and returns 0.
            if (globalIndex < 0 || localIndex < 0) return 0;
            int moved = 0;
            int seen = 0;
            try
            {
                // First pass: top-level document objects.
                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted || obj.Attributes == null) continue;
                    if (obj.Attributes.LayerIndex != srcIndex) continue;
                    // Only objects carrying a non-empty marker under this key are touched.
                    // Unmarked objects on the source layer stay where they are.
                    var marker = obj.Attributes.GetUserString(StringTable.GetText501());
                    if (string.IsNullOrEmpty(marker)) continue;
                    var userScope = obj.Attributes.GetUserString(StringTable.Oc());
                    // Scope is compared case-insensitively. A null, missing or any other scope
                    // value routes the object to the global layer.
                    bool isBlock = string.Equals(userScope, StringTable.GetText512(), StringComparison.OrdinalIgnoreCase);
                    int targetIndex = isBlock ? localIndex : globalIndex;
                    var newAttrs = obj.Attributes.Duplicate();
                    newAttrs.LayerIndex = targetIndex;
                    // The counters split by destination: moved counts block-local relayers and
                    // seen counts global ones. A ModifyAttributes call that returns false adds to
                    // neither.
                    if (doc.Objects.ModifyAttributes(obj, newAttrs, true)) { if (isBlock) moved++; else seen++; }
                }

                // Second pass: objects inside block definitions that carry a non-empty user string
                // under this key go through the same marker test and routing.
                foreach (var def in doc.InstanceDefinitions)
                {
                    if (def == null || def.IsDeleted) continue;
                    if (string.IsNullOrEmpty(def.GetUserString(StringTable.GetString49()))) continue;
                    RhinoObject[] blockObjects = null;
                    // A definition whose objects cannot be read is skipped instead of aborting the
                    // migration.
                    try { blockObjects = def.GetObjects(); } catch { blockObjects = null; }
                    if (blockObjects == null) continue;
                    foreach (var obj in blockObjects)
                    {
                        if (obj == null || obj.IsDeleted || obj.Attributes == null) continue;
                        if (obj.Attributes.LayerIndex != srcIndex) continue;
                        var marker = obj.Attributes.GetUserString(StringTable.GetText501());
                        if (string.IsNullOrEmpty(marker)) continue;
                        var userScope = obj.Attributes.GetUserString(StringTable.Oc());
                        bool isBlock = string.Equals(userScope, StringTable.GetText512(), StringComparison.OrdinalIgnoreCase);
                        int targetIndex = isBlock ? localIndex : globalIndex;
                        var newAttrs = obj.Attributes.Duplicate();
                        newAttrs.LayerIndex = targetIndex;
                        if (doc.Objects.ModifyAttributes(obj, newAttrs, true)) { if (isBlock) moved++; else seen++; }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends both passes early. Relayers already made are kept and still
                // counted in the return value.
                Krill.Diagnostics.KrillLogger.Warn(StringTable.Qv() + ex.Message);
            }
            int total = seen + moved;
            if (total > 0)
            {
                // Logs only when something moved. For example, 3 global and 2 block-local relayers
                // log a total of 5 along with both counts.
                KrillLogger.Info($"{StringTable.QW()}{total}{StringTable.Qw()}{StringTable.QX()}{seen}{StringTable.Qx()}{moved}{StringTable.QY()}");
            }
            return total;
        }
        /// <summary>
        /// Unlike the migration, this ignores scope and source layer: every marked object not
        /// already on internalLayerIndex is moved there. A null document or a negative index moves
        /// nothing and returns 0.
        /// </summary>
        public static int RerouteAllKrillVolumesToInternalLayer(RhinoDoc doc, int internalLayerIndex)
        {
            if (doc == null || internalLayerIndex < 0) return 0;
            int moved = 0;
            try
            {
                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted || obj.Attributes == null) continue;
                    if (string.IsNullOrEmpty(obj.Attributes.GetUserString(StringTable.GetText501()))) continue;
                    // Objects already on the target are skipped, so an immediate second call
                    // returns 0.
                    if (obj.Attributes.LayerIndex == internalLayerIndex) continue;
                    var newAttrs = obj.Attributes.Duplicate();
                    newAttrs.LayerIndex = internalLayerIndex;
                    if (doc.Objects.ModifyAttributes(obj, newAttrs, true)) moved++;
                }

                // Flagged block definitions are walked the same way as in the migration.
                foreach (var def in doc.InstanceDefinitions)
                {
                    if (def == null || def.IsDeleted) continue;
                    if (string.IsNullOrEmpty(def.GetUserString(StringTable.GetString49()))) continue;
                    RhinoObject[] blockObjects = null;
                    try { blockObjects = def.GetObjects(); } catch { blockObjects = null; }
                    if (blockObjects == null) continue;
                    foreach (var obj in blockObjects)
                    {
                        if (obj == null || obj.IsDeleted || obj.Attributes == null) continue;
                        if (string.IsNullOrEmpty(obj.Attributes.GetUserString(StringTable.GetText501()))) continue;
                        if (obj.Attributes.LayerIndex == internalLayerIndex) continue;
                        var newAttrs = obj.Attributes.Duplicate();
                        newAttrs.LayerIndex = internalLayerIndex;
                        if (doc.Objects.ModifyAttributes(obj, newAttrs, true)) moved++;
                    }
                }
            }
            catch (Exception ex)
            {
                // On exception, the count of objects already moved is still returned.
                Krill.Diagnostics.KrillLogger.Warn(StringTable.Qy() + ex.Message);
            }

            return moved;
        }

        /// <summary>
        /// Moves a cutter object to Krill's internal hosting layer and tags
        /// it with UserString keys so its origin layer und color source can be restored.
        /// </summary>
        public static void MoveObjectToInternalCuttersLayer(RhinoDoc doc, RhinoObject obj, bool forceNewColor = false)
        {
            // Uses the scope already stored on the object, so a cutter re-marked by a reconcile or
            // refresh stays on the hosting layer chosen for that scope.
            MoveObjectToInternalCuttersLayer(doc, obj, GetStoredScopeKind(obj), forceNewColor);
        }

        public static void MoveObjectToInternalCuttersLayer(RhinoDoc doc, RhinoObject obj, string scopeKind, bool forceNewColor = false)
        {
            var hostLayerIndex = GetOrCreateHostingLayerIndexForScope(doc, scopeKind);
            // Cutters are tagged as inputs with the cutter cropping type.
            // RefreshSupportedCutterColors uses that pair later to recognise edit blockers.
            MarkObjectAsKrillCutter(doc, obj, isInput: true, StringTable.OY(), forceNewColor, hostLayerIndex);
        }

        /// <summary>
        /// Moves a crop object to Krill's internal hosting layer and tags it
        /// with UserString keys so its origin layer und color source can be restored.
        /// </summary>
        public static void MoveObjectToInternalCropLayer(RhinoDoc doc, RhinoObject obj, bool forceNewColor = false)
        {
            // Same scope lookup as the cutter overload. A null or unrecognised scope lands on the
            // global hosting layer.
            MoveObjectToInternalCropLayer(doc, obj, GetStoredScopeKind(obj), forceNewColor);
        }

        public static void MoveObjectToInternalCropLayer(RhinoDoc doc, RhinoObject obj, string scopeKind, bool forceNewColor = false)
        {
            var hostLayerIndex = GetOrCreateHostingLayerIndexForScope(doc, scopeKind);
            // Crops carry the crop cropping type and an empty input flag, which is why
            // GetDisplayColor gives them the fixed gray.
            MarkObjectAsKrillCutter(doc, obj, isInput: false, StringTable.GetText517(), forceNewColor, hostLayerIndex);
        }

        /// <summary>
        /// Matches the block-local scope value case-insensitively; every other value, including
        /// null, selects the global layer. Either getter may return -1, and MarkObjectAsKrillCutter
        /// then does nothing.
        /// </summary>
        private static int GetOrCreateHostingLayerIndexForScope(RhinoDoc doc, string scopeKind)
        {
            if (doc == null) return -1;
            if (string.Equals(scopeKind, StringTable.GetText512(), StringComparison.OrdinalIgnoreCase))
            {
                return GetOrCreateBlockLocalVolumesLayer(doc);
            }
            return GetOrCreateGlobalVolumesLayer(doc);
        }

        private static string GetStoredScopeKind(RhinoObject obj)
        {
            // Returns null when the object or its attributes are missing, which then selects the
            // global hosting layer.
            return obj?.Attributes == null ? null : obj.Attributes.GetUserString(StringTable.Oc());
        }

        /// <summary>
        /// Gets the display color appropriate for a Krill-managed volume object.
        /// </summary>
        public static Color GetVolumeDisplayColor(RhinoObject obj, Color fallback)
        {
            // Precedence order: crop gray, then the stored volume color, then a non-transparent
            // object color, then the caller's fallback.
            if (obj?.Attributes == null) return fallback;

            // Check cropping type first
            var croppingType = obj.Attributes.GetUserString(StringTable.GetText501());
            if (string.Equals(croppingType, StringTable.GetText517(), StringComparison.OrdinalIgnoreCase))
                return CropDisplayColor; // Crop is always gray

            // Otherwise prefer the stored volume color.
            if (TryParseStoredColor(obj.Attributes.GetUserString(StringTable.QZ()), out var storedColor))
            {
                return storedColor;
            }

            // An object color with alpha 0 is treated as unset, so the fallback is returned
            // instead.
            if (obj.Attributes.ObjectColor.A > 0)
                return obj.Attributes.ObjectColor;

            return fallback;
        }

        /// <summary>
        /// Shared by both Move paths. It edits a duplicate of the attributes and commits once
        /// through ModifyAttributes, so an exception before the commit leaves the object unchanged.
        /// </summary>
        private static void MarkObjectAsKrillCutter(RhinoDoc doc, RhinoObject obj, bool isInput, string croppingType, bool forceNewColor, int hostLayerIndex)
        {
            if (doc == null || obj == null) return;
            // A failed host-layer lookup aborts marking entirely, rather than tagging the object
            // without moving it.
            if (hostLayerIndex < 0) return;
            try
            {
                var newAttrs = obj.Attributes?.Duplicate() ?? new ObjectAttributes();
                // The backup must run before LayerIndex, ObjectColor, ColorSource and Visible are
                // overwritten below. Otherwise the hosted values would be recorded as the native
                // state.
                EnsureNativeStateBackup(newAttrs);
                // Also writes the chosen color into newAttrs as the stored volume color, so the
                // same commit persists it.
                Color colorToApply = GetDisplayColor(doc, obj, newAttrs, croppingType, forceNewColor);

                // cropping type determines the primary behavior
                newAttrs.SetUserString(StringTable.Qz(), StringTable.GetString51());
                newAttrs.SetUserString(StringTable.GetText501(), croppingType ?? string.Empty);
                // For crops the input flag is written as an empty string. That value fails the
                // input-flag tests in RefreshSupportedCutterColors and IsKrillManagedVolumeObject.
                newAttrs.SetUserString(StringTable.GetText533(), isInput ? StringTable.GetString51() : string.Empty);
                
                // Filled only when blank, so a template id set through SetVolumeTemplateId
                // survives re-marking. By default the object's own id is used.
                if (string.IsNullOrWhiteSpace(newAttrs.GetUserString(StringTable.qA())))
                    newAttrs.SetUserString(StringTable.qA(), obj.Id.ToString(StringTable.GetString152()));

                // Move to hosting layer, set display color, set object color source
                newAttrs.LayerIndex = hostLayerIndex;
                newAttrs.ObjectColor = colorToApply;
                newAttrs.ColorSource = ObjectColorSource.ColorFromObject;
                // Object visibility is forced on here. RestoreObjectToNativeState later puts back
                // the backed-up value.
                newAttrs.Visible = true;
                // Marking goes ahead even when no wireframe override could be applied.
                ApplyWireframeParent(newAttrs);

                // Modify object attributes
                doc.Objects.ModifyAttributes(obj, newAttrs, true);
            }
            catch { }
        }

        /// <summary>
        /// Reverses MarkObjectAsKrillCutter. It clears the marker keys, restores layer, color
        /// source, color and visibility from the backups, then deletes the backups so a later
        /// marking records fresh native state.
        /// </summary>
        public static void RestoreObjectToNativeState(RhinoDoc doc, RhinoObject obj)
        {
            if (doc == null || obj == null) return;
            try
            {
                var attrs = obj.Attributes?.Duplicate() ?? new ObjectAttributes();
                attrs.SetUserString(StringTable.GetText533(), string.Empty);
                attrs.SetUserString(StringTable.Qz(), string.Empty);
                attrs.SetUserString(StringTable.GetText501(), string.Empty);
                // In Rhino's user-string API a null value removes the key. The empty strings
                // written above keep their keys, just with no value.
                attrs.SetUserString(StringTable.Oc(), null);
                attrs.SetUserString(StringTable.QQ(), null);
                attrs.SetUserString(StringTable.qa(), null);

                // A backup that is missing, unparsable or negative leaves the object on its
                // current hosting layer.
                if (int.TryParse(attrs.GetUserString(StringTable.qB()), out var originalLayer) && originalLayer >= 0)
                    attrs.LayerIndex = originalLayer;

                // The integer backup is cast straight back to ObjectColorSource, mirroring the
                // (int) cast in EnsureNativeStateBackup.
                if (int.TryParse(attrs.GetUserString(StringTable.qb()), out var originalSource))
                    attrs.ColorSource = (ObjectColorSource)originalSource;

                // ARGB round trip: the backup holds ObjectColor.ToArgb(), and Color.FromArgb(int)
                // rebuilds the same color. For example, -16777216 gives opaque black.
                if (int.TryParse(attrs.GetUserString(StringTable.qC()), out var originalArgb))
                    attrs.ObjectColor = Color.FromArgb(originalArgb);

                // When the stored text does not parse as a bool, the object is made visible.
                if (bool.TryParse(attrs.GetUserString(StringTable.qc()), out var originalVisible))
                    attrs.Visible = originalVisible;
                else
                    attrs.Visible = true;

                // Backups are removed only after they have been applied. Clearing them earlier
                // would lose the native values.
                attrs.SetUserString(StringTable.qB(), null);
                attrs.SetUserString(StringTable.qb(), null);
                attrs.SetUserString(StringTable.qC(), null);
                attrs.SetUserString(StringTable.qc(), null);

                // Override removal is isolated so that a failure there does not skip the commit
                // below.
                try { attrs.RemoveDisplayModeOverride(); } catch { }
                doc.Objects.ModifyAttributes(obj, attrs, true);
            }
            catch { }
        }

        /// <summary>
        /// Recomputes cutter-support display state from durable truth. A retained template
        /// assignment defines active support/wireframe/hidden-host behavior; otherwise the
        /// host returns to an ordinary native object.
        /// </summary>
        public static void ReconcileCutterObjectState(RhinoDoc doc, Guid cutterId)
        {
            // An empty id, or an object that is missing or deleted, makes this do nothing.
            if (doc == null || cutterId == Guid.Empty) return;
            var obj = doc.Objects.FindId(cutterId);
            if (obj == null || obj.IsDeleted) return;

            // A recognised scope marking, or a reference reported by CutterAssignmentHelper, keeps
            // the object hosted. Otherwise it is restored to its backed-up native state.
            if (HasActiveEditCutterMarking(obj)
                || CutterAssignmentHelper.IsCutterReferenced(cutterId))
            {
                // Re-marking can be repeated. Existing backups, the template id and a non-gray
                // stored color are kept; only layer, color, visibility and the override are
                // reapplied.
                MoveObjectToInternalCuttersLayer(doc, obj);
            }
            else
            {
                RestoreObjectToNativeState(doc, obj);
            }
        }

        /// <summary>
        /// Reads the same scope user string as GetStoredScopeKind. RestoreObjectToNativeState
        /// removes that string, so a restored object no longer counts as marked here.
        /// </summary>
        private static bool HasActiveEditCutterMarking(RhinoObject obj)
        {
            if (obj?.Attributes == null) return false;
            var scopeKind = obj.Attributes.GetUserString(StringTable.Oc());
            return string.Equals(scopeKind, StringTable.QR(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(scopeKind, StringTable.GetText512(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// May write the stored volume color into attrs as a side effect; the caller persists it
        /// with the rest of the attributes.
        /// </summary>
        private static Color GetDisplayColor(RhinoDoc doc, RhinoObject obj, ObjectAttributes attrs, string kind, bool forceNewColor)
        {
            // Crop fabric is a fixed visual semantic, regardless of prior tracked origin.
            if (string.Equals(kind, StringTable.GetText517(), StringComparison.OrdinalIgnoreCase))
            {
                // Crops always overwrite the stored color with the gray, even when a cutter color
                // was stored before.
                attrs.SetUserString(StringTable.QZ(), CropDisplayColor.ToArgb().ToString(CultureInfo.InvariantCulture));
                return CropDisplayColor;
            }

            // Edit blockers keep their stored display color unless a new one is forced.
            if (!forceNewColor && TryParseStoredColor(attrs.GetUserString(StringTable.QZ()), out var existingVolumeColor)
                && existingVolumeColor.ToArgb() != CropDisplayColor.ToArgb())
            {
                // Reuse needs a stored color that is not the crop gray. An object switched from
                // crop to cutter therefore gets a fresh hue instead of staying gray.
                return existingVolumeColor;
            }

            // A new color depends on the object id and on the colors already stored on other
            // managed volumes.
            var next = CreateVolumeColor(doc, obj.Id);
            attrs.SetUserString(StringTable.QZ(), next.ToArgb().ToString(CultureInfo.InvariantCulture));
            return next;
        }

        /// <summary>
        /// Any crop or edit blocker whose stored color, object color or color source differs from
        /// the expected value is re-marked through the Move methods. Those methods also re-host the
        /// object and reapply the wireframe override.
        /// </summary>
        private static void RefreshSupportedCutterColors(RhinoDoc doc)
        {
            if (doc == null) return;

            foreach (var obj in doc.Objects)
            {
                if (obj == null || obj.IsDeleted || obj.Attributes == null) continue;

                var croppingType = obj.Attributes.GetUserString(StringTable.GetText501());
                bool isCrop = string.Equals(croppingType, StringTable.GetText517(), StringComparison.OrdinalIgnoreCase);
                // Edit blockers are recognised by either the cutter cropping type or the input
                // flag; MoveObjectToInternalCuttersLayer writes both.
                bool isEditBlocker = string.Equals(croppingType, StringTable.OY(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(obj.Attributes.GetUserString(StringTable.GetText533()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase);
                if (!isCrop && !isEditBlocker) continue;

                if (isCrop)
                {
                    // A crop is skipped only when all three agree: stored gray, gray object color,
                    // and color taken from the object.
                    if (TryParseStoredColor(obj.Attributes.GetUserString(StringTable.QZ()), out var curColor)
                        && curColor.ToArgb() == CropDisplayColor.ToArgb())
                    {
                        if (obj.Attributes.ObjectColor.ToArgb() == CropDisplayColor.ToArgb()
                            && obj.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
                            continue;
                    }
                    MoveObjectToInternalCropLayer(doc, obj);
                    continue;
                }

                // Edit blockers follow the stable per-volume color.
                var nextVolumeColor = CreateVolumeColor(doc, obj.Id);
                // The expected color is recomputed on every pass. For an unchanged document it
                // stays the same, because the object's own stored color is excluded from the
                // nearness test.
                if (TryParseStoredColor(obj.Attributes.GetUserString(StringTable.QZ()), out var existingColor)
                    && existingColor.ToArgb() == nextVolumeColor.ToArgb())
                {
                    if (obj.Attributes.ObjectColor.ToArgb() == nextVolumeColor.ToArgb()
                        && obj.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
                        continue;
                }
                // forceNewColor makes GetDisplayColor recompute the color instead of reusing the
                // stale stored one. With the document unchanged in between, the result is the
                // color just compared.
                MoveObjectToInternalCuttersLayer(doc, obj, forceNewColor: true);
            }
        }

        /// <summary>
        /// The starting hue comes from the id alone. For example, a hash fraction of 0.25 gives 90
        /// degrees.
        /// </summary>
        private static Color CreateVolumeColor(RhinoDoc doc, Guid volumeId)
        {
            double hue = ComputeStableHue(volumeId) * 360.0 % 360.0;
            // Up to 24 hues are tried, each one golden angle (about 137.5 degrees) past the last,
            // which spreads successive tries around the wheel. Saturation 0.38 and value 0.99 keep
            // every candidate light.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                var color = FromHsv(hue, 0.38, 0.99);
                if (!IsNearExistingVolumeColor(doc, volumeId, color))
                    return color;
                hue = (hue + 137.50776405003785) % 360.0;
            }
            // If all 24 tries are near existing colors, the hue reached after the 24th step is
            // used without checking it.
            return FromHsv(hue, 0.38, 0.99);
        }

        /// <summary>
        /// FNV-1a 32-bit hash over the 16 GUID bytes, so the same id always yields the same hue.
        /// </summary>
        private static double ComputeStableHue(Guid volumeId)
        {
            byte[] bytes = volumeId.ToByteArray();
            uint hash = 2166136261;
            for (int i = 0; i < bytes.Length; i++)
            {
                hash ^= bytes[i];
                hash *= 16777619;
            }
            // The low 24 bits divided by 2^24 give a fraction in [0, 1). For example, 0x800000
            // maps to 0.5, which is 180 degrees.
            return (hash & 0x00FFFFFF) / (double)0x01000000;
        }

        /// <summary>
        /// Scans all document objects on each call, so one CreateVolumeColor call can cost up to 24
        /// full scans.
        /// </summary>
        private static bool IsNearExistingVolumeColor(RhinoDoc doc, Guid ignoreId, Color candidate)
        {
            if (doc == null)
                return false;

            foreach (var obj in doc.Objects)
            {
                // The volume being colored is skipped, so its own previous color never blocks its
                // hue.
                if (obj == null || obj.IsDeleted || obj.Id == ignoreId)
                    continue;
                if (!IsKrillManagedVolumeObject(obj.Attributes))
                    continue;
                if (!TryParseStoredColor(obj.Attributes.GetUserString(StringTable.QZ()), out var existing))
                    continue;

                int dr = candidate.R - existing.R;
                int dg = candidate.G - existing.G;
                int db = candidate.B - existing.B;
                // A squared RGB distance under 3600 means closer than 60 units. For example,
                // (252,157,157) against (252,200,157) differs by 43 in green: 1849 < 3600, so it
                // counts as near.
                if (dr * dr + dg * dg + db * db < 3600)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any one marker is enough: the input flag, the general marker MarkObjectAsKrillCutter
        /// writes on every marked object, or a crop or cutter cropping type.
        /// </summary>
        private static bool IsKrillManagedVolumeObject(ObjectAttributes attrs)
        {
            if (attrs == null) return false;
            if (string.Equals(attrs.GetUserString(StringTable.GetText533()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(attrs.GetUserString(StringTable.Qz()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)) return true;
            var croppingType = attrs.GetUserString(StringTable.GetText501());
            return string.Equals(croppingType, StringTable.GetText517(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(croppingType, StringTable.OY(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses the invariant-culture integer that GetDisplayColor writes. Null, empty,
        /// non-numeric or out-of-range text returns false with a default color.
        /// </summary>
        private static bool TryParseStoredColor(string text, out Color color)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw))
            {
                color = Color.FromArgb(raw);
                return true;
            }

            color = default;
            return false;
        }

        /// <summary>
        /// HSV-to-RGB conversion. For example, hue 0, saturation 0.38 and value 0.99 give c =
        /// 0.3762, x = 0 and m = 0.6138, which yields RGB (252, 157, 157).
        /// </summary>
        private static Color FromHsv(double hue, double saturation, double value)
        {
            // The double modulo also wraps negative hues; for example, -30 becomes 330.
            double h = ((hue % 360.0) + 360.0) % 360.0;
            double c = value * saturation;
            double x = c * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));
            double r1 = 0, g1 = 0, b1 = 0;
            double sector = h / 60.0;
            if (sector < 1.0) { r1 = c; g1 = x; }
            else if (sector < 2.0) { r1 = x; g1 = c; }
            else if (sector < 3.0) { g1 = c; b1 = x; }
            else if (sector < 4.0) { g1 = x; b1 = c; }
            else if (sector < 5.0) { r1 = x; b1 = c; }
            else { r1 = c; b1 = x; }
            double m = value - c;
            return Color.FromArgb(
                255,
                ToByte((r1 + m) * 255.0),
                ToByte((g1 + m) * 255.0),
                ToByte((b1 + m) * 255.0));
        }

        /// <summary>
        /// Clamps to 0..255, otherwise rounds half away from zero; for example, 156.5 becomes 157.
        /// </summary>
        private static int ToByte(double value)
        {
            if (value <= 0.0) return 0;
            if (value >= 255.0) return 255;
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Recomputes crop display state. A crop object that is still marked
        /// or referenced stays on the hosting layer; otherwise it returns to
        /// a native, ordinary object.
        /// </summary>
        public static void ReconcileCropObjectState(RhinoDoc doc, Guid cropId)
        {
            // Mirrors ReconcileCutterObjectState, but takes the reference test from
            // CropVolumeAssignmentHelper and hosts the object as a crop.
            if (doc == null || cropId == Guid.Empty) return;
            var obj = doc.Objects.FindId(cropId);
            if (obj == null || obj.IsDeleted) return;

            if (HasActiveEditCutterMarking(obj)
                || CropVolumeAssignmentHelper.IsCropReferenced(doc, cropId))
            {
                MoveObjectToInternalCropLayer(doc, obj);
            }
            else
            {
                RestoreObjectToNativeState(doc, obj);
            }
        }

        /// <summary>
        /// Overwrites the template id unconditionally, unlike marking, which fills it only when
        /// blank. An empty Guid is ignored.
        /// </summary>
        public static void SetVolumeTemplateId(RhinoDoc doc, RhinoObject obj, Guid templateId)
        {
            if (doc == null || obj == null || templateId == Guid.Empty) return;
            try
            {
                var attrs = obj.Attributes?.Duplicate() ?? new ObjectAttributes();
                // Uses the same id format string as MarkObjectAsKrillCutter, so both writers
                // produce text in the same form.
                attrs.SetUserString(StringTable.qA(), templateId.ToString(StringTable.GetString152()));
                doc.Objects.ModifyAttributes(obj, attrs, true);
            }
            catch { }
        }

        /// <summary>
        /// Each backup is written only when its key is empty, so repeated marking keeps the first,
        /// pre-hosting values. RestoreObjectToNativeState deletes the backups, so the next marking
        /// records fresh values.
        /// </summary>
        private static void EnsureNativeStateBackup(ObjectAttributes attrs)
        {
            if (attrs == null) return;
            if (string.IsNullOrEmpty(attrs.GetUserString(StringTable.qB())))
                attrs.SetUserString(StringTable.qB(), attrs.LayerIndex.ToString());
            if (string.IsNullOrEmpty(attrs.GetUserString(StringTable.qb())))
                attrs.SetUserString(StringTable.qb(), ((int)attrs.ColorSource).ToString());
            if (string.IsNullOrEmpty(attrs.GetUserString(StringTable.qC())))
                attrs.SetUserString(StringTable.qC(), attrs.ObjectColor.ToArgb().ToString());
            // Visibility is stored as one of two StringTable values rather than through
            // bool.ToString.
            if (string.IsNullOrEmpty(attrs.GetUserString(StringTable.qc())))
                attrs.SetUserString(StringTable.qc(), attrs.Visible ? StringTable.GetString51() : StringTable.qD());
        }

        /// <summary>
        /// Applies Krill's wireframe display mode override on caller-supplied
        /// ObjectAttributes. Returns false when the override could not be applied.
        /// </summary>
        public static bool ApplyWireframeOverride(ObjectAttributes attrs)
        {
            // Public wrapper so callers can apply the same override to attributes they build
            // themselves.
            return ApplyWireframeParent(attrs);
        }

        private static bool ApplyWireframeParent(ObjectAttributes attrs)
        {
            try
            {
                if (attrs == null) return false;

                // Looks the mode up under two candidate names in turn; the first one found wins.
                var wireParent = DisplayModeDescription.FindByName(StringTable.ov())
                                 ?? DisplayModeDescription.FindByName(StringTable.oW());
                if (wireParent != null)
                {
                    // If setting the override throws, control falls through to the reflection path
                    // instead of giving up.
                    try { attrs.SetDisplayModeOverride(wireParent); return true; }
                    catch { }
                }

                // The reflection fallback enumerates display modes itself and matches their names
                // case-insensitively.
                var reflectedWire = FindReflectedWireframeParent(StringTable.ov())
                                    ?? FindReflectedWireframeParent(StringTable.oW());
                if (reflectedWire == null) return false;

                var reflectedType = reflectedWire.GetType();
                // First tries an override method that takes the reflected mode's own type, found
                // by the StringTable method name.
                var overrideMethod = attrs.GetType().GetMethod(StringTable.qd(), new[] { reflectedType });
                if (overrideMethod != null)
                {
                    overrideMethod.Invoke(attrs, new[] { reflectedWire });
                    return true;
                }

                // Otherwise reads an id property from the mode and calls the Guid overload of the
                // same-named method. An empty Guid is rejected.
                var idProp = reflectedType.GetProperty(StringTable.qE());
                if (idProp != null)
                {
                    var id = idProp.GetValue(reflectedWire);
                    if (id is Guid guid && guid != Guid.Empty)
                    {
                        var overrideById = attrs.GetType().GetMethod(StringTable.qd(), new[] { typeof(Guid) });
                        if (overrideById != null)
                        {
                            overrideById.Invoke(attrs, new object[] { guid });
                            return true;
                        }
                    }
                }

                // Reached when no override route applies. Any reflection exception also yields
                // false.
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Expects a public static parameterless method that returns an IEnumerable of modes.
        /// Anything else yields null.
        /// </summary>
        private static object FindReflectedWireframeParent(string displayModeName)
        {
            try
            {
                var wrapperType = typeof(DisplayModeDescription);
                var getAll = wrapperType.GetMethod(StringTable.qe(), Type.EmptyTypes);
                if (getAll == null) return null;

                var allModes = getAll.Invoke(null, null) as System.Collections.IEnumerable;
                if (allModes == null) return null;

                foreach (var mode in allModes)
                {
                    if (mode == null) continue;
                    var modeType = mode.GetType();
                    // Three property names are tried in order to read a mode's name.
                    var nameProp = modeType.GetProperty(StringTable.qF())
                                   ?? modeType.GetProperty(StringTable.qf())
                                   ?? modeType.GetProperty(StringTable.qG());
                    var name = nameProp?.GetValue(mode) as string;
                    // Returns the first mode whose name matches, ignoring case.
                    if (!string.IsNullOrEmpty(name) && string.Equals(name, displayModeName, StringComparison.OrdinalIgnoreCase))
                        return mode;
                }
                return null;
            }
            catch { return null; }
        }
    }
}
