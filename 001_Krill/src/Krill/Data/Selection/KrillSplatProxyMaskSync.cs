/*
 * Keeps each splat's point-cloud proxy in step with its hide volumes and hidden bitmap by
 * regenerating the proxy rather than patching it. Edit commands call SyncProxy or
 * SyncAfterMaskEdit at once, while automatic callers use ScheduleSync, which gathers splat ids
 * until the next Idle. ScheduleProxyReconcile checks proxy point counts against the expected count
 * on Idle. While the splat's block definition is being edited, the proxy is refiltered in place
 * and the splat id is queued; once the edit state reports the session has ended, an Idle handler
 * rebuilds the queued proxies. Static fields hold the pending ids, the watched edit state and its
 * document, and flags that keep each Idle handler subscribed at most once.
 */
using Clipping;
using Krill.Commands;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.FileIO;
using System;
using System.Collections.Generic;

namespace Krill.Data.Selection;

/// <summary>
///Converges the proxy with the effective splat cutout state after every mask-affecting edit.
///The splat proxy is generated from effective state, never maintained as a separate truth.
///</summary>
public static class KrillSplatProxyMaskSync
{
    /// <summary>
    /// Splat ids waiting for the block edit to end; the set makes repeated edits of one splat queue
    /// it once.
    /// </summary>
    private static readonly HashSet<Guid> PendingBlockEditHideSync = new();
    /// <summary>
    /// The single edit state whose StateChanged event is subscribed; replaced when a different
    /// state is tracked.
    /// </summary>
    private static KrillBlockEditState s_hideSyncState;
    /// <summary>
    /// Weak so a pending rebuild does not keep a closed document alive.
    /// </summary>
    private static WeakReference<RhinoDoc> s_hideSyncDoc;
    private static bool s_hideSyncSubscribed;
    /// <summary>
    /// Guarded by locking on the list itself, together with s_syncSubscribed.
    /// </summary>
    private static readonly List<Guid> PendingSyncs = new();
    private static bool s_syncSubscribed;
    private static bool s_reconcileScheduled;

    /// <summary>
    /// Build a predicate that tells whether a PROXY-LOCAL point is visible
    /// after the current hide volumes.
    ///
    /// Proxy geometry is already placement transformed, so candidate proxy points
    /// are mapped back to world space through every placement transform before
    /// they are tested against the volumes.
    /// </summary>
    internal static Func<Point3d, bool> BuildMaskPredicate(RhinoDoc doc, SplatObject splat)
    {
        // Null input yields null, the same result as having no hide volumes at all.
        if (doc == null || splat == null) return null;
        try
        {
            // Built once and shared by every CollectVolumes call below.
            var map = KrillViewportIndexMap.Build(doc);
            var proxyPlacements = new List<(Transform toWorld, List<VolumeClipping.PreparedVolume> boxes)>();

            InstanceObject[] refs = null;
            try
            {
                // An empty DefId means the splat is not in a block definition; any lookup failure
                // is treated as having no references.
                var def = splat.DefId != Guid.Empty ? doc.InstanceDefinitions.FindId(splat.DefId) : null;
                refs = def?.GetReferences(0);
            }
            catch { refs = null; }
            if (refs != null)
            {
                foreach (var refObj in refs)
                {
                    // Deleted or hidden instances add no placement, so they can never make a point
                    // count as visible.
                    if (refObj == null || refObj.IsDeleted || !refObj.Visible) continue;
                    // Final placement = ref xform, then definition geometry local transform.
                    proxyPlacements.Add((
                        refObj.InstanceXform * splat.InDefTransform,
                        VolumeClipping.CollectVolumes(doc, refObj.Id, refObj.InstanceXform, splat, map)));
                }
            }
            // Fallback when no visible instance exists: the proxy object itself, placed by
            // ModelTransform.
            if (proxyPlacements.Count == 0)
            {
                var boxes = VolumeClipping.CollectVolumes(doc, splat.ProxyObjectId,
                    splat.ModelTransform, splat, map);
                proxyPlacements.Add((splat.ModelTransform, boxes));
            }
            // If no placement has any volume, nothing can be clipped, so null is returned rather
            // than a predicate that always says true.
            bool any = false;
            foreach (var p in proxyPlacements) if (p.boxes.Count > 0) { any = true; break; }
            if (!any) return null;
            // A point is visible if any placement leaves it unclipped. Example: with two
            // instances, a point clipped by the first instance's box but outside the second's
            // boxes returns true; it returns false only if every placement clips it.
            return pLocal =>
            {
                foreach (var (toWorld, boxes) in proxyPlacements)
                {
                    var world = pLocal;
                    // Skipping the identity transform avoids per-point work in the common unplaced
                    // case.
                    if (!toWorld.IsIdentity) world.Transform(toWorld);
                    if (boxes.Count == 0 || !VolumeClipping.IsPointClipped(boxes, world))
                        return true; // visible in at least one active placement of this splat
                }
                return false;
            };
        }
        catch (Exception ex)
        {
            // Any failure degrades to no mask instead of aborting the proxy build.
            KrillLogger.Warn($"KvtMaskSync: could not prepare hide mask for '{splat.DisplayName}': {ex.Message}");
            return null;
        }
    }

