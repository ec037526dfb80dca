/*
 * Edits a splat's deletion mask, the set of hidden source indices, and keeps the GPU display, the
 * proxy object and Rhino's undo stack in step with it. Each public edit takes a snapshot before
 * and after the change and records both in a custom undo event. It then pushes the index deltas
 * through ApplyMaskChange and syncs the proxy. The undo handler restores one snapshot and applies
 * the set difference to the display. It then registers a mirror event with RestoresPrior flipped,
 * so undo and redo can alternate. QueueMaskApplication delays recording until an idle tick with no
 * command running.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Mathematics;
using Clipping;
using Krill.Conduits;
using Krill.Diagnostics;
using Krill.Data;
using Krill.Data.Selection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Krill.Data.Selection
{
    public static class KrillSplatMaskEditor
    {
        /// <summary>Raised with the splat id after any mask edit reaches the conduit.</summary>
        public static event Action<Guid> MaskChanged;

        public static int HideSplats(RhinoDoc doc, SplatObject splat, IReadOnlyCollection<uint> sourceIndices)
        {
            // Any null or empty input returns 0 before the mask is touched, so 0 means nothing was
            // recorded, redrawn or synced.
            if (doc == null || splat == null || sourceIndices == null || sourceIndices.Count == 0)
                return 0;
            // Hiding is the one public edit that creates the mask on first use; it is stored back
            // on the splat so later edits share it.
            var mask = splat.DeletionMask ??= new KrillSplatDeletionMask();
            // Taken before Hide runs, so the undo record can put back exactly this state.
            var prior = mask.Snapshot();
            int n = mask.Hide(sourceIndices);
            // When every requested index was already hidden, the early return skips the undo
            // record, the redraw and the proxy sync.
            if (n == 0)
                return 0;
            // The undo event is recorded first, then the display delta is applied, then the proxy
            // is synced; Unhide and UnhideAll keep the same order.
            RecordMaskEdit(
                doc, splat, prior, mask.Snapshot(), KrillTerminology.Current.Get("krill.cmd.gs_hide"));
            // The requested indices are passed as the hidden delta, not only the ones Hide counted
            // as new.
            ApplyMaskChange(doc, splat, sourceIndices, null);
            KrillSplatProxyMaskSync.SyncAfterMaskEdit(doc, splat);
            KrillLogger.Info($"human HideSplats removed {n} hit splats on {splat.DisplayName} " +
                             $"(total hidden {mask.HiddenCount})");
            return n;
        }

        public static int UnhideSplats(RhinoDoc doc, SplatObject splat, IReadOnlyCollection<uint> sourceIndices)
        {
            // Unlike hiding, unhiding needs an existing mask and never creates one.
            if (doc == null || splat?.DeletionMask == null || sourceIndices == null || sourceIndices.Count == 0)
                return 0;
            var mask = splat.DeletionMask;
            var prior = mask.Snapshot();
            int n = mask.Unhide(sourceIndices);
            if (n == 0)
                return 0;
            RecordMaskEdit(
                doc, splat, prior, mask.Snapshot(), KrillTerminology.Current.Get("krill.cmd.gs_unhide"));
            ApplyMaskChange(doc, splat, null, sourceIndices);
            KrillSplatProxyMaskSync.SyncAfterMaskEdit(doc, splat);
            KrillLogger.Info($"human UnhideSplats restored {n} splats on {splat.DisplayName} " +
                             $"(total hidden {mask.HiddenCount})");
            return n;
        }

        public static int UnhideAll(RhinoDoc doc, SplatObject splat)
        {
            var mask = splat?.DeletionMask;
            if (doc == null || mask == null || mask.IsEmpty)
                return 0;
            var prior = mask.Snapshot();
            mask.Clear();
            RecordMaskEdit(
                doc, splat, prior, mask.Snapshot(), KrillTerminology.Current.Get("krill.cmd.gs_unhide_all"));
            // Clearing reveals every index that was hidden, so the prior snapshot is the unhidden
            // delta; with three hidden indices this passes all three and returns 3.
            ApplyMaskChange(doc, splat, null, prior);
            KrillSplatProxyMaskSync.SyncAfterMaskEdit(doc, splat);
            KrillLogger.Info($"human UnhideAll cleared {prior.Length} hidden splats on " +
                             $"{splat.DisplayName}");
            return prior.Length;
        }

        /// <summary>
        /// Pushes the hidden / unhidden index deltas to the conduit's GPU mask. Falls back to invalidating
        /// the merged content when the fast path can't be applied.
        /// </summary>
        internal static void ApplyMaskChange(
            RhinoDoc doc,
            SplatObject splat,
            IReadOnlyCollection<uint> hidden,
            IReadOnlyCollection<uint> unhidden)
        {
            try
            {
                // The pending ray pick is consumed before the mask changes; any exception is
                // logged and the update still goes ahead.
                IdleDispatcher.ConsumeRayPick();
            }
            catch (Exception e)
            {
                KrillLogger.Warn("KrillSplatMaskEditor.Apply: RhinoApp.Wait() failed: " + e.Message);
            }

            var conduit = SplatConduit.Instance;
            bool applied = false;
            if (conduit != null && splat != null)
            {
                // A null or empty list counts as success, so with no hidden indices and five
                // unhidden ones only the unhide call decides the result.
                bool hideOk = hidden == null || hidden.Count == 0 ||
                              conduit.TryApplyMaskDeltaFast(doc, splat, hidden, hide: true);
                // Unhiding is only tried when the hide step succeeded; if either step fails,
                // applied stays false and the merged content is invalidated.
                if (hideOk && unhidden != null && unhidden.Count != 0)
                    hideOk = conduit.TryApplyMaskDeltaFast(doc, splat, unhidden, hide: false);
                applied = hideOk;
            }
            if (applied)
                KrillLogger.Info("KrillSplatMaskEditor.Apply: delta-updated Conduit GPU mask");
            else
                conduit?.InvalidateMergedContentForMaskEdit();
            // Snap points are reset and views redrawn on both the fast path and the fallback path.
            SnapPointManager.Reset();
            doc?.Views.Redraw();
            // Subscribers are notified whether or not the fast GPU path worked.
            if (splat != null)
                MaskChanged?.Invoke(splat.Id);
        }

        /// <summary>Build a Rhino undo event with the prior / new mask states captured in the tag;
        /// pressing ⌘Z (or Rhino's "Undo") replays the restore so the user doesn't have to re-pick the
        /// same splats just to flip a mistaken hide.</summary>
        private static void RecordMaskEdit(
            RhinoDoc doc, SplatObject splat, uint[] priorMask, uint[] newMask, string description)
        {
            try
            {
                // The tag carries both snapshots; RestoresPrior defaults to true, so the first
                // undo applies PriorMask. If registering fails, the warning is logged and the mask
                // edit itself stays in place.
                doc.AddCustomUndoEvent(
                    description,
                    s_undoHandler,
                    new UndoRecord
                    {
                        SplatId = splat.Id,
                        ProxyId = splat.ProxyObjectId,
                        PriorMask = priorMask,
                        NewMask = newMask,
                    });
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("KrillSplatMaskEditor.RecordMaskEdit(custom) failed: " + ex.Message);
            }
        }

        /// <summary>Idle-time version of <see cref="RecordMaskEdit"/> — registers the undo event on the next
        /// Rhino idle tick with no command running, so the bake's own <see cref="Rhino.RhinoDoc.EndUndoRecord"/>
        /// commits first and the custom event lands on top of the undo stack instead of being buried
        /// under the bake.</summary>
        internal static void QueueMaskApplication(
            RhinoDoc doc, SplatObject splat, uint[] priorMask, uint[] newMask)
        {
            if (doc == null || splat == null)
                return;
            // Equal lengths are checked first so the set is only built when it could match; an
            // unchanged set queues nothing.
            if (priorMask.Length == newMask.Length &&
                new HashSet<uint>(priorMask).SetEquals(newMask))
                return;  // no-op clear — nothing to undo.

            // The local handler captures the document, splat and both arrays, and unsubscribes
            // itself once it runs, so each call records at most once.
            void BakedClearUndoIdle(object _, EventArgs __)
            {
                // Returning without unsubscribing leaves the handler attached, so it tries again
                // on the next idle tick.
                if (RhinoApp.InCommand > 0)
                {
                    // A command is still running; wait for a later idle tick so the record doesn't end
                    // up inside that command's undo record.
                    return;
                }
                RhinoApp.Idle -= BakedClearUndoIdle;
                try
                {
                    // The custom event is wrapped in its own undo record; the record is only ended
                    // when BeginUndoRecord returned a nonzero serial.
                    uint recordSerial = doc.BeginUndoRecord(
                        KrillTerminology.Current.Get("krill.cmd.gs_bake_undo_label"));
                    try
                    {
                        RecordMaskEdit(
                            doc, splat, priorMask, newMask, KrillTerminology.Current.Get("krill.cmd.gs_undo_label"));
                    }
                    finally
                    {
                        if (recordSerial != 0)
                            doc.EndUndoRecord(recordSerial);
                    }

                    KrillLogger.Info(
                        $"KrillSplatMaskEditor: undo-recorded baked hide-clear on {splat.DisplayName} " +
                        $"({priorMask.Length} → {newMask.Length} samples)");
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(
                        "KrillSplatMaskEditor.BakedClearUndoIdle: RecordMaskEdit failed: " +
                        ex.Message);
                }
            }

            // Subscribing is the last step, so nothing runs until a later idle tick.
            RhinoApp.Idle += BakedClearUndoIdle;
        }

        /// <summary>Restore the mask to <paramref name="targetMask"/> without registering an undo event.</summary>
        internal static void RestoreMask(
            RhinoDoc doc, SplatObject splat, uint[] targetMask, string opDebug)
        {
            // A deleted splat or a null target leaves everything unchanged.
            if (doc == null || splat == null || splat.IsDeleted || targetMask == null)
                return;
            var mask = splat.DeletionMask ??= new KrillSplatDeletionMask();
            var current = new HashSet<uint>(mask.Snapshot());
            var target = new HashSet<uint>(targetMask);
            if (current.SetEquals(target))
                return;

            // The deltas are set differences; for example, current {1,2} and target {2,3} give
            // newlyHidden {3} and newlyUnhidden {1}.
            var newlyHidden = new List<uint>();
            foreach (uint i in target)
                if (!current.Contains(i)) newlyHidden.Add(i);
            var newlyUnhidden = new List<uint>();
            foreach (uint i in current)
                if (!target.Contains(i)) newlyUnhidden.Add(i);

            // Pure state restore — no undo record.
            mask.Restore(targetMask);
            {
                KrillLogger.Info(
                    $"KrillSplatMaskEditor.Undo: {opDebug} on {splat.DisplayName} — " +
                    $"applied {targetMask.Length}, " +
                    $"{newlyHidden.Count} re-hidden, " +
                    $"{newlyUnhidden.Count} restored");
                ApplyMaskChange(doc, splat, newlyHidden, newlyUnhidden);
                // The proxy sync is scheduled here rather than run at once as in the public edits.
                KrillSplatProxyMaskSync.ScheduleSync(doc, splat);
            }
        }

        /// <summary>
        /// One cached delegate is passed to every AddCustomUndoEvent call, both here and in the
        /// replay handler.
        /// </summary>
        private static readonly EventHandler<CustomUndoEventArgs> s_undoHandler =
            OnUndoableMaskEdit;

        /// <summary>
        /// Replays never change the two mask arrays; only RestoresPrior differs between successive
        /// records.
        /// </summary>
        private sealed class UndoRecord
        {
            public required Guid    SplatId;
            public required Guid    ProxyId;
            public required uint[]  PriorMask;
            public required uint[]  NewMask;
            /// <summary>
            /// Defaults to true for records made by RecordMaskEdit; replays set it explicitly.
            /// </summary>
            public bool    RestoresPrior = true;
        }

        private static void OnUndoableMaskEdit(object sender, CustomUndoEventArgs e)
        {
            var tag = e?.Tag as UndoRecord;
            if (tag == null || e.Document == null)
                return;

            // 多 splat 场景按 splat.Id 走：同一 .spz 被导入两次会得到同一个 ProxyObjectId（coord
            // 派生自 raw 文件路径），按后者查会回到第二次导入且 mask=空，undo/redo 就像 no-op。
            // Id 路径稳定，ApplyMask 写的是被用户真正操作的那份实例的 DeletionMask。
            SplatObject splat = null;
            foreach (var s in SplatObjectManager.ForDoc(e.Document).GetAllObjects())
            {
                if (s != null && s.Id == tag.SplatId)
                {
                    splat = s;
                    break;
                }
            }
            // When no live splat has the recorded Id, the lookup falls back to the proxy id.
            if (splat == null)
                splat = SplatObjectManager.ForDoc(e.Document).GetObjectByProxyId(tag.ProxyId);
            if (splat == null || splat.IsDeleted)
            {
                KrillLogger.Info(
                    $"KrillSplatMaskEditor.OnUndoableMaskEdit: splat {tag.SplatId} no longer " +
                    $"alive (deleted={splat?.IsDeleted ?? false}); skipping undo replay");
                return;
            }

            var mask = splat.DeletionMask ??= new KrillSplatDeletionMask();
            // True applies the earlier state (undo); false applies the later one (redo).
            var targetMask = tag.RestoresPrior ? tag.PriorMask : tag.NewMask;
            // The deltas are computed before Restore overwrites the mask; the set build ignores
            // any duplicate indices in the target.
            var current = new HashSet<uint>(mask.Snapshot());
            var targetSet = new HashSet<uint>(targetMask);
            var newlyHidden = new List<uint>();
            foreach (uint i in targetSet) if (!current.Contains(i)) newlyHidden.Add(i);
            var newlyUnhidden = new List<uint>();
            foreach (uint i in current) if (!targetSet.Contains(i)) newlyUnhidden.Add(i);

            mask.Restore(targetMask);
            {
                KrillLogger.Info(
                    $"KrillSplatMaskEditor.OnUndoableMaskEdit: {(tag.RestoresPrior ? "undo-replay" : "redo-replay")} " +
                    $"on {splat.DisplayName} — " +
                    $"target {targetMask.Length}, +hidden {newlyHidden.Count}, +unhidden {newlyUnhidden.Count}");

                // Replays go through the same display path as ordinary edits and notify
                // MaskChanged.
                ApplyMaskChange(e.Document, splat, newlyHidden, newlyUnhidden);
                KrillSplatProxyMaskSync.ScheduleSync(e.Document, splat);

                try
                {
                    // A custom undo event added while the handler runs is how Rhino provides the
                    // matching redo; flipping RestoresPrior makes each replay register its mirror.
                    e.Document.AddCustomUndoEvent(
                        KrillTerminology.Current.Get("krill.cmd.gs_undo_label"),
                        s_undoHandler,
                        new UndoRecord
                        {
                            SplatId = tag.SplatId,
                            ProxyId = tag.ProxyId,
                            PriorMask = tag.PriorMask,
                            NewMask = tag.NewMask,
                            RestoresPrior = !(tag.RestoresPrior),
                        });
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(
                        "KrillSplatMaskEditor.OnUndoableMaskEdit: failed to register the inverse " +
                        "undo/redo event: " + ex.Message);
                }
            }
        }
    }
}
