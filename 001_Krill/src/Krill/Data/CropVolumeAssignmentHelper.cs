/*
 * Keeps crop-volume assignments in step across three stores: the CropVolumes list of each
 * SplatObject, a semicolon-joined ID string on that object's proxy under KeyCropIds, and a
 * document-wide list in doc.Strings under KeyGlobalCropIds. SerializeIds and DeserializeIds are
 * the one codec used for both string stores. SyncCropIdsToProxy pushes a SplatObject's list out to
 * its proxy and tags each crop object, while SyncAllAssignmentsFromProxy goes the other way,
 * rebuilding the lists from the proxies, pruning dead IDs and reconciling objects typed as crops.
 * The removal methods edit the lists, persist them through SplatObjectManager, resync the proxy
 * and then reconcile the crop object's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace Krill.Data
{
    /// <summary>
    /// Stores crop volume object references on renderable proxies using the same portable pattern as cutter assignments.
    /// Checked objects do not receive reverse group metadata so Update-from-Selection can continue adding objects.
    /// </summary>
    public static class CropVolumeAssignmentHelper
    {
        /// <summary>
        /// User-string key on a proxy holding its serialized crop IDs; GetCropIdsFromProxy reads it
        /// back.
        /// </summary>
        public const string KeyCropIds = "Krill_CropIds";
        /// <summary>
        /// Document string-table key for crop volumes that apply to the whole document rather than
        /// to one proxy.
        /// </summary>
        public const string KeyGlobalCropIds = "Krill_GlobalCropIds";
        /// <summary>
        /// Written with VolumeKindCrop on crop objects by both the per-proxy sync and the global
        /// add path.
        /// </summary>
        public const string KeyVolumeKind = "Krill_VolumeKind";
        public const string VolumeKindCut = "Cut";
        public const string VolumeKindCrop = "Crop";

        /// <summary>
        /// Drops Guid.Empty and duplicates, keeping first-seen order, and joins the hyphenated "D"
        /// forms with semicolons; for example {a, Empty, a, b} becomes "a;b". Null input gives an
        /// empty string.
        /// </summary>
        public static string SerializeIds(IEnumerable<Guid> ids)
        {
            if (ids == null)
                return string.Empty;

            return string.Join(";", ids
                .Where(id => id != Guid.Empty)
                .Distinct()
                .Select(id => id.ToString("D")));
        }

        public static List<Guid> DeserializeIds(string value)
        {
            var ids = new List<Guid>();
            if (string.IsNullOrWhiteSpace(value))
                return ids;

            // Both commas and semicolons split tokens, so comma-joined values parse too; tokens
            // that fail to parse or are Guid.Empty are skipped, so "a; junk ;a" yields [a].
            foreach (string token in value.Split(',', ';'))
            {
                if (Guid.TryParse(token.Trim(), out Guid id) && id != Guid.Empty)
                    ids.Add(id);
            }

            // Distinct keeps the first occurrence of each ID, so the parsed order matches the
            // stored order.
            return ids.Distinct().ToList();
        }

        public static void SyncCropIdsToProxy(RhinoDoc doc, SplatObject so)
        {
            if (doc == null || so == null || so.ProxyObjectId == Guid.Empty)
                return;

            var proxy = doc.Objects.FindId(so.ProxyObjectId);
            if (proxy == null)
                return;

            // The proxy string is written even when the list is null or empty, so the proxy's
            // stored value always reflects the current list.
            string value = SerializeIds(so.CropVolumes);
            proxy.Attributes.SetUserString(KeyCropIds, value);
            // Attribute edits on a document object only take effect once CommitChanges is called.
            proxy.CommitChanges();

            if (so.CropVolumes != null)
            {
                foreach (Guid cropId in so.CropVolumes)
                {
                    var cropObj = doc.Objects.FindId(cropId);
                    if (cropObj != null)
                    {
                        cropObj.Attributes.SetUserString(KeyVolumeKind, VolumeKindCrop);
                        // Each crop object holds a single target proxy, so a crop assigned to
                        // several SplatObjects points at whichever was synced last.
                        cropObj.Attributes.SetUserString(Constants.KeyKrillCropTarget, so.ProxyObjectId.ToString("D"));
                        cropObj.CommitChanges();
                    }
                }
            }
        }

        public static List<Guid> GetCropIdsFromProxy(RhinoObject proxy)
        {
            if (proxy == null)
                return new List<Guid>();

            return DeserializeIds(proxy.Attributes.GetUserString(KeyCropIds));
        }

        public static List<Guid> GetGlobalCropIds(RhinoDoc doc)
        {
            if (doc == null)
                return new List<Guid>();

            return DeserializeIds(doc.Strings.GetValue(KeyGlobalCropIds));
        }

        public static void SetGlobalCropIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null)
                return;

            string value = SerializeIds(ids);
            // An empty result is stored as null rather than as an empty string.
            doc.Strings.SetString(KeyGlobalCropIds, string.IsNullOrWhiteSpace(value) ? null : value);
        }

        /// <summary>
        /// Merges IDs into the global list and returns how many were new; with existing [a] and
        /// input [a, b, b] it adds b once and returns 1. Only newly added IDs get their object
        /// tagged as a crop with a null target, so IDs already present are not re-tagged.
        /// </summary>
        public static int AddGlobalCropIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null)
                return 0;

            var existing = GetGlobalCropIds(doc);
            int before = existing.Count;

            foreach (Guid id in ids.Where(id => id != Guid.Empty))
            {
                if (!existing.Contains(id))
                {
                    existing.Add(id);
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                    {
                        obj.Attributes.SetUserString(KeyVolumeKind, VolumeKindCrop);
                        obj.Attributes.SetUserString(Constants.KeyKrillCropTarget, null);
                        obj.CommitChanges();
                    }
                }
            }

            SetGlobalCropIds(doc, existing);
            return existing.Count - before;
        }

        public static int RemoveGlobalCropIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null)
                return 0;

            // Empty IDs are filtered first, so an input holding only Guid.Empty returns 0 without
            // rewriting the document string.
            var remove = new HashSet<Guid>(ids.Where(id => id != Guid.Empty));
            if (remove.Count == 0)
                return 0;

            var existing = GetGlobalCropIds(doc);
            int before = existing.Count;
            existing.RemoveAll(id => remove.Contains(id));
            SetGlobalCropIds(doc, existing);

            return before - existing.Count;
        }

        /// <summary>
        /// Detaches one crop from the SplatObjects whose proxies are listed, looking them up in the
        /// active document. The return value counts removed list entries, not objects.
        /// </summary>
        public static int RemoveCropFromObjects(Guid cropId, Guid[] targetProxyIds)
        {
            if (cropId == Guid.Empty || targetProxyIds == null || targetProxyIds.Length == 0)
                return 0;

            int changes = 0;
            foreach (Guid proxyId in targetProxyIds)
            {
                var so = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(proxyId);
                if (so?.CropVolumes == null || so.CropVolumes.Count == 0)
                    continue;

                int before = so.CropVolumes.Count;
                so.CropVolumes.RemoveAll(id => id == cropId);
                int after = so.CropVolumes.Count;

                if (after != before)
                {
                    changes += before - after;
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(so);
                    SyncCropIdsToProxy(RhinoDoc.ActiveDoc, so);
                }
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Reconciliation runs even when no list changed, so the crop object's state is
            // refreshed after every call with valid input.
            if (doc != null)
                CutterVisibilityHelper.ReconcileCropObjectState(doc, cropId);

            return changes;
        }

        public static int RemoveCropFromAllObjects(Guid cropId)
        {
            if (cropId == Guid.Empty)
                return 0;

            int changes = 0;
            // Iterates a ToList snapshot so the loop does not depend on the manager's collection
            // while UpdateObject is called inside it.
            foreach (SplatObject so in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList())
            {
                if (so?.CropVolumes == null || so.CropVolumes.Count == 0)
                    continue;

                int before = so.CropVolumes.Count;
                so.CropVolumes.RemoveAll(id => id == cropId);
                int after = so.CropVolumes.Count;

                if (after != before)
                {
                    changes += before - after;
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(so);
                    SyncCropIdsToProxy(RhinoDoc.ActiveDoc, so);
                }
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
                CutterVisibilityHelper.ReconcileCropObjectState(doc, cropId);

            return changes;
        }

        /// <summary>
        /// Prunes crop IDs that are empty or whose object is missing or deleted, from every
        /// SplatObject and then from the global list, and returns the total entries removed. Unlike
        /// the removal methods it does not resync proxy strings or reconcile crop objects.
        /// </summary>
        public static int RemoveMissingCropVolumes(RhinoDoc doc)
        {
            if (doc == null)
                return 0;

            int changes = 0;
            foreach (SplatObject so in SplatObjectManager.ForDoc(doc).GetAllObjects().ToList())
            {
                if (so?.CropVolumes == null || so.CropVolumes.Count == 0)
                    continue;

                int before = so.CropVolumes.Count;
                so.CropVolumes.RemoveAll(id =>
                {
                    if (id == Guid.Empty)
                        return true;
                    var obj = doc.Objects.FindId(id);
                    return obj == null || obj.IsDeleted;
                });
                int after = so.CropVolumes.Count;

                if (after != before)
                {
                    changes += before - after;
                    SplatObjectManager.ForDoc(doc).UpdateObject(so);
                }
            }

            var globalIds = GetGlobalCropIds(doc);
            int globalBefore = globalIds.Count;
            // The global pass drops only IDs with no object at all; an object that is found but
            // marked deleted stays here, unlike in the per-object check above.
            globalIds.RemoveAll(id => id == Guid.Empty || doc.Objects.FindId(id) == null);
            if (globalIds.Count != globalBefore)
            {
                changes += globalBefore - globalIds.Count;
                SetGlobalCropIds(doc, globalIds);
            }

            return changes;
        }

        public static bool IsCropReferenced(RhinoDoc doc, Guid cropId)
        {
            if (cropId == Guid.Empty)
                return false;

            // A null doc skips only the global check; the per-object scan still runs with that
            // null doc.
            if (doc != null && GetGlobalCropIds(doc).Contains(cropId))
                return true;

            return SplatObjectManager.ForDoc(doc).GetAllObjects().Any(so =>
                so != null && so.CropVolumes != null && so.CropVolumes.Contains(cropId));
        }

        /// <summary>
        /// Treats the proxy strings as the source of truth and returns true only if some
        /// SplatObject's list was replaced; the pruning and reconciliation that follow do not
        /// affect the result.
        /// </summary>
        public static bool SyncAllAssignmentsFromProxy(RhinoDoc doc)
        {
            if (doc == null)
                return false;

            bool changed = false;
            foreach (SplatObject so in SplatObjectManager.ForDoc(doc).GetAllObjects().ToList())
            {
                if (so == null || so.IsDeleted || so.ProxyObjectId == Guid.Empty)
                    continue;

                var proxy = doc.Objects.FindId(so.ProxyObjectId);
                if (proxy == null)
                    continue;

                var proxyIds = GetCropIdsFromProxy(proxy)
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();

                // Replaces the list when it is null, its count differs, or it holds an ID the
                // proxy lacks; [a, b] against proxy [b, a] is left alone, while [a] against [a, b]
                // is replaced by [a, b].
                if (so.CropVolumes == null || so.CropVolumes.Count != proxyIds.Count || so.CropVolumes.Except(proxyIds).Any())
                {
                    so.CropVolumes = proxyIds;
                    SplatObjectManager.ForDoc(doc).UpdateObject(so);
                    changed = true;
                }
            }

            // Runs after the rebuild so IDs copied in from proxies that name missing or deleted
            // objects are pruned again.
            RemoveMissingCropVolumes(doc);

            // Any exception during reconciliation is swallowed, leaving the returned flag as
            // computed above.
            try
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted)
                        continue;

                    if (string.Equals(
                            obj.Attributes.GetUserString(Constants.KeyKrillType),
                            Constants.TagCrop,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        CutterVisibilityHelper.ReconcileCropObjectState(doc, obj.Id);
                    }
                }
            }
            catch
            {
            }

            return changed;
        }
    }
}
