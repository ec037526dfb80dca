using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Krill.Conduits;
using Krill.Diagnostics;
using Krill.Data;

namespace Krill.Commands
{
    /// <summary>
    /// Helper class for deleting splat objects
    /// </summary>
    public static class DeleteSplatObjectHelper
    {
        /// <summary>
        /// Deletes a splat object and its associated Rhino proxy object
        /// </summary>
        public static bool DeleteSplatObject(Guid proxyObjectId, RhinoDoc doc)
        {
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            double proxyDeleteMs = 0;
            double cleanupMs = 0;

            if (doc == null)
            {
                KrillLogger.Error("Cannot delete splat object: document is null.");
                return false;
            }

            // Find the splat object
            SplatObject splatObject = SplatObjectManager.ForDoc(doc).GetObjectByProxyId(proxyObjectId);
            var proxyObject = doc.Objects.FindId(proxyObjectId);

            if (proxyObject == null || proxyObject.IsDeleted)
            {
                if (splatObject != null)
                {
                    splatObject.IsDeleted = true;
                    SplatObjectManager.ForDoc(doc).UpdateObject(splatObject);
                    KrillLogger.Info($"Proxy for '{splatObject.DisplayName}' was already removed; marked splat as deleted.");
                }
                RemoveProxyIdFromDocument(proxyObjectId, doc);
                SplatConduit.Instance?.MarkMergedDataDirty();
                doc.Views.Redraw();
                totalStopwatch.Stop();
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"Delete (proxy-already-gone) - total={totalStopwatch.Elapsed.TotalMilliseconds:F1} ms.");
                return true;
            }

            if (splatObject == null)
            {
                KrillLogger.Warn($"No splat object found for proxy ID {proxyObjectId}. Deleting proxy only.");
                var proxyDeleteStopwatch = System.Diagnostics.Stopwatch.StartNew();
                bool deleted = doc.Objects.Delete(proxyObjectId, true);
                proxyDeleteStopwatch.Stop();
                proxyDeleteMs = proxyDeleteStopwatch.Elapsed.TotalMilliseconds;
                if (!deleted)
                {
                    KrillLogger.Warn($"Failed to delete Rhino proxy object {proxyObjectId}.");
                    return false;
                }

                var cleanupStopwatch = System.Diagnostics.Stopwatch.StartNew();
                RemoveProxyIdFromDocument(proxyObjectId, doc);
                cleanupStopwatch.Stop();
                cleanupMs = cleanupStopwatch.Elapsed.TotalMilliseconds;

                SplatConduit.Instance?.MarkMergedDataDirty();
                doc.Views.Redraw();

                totalStopwatch.Stop();
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"Delete timing - proxyDelete={proxyDeleteMs:F1} ms, cleanup={cleanupMs:F1} ms, total={totalStopwatch.Elapsed.TotalMilliseconds:F1} ms.");
                return true;
            }

            // Store the display name before soft delete for logging
            string displayName = splatObject.DisplayName;

            // Soft delete: Mark as deleted but keep the metadata object
            // This ensures the object can be restored via undo operations
            splatObject.IsDeleted = true;
            SplatObjectManager.ForDoc(doc).UpdateObject(splatObject);
            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug($"Marked splat object '{displayName}' as deleted (soft delete for undo support)");

            // Delete the Rhino proxy object
            var deleteStopwatch = System.Diagnostics.Stopwatch.StartNew();
            bool deletedProxy = doc.Objects.Delete(proxyObjectId, true);
            deleteStopwatch.Stop();
            proxyDeleteMs = deleteStopwatch.Elapsed.TotalMilliseconds;

            if (!deletedProxy)
            {
                KrillLogger.Warn($"Failed to delete Rhino proxy object {proxyObjectId}.");
                // Revert the soft delete if proxy deletion failed
                splatObject.IsDeleted = false;
                SplatObjectManager.ForDoc(doc).UpdateObject(splatObject);
                return false;
            }

            // Clean up proxy ID from listing
            var cleanupStopwatch2 = System.Diagnostics.Stopwatch.StartNew();
            RemoveProxyIdFromDocument(proxyObjectId, doc);
            cleanupStopwatch2.Stop();
            cleanupMs = cleanupStopwatch2.Elapsed.TotalMilliseconds;

            // Mark the conduit's merged draw data dirty.
            SplatConduit.Instance?.MarkMergedDataDirty();
            doc.Views.Redraw();

            totalStopwatch.Stop();
            KrillLogger.Info($"Deleted splat object '{displayName}' (Proxy ID: {proxyObjectId}).");
            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug($"Delete timing - proxyDelete={proxyDeleteMs:F1} ms, cleanup={cleanupMs:F1} ms, total={totalStopwatch.Elapsed.TotalMilliseconds:F1} ms.");
            return true;
        }

        /// <summary>
        /// Removes a proxy ID from the document-level Krill_ProxyIds registry
        /// </summary>
        private static void RemoveProxyIdFromDocument(Guid proxyObjectId, RhinoDoc doc)
        {
            if (doc == null)
                return;

            try
            {
                string proxyIdsValue = doc.Strings.GetValue("Krill_ProxyIds");
                if (string.IsNullOrEmpty(proxyIdsValue))
                    return;

                var proxyIds = new HashSet<Guid>();
                string[] idStrings = proxyIdsValue.Split(',');
                foreach (string idString in idStrings)
                {
                    if (Guid.TryParse(idString.Trim(), out Guid id) && id != proxyObjectId)
                        proxyIds.Add(id);
                }

                if (proxyIds.Count > 0)
                {
                    string idListString = string.Join(",", proxyIds);
                    doc.Strings.SetString("Krill_ProxyIds", idListString);
                }
                else
                {
                    doc.Strings.SetString("Krill_ProxyIds", null);
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"Failed to update Krill_ProxyIds: {ex.Message}");
            }
        }
    }
}
