/*
 * Holds the state of one Rhino block-edit session. OnBeginBlockEdit opens a session and records
 * the definition and instance ids. OnCommitApply, OnCancelExit, OnUserReset, TickLazyValidation
 * and the idle-time settle that OnUnrelatedCommand queues each end it with a different
 * LastExitKind. Every transition stamps LastTransitionUtc and raises StateChanged through a
 * wrapper that logs handler exceptions and swallows them. OnUnrelatedCommand combines that
 * timestamp with CommitSequenceGuard and a command filter before it defers any exit to Rhino's
 * Idle event. ApplyGlobalVolumeLockGate and RestoreGlobalVolumeLockGate separately lock tagged
 * volume objects and later put each back, and a second Apply does nothing until Restore runs.
 */
using System;
using System.Collections.Generic;
using App.Mathematics;
using App.Resources;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Krill.Diagnostics;

namespace Krill.Domain
{
    /// <summary>
    /// Tracks whether a Rhino block edit is in progress and how the last one ended.
    /// </summary>
    public sealed class KrillBlockEditState
    {
        /// <summary>
        /// Every transition writes _inEdit together with the two editing ids, so both ids are Empty
        /// whenever a session has ended.
        /// </summary>
        private bool _inEdit;
        private KrillBlockEditExitKind _lastExitKind = KrillBlockEditExitKind.None;
        private System.Guid _editingDefId = System.Guid.Empty;
        private System.Guid _editingIRefId = System.Guid.Empty;
        private System.Guid _lastEditedDefId = System.Guid.Empty;
        private DateTime _lastTransitionUtc = DateTime.MinValue;
        private bool _pasteAttemptedDuringSession;
        /// <summary>
        /// Only OnBeginBlockEdit resets this flag; it is set from outside through the public setter
        /// and survives commit and cancel.
        /// </summary>
        private bool _anyInDefDragOccurred;
        /// <summary>
        /// Minimum time after the last transition before OnUnrelatedCommand may queue a heuristic
        /// exit.
        /// </summary>
        public static readonly TimeSpan CommitSequenceGuard = TimeSpan.FromSeconds(2);
        private TimeSpan _staleAfter = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Maps each captured object id to whether it was already locked before
        /// ApplyGlobalVolumeLockGate ran; only Apply fills it and every Restore call empties it.
        /// </summary>
        private readonly Dictionary<System.Guid, bool> _globalLockBackup
            = new Dictionary<System.Guid, bool>();
        /// <summary>
        /// Stops a second Apply from recapturing objects it has already locked, which would record
        /// them all as locked and make Restore keep them locked.
        /// </summary>
        private bool _globalLockGateApplied;
        /// <summary>
        /// Keeps at most one Idle handler pending, so a burst of tracked commands leads to a single
        /// settle attempt.
        /// </summary>
        private bool _idleQueued;

        /// <summary>True between a begin event and a commit / cancel / heuristic exit.</summary>
        public bool InEdit
        {
            get => _inEdit;
            private set => _inEdit = value;
        }

        /// <summary>How the most recent edit ended.</summary>
        public KrillBlockEditExitKind LastExitKind
        {
            get => _lastExitKind;
            private set => _lastExitKind = value;
        }

        /// <summary>BlockDefinition id of the block being edited, or Empty if not in edit.</summary>
        public System.Guid EditingDefId
        {
            get => _editingDefId;
            private set => _editingDefId = value;
        }

        /// <summary>Krill instance object id being edited, or Empty if not known.</summary>
        public System.Guid EditingIRefId
        {
            get => _editingIRefId;
            private set => _editingIRefId = value;
        }

        /// <summary>UTC time of the last edit-state transition.</summary>
        public DateTime LastTransitionUtc
        {
            get => _lastTransitionUtc;
            private set => _lastTransitionUtc = value;
        }

        /// <summary>
        /// Unlike EditingDefId this outlives the session: only a begin with a non-empty id sets it,
        /// and nothing here clears it.
        /// </summary>
        public System.Guid LastEditedDefId
        {
            get => _lastEditedDefId;
            private set => _lastEditedDefId = value;
        }

