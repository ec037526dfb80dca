/*
 * Runs a modal splat-selection mode for one block definition. A mouse callback turns left-button
 * presses into clicks or drag rectangles. Each is resolved either by queuing a GPU pick through
 * IdleDispatcher and reading its hit buffer on later idle ticks, or by projecting leaf centres on
 * the CPU. Picked source indices go into a static set that SyncHighlight mirrors into the splat
 * conduit as add/remove deltas, while a private conduit draws the frame, drag rectangle and
 * preview points. Block-edit events stop the mode and re-arm a resume. All state is static, so
 * StartSelection must succeed before any pick, and StopSelection undoes its subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using App.Resources;
using Clipping;
using Krill;
using Krill.Conduits;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace App.Mathematics
{
    /// <summary>
    /// Modal splat selection for one splat definition: click or drag rectangles to pick splats,
    /// hide the picked ones through the mask editor, ESC clears the selection or leaves the mode.
    /// </summary>
    internal static class SplatSelectionManager
    {
        /// <summary>
        /// Pick radius in screen pixels. TryPickNearest turns it into a world radius: a fixed one
        /// in parallel views, and one that grows with depth in perspective views.
        /// </summary>
        private const double PickRadiusPx = 12.0;
        /// <summary>
        /// A mouse-up within 4 px of the mouse-down on both axes counts as a click, not a
        /// rectangle. The conduit uses the same test to decide when to draw the drag rectangle.
        /// </summary>
        private const int    ClickThresholdPx = 4;
        /// <summary>
        /// When no leaf lies inside the pick radius, the leaf closest to the ray is still accepted
        /// if its distance is at most 8 times the radius at its own depth.
        /// </summary>
        private const double NearestFallbackFactor = 8.0;
        /// <summary>
        /// Cap on preview points. GetPreviewPoints strides through the selection so that selected
        /// count times instance count stays near this value.
        /// </summary>
        private const int    MaxPreviewPoints = 50000;
        /// <summary>
        /// Value that ConduitOpacity returns while the mode is active and in mask mode. In every
        /// other state it returns zero.
        /// </summary>
        private const float  MaskModeOpacity = 0.35f;
        /// <summary>
        /// A queued GPU pick with no matching result after 2000 ms is abandoned. Clicks then rerun
        /// on the CPU; rectangles are dropped with a message.
        /// </summary>
        private const int    PendingTimeoutMs = 2000;
        /// <summary>
        /// Cap on hit-buffer entries. Each entry takes two uint words, so the buffer never exceeds
        /// 4,000,000 words.
        /// </summary>
        private const int    MaxPickEntries = 2000000;
        /// <summary>
        /// In proxy mode each rectangle pixel is budgeted this many entries before the cap.
        /// Example: a 100×100 rectangle gives 10,000 px × 16 = 160,000 entries, or 320,000 words.
        /// </summary>
        private const int    ProxyEntryMultiplier = 16;
        /// <summary>
        /// Smallest homogeneous w, or frustum-ray length, treated as usable. Projections with w at
        /// or below it lie on or behind the camera plane and are skipped.
        /// </summary>
        private const double ProjectionEpsilon = 2.3283064365386963e-10;

        /// <summary>
        /// Created enabled in StartSelection and disabled and dropped in StopSelection. Setting
        /// Enabled is what attaches the callback to Rhino's mouse pipeline.
        /// </summary>
        private static SelectionMouseCallback _mouseCallback;
        /// <summary>
        /// Same lifetime as the mouse callback. While enabled it draws the mode's overlay in every
        /// view.
        /// </summary>
        private static SelectionConduit       _conduit;

        /// <summary>
        /// Document of the running session. It is null whenever the mode is inactive, and the
        /// select and resume handlers compare against it.
        /// </summary>
        private static RhinoDoc    _doc;
        /// <summary>
        /// Splat object whose leaves are being picked. It stays set until the very end of
        /// StopSelection so the final SyncHighlight can remove highlights.
        /// </summary>
        private static SplatObject _obj;
        /// <summary>
        /// Definition being selected. Hits and edit state are matched against it to decide
        /// ownership and when the mode must stop.
        /// </summary>
        private static Guid        _defId;

        // Mask edit session tracked while a block edit is open.
        private static KrillBlockEditState _maskEditState;
        /// <summary>
        /// Document captured with the mask session so FinishMaskEditSession can still apply or
        /// restore after the selection mode has stopped.
        /// </summary>
        private static RhinoDoc            _maskEditDoc;
        /// <summary>
        /// Object whose deletion mask the session snapshots. It is kept separate from _obj because
        /// the session outlives StopSelection.
        /// </summary>
        private static SplatObject         _maskEditObj;
        /// <summary>
        /// Definition being edited when the session began. A state change to a different definition
        /// ends the session.
        /// </summary>
        private static Guid                _maskEditDefId;
        /// <summary>
        /// Deletion-mask snapshot taken when the session starts. On cancel it is restored; on any
        /// other exit it is passed with the current mask to QueueMaskApplication.
        /// </summary>
        private static uint[]              _maskEditBaseline = Array.Empty<uint>();

        /// <summary>
        /// Edit state that StartSelection subscribes to, so OnBlockEditStateChanged can stop the
        /// mode when the edit leaves this definition.
        /// </summary>
        private static KrillBlockEditState _blockEditState;
        /// <summary>
        /// Makes any number of SelectObjects events queue just one idle unselect.
        /// </summary>
        private static bool                _unselectPending;

        /// <summary>
        /// Authoritative selection, holding source indices from KrillSplatDefIndex rather than leaf
        /// array positions.
        /// </summary>
        private static readonly HashSet<uint> _selected    = new HashSet<uint>();
        /// <summary>
        /// Indices this class believes the splat conduit currently highlights. SyncHighlight sends
        /// only the difference against _selected.
        /// </summary>
        private static readonly HashSet<uint> _highlighted = new HashSet<uint>();
        /// <summary>
        /// Dispatcher generation that _highlighted belongs to. When
        /// IdleDispatcher.CurrentGeneration moves on, the set is treated as stale and cleared, so
        /// the whole selection is sent again.
        /// </summary>
        private static ulong                  _highlightGeneration;

        /// <summary>
        /// Multicast listener list. It is swapped lock-free by the add and remove methods and
        /// snapshotted by NotifyActivationChanged.
        /// </summary>
        private static Action<bool> _activationChanged;

        // Drag rectangle state.
        private static RhinoView _dragView;
        /// <summary>
        /// True from mouse-down until EndDrag. The conduit draws the rubber band only while it is
        /// set.
        /// </summary>
        private static bool      _dragging;
        private static int       _dragStartX;
        private static int       _dragStartY;
        private static int       _dragCurrentX;
        private static int       _dragCurrentY;
        /// <summary>
        /// Restarted on each throttled redraw, so drag feedback redraws at most about every 33 ms.
        /// </summary>
        private static readonly Stopwatch _dragRedrawTimer = Stopwatch.StartNew();

        /// <summary>
        /// Master switch checked by every handler, the hook and the conduit. SetActive(false)
        /// happens first in StopSelection, so late callbacks become no-ops.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Changes how rectangles are picked (GPU or proxy only, never CPU) and how the frame is
        /// drawn. It is reset to false on stop.
        /// </summary>
        private static bool _maskMode;

        // Resume the tool when the same block edit is re-entered.
        private static KrillBlockEditState _resumeState;
        /// <summary>
        /// Document the resume belongs to. OnResumeIdle gives up if another document is active when
        /// the edit returns.
        /// </summary>
        private static RhinoDoc            _resumeDoc;
        /// <summary>
        /// Definition that must be in edit again for the mode to restart.
        /// </summary>
        private static Guid                _resumeDefId;
        /// <summary>
        /// Set only around the StopSelection call in OnBlockEditStateChanged. It keeps
        /// StopSelection from disarming the resume; ArmResume then replaces it.
        /// </summary>
        private static bool                _keepResumeArmed;
        /// <summary>
        /// Keeps OnResumeIdle from being queued twice before it runs.
        /// </summary>
        private static bool                _resumeIdlePending;

        /// <summary>
        /// Corners of the last rectangle handed to a pick. ApplySelection reads them for area and
        /// density logging, even when the result arrives later from the GPU.
        /// </summary>
        private static int  _lastRectMinX;
        private static int  _lastRectMinY;
        private static int  _lastRectMaxX;
        private static int  _lastRectMaxY;
        /// <summary>
        /// Set by TryQueueGpuPick to record whether the last queued GPU pick used a proxy key. It
        /// only affects the path label in the log.
        /// </summary>
        private static bool _lastRectProxyMode;

        /// <summary>
        /// At most one GPU pick is in flight. Queuing another replaces it, and OnPendingIdle
        /// matches results by request id.
        /// </summary>
        private static PendingSelection _pending;
        /// <summary>
        /// Lets DrawForeground queue only one OnRedrawIdle per idle.
        /// </summary>
        private static bool             _redrawIdlePending;

        /// <summary>
        /// Lock-free add. It combines the handler with a snapshot and swaps only if the field still
        /// holds that snapshot. Otherwise it retries with the value it found, so concurrent adds
        /// and removes lose nothing.
        /// </summary>
        public static void AddActivationListener(Action<bool> handler)
        {
            Action<bool> current = _activationChanged;
            Action<bool> expected;
            do
            {
                expected = current;
                var updated = (Action<bool>)Delegate.Combine(expected, handler);
                // CompareExchange returns the field's previous value. Equality with the snapshot
                // means the swap took effect and the loop ends.
                current = Interlocked.CompareExchange(ref _activationChanged, updated, expected);
            } while (current != expected);
        }

        /// <summary>
        /// Same retry loop as the add. Delegate.Remove drops the last matching occurrence; removing
        /// an absent handler swaps in an unchanged list and ends after one pass.
        /// </summary>
        public static void RemoveActivationListener(Action<bool> handler)
        {
            Action<bool> current = _activationChanged;
            Action<bool> expected;
            do
            {
                expected = current;
                var updated = (Action<bool>)Delegate.Remove(expected, handler);
                current = Interlocked.CompareExchange(ref _activationChanged, updated, expected);
            } while (current != expected);
        }

        /// <summary>
        /// Read by the hook, callbacks and conduit to ignore events after StopSelection.
        /// </summary>
        public static bool IsActive() => _active;
        private static void SetActive(bool value) { _active = value; }

        public static bool IsMaskMode() => _maskMode;
        private static void SetMaskMode(bool value) { _maskMode = value; }

        /// <summary>
        /// Gives 0.35 only when active and in mask mode; otherwise 0.
        /// </summary>
        public static float ConduitOpacity()
        {
            if (!IsActive() || !IsMaskMode())
                return 0f;
            return MaskModeOpacity;
        }

        /// <summary>
        /// Returns early when inactive or already in the requested mode, so this method notifies
        /// only on a real change. Listeners receive IsActive(), which is true here, not the mask
        /// flag, so they must query IsMaskMode themselves.
        /// </summary>
        public static void ToggleMaskMode(bool enabled)
        {
            if (!IsActive() || IsMaskMode() == enabled)
                return;
            SetMaskMode(enabled);
            KrillLogger.Info(StringTable.GetString1316() + (enabled ? StringTable.GetString1318() : StringTable.GetString1317()) + StringTable.GetString9());
            RhinoApp.WriteLine(enabled ? StringTable.GetString1320() : StringTable.GetString1319());
            NotifyActivationChanged(IsActive());
            _doc?.Views.Redraw();
        }

        /// <summary>
        /// Returns Guid.Empty while inactive, so callers cannot mistake a stale id for a live
        /// session.
        /// </summary>
        public static Guid ActiveDefId()
        {
            if (!IsActive())
                return Guid.Empty;
            return _defId;
        }

        public static int SelectedCount() => _selected.Count;

        /// <summary>Pushes the difference between the selection and the conduit's highlight to the splat conduit.</summary>
        private static void SyncHighlight()
        {
            // Sends two lists: added (selected but not highlighted) and removed (highlighted but
            // not selected). Example: selected {1,2,3} and highlighted {2,4} give added {1,3} and
            // removed {4}.
            SplatObject obj = _obj;
            SplatConduit conduit = SplatConduit.Instance;
            if (obj == null || conduit == null)
                return;

            // A new dispatcher generation means the conduit's highlight state cannot be assumed.
            // Clearing _highlighted makes the whole current selection count as added.
            ulong generation = IdleDispatcher.CurrentGeneration();
            if (generation != _highlightGeneration)
            {
                _highlighted.Clear();
                _highlightGeneration = generation;
            }
            // Both sets empty means there is nothing to send. After a generation reset, a
            // non-empty selection is always resent in full.
            if (_highlighted.Count == 0 && _selected.Count == 0)
                return;

            List<uint> added = null;
            foreach (uint id in _selected)
            {
                if (!_highlighted.Contains(id))
                    (added ??= new List<uint>()).Add(id);
            }
            List<uint> removed = null;
            foreach (uint id in _highlighted)
            {
                if (!_selected.Contains(id))
                    (removed ??= new List<uint>()).Add(id);
            }
            if (added == null && removed == null)
                return;

            bool ok = true;
            if (added != null)
                ok &= conduit.TryApplySelectionDeltaFast(_doc, obj, added, true);
            // Removal is attempted only if the add call succeeded.
            if (ok && removed != null)
                ok &= conduit.TryApplySelectionDeltaFast(_doc, obj, removed, false);
            // If either call fails, neither list is recorded, so the next SyncHighlight computes
            // and sends both deltas again.
            if (!ok)
                return;

            // _highlighted changes only after the conduit accepted both deltas, keeping it in step
            // with what was actually applied.
            if (added != null)
            {
                foreach (uint id in added)
                    _highlighted.Add(id);
            }
            if (removed != null)
            {
                foreach (uint id in removed)
                    _highlighted.Remove(id);
            }
        }

        /// <summary>
        /// Fails and prints a message unless the definition index has stable identity, because
        /// selections are stored as source indices. A running session is stopped and any armed
        /// resume dropped before the new session state is set.
        /// </summary>
        public static bool StartSelection(RhinoDoc doc, SplatObject obj)
        {
            if (doc == null || obj == null)
                return false;

            KrillSplatDefIndex index = KrillSplatIndexService.TryGetDefIndex(obj);
            if (index == null || !index.HasStableIdentity)
            {
                RhinoApp.WriteLine(StringTable.GetString1321());
                return false;
            }

            // Stopping first sends the old session's cleared highlight to the conduit before _obj
            // is replaced.
            if (IsActive())
                StopSelection();
            DisarmResume();

            _doc = doc;
            _obj = obj;
            _defId = obj.DefId;
            // Runs before the selection reset. If the same edit state, definition and object are
            // already tracked, the existing baseline is kept.
            TrackMaskEditSession(doc, obj);
            _selected.Clear();
            _highlighted.Clear();
            // With _highlighted empty, the first SyncHighlight sends the whole selection whatever
            // the dispatcher generation is.
            _highlightGeneration = 0;
            _mouseCallback = new SelectionMouseCallback { Enabled = true };
            _conduit = new SelectionConduit { Enabled = true };
            SetActive(true);

            // Closing a document ends both the mask session and the mode.
            RhinoDoc.CloseDocument += OnCloseDocument;
            // Null when the document has no edit state. Then no block-edit stop or resume can
            // occur for this session.
            _blockEditState = KrillPlugin.GetEditState(doc);
            if (_blockEditState != null)
                _blockEditState.StateChanged += OnBlockEditStateChanged;

            // A failing UnselectAll is only logged, and the mode still starts.
            try
            {
                doc.Objects.UnselectAll();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString1322() + ex.Message);
            }

            // From here on, any object selection in this document is undone on the next idle,
            // keeping Rhino's object selection empty during the mode.
            RhinoDoc.SelectObjects += OnObjectsSelected;
            KeyboardHook.Install();

            // User message and log entry. The log includes the leaf count and identity kind of the
            // index.
            RhinoApp.WriteLine(StringTable.GetString1323() + obj.DisplayName + StringTable.GetString1324());
            KrillLogger.Info(StringTable.GetString1325() + obj.DisplayName + StringTable.GetString1326() + obj.DefId
                + StringTable.GetString142() + index.LeafCount.ToString(StringTable.GetString319())
                + StringTable.GetString1327() + index.IdentityKind + StringTable.GetString330());
            doc.Views.Redraw();
            NotifyActivationChanged(true);
            return true;
        }

        /// <summary>
        /// Does nothing when inactive. Otherwise it clears the active flag first so callbacks
        /// arriving during teardown see the mode as off, then removes every subscription and hook
        /// StartSelection added.
        /// </summary>
        public static void StopSelection()
        {
            if (!IsActive())
                return;

            SetActive(false);
            RhinoDoc.CloseDocument -= OnCloseDocument;
            RhinoDoc.SelectObjects -= OnObjectsSelected;
            RhinoApp.Idle -= OnIdleUnselect;
            _unselectPending = false;
            KeyboardHook.Uninstall();
            // Drops any in-flight GPU pick, so its result is never applied.
            CancelPending();
            // Any resume is kept only when the stop comes from OnBlockEditStateChanged, which
            // re-arms it right after.
            if (!_keepResumeArmed)
                DisarmResume();

            if (_blockEditState != null)
            {
                _blockEditState.StateChanged -= OnBlockEditStateChanged;
                _blockEditState = null;
            }
            if (_mouseCallback != null)
            {
                _mouseCallback.Enabled = false;
                _mouseCallback = null;
            }
            if (_conduit != null)
            {
                _conduit.Enabled = false;
                _conduit = null;
            }

            // Clearing before SyncHighlight, while _obj is still set, sends every current
            // highlight as a removal to the splat conduit.
            _selected.Clear();
            SyncHighlight();
            _dragging = false;
            SetMaskMode(false);
            RhinoApp.WriteLine(StringTable.GetString1328());
            KrillLogger.Info(StringTable.GetString1329());
            _doc?.Views.Redraw();
            // Session fields are cleared only after the final redraw and highlight removal, which
            // both need them.
            _doc = null;
            _obj = null;
            _defId = Guid.Empty;
            // Listeners hear false last, after all fields are reset.
            NotifyActivationChanged(false);
        }

        private static void NotifyActivationChanged(bool active)
        {
            // Each handler from a snapshot of the invocation list is called separately. A throwing
            // handler is logged and the rest still run.
            Delegate[] handlers = _activationChanged?.GetInvocationList();
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers)
            {
                try
                {
                    ((Action<bool>)handler)(active);
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString1330() + ex.Message);
                }
            }
        }

        private static void OnObjectsSelected(object sender, RhinoObjectSelectionEventArgs e)
        {
            // Ignores events for other documents and repeats while an unselect is already queued.
            if (!IsActive() || _unselectPending || e?.Document == null || e.Document != _doc)
                return;
            _unselectPending = true;
            // The unselect is deferred to idle rather than run inside Rhino's selection event.
            RhinoApp.Idle += OnIdleUnselect;
        }

        private static void OnIdleUnselect(object sender, EventArgs e)
        {
            // Unsubscribes before doing anything, so each queued request runs exactly once.
            RhinoApp.Idle -= OnIdleUnselect;
            _unselectPending = false;
            // The mode may have stopped between the event and the idle tick.
            if (!IsActive())
                return;
            RhinoDoc doc = _doc;
            if (doc == null)
                return;
            try
            {
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString1331() + ex.Message);
            }
        }

        private static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            // The mask session is dropped without restore or apply before the selection mode
            // stops.
            ClearMaskEditSession();
            StopSelection();
        }

        private static void TrackMaskEditSession(RhinoDoc doc, SplatObject obj)
        {
            // A mask session starts only while the document's block edit is in progress.
            KrillBlockEditState state = KrillPlugin.GetEditState(doc);
            if (state == null || !state.InEdit)
                return;
            // The same edit state, definition and object mean the session is already tracked, so
            // its original baseline survives a restart of the mode.
            if (state == _maskEditState && _maskEditDefId == state.EditingDefId && _maskEditObj == obj)
                return;

            // A different session is finished first, applied or restored, before the new baseline
            // is taken.
            FinishMaskEditSession();
            _maskEditState = state;
            _maskEditDoc = doc;
            _maskEditObj = obj;
            _maskEditDefId = state.EditingDefId;
            // A null deletion mask gives an empty baseline.
            _maskEditBaseline = obj.DeletionMask?.Snapshot() ?? Array.Empty<uint>();
            state.StateChanged += OnMaskEditStateChanged;
        }

        private static void OnMaskEditStateChanged(object sender, EventArgs e)
        {
            KrillBlockEditState state = _maskEditState;
            if (state == null)
                return;
            // State changes that leave the same definition in edit are ignored. Exiting or
            // switching definition ends the session.
            if (state.InEdit && state.EditingDefId == _maskEditDefId)
                return;
            FinishMaskEditSession();
        }

        private static void FinishMaskEditSession()
        {
            // Every field is cleared before the mask editor runs, so a state change raised during
            // that call finds no session.
            KrillBlockEditState state = _maskEditState;
            if (state == null)
                return;

            state.StateChanged -= OnMaskEditStateChanged;
            RhinoDoc doc = _maskEditDoc;
            SplatObject obj = _maskEditObj;
            uint[] baseline = _maskEditBaseline;
            _maskEditState = null;
            _maskEditDoc = null;
            _maskEditObj = null;
            _maskEditDefId = Guid.Empty;
            _maskEditBaseline = Array.Empty<uint>();
            if (doc == null || obj == null)
                return;

            try
            {
                // A cancelled edit restores the baseline mask. Any other exit queues a change from
                // the baseline to the current mask. Failures are logged, not thrown.
                if (state.LastExitKind == KrillBlockEditExitKind.Cancel)
                    KrillSplatMaskEditor.RestoreMask(doc, obj, baseline, StringTable.GetString1332());
                else
                    KrillSplatMaskEditor.QueueMaskApplication(doc, obj, baseline, obj.DeletionMask?.Snapshot() ?? Array.Empty<uint>());
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString1333() + ex.Message);
            }
        }

        private static void ClearMaskEditSession()
        {
            // Discards the session without touching the mask. OnCloseDocument uses it because the
            // document is going away.
            KrillBlockEditState state = _maskEditState;
            if (state != null)
                state.StateChanged -= OnMaskEditStateChanged;
            _maskEditState = null;
            _maskEditDoc = null;
            _maskEditObj = null;
            _maskEditDefId = Guid.Empty;
            _maskEditBaseline = Array.Empty<uint>();
        }

        private static void OnBlockEditStateChanged(object sender, EventArgs e)
        {
            // Unlike OnMaskEditStateChanged, this handler is live only while the mode runs.
            // StopSelection detaches it.
            if (!IsActive())
                return;
            KrillBlockEditState state = _blockEditState;
            if (state == null)
                return;

            // Leaving edit, or editing another definition, ends the mode. Definition and document
            // are captured first because StopSelection clears them.
            if (!state.InEdit || state.EditingDefId != _defId)
            {
                RhinoApp.WriteLine(StringTable.GetString1334());
                KrillLogger.Info(StringTable.GetString1335());
                Guid defId = _defId;
                RhinoDoc doc = _doc;
                _keepResumeArmed = true;
                try
                {
                    StopSelection();
                }
                finally
                {
                    // Reset in finally so a throwing StopSelection cannot leave later stops
                    // skipping DisarmResume.
                    _keepResumeArmed = false;
                }
                // Subscribes to the same edit state so the mode restarts when that definition is
                // edited again.
                ArmResume(state, doc, defId);
            }
        }

        private static void ArmResume(KrillBlockEditState state, RhinoDoc doc, Guid defId)
        {
            // Empty inputs leave nothing armed. Otherwise any earlier resume subscription is
            // replaced, so at most one is attached.
            if (state == null || doc == null || defId == Guid.Empty)
                return;
            DisarmResume();
            _resumeState = state;
            _resumeDoc = doc;
            _resumeDefId = defId;
            state.StateChanged += OnResumeStateChanged;
        }

        private static void DisarmResume()
        {
            // Safe to call when nothing is armed; it only resets the fields.
            if (_resumeState != null)
                _resumeState.StateChanged -= OnResumeStateChanged;
            _resumeState = null;
            _resumeDoc = null;
            _resumeDefId = Guid.Empty;
        }

        private static void OnResumeStateChanged(object sender, EventArgs e)
        {
            KrillBlockEditState state = _resumeState;
            // Ignored while a session runs or a resume is already queued.
            if (state == null || IsActive() || _resumeIdlePending)
                return;
            if (!state.InEdit || state.EditingDefId != _resumeDefId)
                return;
            // Restarting waits for idle instead of happening inside the state-change event.
            _resumeIdlePending = true;
            RhinoApp.Idle += OnResumeIdle;
        }

        private static void OnResumeIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnResumeIdle;
            // Conditions are checked again because the edit may have changed between the event and
            // this idle tick.
            _resumeIdlePending = false;

            KrillBlockEditState state = _resumeState;
            RhinoDoc doc = _resumeDoc;
            Guid defId = _resumeDefId;
            if (state == null || doc == null || defId == Guid.Empty || IsActive())
                return;
            // If the edit has moved off the definition again, the resume stays armed for the next
            // state change.
            if (!state.InEdit || state.EditingDefId != defId)
                return;
            // A different active document drops the resume entirely.
            if (RhinoDoc.ActiveDoc != doc)
            {
                DisarmResume();
                return;
            }

            SplatObject target = null;
            // The first live object of this definition with non-empty splat data becomes the
            // target.
            foreach (SplatObject candidate in SplatObjectManager.ForDoc(doc).GetAllObjects())
            {
                if (candidate != null && !candidate.IsDeleted && candidate.DefId == defId
                    && candidate.SplatData != null && candidate.SplatData.Length != 0)
                {
                    target = candidate;
                    break;
                }
            }
            // Disarmed before starting, so one resume fires at most one restart. StartSelection
            // then tracks the edit state afresh.
            DisarmResume();
            if (target == null)
                return;

            KrillLogger.Info(StringTable.GetString1336());
            StartSelection(doc, target);
        }

        public static int HideSelectedSplats()
        {
            // Returns 0 without calling the editor when inactive or the selection is empty.
            if (!IsActive() || _doc == null || _obj == null || _selected.Count == 0)
                return 0;
            // The whole selection goes to the mask editor. Selection and highlight are then
            // cleared, and the count reported by HideSplats is returned.
            int hidden = KrillSplatMaskEditor.HideSplats(_doc, _obj, _selected);
            _selected.Clear();
            SyncHighlight();
            _doc.Views.Redraw();
            return hidden;
        }

        public static int UnhideAllSplats()
        {
            if (!IsActive() || _doc == null || _obj == null)
                return 0;
            // Delegates to the mask editor and leaves the current selection unchanged.
            return KrillSplatMaskEditor.UnhideAll(_doc, _obj);
        }

        private static void BeginDrag(RhinoView view, int x, int y)
        {
            _dragView = view;
            _dragging = true;
            // Current equals start, so a release without movement is a click.
            _dragStartX = _dragCurrentX = x;
            _dragStartY = _dragCurrentY = y;
        }

        private static void UpdateDrag(int x, int y)
        {
            if (!_dragging)
                return;
            // Every position is stored, so the final rectangle is exact even when redraws are
            // skipped.
            _dragCurrentX = x;
            _dragCurrentY = y;
            // Redraws only when more than 33 ms have passed since the last one, about 30 per
            // second at most.
            if (_dragRedrawTimer.Elapsed.TotalMilliseconds > 33.0)
            {
                _dragRedrawTimer.Restart();
                _dragView?.Redraw();
            }
        }

        private static void EndDrag(RhinoView view, int x, int y, bool additive, bool subtractive)
        {
            if (!_dragging)
                return;
            // Cleared first so the conduit stops drawing the rubber band even on the early returns
            // below.
            _dragging = false;

            RhinoViewport viewport = view?.MainViewport;
            // Missing view or object just redraws and selects nothing.
            if (view == null || viewport == null || _obj == null)
            {
                _doc?.Views.Redraw();
                return;
            }
            KrillSplatDefIndex index = KrillSplatIndexService.TryGetDefIndex(_obj);
            if (index == null || !index.HasStableIdentity)
            {
                _doc?.Views.Redraw();
                return;
            }

            // Example: down at (10,10) and up at (12,13) is a click at (12,13). Up at (40,5) gives
            // the rectangle (10,5)–(40,10).
            bool isClick = Math.Abs(x - _dragStartX) <= ClickThresholdPx && Math.Abs(y - _dragStartY) <= ClickThresholdPx;
            // A click becomes a one-pixel rectangle at the release point, which the GPU pick also
            // uses.
            int minX = isClick ? x : Math.Min(_dragStartX, x);
            int minY = isClick ? y : Math.Min(_dragStartY, y);
            int maxX = isClick ? x : Math.Max(_dragStartX, x);
            int maxY = isClick ? y : Math.Max(_dragStartY, y);
            _lastRectMinX = minX;
            _lastRectMinY = minY;
            _lastRectMaxX = maxX;
            _lastRectMaxY = maxY;

            // Clicks and mask-mode rectangles try the GPU first. Ordinary rectangles skip it and
            // run on the CPU.
            bool maskRect = !isClick && IsMaskMode();
            if ((isClick || maskRect) && TryQueueGpuPick(view, isClick, x, y, minX, minY, maxX, maxY, additive, subtractive))
                return;
            // A mask rectangle that cannot be queued is refused with a message rather than
            // computed on the CPU.
            if (maskRect)
            {
                RhinoApp.WriteLine(StringTable.GetString1337());
                KrillLogger.Info(StringTable.GetString1338());
                return;
            }
            SelectOnCpu(view, viewport, index, isClick, x, y, minX, minY, maxX, maxY, additive, subtractive);
        }

        private static void SelectOnCpu(RhinoView view, RhinoViewport viewport, KrillSplatDefIndex index, bool isClick,
            int x, int y, int minX, int minY, int maxX, int maxY, bool additive, bool subtractive)
        {
            // Prefers the pick view's viewport, then the active view's, so render-gate visibility
            // matches the view clicked in.
            Guid viewportId = view?.MainViewport?.Id ?? _doc?.Views.ActiveView?.ActiveViewportID ?? Guid.Empty;
            // Contexts are built with clipping volumes, so the CPU path honours clipping. A null
            // hidden bitmap means no leaf is hidden.
            List<SelectionContext> contexts = BuildContexts(viewportId, true);
            bool[] hidden = KrillSplatIndexService.TryGetHiddenBitmap(_obj);

            // Counts clipping volumes across all contexts for the log line only.
            int regionCount = 0;
            for (int i = 0; i < contexts.Count; i++)
                regionCount += contexts[i].Volumes.Count;
            KrillLogger.Info(StringTable.GetString1339() + contexts.Count + StringTable.GetString1340() + regionCount
                + StringTable.GetString1341() + StringTable.GetString1342()
                + (hidden != null ? StringTable.GetString1344() : StringTable.GetString1343()) + StringTable.GetString9());

            var picked = new List<uint>();
            if (isClick)
            {
                // A click picks at most one splat.
                if (TryPickNearest(viewport, x, y, index, contexts, hidden, out uint sourceIndex))
                    picked.Add(sourceIndex);
            }
            else
            {
                CollectInRectangle(viewport, minX, minY, maxX, maxY, index, contexts, hidden, picked);
            }
            ApplySelection(picked, additive, subtractive, isClick, x, y, StringTable.GetString1345());
        }

        /// <summary>
        /// Ctrl removes picked ids and wins over Shift. Shift adds to the selection. Neither
        /// replaces it. Example: selected {1,2} and picked {2,3} give {1,2,3} with Shift, {1} with
        /// Ctrl, and {2,3} with neither.
        /// </summary>
        private static void ApplySelection(List<uint> picked, bool additive, bool subtractive, bool isClick, int x, int y, string source)
        {
            if (subtractive)
            {
                foreach (uint id in picked)
                    _selected.Remove(id);
            }
            else
            {
                // Without modifiers, an empty pick clears the selection.
                if (!additive)
                    _selected.Clear();
                foreach (uint id in picked)
                    _selected.Add(id);
            }
            SyncHighlight();

            RhinoApp.WriteLine(StringTable.GetString99() + _selected.Count.ToString(StringTable.GetString319()) + StringTable.GetString1346());
            if (KrillLogger.IsDebugEnabled)
            {
                KrillLogger.Debug(StringTable.GetString1347() + (isClick ? StringTable.GetString1349() : StringTable.GetString1348())
                    + StringTable.GetString1214() + source + StringTable.GetString1350() + x + StringTable.GetString118() + y
                    + StringTable.GetString1351() + picked.Count + StringTable.GetString153() + StringTable.GetString1352() + additive
                    + StringTable.GetString1353() + subtractive + StringTable.GetString1354()
                    + _selected.Count.ToString(StringTable.GetString319()) + StringTable.GetString9());
            }

            // Rectangle picks also log area and density, using the stored last rectangle because
            // GPU results arrive after EndDrag.
            if (!isClick)
            {
                // Area includes both edges. Example: (0,0)–(9,9) is 100 px; 5 picks give a density
                // of 50 per thousand pixels.
                long area = (long)(_lastRectMaxX - _lastRectMinX + 1) * (_lastRectMaxY - _lastRectMinY + 1);
                double density = area > 0 ? picked.Count * 1000.0 / area : 0.0;
                // The path label depends on whether the source label names the GPU pick and, if
                // so, whether that pick used a proxy key.
                string path = source != StringTable.GetString1355()
                    ? StringTable.GetString1358()
                    : _lastRectProxyMode ? StringTable.GetString1357() : StringTable.GetString1356();
                KrillLogger.Info(StringTable.GetString1359() + source + StringTable.GetString1360() + _lastRectMinX
                    + StringTable.GetString118() + _lastRectMinY + StringTable.GetString1361() + StringTable.GetString1192()
                    + _lastRectMaxX + StringTable.GetString118() + _lastRectMaxY + StringTable.GetString1362()
                    + area.ToString(StringTable.GetString319()) + StringTable.GetString1363()
                    + (IsMaskMode() ? StringTable.GetString1365() : StringTable.GetString1364()) + StringTable.GetString142()
                    + StringTable.GetString1366() + picked.Count.ToString(StringTable.GetString319()) + StringTable.GetString5()
                    + density.ToString(StringTable.GetString302()) + StringTable.GetString1367() + path + StringTable.GetString330());
            }
            _doc?.Views.Redraw();
        }

        private static bool TryQueueGpuPick(RhinoView view, bool isClick, int x, int y, int minX, int minY, int maxX, int maxY,
            bool additive, bool subtractive)
        {
            // Proxy mode applies only to mask-mode rectangles, and only when a proxy key exists
            // for the current dispatcher generation.
            uint proxyKey = 0;
            ulong proxyVersion = 0;
            bool proxyMode = !isClick && IsMaskMode() && TryGetProxyTarget(out proxyKey, out proxyVersion);

            ulong requestId;
            bool queued = proxyMode
                ? IdleDispatcher.RequestPick(minX, minY, maxX, maxY, proxyKey, out requestId)
                : IdleDispatcher.RequestPick(minX, minY, maxX, maxY, out requestId);
            // A refused request returns false so EndDrag can take the CPU path or refuse the mask
            // rectangle.
            if (!queued)
                return false;

            _lastRectProxyMode = proxyMode;
            long area = (long)(maxX - minX + 1) * (maxY - minY + 1);
            // Example: a click gives area 1, so 1 entry. A 2000×1500 proxy rectangle gives
            // 48,000,000 entries, capped to 2,000,000.
            int capacity = (int)Math.Min(proxyMode ? area * ProxyEntryMultiplier : area, MaxPickEntries);

            // HitWords has two words per entry, sized with long arithmetic.
            var pending = new PendingSelection
            {
                RequestId = requestId,
                View = view,
                IsClick = isClick,
                CurrentX = x,
                CurrentY = y,
                MinX = minX,
                MinY = minY,
                MaxX = maxX,
                MaxY = maxY,
                ShiftKeyDown = additive,
                CtrlKeyDown = subtractive,
                HitWords = new uint[capacity * 2L],
                IsProxyMode = proxyMode,
                ProxyGeneration = proxyVersion,
            };
            RhinoViewport viewport = view?.MainViewport;
            if (viewport != null)
            {
                // The world-to-screen transform at request time is kept so proxy-region hits
                // project against the view as it was at pick time.
                pending.WorldToScreen = viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
                pending.HasViewport = true;
            }
            // Replaces any earlier pending pick. Its result will no longer match by request id.
            _pending = pending;
            // Unsubscribing before subscribing keeps exactly one OnPendingIdle attached.
            RhinoApp.Idle -= OnPendingIdle;
            RhinoApp.Idle += OnPendingIdle;

            if (KrillLogger.IsDebugEnabled)
            {
                KrillLogger.Debug(StringTable.GetString1368() + (isClick ? StringTable.GetString1349() : StringTable.GetString1348())
                    + StringTable.GetString1369() + StringTable.GetString1370() + requestId + StringTable.GetString1371()
                    + minX + StringTable.GetString118() + minY + StringTable.GetString1372() + maxX + StringTable.GetString118() + maxY
                    + StringTable.CachedString870() + (proxyMode ? StringTable.GetString1374() : StringTable.GetString1373())
                    + StringTable.GetString330());
            }
            return true;
        }

        /// <summary>
        /// Fails without a current proxy generation. Otherwise it prefers the key of the instance
        /// reference being edited, when the edit targets this definition, then the object's proxy
        /// object id.
        /// </summary>
        private static bool TryGetProxyTarget(out uint proxyKey, out ulong generation)
        {
            proxyKey = 0;
            generation = 0;
            RhinoDoc doc = _doc;
            SplatObject obj = _obj;
            if (doc == null || obj == null)
                return false;
            if (!IdleDispatcher.TryGetProxyGeneration(out generation))
                return false;

            KrillBlockEditState state = KrillPlugin.GetEditState(doc);
            // Empty when there is no edit of this definition, which skips straight to the
            // proxy-object lookup.
            Guid editingIRefId = state != null && state.InEdit && state.EditingDefId == _defId ? state.EditingIRefId : Guid.Empty;
            if (editingIRefId != Guid.Empty && IdleDispatcher.TryGetProxyKey(generation, editingIRefId, out proxyKey))
                return true;
            return IdleDispatcher.TryGetProxyKey(generation, obj.ProxyObjectId, out proxyKey);
        }

        private static void CancelPending()
        {
            // Detaches the idle poll and forgets the request, so a late result is never read.
            RhinoApp.Idle -= OnPendingIdle;
            _pending = null;
        }

        private static void OnPendingIdle(object sender, EventArgs e)
        {
            PendingSelection pending = _pending;
            // A stopped mode or a missing request ends polling.
            if (pending == null || !IsActive())
            {
                CancelPending();
                return;
            }

            // A result is accepted only when its request id matches. Output from a superseded
            // request is left unread.
            if (IdleDispatcher.TryReadPickResult(pending.HitWords, out ulong requestId, out ulong generation, out int hitCount, out int totalCount)
                && requestId == pending.RequestId)
            {
                // Polling stops before the result is processed, so an exception there cannot make
                // it repeat.
                CancelPending();
                CompletePending(pending, generation, hitCount, totalCount);
                return;
            }

            // Timer starts when the request object is created in TryQueueGpuPick.
            if (pending.elapsedTimer.ElapsedMilliseconds > PendingTimeoutMs)
            {
                CancelPending();
                if (pending.IsClick)
                {
                    KrillLogger.Info(StringTable.GetString1375());
                    FallbackToCpu(pending);
                    return;
                }
                RhinoApp.WriteLine(StringTable.GetString1376());
                KrillLogger.Info(StringTable.GetString1377());
                return;
            }
            // Still waiting: it redraws the pick's view and polls again on the next idle tick.
            pending.View?.Redraw();
        }

        private static void FallbackToCpu(PendingSelection pending)
        {
            // Reruns the same pick on the CPU with the stored point, rectangle and modifiers. It
            // does nothing if the view, object or stable index is gone.
            RhinoView view = pending.View;
            RhinoViewport viewport = view?.MainViewport;
            SplatObject obj = _obj;
            if (view == null || viewport == null || obj == null)
                return;
            KrillSplatDefIndex index = KrillSplatIndexService.TryGetDefIndex(obj);
            if (index == null || !index.HasStableIdentity)
                return;
            SelectOnCpu(view, viewport, index, pending.IsClick, pending.CurrentX, pending.CurrentY,
                pending.MinX, pending.MinY, pending.MaxX, pending.MaxY, pending.ShiftKeyDown, pending.CtrlKeyDown);
        }

        private static void CompletePending(PendingSelection pending, ulong generation, int hitCount, int totalCount)
        {
            // The mode may have stopped or the index lost stable identity while the pick was in
            // flight; the result is then dropped.
            RhinoDoc doc = _doc;
            SplatObject obj = _obj;
            if (doc == null || obj == null)
                return;
            KrillSplatDefIndex index = KrillSplatIndexService.TryGetDefIndex(obj);
            if (index == null || !index.HasStableIdentity)
                return;

            // Proxy keys and regions are valid only for the generation they were requested in. A
            // different result generation refuses the pick.
            if (pending.IsProxyMode && generation != pending.ProxyGeneration)
            {
                RhinoApp.WriteLine(StringTable.GetString1337());
                KrillLogger.Info(StringTable.GetString1378()
                    + StringTable.GetString1379() + pending.ProxyGeneration + StringTable.GetString1380()
                    + StringTable.GetString1381() + generation + StringTable.GetString1382());
                return;
            }

            // A set, so a splat hit by several pixels or instances counts once.
            var picked = new HashSet<uint>();
            // Ownership is decided once per object id. An object is owned when it is an instance
            // of this definition or the object's proxy.
            var ownership = new Dictionary<Guid, bool>();
            var proxyRegions = new HashSet<(uint, int, int)>();
            // Only proxy-mode picks check clipping per hit. In other modes contexts stays null and
            // owned hits are never clip-tested here.
            Dictionary<Guid, SelectionContext> contexts = pending.IsProxyMode ? new Dictionary<Guid, SelectionContext>() : null;
            Dictionary<Guid, int> viewportMap = null;
            int unresolved = 0;
            int foreign = 0;
            int unindexed = 0;
            int clipped = 0;

            for (int i = 0; i < hitCount; i++)
            {
                // Each hit is a pair of words that the dispatcher resolves, under the result's
                // generation, to an object id and a leaf index.
                uint first = pending.HitWords[i * 2];
                uint second = pending.HitWords[i * 2 + 1];
                if (!IdleDispatcher.TryResolveHit(generation, first, second, out Guid objectId, out int leafIndex))
                {
                    unresolved++;
                    continue;
                }

                if (!ownership.TryGetValue(objectId, out bool owned))
                {
                    InstanceObject instance = doc.Objects.FindId(objectId) as InstanceObject;
                    owned = (instance != null && instance.InstanceDefinition != null && instance.InstanceDefinition.Id == _defId)
                        || objectId == obj.ProxyObjectId;
                    ownership[objectId] = owned;
                }

                // Hits on other objects are counted but never selected.
                if (!owned)
                {
                    foreign++;
                }
                else if (index.TryGetSourceIndex(leafIndex, out uint sourceIndex))
                {
                    if (contexts != null && IsClippedForInstance(doc, obj, index, contexts, ref viewportMap, objectId, leafIndex))
                        clipped++;
                    else
                        picked.Add(sourceIndex);
                }
                else
                {
                    unindexed++;
                    if (!pending.IsClick && IdleDispatcher.TryResolveProxyRegion(generation, first, second, out int regionX, out int regionY))
                        proxyRegions.Add((first, regionX, regionY));
                }
            }

            // If every hit failed to resolve, the whole pick reruns on the CPU. Zero hits skip
            // this and go on to apply an empty pick.
            if (hitCount > 0 && unresolved == hitCount)
            {
                KrillLogger.Info(StringTable.GetString1383());
                FallbackToCpu(pending);
                return;
            }

            int proxyHits = 0;
            int proxyRegionCount = 0;
            // Region expansion needs the transform captured at request time.
            if (proxyRegions.Count > 0 && pending.HasViewport)
                proxyHits = CollectProxyRegionHits(doc, obj, index, pending, generation, proxyRegions, picked, out proxyRegionCount);

            // A total above the hit count means the buffer overflowed. The log then notes the real
            // total.
            string truncated = totalCount <= hitCount
                ? string.Empty
                : StringTable.GetString1386() + totalCount + StringTable.GetString142();
            KrillLogger.Info(StringTable.GetString1384() + hitCount + StringTable.GetString1385() + StringTable.GetText563()
                + truncated + foreign + StringTable.GetString1387() + unresolved + StringTable.GetString1388() + unindexed
                + StringTable.GetString1389() + clipped + StringTable.GetString1390() + proxyRegionCount
                + StringTable.GetString1391() + proxyHits + StringTable.GetString1392() + StringTable.GetString1393()
                + picked.Count + StringTable.GetString1394());

            // Applied like a CPU pick, with the GPU source label, so ApplySelection reports the
            // proxy path.
            ApplySelection(new List<uint>(picked), pending.ShiftKeyDown, pending.CtrlKeyDown, pending.IsClick,
                pending.CurrentX, pending.CurrentY, StringTable.GetString1355());
        }

        private static bool TryProjectToScreen(in Transform toScreen, Point3d point, out double screenX, out double screenY)
        {
            screenX = 0;
            screenY = 0;
            // w is the fourth matrix row dotted with (x, y, z, 1). A value at or below the epsilon
            // means the point is behind or on the camera plane.
            double w = toScreen.M30 * point.X + toScreen.M31 * point.Y + toScreen.M32 * point.Z + toScreen.M33;
            if (w <= ProjectionEpsilon)
                return false;
            // Example: with a fourth row of (0,0,0,1), w is 1 and screenX is simply the first row
            // dotted with (x, y, z, 1).
            screenX = (toScreen.M00 * point.X + toScreen.M01 * point.Y + toScreen.M02 * point.Z + toScreen.M03) / w;
            screenY = (toScreen.M10 * point.X + toScreen.M11 * point.Y + toScreen.M12 * point.Z + toScreen.M13) / w;
            return true;
        }

        private static int CollectProxyRegionHits(RhinoDoc doc, SplatObject obj, KrillSplatDefIndex index, PendingSelection pending,
            ulong generation, HashSet<(uint, int, int)> proxyRegions, HashSet<uint> picked, out int regionCount)
        {
            // Returns how many new source indices were added. regionCount counts regions whose
            // dispatcher ranges were non-empty.
            regionCount = 0;
            int added = 0;
            bool[] hidden = KrillSplatIndexService.TryGetHiddenBitmap(obj);

            Dictionary<Guid, int> viewportMap;
            try
            {
                // A failed viewport-map build falls back to an empty map rather than aborting the
                // pick.
                viewportMap = KrillViewportIndexMap.Build(doc);
            }
            catch
            {
                viewportMap = new Dictionary<Guid, int>();
            }

            // Per proxy key: whether its object resolved, local-to-screen and local-to-world
            // transforms, and clipping volumes. Each key is looked up once.
            var instances = new Dictionary<uint, (bool Resolved, Transform ToScreen, Transform ToWorld, List<VolumeClipping.PreparedVolume> Volumes)>();
            var ranges = new List<(int, int)>();
            int leafCount = index.LeafCount;

            foreach ((uint key, int regionX, int regionY) in proxyRegions)
            {
                // Unresolved keys are cached too, so all their regions are skipped without
                // repeated lookups.
                if (!instances.TryGetValue(key, out var instance))
                {
                    instance = (false, Transform.Identity, Transform.Identity, new List<VolumeClipping.PreparedVolume>());
                    if (IdleDispatcher.TryGetObjectId(generation, key, out Guid objectId))
                    {
                        Transform toWorld = Transform.Identity;
                        var volumes = new List<VolumeClipping.PreparedVolume>();
                        bool resolved = false;
                        InstanceObject instanceObject = doc.Objects.FindId(objectId) as InstanceObject;
                        if (instanceObject != null)
                        {
                            // Instances map definition-local centres through the instance
                            // transform after InDefTransform. The proxy object uses the model
                            // transform instead.
                            toWorld = instanceObject.InstanceXform * obj.InDefTransform;
                            try
                            {
                                // A throwing volume collection leaves an empty list, so that
                                // instance is not clipped.
                                volumes = VolumeClipping.CollectVolumes(doc, objectId, instanceObject.InstanceXform, obj, viewportMap);
                            }
                            catch
                            {
                            }
                            resolved = true;
                        }
                        else if (objectId == obj.ProxyObjectId)
                        {
                            toWorld = obj.ModelTransform;
                            try
                            {
                                volumes = VolumeClipping.CollectVolumes(doc, objectId, toWorld, obj, viewportMap);
                            }
                            catch
                            {
                            }
                            resolved = true;
                        }
                        if (resolved)
                            instance = (true, pending.WorldToScreen * toWorld, toWorld, volumes);
                    }
                    instances[key] = instance;
                }

                if (!instance.Resolved)
                    continue;
                ranges.Clear();
                // Zero ranges means the region has no leaves and is not counted.
                if (IdleDispatcher.GetRegionRanges(generation, regionX, regionY, ranges) == 0)
                    continue;

                regionCount++;
                Transform toScreen = instance.ToScreen;
                bool clip = instance.Volumes.Count > 0;
                bool identity = instance.ToWorld.IsIdentity;
                foreach ((int start, int length) in ranges)
                {
                    // Ranges are clamped to [0, leafCount). Example: start 90 and length 20 with
                    // 100 leaves visits leaves 90 to 99.
                    int end = Math.Min(start + length, leafCount);
                    for (int leaf = Math.Max(start, 0); leaf < end; leaf++)
                    {
                        if (hidden != null && hidden[leaf])
                            continue;
                        Point3d centre = index.GetLocalCentre(leaf);
                        if (!TryProjectToScreen(in toScreen, centre, out double screenX, out double screenY))
                            continue;
                        // The centre must fall inside the pick rectangle, edges included.
                        if (screenX < pending.MinX || screenX > pending.MaxX || screenY < pending.MinY || screenY > pending.MaxY)
                            continue;
                        if (clip)
                        {
                            Point3d world = centre;
                            // Clipping is tested in world space. The transform is skipped when it
                            // is the identity.
                            if (!identity)
                                world.Transform(instance.ToWorld);
                            if (VolumeClipping.IsPointClipped(instance.Volumes, world))
                                continue;
                        }
                        // Only source indices not already picked count toward the returned total.
                        if (index.TryGetSourceIndex(leaf, out uint sourceIndex) && picked.Add(sourceIndex))
                            added++;
                    }
                }
            }
            return added;
        }

        private static bool IsClippedForInstance(RhinoDoc doc, SplatObject obj, KrillSplatDefIndex index,
            Dictionary<Guid, SelectionContext> contexts, ref Dictionary<Guid, int> viewportMap, Guid objectId, int leafIndex)
        {
            // Builds one clipping context per object id, lazily. Unknown objects and failures are
            // cached as null, which means not clipped.
            if (!contexts.TryGetValue(objectId, out SelectionContext context))
            {
                context = null;
                // The viewport map is passed by ref so one CompletePending call builds it at most
                // once.
                if (viewportMap == null)
                {
                    try
                    {
                        viewportMap = KrillViewportIndexMap.Build(doc);
                    }
                    catch
                    {
                        viewportMap = new Dictionary<Guid, int>();
                    }
                }
                try
                {
                    if (doc.Objects.FindId(objectId) is InstanceObject instanceObject)
                    {
                        context = new SelectionContext
                        {
                            Xform = instanceObject.InstanceXform * obj.InDefTransform,
                            Volumes = VolumeClipping.CollectVolumes(doc, objectId, instanceObject.InstanceXform, obj, viewportMap),
                        };
                    }
                    else if (objectId == obj.ProxyObjectId)
                    {
                        context = new SelectionContext
                        {
                            Xform = obj.ModelTransform,
                            Volumes = VolumeClipping.CollectVolumes(doc, objectId, obj.ModelTransform, obj, viewportMap),
                        };
                    }
                }
                catch
                {
                    context = null;
                }
                contexts[objectId] = context;
            }

            // No context, or no volumes, means the hit is kept.
            if (context == null || context.Volumes.Count == 0)
                return false;
            Point3d centre = index.GetLocalCentre(leafIndex);
            if (!context.Xform.IsIdentity)
                centre.Transform(context.Xform);
            return VolumeClipping.IsPointClipped(context.Volumes, centre);
        }

        private static bool IsSelectable(SelectionContext context, bool[] hidden, int leaf, in Point3d worldCentre)
        {
            // A hidden leaf is never selectable. Without volumes, every visible leaf is.
            if (hidden != null && hidden[leaf])
                return false;
            return context.Volumes.Count == 0 || !VolumeClipping.IsPointClipped(context.Volumes, worldCentre);
        }

        private static bool ContainsEditingEntry(IReadOnlyList<IRefSubmitEntry> entries, Guid irefId)
        {
            // Linear scan for an entry that is both the edited instance reference and of this
            // definition.
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].LeafIRefId == irefId && entries[i].KrillDefId == _defId)
                    return true;
            }
            return false;
        }

        private static List<SelectionContext> BuildContexts(Guid viewportId, bool withVolumes)
        {
            // Returns an empty list only when the document or object is missing. Every other
            // failure falls back to reference or model transforms.
            var contexts = new List<SelectionContext>();
            RhinoDoc doc = _doc;
            SplatObject obj = _obj;
            if (doc == null || obj == null)
                return contexts;

            int entryCount = -1;
            int candidates = 0;
            string reason = null;
            try
            {
                SceneGraphCache cache = KrillPlugin.GetSceneCache(doc);
                KrillBlockEditState state = KrillPlugin.GetEditState(doc);
                // No scene cache, no edit state, or a hidden splat each records a reason and drops
                // to the fallback.
                if (cache == null)
                {
                    reason = StringTable.GetString1395();
                }
                else if (state == null)
                {
                    reason = StringTable.GetString1396();
                }
                else if (!ObjectVisibility.IsSplatVisible(doc, obj))
                {
                    reason = StringTable.GetString1397();
                }
                else
                {
                    IReadOnlyList<IRefSubmitEntry> entries = cache.GetOrRebuild();
                    entryCount = entries.Count;
                    Dictionary<Guid, int> viewportMap = KrillViewportIndexMap.Build(doc);
                    // An empty viewport id falls back to the active view's viewport.
                    if (viewportId == Guid.Empty)
                        viewportId = doc.Views.ActiveView?.ActiveViewportID ?? Guid.Empty;

                    Guid editingIRefId = state.InEdit && state.EditingDefId == _defId ? state.EditingIRefId : Guid.Empty;
                    // When the edited instance appears among the entries, only that instance is
                    // used, so picks hit just the reference being edited.
                    bool onlyEditing = editingIRefId != Guid.Empty && ContainsEditingEntry(entries, editingIRefId);
                    foreach (IRefSubmitEntry entry in entries)
                    {
                        if (entry.KrillDefId != _defId)
                            continue;
                        if (onlyEditing && entry.LeafIRefId != editingIRefId)
                            continue;
                        candidates++;
                        // Entries the render gate hides in this viewport produce no context and
                        // cannot be picked.
                        if (!KrillRenderGate.IsVisible(entry, viewportId, doc, state, viewportMap, out _))
                            continue;
                        contexts.Add(new SelectionContext
                        {
                            Xform = entry.WorldXform * obj.InDefTransform,
                            Volumes = withVolumes
                                ? VolumeClipping.CollectVolumesForEntry(doc, entry, obj, viewportMap)
                                : new List<VolumeClipping.PreparedVolume>(),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                KrillLogger.Warn(StringTable.GetString1398() + ex.Message);
                // An exception discards any partial list, so the result is either complete or the
                // fallback.
                contexts.Clear();
            }

            if (contexts.Count == 0)
            {
                // Only the clipping-aware call (the CPU pick) logs the reason. Preview builds from
                // the conduit stay silent.
                if (withVolumes)
                {
                    KrillLogger.Info(StringTable.GetString1399() + (reason ?? StringTable.GetString1400()) + StringTable.GetString1201()
                        + StringTable.GetString1401() + entryCount + StringTable.GetString1402() + candidates + StringTable.GetString9());
                }
                // Fallback contexts carry no volumes, so nothing is clipped on this path.
                foreach (Transform xform in GetFallbackTransforms())
                    contexts.Add(new SelectionContext { Xform = xform });
            }
            return contexts;
        }

        private static List<Transform> GetFallbackTransforms()
        {
            var transforms = new List<Transform>();
            RhinoDoc doc = _doc;
            SplatObject obj = _obj;
            if (doc == null || obj == null)
                return transforms;

            try
            {
                // One transform per non-deleted, visible reference of the definition. Lookup
                // failures are swallowed and lead to the model transform.
                InstanceDefinition definition = obj.DefId != Guid.Empty ? doc.InstanceDefinitions.FindId(obj.DefId) : null;
                InstanceObject[] references = definition?.GetReferences(0);
                if (references != null)
                {
                    foreach (InstanceObject reference in references)
                    {
                        if (reference != null && !reference.IsDeleted && reference.Visible)
                            transforms.Add(reference.InstanceXform * obj.InDefTransform);
                    }
                }
            }
            catch
            {
            }

            // Never returns empty: with no usable reference, the object's model transform stands
            // alone.
            if (transforms.Count == 0)
                transforms.Add(obj.ModelTransform);
            return transforms;
        }

        private static bool TryPickNearest(RhinoViewport viewport, int x, int y, KrillSplatDefIndex index,
            List<SelectionContext> contexts, bool[] hidden, out uint sourceIndex)
        {
            sourceIndex = 0;
            // Casts the frustum line through the pixel and tests every leaf of every context
            // against it.
            if (!viewport.GetFrustumLine(x, y, out Line ray))
                return false;
            // Flips the line when it points against the camera direction, so depth grows away from
            // the viewer.
            if ((ray.To - ray.From) * viewport.CameraDirection < 0.0)
                ray.Flip();

            Point3d origin = ray.From;
            Vector3d direction = ray.To - origin;
            double length = direction.Length;
            // A degenerate line cannot give a direction, so nothing is picked.
            if (length <= ProjectionEpsilon)
                return false;
            direction /= length;

            bool parallel = viewport.IsParallelProjection;
            double radiusPerDepth = 0.0;
            double parallelRadius = 0.0;
            if (parallel)
            {
                // Parallel views use one world radius: 12 px divided by pixels per unit. If the
                // scale is unavailable it stays 0, and only leaves almost on the ray qualify.
                if (viewport.GetWorldToScreenScale(viewport.CameraLocation, out double pixelsPerUnit) && pixelsPerUnit > ProjectionEpsilon)
                    parallelRadius = PickRadiusPx / pixelsPerUnit;
            }
            else
            {
                viewport.GetCameraAngle(out _, out double halfVertical, out _);
                int height = Math.Max(1, viewport.Size.Height);
                // Perspective radius grows with depth. Example: half-angle 30° (tan ≈ 0.577) at
                // 800 px height gives 0.577 × 2 × 12 / 800 ≈ 0.0173 per unit, or about 1.73 at
                // depth 100.
                radiusPerDepth = Math.Tan(halfVertical) * 2.0 * PickRadiusPx / height;
            }

            int leafCount = index.LeafCount;
            int bestHit = -1;
            double bestDepth = double.MaxValue;
            int nearest = -1;
            double nearestDistance = double.MaxValue;
            double nearestRadius = 0.0;

            foreach (SelectionContext context in contexts)
            {
                Transform xform = context.Xform;
                bool identity = xform.IsIdentity;
                for (int leaf = 0; leaf < leafCount; leaf++)
                {
                    Point3d centre = index.GetLocalCentre(leaf);
                    if (!identity)
                        centre.Transform(xform);
                    Vector3d toCentre = centre - origin;
                    double depth = toCentre * direction;
                    // Leaves behind the origin or beyond the line's far end are ignored.
                    if (depth < 0.0 || depth > length)
                        continue;

                    double distance = (toCentre - depth * direction).Length;
                    double radius = parallel ? parallelRadius : depth * radiusPerDepth;
                    // Inside the radius and shallower than the best so far, so the front-most
                    // splat under the cursor wins.
                    bool withinRadius = distance <= radius && depth < bestDepth;
                    bool closer = distance < nearestDistance;
                    // The cheap geometric tests run first. Hidden and clipping checks run only for
                    // leaves that would improve a candidate.
                    if (!withinRadius && !closer)
                        continue;
                    if (!IsSelectable(context, hidden, leaf, in centre))
                        continue;

                    if (closer)
                    {
                        nearestDistance = distance;
                        nearest = leaf;
                        nearestRadius = radius;
                    }
                    if (withinRadius)
                    {
                        bestDepth = depth;
                        bestHit = leaf;
                    }
                }
            }

            int chosen = bestHit;
            // Without a radius hit, the leaf closest to the ray is taken if within 8× its radius,
            // with a radius floor of 1e-6. Example: radius 0.5 accepts distance up to 4.
            if (chosen < 0 && nearest >= 0 && nearestDistance <= Math.Max(nearestRadius, 1e-06) * NearestFallbackFactor)
                chosen = nearest;
            // A chosen leaf without a source index yields no pick.
            return chosen >= 0 && index.TryGetSourceIndex(chosen, out sourceIndex);
        }

        private static void CollectInRectangle(RhinoViewport viewport, int minX, int minY, int maxX, int maxY,
            KrillSplatDefIndex index, List<SelectionContext> contexts, bool[] hidden, List<uint> picked)
        {
            // Projects every leaf of every context and keeps those whose centre falls inside the
            // inclusive rectangle.
            Transform worldToScreen = viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
            int leafCount = index.LeafCount;
            // Deduplicates across contexts, so a splat visible in several instances is added once,
            // in first-seen order.
            var seen = new HashSet<uint>();

            foreach (SelectionContext context in contexts)
            {
                Transform xform = context.Xform;
                Transform toScreen = worldToScreen * xform;
                bool identity = xform.IsIdentity;
                for (int leaf = 0; leaf < leafCount; leaf++)
                {
                    Point3d centre = index.GetLocalCentre(leaf);
                    if (!TryProjectToScreen(in toScreen, centre, out double screenX, out double screenY))
                        continue;
                    if (screenX < minX || screenX > maxX || screenY < minY || screenY > maxY)
                        continue;
                    // World position is computed only when there is a hidden bitmap or volumes to
                    // test.
                    if (hidden != null || context.Volumes.Count > 0)
                    {
                        Point3d world = centre;
                        if (!identity)
                            world.Transform(xform);
                        if (!IsSelectable(context, hidden, leaf, in world))
                            continue;
                    }
                    if (index.TryGetSourceIndex(leaf, out uint sourceIndex) && seen.Add(sourceIndex))
                        picked.Add(sourceIndex);
                }
            }
        }

        private static List<Point3d> GetPreviewPoints(Guid viewportId)
        {
            var points = new List<Point3d>();
            SplatObject obj = _obj;
            // Returns no points for an empty selection or missing index.
            if (obj == null || _selected.Count == 0)
                return points;
            KrillSplatDefIndex index = KrillSplatIndexService.TryGetDefIndex(obj);
            if (index == null)
                return points;

            var transforms = new List<Transform>();
            // Contexts are built without volumes, so preview points are not filtered by clipping.
            foreach (SelectionContext context in BuildContexts(viewportId, false))
                transforms.Add(context.Xform);
            if (transforms.Count == 0)
                return points;

            long total = (long)_selected.Count * transforms.Count;
            // Example: 30,000 selected × 3 instances = 90,000 > 50,000, so step is ceil(1.8) = 2,
            // and every second id is drawn in all three, about 45,000 points.
            int step = total > MaxPreviewPoints ? (int)Math.Ceiling(total / (double)MaxPreviewPoints) : 1;
            int counter = 0;
            foreach (uint id in _selected)
            {
                // The counter advances for every id, including those without an array index. Which
                // ids are sampled follows the set's iteration order.
                if (counter++ % step != 0 || !index.TryGetArrayIndex(id, out int leaf))
                    continue;
                Point3d centre = index.GetLocalCentre(leaf);
                foreach (Transform xform in transforms)
                {
                    Point3d point = centre;
                    if (!xform.IsIdentity)
                        point.Transform(xform);
                    points.Add(point);
                }
            }
            return points;
        }

        private static void OnRedrawIdle(object sender, EventArgs e)
        {
            // Queued by DrawForeground when the dispatcher generation changed, so the highlight
            // resync and redraw run outside drawing.
            RhinoApp.Idle -= OnRedrawIdle;
            _redrawIdlePending = false;
            if (!IsActive())
                return;
            SyncHighlight();
            _doc?.Views.Redraw();
        }

        private static void ClearSelection()
        {
            // Already empty: no message, sync or redraw.
            if (_selected.Count == 0)
                return;
            _selected.Clear();
            SyncHighlight();
            RhinoApp.WriteLine(StringTable.GetString1403());
            _doc?.Views.Redraw();
        }

        /// <summary>
        /// Snapshot of one queued GPU pick. It holds what CompletePending and FallbackToCpu need
        /// after the mouse event is gone.
        /// </summary>
        private sealed class PendingSelection
        {
            public ulong RequestId;
            public RhinoView View;
            public bool IsClick;
            public int CurrentX;
            public int CurrentY;
            public int MinX;
            public int MinY;
            public int MaxX;
            public int MaxY;
            public bool ShiftKeyDown;
            public bool CtrlKeyDown;
            public bool IsProxyMode;
            public ulong ProxyGeneration;
            public bool HasViewport;
            /// <summary>
            /// Filled by TryReadPickResult, two words per hit, sized by TryQueueGpuPick.
            /// </summary>
            public uint[] HitWords = Array.Empty<uint>();
            public Transform WorldToScreen = Transform.Identity;
            /// <summary>
            /// Starts when the request is created. OnPendingIdle compares it with the timeout.
            /// </summary>
            public readonly Stopwatch elapsedTimer = Stopwatch.StartNew();
        }

        /// <summary>
        /// One placement of the definition. Xform maps definition-local leaf centres to world;
        /// empty Volumes means nothing is clipped.
        /// </summary>
        private sealed class SelectionContext
        {
            public Transform Xform;
            public List<VolumeClipping.PreparedVolume> Volumes = new List<VolumeClipping.PreparedVolume>();
        }

        /// <summary>Thread keyboard hook: Delete hides the selection, ESC clears it or leaves the mode.</summary>
        private static class KeyboardHook
        {
            /// <summary>
            /// Win32 thread keyboard hook id, the action hook code, and the Escape and Delete
            /// virtual-key codes.
            /// </summary>
            private const int WH_KEYBOARD = 2;
            private const int HC_ACTION = 0;
            private const int VK_ESCAPE = 27;
            private const int VK_DELETE = 46;

            private static nint s_hook = IntPtr.Zero;
            /// <summary>
            /// Holds the delegate passed to native code so it is not garbage collected while the
            /// hook is installed.
            /// </summary>
            private static KeyboardHookProc s_proc;
            /// <summary>
            /// Makes repeated Delete presses queue only one idle script run.
            /// </summary>
            private static bool s_deletePending;

            private delegate nint KeyboardHookProc(int nCode, nint wParam, nint lParam);

            [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
            private static extern nint SetWindowsHookEx(int idHook, KeyboardHookProc lpfn, nint hMod, uint dwThreadId);

            [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", SetLastError = true)]
            private static extern bool UnhookWindowsHookEx(nint hhk);

            [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
            private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

            [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
            private static extern uint GetCurrentThreadId();

            /// <summary>
            /// Installs once, on Windows only, as a hook for the calling thread with no module
            /// handle. Failure is logged and the mode runs without key handling.
            /// </summary>
            public static void Install()
            {
                if (s_hook != IntPtr.Zero || !OperatingSystem.IsWindows())
                    return;
                s_proc = HookProc;
                s_hook = SetWindowsHookEx(WH_KEYBOARD, s_proc, IntPtr.Zero, GetCurrentThreadId());
                if (s_hook == IntPtr.Zero)
                {
                    KrillLogger.Warn(StringTable.GetString2512());
                    s_proc = null;
                }
            }

            public static void Uninstall()
            {
                // Does nothing when no hook is installed. Otherwise it also drops any queued
                // Delete action.
                if (s_hook == IntPtr.Zero)
                    return;
                UnhookWindowsHookEx(s_hook);
                s_hook = IntPtr.Zero;
                s_proc = null;
                RhinoApp.Idle -= OnDeleteIdle;
                s_deletePending = false;
            }

            private static nint HookProc(int nCode, nint wParam, nint lParam)
            {
                try
                {
                    // Bit 31 of lParam is the transition state, 0 for key-down. Only presses and
                    // auto-repeats act; releases pass through.
                    bool keyDown = ((long)lParam & 0x80000000L) == 0L;
                    // Keys act only while the mode is active and no command is running, so
                    // commands still receive Delete and Escape.
                    if (nCode == HC_ACTION && keyDown && IsActive() && RhinoApp.InCommand <= 0)
                    {
                        int key = (int)wParam;
                        if (key == VK_DELETE)
                        {
                            if (!s_deletePending)
                            {
                                s_deletePending = true;
                                RhinoApp.Idle += OnDeleteIdle;
                            }
                            // Returning nonzero swallows the key so Rhino does not also handle it.
                            // The script runs later on idle.
                            return 1;
                        }
                        if (key == VK_ESCAPE)
                        {
                            // First Escape clears a non-empty selection; Escape with nothing
                            // selected leaves the mode.
                            if (SelectedCount() > 0)
                                ClearSelection();
                            else
                                StopSelection();
                            return 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString2513() + ex.Message);
                }
                // Unhandled keys, and any exception above, are passed to the next hook.
                return CallNextHookEx(s_hook, nCode, wParam, lParam);
            }

            private static void OnDeleteIdle(object sender, EventArgs e)
            {
                // Runs the script from the string table once per queued press, outside the hook,
                // with echo off.
                RhinoApp.Idle -= OnDeleteIdle;
                s_deletePending = false;
                if (!IsActive())
                    return;
                RhinoApp.RunScript(StringTable.GetString2514(), false);
            }
        }

        private sealed class SelectionMouseCallback : MouseCallback
        {
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                try
                {
                    base.OnMouseDown(e);
                    // Left button only, with a view present. During a running command the press is
                    // left to the command.
                    if (!IsActive() || e?.View == null || e.MouseButton != MouseButton.Left)
                        return;
                    if (RhinoApp.InCommand > 0)
                    {
                        if (KrillLogger.IsDebugEnabled)
                            KrillLogger.Debug(StringTable.GetString2515());
                        return;
                    }
                    BeginDrag(e.View, e.ViewportPoint.X, e.ViewportPoint.Y);
                    // Cancelling stops Rhino's own handling of the press, such as object picking.
                    e.Cancel = true;
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString2516() + ex.Message);
                }
            }

            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                try
                {
                    base.OnMouseMove(e);
                    if (!IsActive() || e?.View == null)
                        return;
                    // Called on every move. UpdateDrag ignores moves when no drag is in progress.
                    UpdateDrag(e.ViewportPoint.X, e.ViewportPoint.Y);
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString2517() + ex.Message);
                }
            }

            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                try
                {
                    base.OnMouseUp(e);
                    // Only a release that ends a drag this callback began is handled.
                    if (!IsActive() || e?.View == null || !_dragging)
                        return;
                    EndDrag(e.View, e.ViewportPoint.X, e.ViewportPoint.Y, e.ShiftKeyDown, e.CtrlKeyDown);
                    e.Cancel = true;
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString2518() + ex.Message);
                }
            }
        }

        private sealed class SelectionConduit : DisplayConduit
        {
            /// <summary>
            /// Colour for the frame, preview points and drag rectangle.
            /// </summary>
            private static readonly Color s_selectionColor = Color.FromArgb(255, 255, 80, 61);

            protected override void DrawForeground(DrawEventArgs e)
            {
                if (!IsActive() || e?.Display == null)
                    return;

                // Geometry changed since the last highlight sync, so a resync is queued on idle
                // rather than run during drawing.
                if (_selected.Count > 0 && !_redrawIdlePending && IdleDispatcher.CurrentGeneration() != _highlightGeneration)
                {
                    _redrawIdlePending = true;
                    RhinoApp.Idle += OnRedrawIdle;
                }

                Size? size = e.Viewport?.Size;
                // Views 6 px or smaller skip the frame, since the inset rectangle would be 3 px or
                // less.
                if (size.HasValue && size.Value.Width > 6 && size.Value.Height > 6)
                {
                    // Frame inset by 1 px. Example: 800×600 gives a rectangle at (1,1) sized
                    // 797×597. Mask mode draws it solid, otherwise dashed.
                    var frame = new Rectangle(1, 1, size.Value.Width - 3, size.Value.Height - 3);
                    if (IsMaskMode())
                        e.Display.Draw2dRectangle(frame, s_selectionColor, 3, Color.Transparent);
                    else
                        DrawDashedRectangle(e.Display, frame, s_selectionColor, 3);
                }

                if (_selected.Count > 0)
                {
                    // Previews use this viewport's id, so render-gate visibility matches the view
                    // being drawn.
                    List<Point3d> points = GetPreviewPoints(e.Viewport?.Id ?? Guid.Empty);
                    if (points.Count > 0)
                        e.Display.DrawPoints(points, PointStyle.ActivePoint, 2, s_selectionColor);
                }

                // Drawn only past the click threshold, the same test EndDrag uses, so what appears
                // as a rectangle is picked as one.
                if (_dragging
                    && (Math.Abs(_dragCurrentX - _dragStartX) > ClickThresholdPx || Math.Abs(_dragCurrentY - _dragStartY) > ClickThresholdPx))
                {
                    var rect = new Rectangle(
                        Math.Min(_dragStartX, _dragCurrentX),
                        Math.Min(_dragStartY, _dragCurrentY),
                        Math.Abs(_dragCurrentX - _dragStartX),
                        Math.Abs(_dragCurrentY - _dragStartY));
                    e.Display.Draw2dRectangle(rect, s_selectionColor, 1, Color.Transparent);
                }
            }

            private static void DrawDashedRectangle(DisplayPipeline pipeline, Rectangle rect, Color color, int thickness)
            {
                float left = rect.Left;
                float top = rect.Top;
                float right = rect.Right;
                float bottom = rect.Bottom;
                // Each edge is dashed on its own (14 px dashes, 10 px gaps), so the pattern
                // restarts at every corner.
                DrawDashedLine(pipeline, left, top, right, top, color, thickness, 14f, 10f);
                DrawDashedLine(pipeline, right, top, right, bottom, color, thickness, 14f, 10f);
                DrawDashedLine(pipeline, right, bottom, left, bottom, color, thickness, 14f, 10f);
                DrawDashedLine(pipeline, left, bottom, left, top, color, thickness, 14f, 10f);
            }

            private static void DrawDashedLine(DisplayPipeline pipeline, float x0, float y0, float x1, float y1,
                Color color, int thickness, float dash, float gap)
            {
                float dx = x1 - x0;
                float dy = y1 - y0;
                float length = (float)Math.Sqrt(dx * dx + dy * dy);
                // Lines shorter than 1 px are skipped, avoiding division by a near-zero length.
                if (length < 1f)
                    return;
                float ux = dx / length;
                float uy = dy / length;
                float position = 0f;
                while (position < length)
                {
                    // The last dash is cut at the line end. Example: length 30 draws 0–14, skips
                    // the gap to 24, then draws 24–30.
                    float end = Math.Min(position + dash, length);
                    pipeline.Draw2dLine(
                        new PointF(x0 + ux * position, y0 + uy * position),
                        new PointF(x0 + ux * end, y0 + uy * end),
                        color, thickness);
                    position = end + gap;
                }
            }
        }
    }
}