    /// <summary>Public convergence entry point for explicit mask edit commands.</summary>
    public static void SyncProxy(RhinoDoc doc, SplatObject splat)
        => SyncAfterMaskEdit(doc, splat);

    /// <summary>
    /// Schedule reconciliation of every registered splat proxy count against its
    /// current hide masks on the next idle.
    /// </summary>
    public static void ScheduleProxyReconcile(RhinoDoc doc)
    {
        // The flag keeps a single Idle subscription however often this is called; the handler uses
        // the active document, not this argument.
        if (doc == null || s_reconcileScheduled) return;
        s_reconcileScheduled = true;
        RhinoApp.Idle += OnProxyReconcileIdle;
    }

    private static void OnProxyReconcileIdle(object sender, EventArgs e)
    {
        // Unsubscribe and clear the flag first so the check runs once per schedule and can be
        // scheduled again.
        RhinoApp.Idle -= OnProxyReconcileIdle;
        s_reconcileScheduled = false;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        try
        {
            var edit = KrillPlugin.GetEditState(doc);
            foreach (var splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
            {
                if (splat == null || splat.IsDeleted) continue;
                if (splat.SplatData == null || splat.SplatData.Length == 0) continue;
                if (splat.ProxyObjectId == Guid.Empty) continue;
                // Splats whose definition is in block edit are left to the block-edit path.
                if (edit != null && edit.InEdit && edit.EditingDefId == splat.DefId) continue;

                var proxy = doc.Objects.FindId(splat.ProxyObjectId)?.Geometry as PointCloud;
                if (proxy == null || splat.EffectiveLeafCount <= 0) continue;

                int expected = ImportPlyCommand.GetExpectedProxyPointCount(doc, splat);
                int diff = Math.Abs(proxy.Count - expected);
                // Tolerance is a tenth of the expected count, at least 512. Example: expected
                // 100,000 gives 10,000, so a proxy of 88,000 (diff 12,000) is rebuilt; expected
                // 2,000 gives 512.
                int tol = Math.Max(expected / 10, 512);
                if (diff > tol)
                {
                    KrillLogger.Info($"KvtProxyReconcile: '{splat.DisplayName}' proxy count {proxy.Count:N0} != expected {expected:N0} — re-materialising.");
                    SyncProxy(doc, splat);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception stops the loop, so later splats are not checked this round.
            KrillLogger.Warn($"KvtProxyReconcile: {ex.Message}");
        }
    }

    /// <summary>Re-sync every registered splat proxy, or only those of the given
    /// block definition when <paramref name="ownerDefId"/> is set.</summary>
    public static void SyncProxiesForVolumeChange(RhinoDoc doc, Guid ownerDefId)
    {
        // An empty ownerDefId selects every splat; otherwise only that definition's splats are
        // synced.
        if (doc == null) return;
        foreach (var splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
        {
            if (splat == null || splat.IsDeleted) continue;
            if (splat.SplatData == null || splat.SplatData.Length == 0) continue;
            if (ownerDefId != Guid.Empty && splat.DefId != ownerDefId) continue;
            SyncProxy(doc, splat);
        }
    }

    public static void SyncAfterMaskEdit(RhinoDoc doc, SplatObject splat)
    {
        if (doc == null || splat == null || splat.IsDeleted) return;
        try
        {
            var edit = KrillPlugin.GetEditState(doc);
            // The non-empty check stops a splat without a definition from matching an edit state
            // whose EditingDefId is empty.
            if (edit != null && edit.InEdit && edit.EditingDefId != Guid.Empty
                && edit.EditingDefId == splat.DefId)
            {
                // The proxy must stay visible DURING block edit so
                // in-definition volume drags show live. Apply the committed hide
                // filter to the proxy now, then rebuild the whole (filtered) state
                // when the edit session ends.
                ApplyHideWithinBlockEdit(doc, splat, edit);
                // The refiltered proxy is temporary; the id is queued for a full rebuild when the
                // edit ends.
                TrackBlockEditHideSync(doc, edit, splat.Id);
            }
            else
                ImportPlyCommand.ReplaceProxyGeometryFromSplatData(doc, splat);
        }
        catch (Exception ex)
        {
            KrillLogger.Warn($"KvtMaskSync failed for '{splat.DisplayName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Coalesced variant for automatic callers. Stores only the splat
    /// id, not the large SplatData array, until Idle runs the proxy sync.
    /// </summary>
    public static void ScheduleSync(RhinoDoc doc, SplatObject splat)
    {
        // The list and the flag change under one lock; only the caller that sets the flag adds the
        // Idle handler.
        if (doc == null || splat == null) return;
        lock (PendingSyncs)
        {
            if (!PendingSyncs.Contains(splat.Id))
                PendingSyncs.Add(splat.Id);
            if (s_syncSubscribed) return;
            s_syncSubscribed = true;
        }
        RhinoApp.Idle += OnDeferredSyncIdle;
    }

    private static void OnDeferredSyncIdle(object sender, EventArgs e)
    {
        // Ids are copied and cleared under the lock, so a ScheduleSync made while they are
        // processed starts a new Idle round.
        RhinoApp.Idle -= OnDeferredSyncIdle;
        Guid[] ids;
        lock (PendingSyncs)
        {
            ids = PendingSyncs.ToArray();
            PendingSyncs.Clear();
            s_syncSubscribed = false;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        foreach (var id in ids)
        {
            // Looked up again by id because the splat may have been removed since it was
            // scheduled.
            var splat = FindRegisteredSplat(doc, id);
            if (splat != null)
                SyncDeferred(doc, splat);
        }
    }

    private static void SyncDeferred(RhinoDoc doc, SplatObject splat)
    {
        if (doc == null || splat == null || splat.IsDeleted) return;
        try
        {
            var edit = KrillPlugin.GetEditState(doc);
            if (edit != null && edit.InEdit && edit.EditingDefId != Guid.Empty
                && edit.EditingDefId == splat.DefId)
            {
                // Unlike SyncAfterMaskEdit, the deferred path does not refilter during block edit;
                // it only queues the rebuild.
                TrackBlockEditHideSync(doc, edit, splat.Id);
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug("KvtMaskSync: deferred proxy sync postponed until the block edit ends.");
                return;
            }
            ImportPlyCommand.ReplaceProxyGeometryFromSplatData(doc, splat);
        }
        catch (Exception ex)
        {
            KrillLogger.Warn($"KvtMaskSync: deferred sync failed for '{splat.DisplayName}': {ex.Message}");
        }
    }

    /// <summary>
    /// While a managed block is being edited, its proxies sit in the ref
    /// instance. Remember the splat so that, AFTER the edit session ends,
    /// its proxy is rebuilt from the whole (filtered) state.
    /// </summary>
    private static void TrackBlockEditHideSync(RhinoDoc doc, KrillBlockEditState edit, Guid splatId)
    {
        PendingBlockEditHideSync.Add(splatId);

        // Only one edit state is watched at a time; ids queued under an earlier state stay in the
        // set and are rebuilt when the new one ends.
        if (!ReferenceEquals(s_hideSyncState, edit))
        {
            if (s_hideSyncState != null)
                s_hideSyncState.StateChanged -= OnBlockEditStateChanged;
            s_hideSyncState = edit;
            s_hideSyncDoc = new WeakReference<RhinoDoc>(doc);
            edit.StateChanged += OnBlockEditStateChanged;
        }
    }

    private static void OnBlockEditStateChanged(object sender, EventArgs e)
    {
        var edit = s_hideSyncState;
        // Only the move out of edit matters; the flag keeps the reveal handler subscribed once.
        if (edit == null || edit.InEdit) return;
        if (s_hideSyncSubscribed) return;
        s_hideSyncSubscribed = true;
        RhinoApp.Idle += OnBlockEditEndedReveal;
    }

    private static void OnBlockEditEndedReveal(object sender, EventArgs e)
    {
        RhinoApp.Idle -= OnBlockEditEndedReveal;
        s_hideSyncSubscribed = false;
        var edit = s_hideSyncState;
        if (edit != null)
        {
            // Defer until the block edit really ends.
            if (edit.InEdit)
                return;
            // Unsubscribing and clearing here lets the next TrackBlockEditHideSync subscribe
            // afresh; if still in edit, the handler returns and a later StateChanged schedules it
            // again.
            edit.StateChanged -= OnBlockEditStateChanged;
            s_hideSyncState = null;
        }

        RhinoDoc doc = null;
        s_hideSyncDoc?.TryGetTarget(out doc);
        s_hideSyncDoc = null;
        // Falls back to the active document when the tracked one has been collected.
        if (doc == null) doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            // With no document at all, the queued ids are dropped.
            PendingBlockEditHideSync.Clear();
            return;
        }

        // Iterating a copy and clearing first means ids added during the rebuilds wait for the
        // next edit session.
        var ids = new Guid[PendingBlockEditHideSync.Count];
        PendingBlockEditHideSync.CopyTo(ids);
        PendingBlockEditHideSync.Clear();
        foreach (var id in ids)
        {
            var splat = FindRegisteredSplat(doc, id);
            if (splat == null || splat.IsDeleted) continue;
            try
            {
                // Rebuild from managed data.
                ImportPlyCommand.ReplaceProxyGeometryFromSplatData(doc, splat);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"KvtMaskSync: block-edit proxy reveal failed for '{splat.DisplayName}': {ex.Message}");
            }
        }
    }
    /// <summary>
    /// Linear scan of the document's registered splats; returns null when the id is not registered.
    /// </summary>
    private static SplatObject FindRegisteredSplat(RhinoDoc doc, Guid id)
    {
        foreach (var s in SplatObjectManager.ForDoc(doc).GetAllObjects())
            if (s != null && s.Id == id) return s;
        return null;
    }

    private static void ApplyHideWithinBlockEdit(RhinoDoc doc, SplatObject splat, KrillBlockEditState edit)
    {
        // A file path is required because the edit-time proxy is matched by its FilePath user
        // string.
        if (string.IsNullOrEmpty(splat.FilePath) || splat.SplatData == null || splat.SplatData.Length == 0)
            return;
        RhinoObject proxy = null;
        // The edit-time proxy is a different point cloud from ProxyObjectId: the first one tagged
        // as a splat with the same file path, compared case-insensitively.
        foreach (var obj in doc.Objects.GetObjectList(ObjectType.PointSet))
        {
            if (obj?.Geometry is not PointCloud) continue;
            if (obj.Attributes == null) continue;
            if (obj.Id == splat.ProxyObjectId) continue;
            if (!string.Equals(obj.Attributes.GetUserString(KrillInternalKeys.KrillKindKey), KrillInternalKeys.KrillKindSplat, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(obj.Attributes.GetUserString(KrillInternalKeys.FilePathKey), splat.FilePath, StringComparison.OrdinalIgnoreCase)) continue;
            proxy = obj;
            break;
        }
        if (proxy == null) { KrillLogger.Info("KvtMaskSync: block-edit proxy not found."); return; }

        // Identity when the edited instance reference is unset or no longer an instance object.
        Transform refXform = Transform.Identity;
        if (edit.EditingIRefId != Guid.Empty)
        {
            if (doc.Objects.FindId(edit.EditingIRefId) is InstanceObject ir)
                refXform = ir.InstanceXform;
        }

        // The cloud is filtered by both the hidden bitmap and the volume mask predicate built
        // above.
        var pc = ImportPlyCommand.BuildProxyPointCloudFromSplatData(splat.SplatData, refXform, out _, out int pointCount,
            splat.EffectiveLeafCount, KrillSplatIndexService.TryGetHiddenBitmap(splat),
            BuildMaskPredicate(doc, splat));
        // Selection is read before Replace so the replaced proxy can be selected again.
        bool sel = proxy.IsSelected(false) > 0;
        bool ok = doc.Objects.Replace(proxy.Id, pc);
        if (ok && sel) doc.Objects.FindId(proxy.Id)?.Select(true);
        if (KrillLogger.IsDebugEnabled)
            KrillLogger.Debug($"KvtMaskSync: block-edit proxy {proxy.Id} replaced={ok} points={pointCount}.");
    }

}