        /// <summary>Did the user attempt to paste an instance during this edit session?</summary>
        public bool PasteAttemptedDuringSession
        {
            get => _pasteAttemptedDuringSession;
            set => _pasteAttemptedDuringSession = value;
        }

        /// <summary>Did any Move/Copy/Rotate affect a Krill instance during this session?</summary>
        public bool AnyInDefDragOccurred
        {
            get => _anyInDefDragOccurred;
            set => _anyInDefDragOccurred = value;
        }

        /// <summary>How long after LastTransitionUtc we treat the session as abandoned. Default 30 min.</summary>
        public TimeSpan StaleAfter
        {
            get => _staleAfter;
            set => _staleAfter = value;
        }

        /// <summary>
        /// Raised after each transition; a begin raises it only when it opens a session or changes
        /// the ids.
        /// </summary>
        public event System.EventHandler StateChanged;

        public void OnBeginBlockEdit(System.Guid defId, System.Guid irefId)
        {
            // changed is computed before any field is written, so a repeated begin with the same
            // ids refreshes the timestamp and resets the session flags without raising
            // StateChanged.
            bool changed = !InEdit
                        || EditingDefId != defId
                        || EditingIRefId != irefId;
            InEdit = true;
            LastExitKind = KrillBlockEditExitKind.None;
            EditingDefId = defId;
            EditingIRefId = irefId;
            // An empty defId leaves the previous LastEditedDefId in place.
            if (defId != System.Guid.Empty) LastEditedDefId = defId;
            // Commit and cancel later clear the paste flag but keep this one, so it can still be
            // read after the session ends.
            AnyInDefDragOccurred = false;
            PasteAttemptedDuringSession = false;
            LastTransitionUtc = DateTime.UtcNow;
            if (changed) NotifyStateChanged();
            if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.nv() + defId.ToString(StringTable.GetString152()) + StringTable.nW() + irefId.ToString(StringTable.GetString152()));
        }

