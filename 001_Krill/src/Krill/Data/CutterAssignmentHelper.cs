/*
 * Keeps cutter assignments in step across each SplatObject's Cutters list, a semicolon-joined ID
 * string on its proxy under KeyCutterIds, and a document-wide list in doc.Strings under
 * KeyGlobalCutIds. SyncCutterIdsToProxy pushes a list to the proxy and marks each cutter object
 * with a flag and its target proxy, while SyncAllAssignmentsFromProxy rebuilds the lists from the
 * proxies and reconciles objects typed as cutters. The removal methods edit lists, persist them
 * through SplatObjectManager, resync proxies and reconcile the cutter's state. Unlike the crop
 * helper, the global add does not tag objects, and the missing-object prune leaves the global list
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace Krill.Data
{
    /// <summary>
    /// Stores cutter object references on renderable proxies without cutter-side reverse group metadata.
    /// Cutter-target objects must never receive reverse metadata because assign logic uses it as a skip guard.
    /// </summary>
    public static class CutterAssignmentHelper
    {
        /// <summary>
        /// Marker key set to "1" on cutter objects; SyncCutterIdsToProxy writes the same text as a
        /// literal rather than through this constant.
        /// </summary>
        public const string KeyKrillCutter = "Krill_Cutter";
        public const string KeyCutterIds = "Krill_CutterIds";
        public const string KeyGlobalCutIds = "Krill_GlobalCutIds";

        /// <summary>
        /// Drops Guid.Empty and duplicates in first-seen order and joins "D" forms with semicolons;
        /// {a, Empty, a} becomes "a". Null input gives an empty string.
        /// </summary>
        public static string SerializeCutterIds(IEnumerable<Guid> ids)
        {
            if (ids == null)
                return string.Empty;

            return string.Join(";", ids
                .Where(id => id != Guid.Empty)
                .Distinct()
                .Select(id => id.ToString("D")));
        }

        public static List<Guid> DeserializeCutterIds(string value)
        {
            var ids = new List<Guid>();
            if (string.IsNullOrWhiteSpace(value))
                return ids;

            // Commas and semicolons both split tokens; unparsable or empty tokens are skipped and
            // duplicates collapse, so "a,b;a" yields [a, b].
            foreach (string token in value.Split(',', ';'))
            {
                if (Guid.TryParse(token.Trim(), out Guid id) && id != Guid.Empty)
                    ids.Add(id);
            }

            return ids.Distinct().ToList();
        }

        public static void SyncCutterIdsToProxy(RhinoDoc doc, SplatObject so)
        {
            if (doc == null || so == null || so.ProxyObjectId == Guid.Empty)
                return;

            var proxy = doc.Objects.FindId(so.ProxyObjectId);
            if (proxy == null)
                return;

            string value = SerializeCutterIds(so.Cutters);
            // Written even when the list is empty, so the proxy string always matches the current
            // Cutters list; CommitChanges makes the attribute edit take effect.
            proxy.Attributes.SetUserString(KeyCutterIds, value);
            proxy.CommitChanges();

            // Mark cutter objects as cutters but do not write group metadata.
            if (so.Cutters != null)
            {
                foreach (Guid cutterId in so.Cutters)
                {
                    var cutterObj = doc.Objects.FindId(cutterId);
                    if (cutterObj != null)
                    {
                        cutterObj.Attributes.SetUserString("Krill_Cutter", "1");
                        // Each cutter stores one target proxy, so a cutter shared by several
                        // SplatObjects points at whichever was synced last.
                        cutterObj.Attributes.SetUserString(Constants.KeyKrillCutTarget, so.ProxyObjectId.ToString("D"));
                        cutterObj.CommitChanges();
                    }
                }
            }
        }

        public static List<Guid> GetCutterIdsFromProxy(RhinoObject proxy)
        {
            if (proxy == null)
                return new List<Guid>();

            return DeserializeCutterIds(proxy.Attributes.GetUserString(KeyCutterIds));
        }

        /// <summary>
        /// Removes a cutter from every SplatObject in the active document and returns the number of
        /// list entries removed, not of objects. The cutter's state is reconciled even when nothing
        /// changed.
        /// </summary>
        public static int RemoveCutterFromAllObjects(Guid cutterId)
        {
            if (cutterId == Guid.Empty)
                return 0;

            int changes = 0;
            foreach (SplatObject so in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().ToList())
            {
                if (so == null || so.Cutters == null || so.Cutters.Count == 0)
                    continue;

                int before = so.Cutters.Count;
                so.Cutters.RemoveAll(id => id == cutterId);
                int after = so.Cutters.Count;

                if (after != before)
                {
                    changes += before - after;
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(so);
                    SyncCutterIdsToProxy(RhinoDoc.ActiveDoc, so);
                }
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
                CutterVisibilityHelper.ReconcileCutterObjectState(doc, cutterId);

            return changes;
        }

        /// <summary>
        /// Same as the all-objects removal but limited to SplatObjects found by the given proxy
        /// IDs; unknown proxy IDs are skipped.
        /// </summary>
        public static int RemoveCutterFromObjects(Guid cutterId, Guid[] targetProxyIds)
        {
            if (cutterId == Guid.Empty || targetProxyIds == null || targetProxyIds.Length == 0)
                return 0;

            int changes = 0;
            foreach (Guid proxyId in targetProxyIds)
            {
                var so = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(proxyId);
                if (so == null || so.Cutters == null || so.Cutters.Count == 0)
                    continue;

                int before = so.Cutters.Count;
                so.Cutters.RemoveAll(id => id == cutterId);
                int after = so.Cutters.Count;

                if (after != before)
                {
                    changes += before - after;
                    SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(so);
                    SyncCutterIdsToProxy(RhinoDoc.ActiveDoc, so);
                }
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
                CutterVisibilityHelper.ReconcileCutterObjectState(doc, cutterId);

            return changes;
        }

        /// <summary>
        /// Prunes empty IDs and IDs whose object is missing or deleted from each SplatObject's
        /// Cutters list only; the global cut list, proxy strings and cutter state are not touched
        /// here.
        /// </summary>
        public static int RemoveMissingCutters(RhinoDoc doc)
        {
            if (doc == null)
                return 0;

            int changes = 0;
            foreach (SplatObject so in SplatObjectManager.ForDoc(doc).GetAllObjects().ToList())
            {
                if (so == null || so.Cutters == null || so.Cutters.Count == 0)
                    continue;

                int before = so.Cutters.Count;
                so.Cutters.RemoveAll(id =>
                {
                    if (id == Guid.Empty)
                        return true;
                    var obj = doc.Objects.FindId(id);
                    return obj == null || obj.IsDeleted;
                });
                int after = so.Cutters.Count;

                if (after != before)
                {
                    changes += before - after;
                    SplatObjectManager.ForDoc(doc).UpdateObject(so);
                }
            }

            return changes;
        }

        /// <summary>
        /// Checks per-object assignments before the global list, using the active document for
        /// both, and returns true on the first match.
        /// </summary>
        public static bool IsCutterReferenced(Guid cutterId)
        {
            if (cutterId == Guid.Empty)
                return false;

            if (SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().Any(
                    so => so != null && so.Cutters != null && so.Cutters.Contains(cutterId)))
            {
                return true;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null && GetGlobalCutIds(doc).Contains(cutterId))
                return true;

            return false;
        }

        // ---------------------------------------------------------------
        // Document (global) cut targets — stored as RhinoDoc dictionary
        // ---------------------------------------------------------------

        public static List<Guid> GetGlobalCutIds(RhinoDoc doc)
        {
            if (doc == null)
                return new List<Guid>();
            return DeserializeCutterIds(doc.Strings.GetValue(KeyGlobalCutIds));
        }

        public static void SetGlobalCutIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null)
                return;
            string value = SerializeCutterIds(ids);
            doc.Strings.SetString(KeyGlobalCutIds, string.IsNullOrWhiteSpace(value) ? null : value);
        }

        /// <summary>
        /// Returns how many IDs were new; with existing [a] and input [b, Empty, b] it returns 1.
        /// No cutter object attributes are written here.
        /// </summary>
        public static int AddGlobalCutIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null)
                return 0;

            var existing = GetGlobalCutIds(doc);
            int before = existing.Count;

            foreach (Guid id in ids.Where(id => id != Guid.Empty))
            {
                if (!existing.Contains(id))
                    existing.Add(id);
            }

            SetGlobalCutIds(doc, existing);
            return existing.Count - before;
        }

        public static int RemoveGlobalCutIds(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null)
                return 0;

            var existing = GetGlobalCutIds(doc);
            int before = existing.Count;
            // Empty IDs are not filtered, which does not matter because the stored list never
            // holds Guid.Empty; the document string is rewritten even when nothing matched.
            var remove = new HashSet<Guid>(ids);
            existing.RemoveAll(id => remove.Contains(id));
            SetGlobalCutIds(doc, existing);

            return before - existing.Count;
        }

        /// <summary>
        /// Rebuilds each live SplatObject's Cutters from its proxy string and returns true if any
        /// list was replaced; unlike the crop version, no missing-object prune follows.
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

                var proxyIds = GetCutterIdsFromProxy(proxy)
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();

                // Replaces the list when it is null, the counts differ, or it holds an ID the
                // proxy lacks; [a, b] against [b, a] is kept as it is.
                if (so.Cutters == null || so.Cutters.Count != proxyIds.Count || so.Cutters.Except(proxyIds).Any())
                {
                    so.Cutters = proxyIds;
                    SplatObjectManager.ForDoc(doc).UpdateObject(so);
                    changed = true;
                }
            }

            // Exceptions while walking document objects are swallowed, so the return value
            // reflects only the list rebuild above.
            try
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted)
                        continue;

                    if (string.Equals(
                            obj.Attributes.GetUserString(Constants.KeyKrillType),
                            Constants.TagCutter,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        CutterVisibilityHelper.ReconcileCutterObjectState(doc, obj.Id);
                    }
                }
            }
            catch
            {
                // Ignore reconciliation issues
            }

            return changed;
        }
    }
}