        /// <summary>
        /// Does nothing when no session is open, so a duplicate commit cannot overwrite
        /// LastExitKind or the timestamp.
        /// </summary>
        public void OnCommitApply()
        {
            if (!InEdit) return;
            InEdit = false;
            LastExitKind = KrillBlockEditExitKind.Apply;
            EditingDefId = System.Guid.Empty;
            EditingIRefId = System.Guid.Empty;
            PasteAttemptedDuringSession = false;
            LastTransitionUtc = DateTime.UtcNow;
            NotifyStateChanged();
            if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.nw());
        }

        /// <summary>
        /// Same guard as OnCommitApply; only the recorded exit kind and the log message differ.
        /// </summary>
        public void OnCancelExit()
        {
            if (!InEdit) return;
            InEdit = false;
            LastExitKind = KrillBlockEditExitKind.Cancel;
            EditingDefId = System.Guid.Empty;
            EditingIRefId = System.Guid.Empty;
            PasteAttemptedDuringSession = false;
            LastTransitionUtc = DateTime.UtcNow;
            NotifyStateChanged();
            if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.nX());
        }

        /// <summary>
        /// The cheapest checks run first, and each returns without change: no open session, an
        /// untracked command, a call inside the guard window, or an open EditSessionGuard session;
        /// otherwise the exit is queued rather than applied.
        /// </summary>
        public void OnUnrelatedCommand(string commandEnglishName)
        {
            if (!InEdit) return;
            if (!IsTrackedCommand(commandEnglishName)) return;
            // Example: begin at t and a tracked command at t + 1.5 s gives 1.5 s < 2 s, so it is
            // ignored; the same command at t + 2.5 s goes on to the next check.
            if (DateTime.UtcNow - LastTransitionUtc < CommitSequenceGuard) return;
            if (EditSessionGuard.IsEnabled() && EditSessionGuard.IsSessionOpen())
            {
                if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.nx() + commandEnglishName + StringTable.nY());
                return;
            }
            QueueIdleHeuristicSettle(commandEnglishName);
        }

        /// <summary>
        /// Defers the exit to the next Idle event and rechecks InEdit and EditSessionGuard there,
        /// so a commit, cancel or guard session that comes first wins.
        /// </summary>
        private void QueueIdleHeuristicSettle(string commandEnglishName)
        {
            if (_idleQueued) return;
            _idleQueued = true;

            void OnIdle(object s, EventArgs ev)
            {
                try
                {
                    // The handler unsubscribes before anything else, so it runs once per queueing
                    // even when the checks below return early.
                    RhinoApp.Idle -= OnIdle;
                    if (!InEdit) return;
                    if (EditSessionGuard.IsEnabled() && EditSessionGuard.IsSessionOpen())
                    {
                        if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.YM() + commandEnglishName + StringTable.Ym());
                        return;
                    }

                    // Unlike commit, cancel and reset, this exit leaves
                    // PasteAttemptedDuringSession as it is.
                    InEdit = false;
                    LastExitKind = KrillBlockEditExitKind.Heuristic;
                    EditingDefId = System.Guid.Empty;
                    EditingIRefId = System.Guid.Empty;
                    LastTransitionUtc = DateTime.UtcNow;
                    NotifyStateChanged();
                    if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.YN() + commandEnglishName + StringTable.GetString111());
                }
                finally
                {
                    // Clearing the flag on every path, early returns included, lets a later
                    // tracked command queue again.
                    _idleQueued = false;
                }
            }

            // If subscribing throws, the flag is cleared so that no handler is left marked as
            // pending when none is attached.
            try { RhinoApp.Idle += OnIdle; }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.ny() + ex.Message);
                _idleQueued = false;
            }
        }

        /// <summary>
        /// Returns early only when no session is open and both ids are Empty; otherwise it ends the
        /// session as Heuristic and logs at Info level whether or not debug logging is on.
        /// </summary>
        public void OnUserReset()
        {
            if (!InEdit && EditingDefId == System.Guid.Empty && EditingIRefId == System.Guid.Empty) return;
            InEdit = false;
            LastExitKind = KrillBlockEditExitKind.Heuristic;
            EditingDefId = System.Guid.Empty;
            EditingIRefId = System.Guid.Empty;
            PasteAttemptedDuringSession = false;
            LastTransitionUtc = DateTime.UtcNow;
            NotifyStateChanged();
            KrillLogger.Info(StringTable.nZ());
        }

        /// <summary>
        /// Ends a session whose last transition is at least StaleAfter old; with the 30-minute
        /// default, a session begun at minute 0 ends on the first tick at or after minute 30. A
        /// repeated begin refreshes the timestamp and so pushes this back, and nothing in this
        /// class calls the method.
        /// </summary>
        public void TickLazyValidation()
        {
            if (!InEdit) return;
            if (DateTime.UtcNow - LastTransitionUtc < StaleAfter) return;
            InEdit = false;
            LastExitKind = KrillBlockEditExitKind.Heuristic;
            EditingDefId = System.Guid.Empty;
            EditingIRefId = System.Guid.Empty;
            LastTransitionUtc = DateTime.UtcNow;
            NotifyStateChanged();
            KrillLogger.Info(StringTable.nz());
        }

        /// <summary>
        /// A subscriber exception is logged and swallowed, so the transition already written
        /// stands, though any subscribers after the throwing one in the invocation list do not run.
        /// </summary>
        private void NotifyStateChanged()
        {
            try { StateChanged?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { KrillLogger.Warn(StringTable.OA() + ex.Message); }
        }

        // ── Global volume lock gate ───────────────────────────────────
        //
        // ApplyGlobalVolumeLockGate captures the current lock state of every normal or
        // locked Krill volume object in the document and locks the unlocked ones.
        // RestoreGlobalVolumeLockGate writes the captured state back per object.
        // The backup is cleared after restore so it never carries stale state across
        // sessions.

        public void ApplyGlobalVolumeLockGate(RhinoDoc doc)
        {
            // A null doc or an Apply that has already run returns before the backup is touched,
            // which keeps the first capture intact.
            if (doc == null) return;
            if (_globalLockGateApplied) return;
            // Drops entries left by an earlier Apply that threw partway and so never set the
            // applied flag.
            _globalLockBackup.Clear();
            try
            {
                // Lights, grips and deleted objects are left out of the enumeration, and hidden
                // objects are enumerated.
                var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
                {
                    HiddenObjects = true,
                    IncludeLights = false,
                    IncludeGrips = false,
                    DeletedObjects = false
                };
                var objs = doc.Objects.GetObjectList(settings);
                foreach (var obj in objs)
                {
                    if (obj == null || obj.IsDeleted) continue;
                    if (!IsKrillVolumeRhinoObject(obj)) continue;
                    // Hidden objects and any other mode besides Normal and Locked are skipped
                    // here, so they are neither recorded nor changed.
                    if (obj.Attributes.Mode != ObjectMode.Normal && obj.Attributes.Mode != ObjectMode.Locked) continue;
                    bool wasLocked = obj.Attributes.Mode == ObjectMode.Locked;
                    // Objects that were already locked are recorded as well, so Restore leaves
                    // them locked instead of unlocking them.
                    _globalLockBackup[obj.Id] = wasLocked;
                    if (!wasLocked)
                    {
                        // The attributes are changed on a duplicate and written back through
                        // ModifyAttributes with the quiet flag set.
                        var attrs = obj.Attributes.Duplicate();
                        attrs.Mode = ObjectMode.Locked;
                        doc.Objects.ModifyAttributes(obj, attrs, true);
                    }
                }
                // Set only after the loop finishes; if it throws, the flag stays false while the
                // partial backup can still be restored.
                _globalLockGateApplied = true;
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.Oa() + _globalLockBackup.Count + StringTable.OB());
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.Ob() + ex.Message);
            }
        }

        public void RestoreGlobalVolumeLockGate(RhinoDoc doc)
        {
            // A null doc discards the backup and resets the flag without touching any object, so
            // the next Apply starts fresh.
            if (doc == null) { _globalLockBackup.Clear(); _globalLockGateApplied = false; return; }
            // Continues when either the flag is set or a partial backup from a failed Apply
            // remains.
            if (!_globalLockGateApplied && _globalLockBackup.Count == 0) return;
            try
            {
                foreach (var kvp in _globalLockBackup)
                {
                    var obj = doc.Objects.FindId(kvp.Key);
                    if (obj == null || obj.IsDeleted) continue;
                    bool wantLocked = kvp.Value;
                    bool currentlyLocked = obj.Attributes.Mode == ObjectMode.Locked;
                    // Only objects whose lock state differs from the capture are written; an
                    // object hidden since then counts as unlocked, so it is skipped if it was
                    // captured unlocked and set to Locked if it was captured locked.
                    if (currentlyLocked == wantLocked) continue;
                    var attrs = obj.Attributes.Duplicate();
                    // Only Normal and Locked were captured, so mapping false back to Normal
                    // restores the original mode exactly.
                    attrs.Mode = wantLocked ? ObjectMode.Locked : ObjectMode.Normal;
                    doc.Objects.ModifyAttributes(obj, attrs, true);
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.OC() + ex.Message);
            }
            finally
            {
                // Runs even when the loop throws, so a later Apply always captures fresh state.
                _globalLockBackup.Clear();
                _globalLockGateApplied = false;
            }
        }

        /// <summary>
        /// An object counts when either of two user strings is non-empty, unless a third user
        /// string equals a fixed value, compared ignoring case.
        /// </summary>
        private static bool IsKrillVolumeRhinoObject(RhinoObject obj)
        {
            if (obj.Attributes == null) return false;
            string userString = obj.Attributes.GetUserString(StringTable.GetText501());
            string role       = obj.Attributes.GetUserString(StringTable.GetText533());
            if (string.IsNullOrEmpty(userString) && string.IsNullOrEmpty(role)) return false;
            return !string.Equals(obj.Attributes.GetUserString(StringTable.Oc()),
                                   StringTable.GetText512(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Built on the first IsTrackedCommand call and reused after that.
        /// </summary>
        private static HashSet<string> _foreignCommandAllow;

        /// <summary>
        /// Null or empty names, names in the allow list, and names that start with a fixed prefix
        /// are not tracked; every other name is. The list and the prefix are both compared ignoring
        /// case.
        /// </summary>
        internal static bool IsTrackedCommand(string commandEnglishName)
        {
            if (string.IsNullOrEmpty(commandEnglishName)) return false;
            _foreignCommandAllow ??= BuildForeignCommandAllowList();
            if (_foreignCommandAllow.Contains(commandEnglishName)) return false;
            if (commandEnglishName.StartsWith(StringTable.GetString12(), StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private static HashSet<string> BuildForeignCommandAllowList()
        {
            // Ordinal case-insensitive comparison lets a command name match whatever its casing,
            // and duplicate entries collapse into one.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                StringTable.GetString240(),
                StringTable.GetString239(),
                StringTable.GetString211(),
                StringTable.GetString238(),
                StringTable.OD(), StringTable.Od(),
                StringTable.OE(), StringTable.Oe(),
                StringTable.OF(), StringTable.Of(),
                StringTable.OG(), StringTable.Og(),
                StringTable.OH(), StringTable.Oh(),
                StringTable.OI(), StringTable.Oi(),
                StringTable.OJ(), StringTable.Oj(),
                StringTable.OK(), StringTable.Ok(),
                StringTable.OL(), StringTable.Ol(),
                StringTable.OM(), StringTable.Om(),
                StringTable.ON(), StringTable.On(),
                StringTable.OO(), StringTable.Oo(),
                StringTable.OP(), StringTable.Op(),
                StringTable.OQ(), StringTable.Oq(),
                StringTable.OR(), StringTable.Or(),
                StringTable.OS(), StringTable.Os(),
                StringTable.OT(), StringTable.Ot(),
                StringTable.OU(), StringTable.Ou(),
                StringTable.OV(), StringTable.Ov(),
                StringTable.OW(), StringTable.Ow(),
                StringTable.OX(), StringTable.nB(),
                StringTable.Ox(), StringTable.GetString221(),
                StringTable.OY(), StringTable.Oy(),
                StringTable.OZ(), StringTable.Oz(),
                StringTable.oA(), StringTable.oa(),
                StringTable.oB(), StringTable.ob(),
                StringTable.oC(), StringTable.oc(),
                StringTable.oD(), StringTable.od(),
                StringTable.oE(), StringTable.oe(),
                StringTable.oF(), StringTable.of(),
                StringTable.oG(), StringTable.og(),
                StringTable.oH(), StringTable.oh(),
                StringTable.oI(), StringTable.oi(),
                StringTable.oJ(), StringTable.oj(),
                StringTable.oK(), StringTable.ok(),
                StringTable.oL(), StringTable.ol(),
                StringTable.oM(), StringTable.om(),
                StringTable.oN(), StringTable.on(),
                StringTable.oO(), StringTable.oo(),
                StringTable.oP(), StringTable.op(),
                StringTable.oQ(), StringTable.oq(),
                StringTable.oR(), StringTable.@or(),
                StringTable.oS(), StringTable.os(),
                StringTable.oT(), StringTable.ot(),
                StringTable.oU(), StringTable.ou(),
                StringTable.oV(), StringTable.ov(),
                StringTable.oW(), StringTable.ow(),
                StringTable.oX(), StringTable.ox(),
                StringTable.oY(), StringTable.oy(),
                StringTable.oZ(), StringTable.oz(),
                StringTable.PA(), StringTable.Pa(),
                StringTable.PB(), StringTable.Pb(),
                StringTable.PC(), StringTable.Pc(),
                StringTable.PD(), StringTable.Pd(),
                StringTable.PE(), StringTable.Pe(),
                StringTable.PF(), StringTable.Pf(),
                StringTable.PG(), StringTable.Pg(),
                StringTable.PH(), StringTable.Ph(),
                StringTable.PI(), StringTable.Pi(),
                StringTable.PJ(), StringTable.Pj(),
                StringTable.PK(), StringTable.Pk(),
                StringTable.PL(), StringTable.Pl(),
                StringTable.PM(), StringTable.Pm(),
                StringTable.PN(), StringTable.Pn(),
                StringTable.PO(), StringTable.Po(),
                StringTable.PP(), StringTable.Pp(),
                StringTable.PQ(), StringTable.Pq(),
                StringTable.PR(), StringTable.Pr(),
                StringTable.PS(), StringTable.Ps(),
                StringTable.PT(), StringTable.Pt(),
                StringTable.PU(), StringTable.Pu(),
                StringTable.PV(), StringTable.Pv(),
            };
        }
    }
}
