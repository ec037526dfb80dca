using App.Mathematics;
using App.Resources;
using Clipping;
using Krill.Commands;
using Krill.Conduits;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering;
using Krill.UI;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Krill
{
    /// <summary>
    /// The same GUID is read back through GetCustomAttribute in OnLoad when the plug-in Id is
    /// empty, so it also serves as the panel registration fallback id; the assembly-level
    /// GuidAttribute is tried only when this one is absent or fails to parse.
    /// </summary>
    [Guid("C59DDC0E-3A1E-49C2-8308-9E2E1861E548")]
    public class KrillPlugin : PlugIn
    {
        /// <summary>
        /// Set at the top of OnLoad, before anything that can fail, and not cleared in OnShutdown;
        /// the Instance setter is private, so only this class writes it.
        /// </summary>
        private static KrillPlugin _instance;
        public static KrillPlugin Instance
        {
            get => _instance;
            private set => _instance = value;
        }

        public static string UserFacingVersion => _userFacingVersion;

        /// <summary>
        /// Computed once by the static initializer when the type is first used; UserFacingVersion
        /// just returns this cached string.
        /// </summary>
        static readonly string _userFacingVersion = ComputeUserFacingVersion();

        static string ComputeUserFacingVersion()
        {
            var asm = typeof(KrillPlugin).Assembly;
            string infoVer = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(infoVer))
            {
                // plus > 0 rather than >= 0: a string starting with '+' has nothing before it, so
                // it is returned whole instead of as an empty string.
                int plus = infoVer.IndexOf('+');
                return plus > 0 ? infoVer.Substring(0, plus) : infoVer;
            }
            return asm.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>
        /// Rhino loads the plug-in at startup rather than on first command use, so the document,
        /// table and command hooks in OnLoad are usually in place before the first document opens;
        /// a document already active at that point is bound explicitly in OnLoad.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        /// <summary>
        /// Per-document subsystems keyed by RuntimeSerialNumber.
        /// Entries are removed on <see cref="RhinoDoc.CloseDocument"/> so we do not retain dead RhinoDoc references.
        /// </summary>
        static readonly Dictionary<uint, DocumentContext> _docBindings = new Dictionary<uint, DocumentContext>();
        /// <summary>
        /// Guards every read and write of _docBindings. Monitor locks are re-entrant, so
        /// EnsureBinding can call code that calls back into GetEditState on the same thread while
        /// holding it.
        /// </summary>
        static readonly object _docBindingsLock = new object();

        /// <summary>
        /// Set by OnProxyDocAddRhinoObject when a reference to a registered definition is added and
        /// consumed by OnRhinoIdle, which clears it and refreshes the conduit bounding box once per
        /// idle however many references were added.
        /// </summary>
        private static bool _objectTransformed;
        /// <summary>
        /// Non-null once the startup scan is subscribed to EulaGate.Accepted; RegisterStartupScan
        /// checks it so several deferred document opens add only one handler.
        /// </summary>
        private static EventHandler _startupScanHandler;
        /// <summary>
        /// Per-thread re-entrancy flag: true while this plug-in itself changes internal layer
        /// visibility, so OnLayerTableEvent does not queue another deferred pass for the layer
        /// events those changes raise.
        /// </summary>
        [ThreadStatic]
        private static bool _scopedLayerVisibilityActive;
        /// <summary>
        /// True while OnIdle_ApplyDeferredScopedLayerVisibility is subscribed to RhinoApp.Idle;
        /// read and written only under the _scopedLayerChanges lock, so a burst of layer events
        /// subscribes the idle handler once.
        /// </summary>
        private static bool _scopedLayerVisibilityIdleScheduled;
        /// <summary>
        /// Together with _lastCommitDefId, remembers the last commit handled for a definition
        /// Modified event; Environment.TickCount milliseconds are stored here in a long.
        /// </summary>
        private static long _lastCommitTick;
        private static Guid _lastCommitDefId;
        /// <summary>
        /// Window in milliseconds within which a second Modified event for the same definition is
        /// not handled as a new commit.
        /// </summary>
        private const int CommitDebounceMs = 100;
        /// <summary>
        /// Definition id latched when a block edit exit command ends a session in which an
        /// in-definition drag occurred; the next Modified table event for that definition syncs
        /// transform attributes and resets it to Guid.Empty. A cancel, or an exit without a drag,
        /// also resets it.
        /// </summary>
        private static Guid _inDefDragLatchedDefId;

        /// <summary>
        /// Scoped layer events waiting for the next idle, in arrival order; the list object doubles
        /// as the lock for itself and for _scopedLayerVisibilityIdleScheduled.
        /// </summary>
        static readonly List<(RhinoDoc doc, LayerTableEventType eventType, int layerIndex, string scopedPath)> _scopedLayerChanges =
            new List<(RhinoDoc doc, LayerTableEventType eventType, int layerIndex, string scopedPath)>();
        /// <summary>
        /// Maps each transformed instance reference id to the splat record id chosen for it in
        /// OnBeforeTransformObjects; OnAfterTransformObjects applies and then clears it, so it only
        /// holds entries between the two events.
        /// </summary>
        static readonly Dictionary<Guid, Guid> _pendingTransformSplats = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Instance references to registered definitions for which no splat record could be matched
        /// before a transform; after the transform they only cause a scene cache dirty bump and an
        /// info log.
        /// </summary>
        static readonly HashSet<Guid> _unmatchedTransformIrefs = new HashSet<Guid>();
        /// <summary>
        /// Command English names that end a block edit session, compared case-insensitively; the
        /// one from GetString211 is handled as a cancel in OnBeginCommand, the others as a commit.
        /// </summary>
        static readonly HashSet<string> _blockEditExitCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.GetString238(), StringTable.GetString239(), StringTable.GetString211()
        };
        /// <summary>
        /// Command English names that start a block edit session, compared case-insensitively
        /// against CommandEventArgs.CommandEnglishName.
        /// </summary>
        static readonly HashSet<string> _blockEditEnterCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.GetString240(), StringTable.GetString241(), StringTable.GetString242()
        };

        /// <summary>
        /// The public accessors go through EnsureBinding, so asking for any subsystem of a document
        /// with no binding creates the whole DocumentContext; a null document returns null instead.
        /// The event handlers below use TryGetBinding and ignore unbound documents.
        /// </summary>
        public static KrillDefRegistry GetDefRegistry(RhinoDoc doc)
        {
            if (doc == null) return null;
            return EnsureBinding(doc).Registry;
        }

        public static SceneGraphCache GetSceneCache(RhinoDoc doc)
        {
            if (doc == null) return null;
            return EnsureBinding(doc).SceneCache;
        }

        public static KrillBlockEditState GetEditState(RhinoDoc doc)
        {
            if (doc == null) return null;
            return EnsureBinding(doc).EditState;
        }

        /// <summary>
        /// Restores the captured mode snapshot of <paramref name="doc"/> on the next Rhino idle.
        /// </summary>
        internal static void ScheduleModeRestore(RhinoDoc doc, string reason)
        {
            if (doc == null) return;

            DocumentContext b = TryGetBinding(doc);
            // Nothing is scheduled for a document without a binding or without a mode snapshot
            // tracker.
            if (b?.Visibility == null) return;

            var visibility = b.Visibility;
            // The handler is declared before it is assigned so the lambda can refer to itself and
            // unsubscribe; it removes itself first, so it runs on one idle only, even if the
            // restore throws.
            EventHandler pendingHandler = null;
            pendingHandler = (s, e) =>
            {
                RhinoApp.Idle -= pendingHandler;
                try
                {
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug("[Plugin] Deferred scripting guest register: " + reason + StringTable.GetString2435());
                    // Restore comes before Clear, since clearing first would drop the snapshot the
                    // restore needs. The document and tracker are captured now, so the restore
                    // still targets them even if the binding is removed before the idle fires.
                    visibility.RestoreModes(doc);
                    visibility.Clear();
                }
                catch (Exception except)
                {
                    KrillLogger.Warn("[Plugin] Deferred scripting guest register failed (" + reason + "): " + except.Message);
                }
            };
            try
            {
                RhinoApp.Idle += pendingHandler;
            }
            catch (Exception except)
            {
                KrillLogger.Warn("[Plugin] Deferred scripting guest register failed (" + reason + StringTable.GetString3() + except.Message);
            }
        }

        /// <summary>
        /// Creates subsystems for <paramref name="doc"/> if needed.
        /// </summary>
        private static DocumentContext EnsureBinding(RhinoDoc doc)
        {
            // Keyed by the document's RuntimeSerialNumber, so lookups from different event args
            // that carry the same document all map to one context.
            uint id = doc.RuntimeSerialNumber;
            lock (_docBindingsLock)
            {
                // The whole get-or-create runs under the lock, so two threads asking for the same
                // document get one context, and a later call returns the existing one without
                // rebuilding.
                if (_docBindings.TryGetValue(id, out var existing))
                    return existing;

                // The scene cache is built on the registry, and the registry's Changed event is
                // wired to the cache before the registry is reachable from anywhere else.
                var reg = new KrillDefRegistry(doc);
                var cache = new SceneGraphCache(doc, reg);
                reg.Changed += (s, args) =>
                {
                    // Translates registry changes into targeted cache updates. Added and Undeleted
                    // both map to OnDefAdded; a change without a DefId falls back to BumpDirty,
                    // and an unknown scope invalidates the whole cache.
                    switch (args.ChangeScope)
                    {
                        case KrillDefRegistryChangedArgs.Scope.Added:
                        case KrillDefRegistryChangedArgs.Scope.Undeleted:
                            if (args.DefId.HasValue) cache.OnDefAdded(args.DefId.Value);
                            else cache.BumpDirty();
                            break;
                        case KrillDefRegistryChangedArgs.Scope.Modified:
                            if (args.DefId.HasValue) cache.OnDefModified(args.DefId.Value);
                            else cache.BumpDirty();
                            break;
                        case KrillDefRegistryChangedArgs.Scope.Deleted:
                            if (args.DefId.HasValue) cache.OnDefDeleted(args.DefId.Value);
                            else cache.BumpDirty();
                            break;
                        default:
                            cache.InvalidateAll();
                            break;
                    }
                };

                var editState = new KrillBlockEditState();
                // C# events call handlers in subscription order, so each StateChanged runs: dirty
                // bump, mode capture or restore, global volume lock gate, then scoped layer
                // visibility. The layer step reads InEdit through
                // ComputeDesiredInternalLayerVisibility, so it acts on the same new state as the
                // earlier handlers.
                editState.StateChanged += (s, args) => cache.BumpDirty();
                // Entering an edit captures the document's modes and leaving restores them; an
                // exception is caught and logged, so the later StateChanged handlers still run.
                ModeSnapshotTracker visibility = new ModeSnapshotTracker();
                editState.StateChanged += (s, args) =>
                {
                    try
                    {
                        if (editState.InEdit)
                            visibility.CaptureModes(doc);
                        else
                            visibility.RestoreModes(doc);
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn("[Plugin] StateChanged BoundingBoxHelper: " + ex.Message);
                    }
                };
                // Applies the global volume lock gate while InEdit is true and restores it on
                // exit, mirroring the mode snapshot handler above.
                editState.StateChanged += (s, args) =>
                {
                    try
                    {
                        if (editState.InEdit)
                            editState.ApplyGlobalVolumeLockGate(doc);
                        else
                            editState.RestoreGlobalVolumeLockGate(doc);
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn("[Plugin] StateChanged global *Krill* lock gate: " + ex.Message);
                    }
                };
                // Runs on both entry and exit because ComputeDesiredInternalLayerVisibility shows
                // the block-local volume layer only while the edit state is InEdit.
                editState.StateChanged += (s, args) =>
                {
                    try
                    {
                        ApplyScopedLayerVisibility(doc);
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn("[Plugin] StateChanged layer visibility: " + ex.Message);
                    }
                };

                // The tracker is fed by OnBeginCommand and OnEndCommand for names in
                // TrackedCommandNames and by TrackObject on deletes.
                var recorder = new SelectionTracker(doc, reg);
                var b = new DocumentContext
                {
                    Document = doc,
                    Registry = reg,
                    SceneCache = cache,
                    EditState = editState,
                    CommandRecorder = recorder,
                    Visibility = visibility
                };

                // The entry is stored before ApplyScopedLayerVisibility runs: that call reaches
                // GetEditState, which re-enters EnsureBinding on this thread; with the entry
                // present it returns this context instead of building a second one.
                _docBindings[id] = b;

                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"[Plugin] Binding registered for document {id}, registry has {reg.Count} def(s)");

                try
                {
                    // A failure here only logs; the binding is already registered and is returned
                    // either way.
                    ApplyScopedLayerVisibility(doc);
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString7() + ex.Message);
                }

                return b;
            }
        }

        /// <summary>
        /// Holds one document's subsystems. All properties are required and init-only, so a context
        /// can only be built fully populated and its parts are not replaced afterwards.
        /// </summary>
        sealed class DocumentContext : IDisposable
        {
            public required RhinoDoc Document { get; init; }
            public required KrillDefRegistry Registry { get; init; }
            public required SceneGraphCache SceneCache { get; init; }
            public required KrillBlockEditState EditState { get; init; }
            public required SelectionTracker CommandRecorder { get; init; }
            public required ModeSnapshotTracker Visibility { get; init; }

            /// <summary>
            /// Each step has its own empty catch, so a failure in one still lets the others run.
            /// </summary>
            public void Dispose()
            {
                try { CommandRecorder.Dispose(); } catch { }
                try { SceneCache.Dispose(); } catch { }
                try { Visibility.Clear(); } catch { }
            }
        }

        /// <summary>
        /// Remove the binding when a document closes so the dictionary does not hold dead <see cref="RhinoDoc"/> refs.
        /// </summary>
        static void RemoveDocBinding(RhinoDoc doc)
        {
            if (doc == null) return;
            uint id = doc.RuntimeSerialNumber;
            DocumentContext removedBinding;
            // Removal happens under the lock, but Dispose is called after the lock is released, so
            // other lookups are not blocked while the subsystems tear down.
            lock (_docBindingsLock)
            {
                if (!_docBindings.TryGetValue(id, out removedBinding))
                    return;
                _docBindings.Remove(id);
            }
            removedBinding?.Dispose();
            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug($"[Plugin] Binding unregistered for document {id}{StringTable.GetString9()}");
        }

        /// <summary>
        /// Copies and empties the dictionary under the lock, then disposes outside it; each dispose
        /// is wrapped so one failing context does not stop the rest.
        /// </summary>
        static void DisposeAllBindings()
        {
            List<DocumentContext> toDispose;
            lock (_docBindingsLock)
            {
                toDispose = _docBindings.Values.ToList();
                _docBindings.Clear();
            }
            foreach (var b in toDispose)
            {
                try { b.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Lookup only: unlike EnsureBinding it never creates a context, which lets the event
        /// handlers ignore documents that were never bound.
        /// </summary>
        static DocumentContext TryGetBinding(RhinoDoc doc)
        {
            if (doc == null) return null;
            uint id = doc.RuntimeSerialNumber;
            lock (_docBindingsLock)
            {
                return _docBindings.TryGetValue(id, out var existing) ? existing : null;
            }
        }

        static KrillDefRegistry TryGetDefRegistry(RhinoDoc doc)
        {
            return TryGetBinding(doc)?.Registry;
        }

        /// <summary>
        /// Returns an array copy taken under the lock, so OnRhinoIdle can iterate and call into
        /// subsystems without holding the lock, and a document closing meanwhile cannot break the
        /// enumeration.
        /// </summary>
        static IEnumerable<DocumentContext> SnapshotBindings()
        {
            lock (_docBindingsLock)
            {
                return _docBindings.Values.ToArray();
            }
        }

        /// <summary>
        /// Load order: logging, hardware gate (a failure aborts the load with a dialog), EULA
        /// expiry check, panel registration, then event subscriptions in separate try blocks so one
        /// failure is logged and the rest still attach. Only the hardware gate returns a failure
        /// code.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            Instance = this;
            RhinoHost.Install();
            KrillLogger.Initialize(LogLevel.Warn, LogLevel.Debug);
            KrillLogger.Info(".NET load | Krill " + UserFacingVersion + StringTable.GetString11());

            // First-run / install hardware gate (before panel registration and document hooks).
            if (!HardwareChecker.CheckHardwareRequirements(out string hardwareWarning))
            {
                HardwareChecker.ShowHardwareErrorDialog(hardwareWarning);
                errorMessage = hardwareWarning;
                return LoadReturnCode.ErrorShowDialog;
            }

            // Checked after the hardware gate and before any panel or document hook is registered.
            EulaGate.CheckExpiry();

            // Register the Krill panel so it appears in Rhino's panel browser
            try
            {
                // Panel registration needs a non-empty plug-in id. If Id is empty it falls back to
                // the class GuidAttribute, then to the assembly GuidAttribute; if neither parses,
                // registration is skipped with a warning.
                var panelId = Id;
                if (panelId == Guid.Empty)
                {
                    var guidAttr = typeof(KrillPlugin).GetCustomAttribute<GuidAttribute>();
                    if (guidAttr != null && Guid.TryParse(guidAttr.Value, out var g))
                        panelId = g;
                    else
                    {
                        var asmGuid = typeof(KrillPlugin).Assembly.GetCustomAttribute<GuidAttribute>();
                        if (asmGuid != null && Guid.TryParse(asmGuid.Value, out var g2))
                            panelId = g2;
                    }
                }
                if (panelId != Guid.Empty)
                {
                    Panels.RegisterPanel(this, typeof(KrillPanel), "Krill", KrillIcons.TabIcon,
                        PanelType.System);
                    KrillLogger.Info(".NET load phase 1/N | Panel registration OK");
                }
                else
                    KrillLogger.Warn(".NET load phase 1/N | Panel registration | Failed - plugin id empty.");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($".NET load phase 1/N | Panel registration | Warning: {ex.Message}");
            }

            // Initialize event handler to track transform operations
            try
            {
                TransformEventHandler.Initialize();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($".NET load phase 2/N | Transform handler | Warning: {ex.Message}");
            }

            try
            {
                // BeginOpenDocument and EndOpenDocument bracket a file open; they drive
                // IsDocumentLoading and, at the end, the proxy reload in OnEndOpenDocument.
                RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
                RhinoDoc.EndOpenDocument += OnEndOpenDocument;
                KrillLogger.Debug(".NET load phase 3/N | File/Doc(BeginOpen,EndOpen)+Panes(Layout,Page)+Geom(Replace attrs,TableLayers)+Commands(Transform,CmdGuardState)+UR+Idle OK");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] .NET load phase 8/N: Document open handlers (BeginOpen/EndOpen) failed to subscribe: {ex.Message}");
            }
            try
            {
                // NewDocument binds new documents; OnDocumentOpened is a second EndOpenDocument
                // subscriber besides OnEndOpenDocument and rebuilds the registry and scene cache
                // of the opened document.
                RhinoDoc.NewDocument += OnNewDocument;
                RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;
                // Register document event handlers
                RhinoDoc.EndOpenDocument += OnDocumentOpened;
                RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
                RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
                // Subscribe to layer table events to manage internal layer visibility
                RhinoDoc.LayerTableEvent += OnLayerTableEvent;
                // Subscribe to transform events to track transformed block instances
                RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
                RhinoDoc.AfterTransformObjects += OnAfterTransformObjects;
                // Subscribe to command events to track block edit sessions
                Command.BeginCommand += OnBeginCommand;
                Command.EndCommand += OnEndCommand;
                Command.UndoRedo += OnUndoRedo;
                // OnRhinoIdle stays subscribed until shutdown; it drains _objectTransformed and
                // watches open edit sessions.
                RhinoApp.Idle += OnRhinoIdle;
                // A document already open when these handlers are attached has missed its open
                // events, so it is bound here directly.
                RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
                if (activeDoc != null)
                    EnsureBinding(activeDoc);
                KrillLogger.Debug(".NET load phase 4/N | Doc(NewDoc,Layout,Panes,EndOpen)+Geom(Replace,ModAttrs)+Commands(+EndCommand+UR)+Idle OK");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] .NET load phase 9/N: Document event handlers failed to subscribe: {ex.Message}");
            }
            
            // Subscribe to document save event to keep proxy paths current
            try
            {
                RhinoDoc.BeginSaveDocument += OnDocumentSaved;
                KrillLogger.Debug(".NET load phase 5/N | BeginSaveDocument OK");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] .NET load phase 10/N: BeginSaveDocument failed to subscribe: {ex.Message}");
            }
            
            try
            {
                RhinoDoc.CloseDocument += OnDocumentClosed;
                KrillLogger.Debug(".NET load phase 6/N | CloseDocument OK");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] .NET load phase 11/N: CloseDocument failed to subscribe: {ex.Message}");
            }
            // Proxy object lifecycle sync (add/delete/undelete)
            try
            {
                // Add, delete and undelete keep the scene cache and splat records in step with
                // block instances; they do nothing for documents without a binding.
                RhinoDoc.AddRhinoObject += OnProxyDocAddRhinoObject;
                RhinoDoc.DeleteRhinoObject += OnProxyDocDeleteRhinoObject;
                RhinoDoc.UndeleteRhinoObject += OnProxyDocUndeleteRhinoObject;
                KrillLogger.Debug(".NET load phase 7/N | Lifecycle(Add+Delete+Undelete) OK");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] .NET load phase 12/N: Proxy lifecycle handlers failed to subscribe: {ex.Message}");
            }

            // Culling profile config service is initialized on the first Rhino idle
            try
            {
                // One-shot: the handler unsubscribes itself on the first idle, so the culling
                // profile service is set up once after load.
                RhinoApp.Idle += OnInitializeCullingProfileConfigServiceOnRhinoIdle;
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] .NET load phase 13/N: CullingProfileConfigService init failed to schedule: {ex.Message}");
            }

            // Each service starts in its own try, so a failure is logged and loading still returns
            // Success.
            try { ClickSelectCallback.Enable(); } catch (Exception ex) { KrillLogger.Warn($"[Plugin] .NET load phase 14/N: StartupProbe init failed: {ex.Message}"); }

            try { SnapPointManager.Start(); } catch (Exception ex) { KrillLogger.Warn($"[Plugin] .NET load phase 15/N: BrowserHostCoordinator ensure failed: {ex.Message}"); }

            try { BlockDoubleClickHandler.Enable(); } catch (Exception ex) { KrillLogger.Warn($"[Plugin] .NET load phase 16/N: KrillViewportDevAutoTestService tick failed: {ex.Message}"); }

            KrillLogger.Info(".NET load Krill.Plugin | LoadReturnCode.Success...");
            KrillLogger.Info(".NET load | Krill Plugin loaded successfully");
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Detaches what OnLoad attached, in separate try blocks, then stops services, clears idle
        /// work and the debug conduit, and shuts the logger down; base.OnShutdown runs last.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                TransformEventHandler.Cleanup();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] TransformEventHandler.Cleanup failed: {ex.Message}");
            }

            // Unwire all event handlers (all paired with subscribe in OnLoad)
            try
            {
                RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
                RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] RhinoDoc document-open/save handler detach (group A) failed: {ex.Message}");
            }
            try { RhinoDoc.BeginSaveDocument -= OnDocumentSaved; } catch (Exception ex) { KrillLogger.Warn($"[Plugin] BeginSaveDocument (-=) failed: {ex.Message}"); }
            try { RhinoDoc.CloseDocument -= OnDocumentClosed; } catch (Exception ex) { KrillLogger.Warn($"[Plugin] CloseDocument detach failed: {ex.Message}"); }
            try
            {
                RhinoDoc.AddRhinoObject -= OnProxyDocAddRhinoObject;
                RhinoDoc.DeleteRhinoObject -= OnProxyDocDeleteRhinoObject;
                RhinoDoc.UndeleteRhinoObject -= OnProxyDocUndeleteRhinoObject;
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] proxy lifecycle handler detach failed: {ex.Message}");
            }
            try
            {
                RhinoDoc.NewDocument -= OnNewDocument;
                RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
                RhinoDoc.EndOpenDocument -= OnDocumentOpened;
                RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
                RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
                RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
                RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
                RhinoDoc.AfterTransformObjects -= OnAfterTransformObjects;
                Command.BeginCommand -= OnBeginCommand;
                Command.EndCommand -= OnEndCommand;
                Command.UndoRedo -= OnUndoRedo;
                RhinoApp.Idle -= OnRhinoIdle;
                // Bindings are disposed after the document and command handlers are detached, so
                // no handler can create or use a context while they are torn down.
                DisposeAllBindings();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] NewDocument/Layout/Replace/ModifyObjectAttributes/LayerTableEvent detach failed: {ex.Message}");
            }
            try { RhinoApp.Idle -= OnInitializeCullingProfileConfigServiceOnRhinoIdle; } catch (Exception ex) { KrillLogger.Warn($"[Plugin] Culling profile config Idle (-=) failed: {ex.Message}"); }

            try { SnapPointManager.Stop(); } catch (Exception ex) { KrillLogger.Warn(StringTable.GetString40() + ex.Message); }
            try { ClickSelectCallback.Disable(); } catch (Exception ex) { KrillLogger.Warn(StringTable.GetString41() + ex.Message); }
            try { BlockDoubleClickHandler.Disable(); } catch (Exception ex) { KrillLogger.Warn(StringTable.GetString42() + ex.Message); }

            try { CullingProfileConfigService.Shutdown(); } catch (Exception ex) { KrillLogger.Warn($"[Plugin] ConfigFileWatcherService shutdown failed: {ex.Message}"); }

            try { IdleDispatcher.Clear(); } catch (Exception ex) { KrillLogger.Warn($"[Plugin] GlobalSplatMemoryManager.Clear failed: {ex.Message}"); }
            try { Phase3PipelineDebugConduit.Instance.Dispose(); } catch (Exception ex) { KrillLogger.Warn($"[Plugin] Phase3PipelineDebugConduit.Dispose failed: {ex.Message}"); }

            KrillLogger.Info("[Plugin] OnShutdown complete");
            KrillLogger.Shutdown();
            KrillLogger.Info(StringTable.GetString47());
            base.OnShutdown();
        }

        /// <summary>True while a document is being opened (BeginOpenDocument .. EndOpenDocument).</summary>
        public static bool IsDocumentLoading => _isLoadingDocument;
        /// <summary>
        /// Set by OnBeginOpenDocument and cleared at the start of OnEndOpenDocument, before any of
        /// its early returns.
        /// </summary>
        private static bool _isLoadingDocument = false;

        private static void OnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            _isLoadingDocument = true;
        }

        /// <summary>
        /// Quick check for any sign of plug-in data, tried in order: the document string, then user
        /// strings on live instance definitions, then the proxy-type user string on at most the
        /// first 1000 objects. Each probe has its own catch, so an error moves on to the next;
        /// false means none matched.
        /// </summary>
        private static bool DocHasAnyPluginState(RhinoDoc d)
        {
            if (d == null) return false;
            try
            {
                string defSid = d.Strings.GetValue(StringTable.GetString48());
                if (!string.IsNullOrEmpty(defSid)) return true;
            }
            catch { }
            try
            {
                foreach (InstanceDefinition defn in d.InstanceDefinitions)
                {
                    if (defn == null || defn.IsDeleted) continue;
                    string block = defn.GetUserString(StringTable.GetString49());
                    if (!string.IsNullOrEmpty(block)) return true;
                }
            }
            catch { }
            try
            {
                int scanned = 0;
                foreach (RhinoObject ro in d.Objects)
                {
                    // scanned is incremented before the test: objects 1 to 1000 are inspected and
                    // the loop breaks on the 1001st, bounding the cost in very large documents.
                    if (++scanned > 1000) break;
                    if (ro?.Attributes != null && string.Equals(ro.Attributes.GetUserString(StringTable.GetString50()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Defers the open-document scan until the acceptance gate fires.</summary>
        private static void RegisterStartupScan()
        {
            // Subscribes at most once; when EulaGate.Accepted fires, ScanOpenDocuments goes over
            // all open documents, which covers every open that was deferred before acceptance.
            if (_startupScanHandler != null) return;
            _startupScanHandler = ScanOpenDocuments;
            EulaGate.Accepted += _startupScanHandler;
        }

        /// <summary>
        /// Runs after acceptance for documents whose open-time reload was deferred. Documents
        /// without plug-in state are skipped, as are those whose manager already holds a
        /// non-deleted record; the rest get ReloadDocumentProxies with their own path.
        /// </summary>
        private static void ScanOpenDocuments(object sender, EventArgs e)
        {
            try
            {
                var initialized = new List<RhinoDoc>();
                foreach (RhinoDoc doc in RhinoDoc.OpenDocuments())
                {
                    if (doc == null || !DocHasAnyPluginState(doc)) continue;
                    try
                    {
                        SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
                        // A document with at least one non-deleted splat record is left alone, so
                        // its proxies are not imported again; an exception in this check falls
                        // through to the reload.
                        if (manager != null && manager.GetAllObjects().Any(o => o != null && !o.IsDeleted))
                            continue;
                    }
                    catch { }
                    try
                    {
                        ReloadDocumentProxies(doc, doc.Path);
                        initialized.Add(doc);
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn(StringTable.GetString2428() + StringTable.GetString111() + GetDocumentLabel(doc) + StringTable.GetString89() + ex.Message);
                    }
                }
                // Console report, redraw and the panel refresh happen only if at least one
                // document was reloaded; failures in redraw or refresh are ignored.
                if (initialized.Count > 0)
                {
                    string names = string.Join(StringTable.GetString142(), initialized.Select(GetDocumentLabel));
                    RhinoApp.WriteLine(StringTable.GetString2430() + names + StringTable.GetString9());
                    KrillLogger.Info(StringTable.GetString2431() + initialized.Count + StringTable.GetString2432() + names + StringTable.GetString9());
                    foreach (RhinoDoc doc in initialized)
                    {
                        try { doc.Views?.Redraw(); } catch { }
                    }
                    try { KrillPanel.RequestRefresh(); } catch { }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString2433() + ex.Message);
            }
        }

        /// <summary>
        /// Unnamed documents get a fixed label from the string table instead of an empty name.
        /// </summary>
        private static string GetDocumentLabel(RhinoDoc doc)
        {
            if (!string.IsNullOrEmpty(doc.Name)) return doc.Name;
            return StringTable.GetString2429();
        }

        private static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Cleared first so IsDocumentLoading is false even on the early returns below.
            _isLoadingDocument = false;

            if (e?.Document == null) return;

            // A document with plug-in data opened before a stored EULA acceptance exists is not
            // reloaded now; the scan is deferred to EulaGate.Accepted and ScanOpenDocuments picks
            // it up.
            if (DocHasAnyPluginState(e.Document) && !EulaGate.HasStoredAcceptance())
            {
                KrillLogger.Warn(StringTable.GetString52());
                RegisterStartupScan();
                return;
            }

            // The path carried by the event args is preferred; the document's own Path is used
            // only when the args yield no path string.
            string ourFilePath = ExtractPathFromDocumentOpenArgs(e) ?? e.Document.Path;
            ReloadDocumentProxies(e.Document, ourFilePath);
        }

        /// <summary>
        /// Reloads every splat proxy of the document from its source file, resyncs the splat records with their
        /// block definitions and offers to relink proxies whose files are missing.
        /// </summary>
        static void ReloadDocumentProxies(RhinoDoc doc, string openFilePath)
        {
            // Works in phases: collect proxy ids from registered definitions, the document string
            // and top-level point clouds; reload each from its resolved file; reattach splat
            // records to definitions and their first reference; count definition transforms;
            // redraw and index if anything loaded; prune the id string; then ask the user to
            // relink missing files. Most phases catch their own errors so the later ones still
            // run.
            try
            {
                KrillLogger.Info("[OpenLinkChain] PostOpen scan begin");

                if (KrillLogger.IsDebugEnabled)
                {
                    KrillLogger.Debug($"[Commands] Document path: {(!string.IsNullOrEmpty(openFilePath) ? openFilePath : "NULL")}");
                    KrillLogger.Debug($"[Commands] Total objects in document: {doc.Objects.Count}");
                }

                int reloadedCount = 0;
                int missingCount = 0;
                int failedCount = 0;
                int proxyCount = 0;
                var proxyIds = new List<Guid>();
                var missingProxyIds = new List<Guid>();
                int defProxyCount = 0;

                // Proxies held inside registered block definitions
                try
                {
                    // GetDefRegistry creates the binding if needed. A definition member counts
                    // only if it has the proxy type user string and a non-empty file path, and an
                    // id already collected is not added twice.
                    var registry = GetDefRegistry(doc);
                    if (registry != null)
                    {
                        foreach (KrillDefIdentity identity in registry.EnumerateAll())
                        {
                            InstanceDefinition def = doc.InstanceDefinitions.FindId(identity.DefId);
                            if (def == null || def.IsDeleted) continue;
                            RhinoObject[] members = def.GetObjects();
                            if (members == null) continue;
                            foreach (RhinoObject member in members)
                            {
                                if (member?.Attributes != null
                                    && string.Equals(member.Attributes.GetUserString(StringTable.GetString50()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)
                                    && !string.IsNullOrEmpty(member.Attributes.GetUserString(StringTable.GetString57()))
                                    && !proxyIds.Contains(member.Id))
                                {
                                    proxyIds.Add(member.Id);
                                    defProxyCount++;
                                }
                            }
                        }
                    }
                    if (defProxyCount > 0 && KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.GetString58() + defProxyCount + StringTable.GetString59());
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString60() + ex.Message);
                }

                // Proxies listed in the document string
                string registryValue = doc.Strings.GetValue(StringTable.GetString48());
                if (!string.IsNullOrEmpty(registryValue))
                {
                    // The document string is a comma-separated id list; entries that do not parse
                    // as GUIDs are skipped and ids already collected are not added again. Example:
                    // "a, junk, a" contributes a once.
                    foreach (string part in registryValue.Split(',', StringSplitOptions.None))
                    {
                        if (Guid.TryParse(part.Trim(), out Guid listedId) && !proxyIds.Contains(listedId))
                            proxyIds.Add(listedId);
                    }
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.GetString61() + proxyIds.Count + StringTable.GetString62());
                }

                // Top-level point cloud proxies
                int looseProxyCount = 0;
                // Top-level objects need only point cloud geometry and the proxy type user string;
                // unlike definition members, a file path is not required at this stage.
                foreach (RhinoObject ro in doc.Objects)
                {
                    if (ro == null || !(ro.Geometry is PointCloud)) continue;
                    string objectType = ro.Attributes.GetUserString(StringTable.GetString50());
                    if (!string.IsNullOrEmpty(objectType) && objectType == StringTable.GetString51() && !proxyIds.Contains(ro.Id))
                    {
                        proxyIds.Add(ro.Id);
                        looseProxyCount++;
                    }
                }
                if (looseProxyCount > 0 && KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.GetString61() + looseProxyCount + StringTable.GetString63());

                foreach (Guid proxyId in proxyIds)
                {
                    // Ids from the document string may point at objects no longer present, and any
                    // id may lack the proxy type, so each is re-checked here before it counts
                    // towards proxyCount.
                    RhinoObject proxy = doc.Objects.FindId(proxyId);
                    if (proxy == null)
                    {
                        KrillLogger.Debug(StringTable.GetString64() + proxyId + StringTable.GetString65());
                        continue;
                    }
                    string objectType = proxy.Attributes.GetUserString(StringTable.GetString50());
                    if (string.IsNullOrEmpty(objectType) || objectType != StringTable.GetString51())
                    {
                        KrillLogger.Warn(StringTable.GetString66() + proxyId + StringTable.GetString67());
                        continue;
                    }

                    proxyCount++;
                    if (KrillLogger.IsDebugEnabled)
                    {
                        KrillLogger.Debug(StringTable.GetString68() + (proxy.Attributes.Name ?? StringTable.GetString69())
                            + StringTable.GetString70() + proxy.Id
                            + StringTable.GetString71() + proxy.Attributes.Visible
                            + StringTable.GetString72() + proxy.Attributes.LayerIndex
                            + StringTable.GetString73());
                    }

                    // Three user strings drive the reload: the stored file path, a path relative
                    // to the document and an option flag; sourceUnits is read from the proxy
                    // through ImportPlyCommand.
                    string filePath = proxy.Attributes.GetUserString(StringTable.GetString57());
                    string relativePath = proxy.Attributes.GetUserString(StringTable.GetString74());
                    string displayName = proxy.Attributes.GetUserString(StringTable.GetString75());
                    string optionText = proxy.Attributes.GetUserString(StringTable.GetString76());
                    UnitSystem? sourceUnits = ImportPlyCommand.GetSourceUnitsFromProxy(proxy);
                    if (string.IsNullOrEmpty(displayName))
                        displayName = StringTable.GetString77();
                    // The option stays true only when the user string is absent or empty.
                    // bool.TryParse writes false on failure, so "True" gives true but an
                    // unparsable value such as "yes" gives false.
                    bool optionEnabled = true;
                    if (!string.IsNullOrEmpty(optionText))
                        bool.TryParse(optionText, out optionEnabled);

                    // Returns the stored path if that file exists, else the relative path resolved
                    // against the document folder, else null; null marks the proxy missing and
                    // queues it for the relink prompt.
                    string resolvedPath = ResolveProxyPathOnOpen(filePath, relativePath, doc, openFilePath);
                    if (string.IsNullOrEmpty(resolvedPath))
                    {
                        KrillLogger.Warn(StringTable.GetString78() + displayName
                            + StringTable.GetString79() + (filePath ?? StringTable.GetString80())
                            + StringTable.GetString81() + (relativePath ?? StringTable.GetString80())
                            + StringTable.GetString82());
                        // The missing flag is set here and cleared below for resolvable files, so
                        // a proxy that was missing before is unflagged once its file is found.
                        try { ProxyFileStatusHelper.SetMissingState(proxy, true); } catch { }
                        missingProxyIds.Add(proxy.Id);
                        missingCount++;
                        continue;
                    }

                    try { ProxyFileStatusHelper.SetMissingState(proxy, false); } catch { }
                    try
                    {
                        // The proxy's id is passed so the import is tied to that object. A false
                        // return and an exception both count as failed, and neither stops the
                        // loop.
                        if (ImportPlyCommand.ImportPlyFile(resolvedPath, doc, proxy.Id, optionEnabled, sourceUnits, false, false))
                        {
                            reloadedCount++;
                            string mode = optionEnabled ? StringTable.GetString84() : StringTable.GetString83();
                            KrillLogger.Info(StringTable.GetString85() + displayName + StringTable.GetString86() + resolvedPath + StringTable.GetString5() + mode + StringTable.GetString73());
                        }
                        else
                        {
                            failedCount++;
                            KrillLogger.Error(StringTable.GetString87() + displayName + StringTable.GetString86() + resolvedPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        KrillLogger.Error(StringTable.GetString88() + displayName + StringTable.GetString89() + ex.Message);
                    }
                }

                // Re-attach splat records to their definitions and first block instance
                try
                {
                    // Second pass over registered definitions: each proxy member's splat record
                    // gets the definition id, and when the definition has references, the first
                    // one from GetReferences(0) supplies the instance id and model transform
                    // before UpdateObject.
                    var registry = GetDefRegistry(doc);
                    if (registry != null)
                    {
                        SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
                        foreach (KrillDefIdentity identity in registry.EnumerateAll())
                        {
                            InstanceDefinition def = doc.InstanceDefinitions.FindId(identity.DefId);
                            if (def == null || def.IsDeleted) continue;
                            RhinoObject[] members = def.GetObjects();
                            if (members == null) continue;
                            foreach (RhinoObject member in members)
                            {
                                if (member?.Attributes == null || !string.Equals(member.Attributes.GetUserString(StringTable.GetString50()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase))
                                    continue;
                                SplatObject splat = manager.GetObjectByProxyId(member.Id);
                                if (splat == null) continue;
                                splat.DefId = def.Id;
                                InstanceObject[] refs = def.GetReferences(0);
                                if (refs != null && refs.Length != 0)
                                {
                                    splat.IRefObjectId = refs[0].Id;
                                    splat.ModelTransform = refs[0].InstanceXform;
                                    manager.UpdateObject(splat);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString90() + ex.Message);
                }

                try
                {
                    // Counts the splat records whose resolved definition transform is not identity
                    // and logs the count; the resolved transform is not stored here.
                    SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
                    int transformedCount = 0;
                    foreach (SplatObject splat in manager.GetAllObjects())
                    {
                        if (splat == null || splat.IsDeleted || splat.DefId == Guid.Empty) continue;
                        InstanceDefinition def = doc.InstanceDefinitions.FindId(splat.DefId);
                        if (def == null || def.IsDeleted) continue;
                        Transform defTransform = TransformEventHandler.ResolveDefinitionTransform(doc, splat, def);
                        if (!defTransform.IsIdentity)
                            transformedCount++;
                    }
                    if (transformedCount > 0 && KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.GetString91() + transformedCount + StringTable.GetString92());
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString93() + ex.Message);
                }

                KrillLogger.Info(StringTable.GetString94() + proxyCount + StringTable.GetString95() + reloadedCount
                    + StringTable.GetString96() + missingCount + StringTable.GetString97() + failedCount);
                // Redraw and the world index build run only when at least one proxy reloaded; an
                // index failure only logs.
                if (reloadedCount > 0)
                {
                    doc.Views.Redraw();
                    try
                    {
                        KrillSplatIndexService.EnsureWorldIndexBuild(doc);
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn(StringTable.GetString98() + ex.Message);
                    }
                }
                // Runs after the reload so ids that no longer resolve to an object are dropped
                // from the document string.
                PruneProxyListString(doc);

                // One prompt for all missing proxies: Yes asks for a folder and relinks each from
                // it, No asks for a file per proxy, and Cancel only logs.
                if (missingProxyIds.Count > 0)
                {
                    Eto.Forms.DialogResult choice = Eto.Forms.MessageBox.Show(
                        StringTable.GetString99() + missingProxyIds.Count + StringTable.GetString100() + StringTable.GetString101(),
                        StringTable.GetString102(),
                        Eto.Forms.MessageBoxButtons.YesNoCancel,
                        Eto.Forms.MessageBoxType.Warning,
                        Eto.Forms.MessageBoxDefaultButton.Default);
                    if (choice == Eto.Forms.DialogResult.Yes)
                    {
                        var folderDialog = new Eto.Forms.SelectFolderDialog { Title = StringTable.GetString103() };
                        if (folderDialog.ShowDialog(RhinoEtoApp.MainWindow) != Eto.Forms.DialogResult.Ok || string.IsNullOrEmpty(folderDialog.Directory))
                        {
                            KrillLogger.Info(StringTable.GetString104());
                            return;
                        }
                        string folder = folderDialog.Directory;
                        int relinked = 0;
                        int notRelinked = 0;
                        foreach (Guid id in missingProxyIds)
                        {
                            try
                            {
                                // A proxy deleted meanwhile is skipped; RelinkFromFolder's result
                                // splits the rest into relinked and not relinked, and an exception
                                // counts as neither.
                                if (doc.Objects.FindId(id) == null) continue;
                                if (ProxyFileStatusHelper.RelinkFromFolder(doc, id, folder, true))
                                    relinked++;
                                else
                                    notRelinked++;
                            }
                            catch (Exception ex)
                            {
                                KrillLogger.Error(StringTable.GetString105() + ex.Message);
                            }
                        }
                        doc.Views.Redraw();
                        KrillLogger.Info(StringTable.GetString106() + relinked + StringTable.GetString107() + notRelinked);
                    }
                    else if (choice == Eto.Forms.DialogResult.No)
                    {
                        foreach (Guid id in missingProxyIds)
                        {
                            try
                            {
                                RhinoObject proxy = doc.Objects.FindId(id);
                                if (proxy == null) continue;
                                string name = proxy.Attributes.GetUserString(StringTable.GetString75()) ?? proxy.Attributes.Name ?? StringTable.GetString108();
                                var fileDialog = new Rhino.UI.OpenFileDialog
                                {
                                    Filter = StringTable.GetString109(),
                                    Title = StringTable.GetString110() + name + StringTable.GetString111()
                                };
                                // Per-proxy file dialog: cancelling, or choosing a path that does
                                // not exist, skips that proxy and moves on to the next.
                                if (!fileDialog.ShowOpenDialog()) continue;
                                string selectedFile = fileDialog.FileName;
                                if (string.IsNullOrEmpty(selectedFile) || !File.Exists(selectedFile)) continue;
                                if (ProxyFileStatusHelper.RelinkAndReload(doc, id, selectedFile))
                                    KrillLogger.Info(StringTable.GetString112() + name + StringTable.GetString113() + selectedFile);
                                else
                                    KrillLogger.Warn(StringTable.GetString114() + name + StringTable.GetString111());
                            }
                            catch (Exception ex)
                            {
                                KrillLogger.Error(StringTable.GetString105() + ex.Message);
                            }
                        }
                        doc.Views.Redraw();
                    }
                    else
                    {
                        KrillLogger.Info(StringTable.GetString115());
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Error($"Error repairing proxy objects: {ex.Message}");
            }

            // In its own try after the proxy repair, so volume colors and scoped layer visibility
            // are refreshed even if the repair above threw.
            try
            {
                CutterVisibilityHelper.RefreshKrillVolumeColors(doc);
                ApplyScopedLayerVisibility(doc);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString117() + ex.Message);
            }
        }

        /// <summary>Drops ids of objects no longer in the document from the proxy list document string.</summary>
        static void PruneProxyListString(RhinoDoc doc)
        {
            // Keeps only ids that parse and still resolve to an object. Example: "a,b,x" with b
            // gone and x not a GUID keeps a and removes 2. The string is rewritten only when
            // something was removed, and set to null when nothing is left.
            if (doc == null) return;
            try
            {
                string value = doc.Strings.GetValue(StringTable.GetString48());
                if (string.IsNullOrEmpty(value)) return;
                var kept = new List<string>();
                int removed = 0;
                foreach (string part in value.Split(',', StringSplitOptions.None))
                {
                    if (Guid.TryParse(part.Trim(), out Guid id) && doc.Objects.FindId(id) != null)
                        kept.Add(id.ToString());
                    else
                        removed++;
                }
                if (removed == 0) return;
                string joined = string.Join(StringTable.GetString118(), kept);
                doc.Strings.SetString(StringTable.GetString48(), string.IsNullOrEmpty(joined) ? null : joined);
                KrillLogger.Info(StringTable.GetString119() + removed + StringTable.GetString120() + kept.Count + StringTable.GetString121());
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString122() + ex.Message);
            }
        }

        private static void OnInitializeCullingProfileConfigServiceOnRhinoIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnInitializeCullingProfileConfigServiceOnRhinoIdle;
            try
            {
                CullingProfileConfigService.EnsureInitialized();
                // The reload hook is set after initialization, so config reloads from then on are
                // passed to CullingPolicyProfiles.ApplyToRenderer.
                CullingProfileConfigService.ConfigReloadedHook = CullingPolicyProfiles.ApplyToRenderer;
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.GetString123() + CullingPolicyProfiles.ConfigFilePath + StringTable.GetString124());
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString125() + ex.Message);
            }
        }

        /// <summary>Active <see cref="RhinoDoc.Path"/> is often empty inside OpenDocument; resolve by absolute path or path relative to the document.</summary>
        private static string ResolveProxyPathOnOpen(string filePath, string manifestAbsolutePath, RhinoDoc doc, string openFilePath)
        {
            // The stored path wins whenever that file still exists, even if the relative path
            // would resolve elsewhere.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                return filePath;

            if (!string.IsNullOrEmpty(manifestAbsolutePath))
            {
                try
                {
                    // The document's Path is preferred, with the open path as fallback; with
                    // neither, or with no directory in it, only the stored path could match.
                    var current = !string.IsNullOrEmpty(doc.Path) ? doc.Path : openFilePath;
                    if (!string.IsNullOrEmpty(current))
                    {
                        string dir = Path.GetDirectoryName(current) ?? "";
                        if (!string.IsNullOrEmpty(dir))
                        {
                            // Path.Combine returns the second argument unchanged when it is
                            // rooted, so an absolute value is tested as is; otherwise "ply/a.ply"
                            // next to a document in /proj gives /proj/ply/a.ply, normalized by
                            // GetFullPath.
                            string inDir = Path.Combine(dir, manifestAbsolutePath);
                            if (File.Exists(inDir))
                                return Path.GetFullPath(inDir);
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Clears and releases the document's splat manager, removes and disposes its binding, then
        /// drops GPU data held for it and resets the debug conduit; an exception aborts the
        /// remaining steps and is logged as an error.
        /// </summary>
        private static void OnDocumentClosed(object sender, DocumentEventArgs e)
        {
            if (e?.Document == null) return;
            try
            {
                KrillLogger.Debug("[Plugin] OnDocumentClosed: clearing scripting document state");
                SplatObjectManager.ForDoc(e.Document).Clear();
                SplatObjectManager.ReleaseForDoc(e.Document);
                RemoveDocBinding(e.Document);
                SplatConduit.Instance?.ClearCachedDataAndUpdateGpu(e.Document);
                IdleDispatcher.ClearGpuResources();
                Phase3PipelineDebugConduit.Instance.Reset();
                KrillLogger.Debug("[Plugin] OnDocumentClosed: cleanup complete");
            }
            catch (Exception ex)
            {
                KrillLogger.Error($"Error in OnDocumentClosed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle document save: write masks, relative file paths and splat state onto the proxy objects.
        /// </summary>
        private static void OnDocumentSaved(object sender, DocumentSaveEventArgs e)
        {
            // Runs on BeginSaveDocument, before the file is written: masks are synced first, then
            // relative paths and splat state are written onto the proxies.
            if (e?.Document == null) return;
            
            try
            {
                KrillLogger.Debug("[Plugin] OnBeginSaveDocument: updating file paths in all objects");
                SplatMaskCodec.SyncMasksToDocument(e.Document);

                // Get the new save path
                string newSavePath = ExtractPathFromDocumentOpenArgs(e);
                // The save target from the event args is preferred over Document.Path, so paths
                // are made relative to where the file is being saved; with no path at all the
                // relative-path step is skipped but splat state is still synced.
                string basePath = !string.IsNullOrEmpty(newSavePath) ? newSavePath : e.Document.Path;
                if (!string.IsNullOrEmpty(basePath))
                {
                    int updatedPaths = 0;
                    // Visits every document object plus each splat record's proxy looked up by id,
                    // de-duplicated; ids that no longer resolve yield null and are skipped. Only
                    // proxy-type point clouds with a stored file path are updated.
                    foreach (RhinoObject ro in e.Document.Objects.Concat(SplatObjectManager.ForDoc(e.Document).GetAllObjects().Select(s => e.Document.Objects.FindId(s.ProxyObjectId))).Distinct())
                    {
                        if (ro == null || !(ro.Geometry is PointCloud)) continue;
                        if (!string.Equals(ro.Attributes.GetUserString(StringTable.GetString50()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)) continue;
                        string filePath = ro.Attributes.GetUserString(StringTable.GetString57());
                        if (string.IsNullOrEmpty(filePath)) continue;
                        try
                        {
                            // The stored path is made absolute first, then expressed relative to
                            // the save path; a failure for one proxy is ignored and the loop
                            // continues.
                            string relative = ImportPlyCommand.CalculateRelativePathFromDocumentPath(Path.GetFullPath(filePath), basePath);
                            ro.Attributes.SetUserString(StringTable.GetString74(), relative);
                            ro.CommitChanges();
                            updatedPaths++;
                        }
                        catch { }
                    }
                    if (updatedPaths > 0 && KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.GetString131() + updatedPaths + StringTable.GetString132());
                }

                // Each non-deleted record with a proxy id writes its model transform and its
                // cutter and crop volume id lists as user strings on that proxy, then commits it.
                List<SplatObject> splats = SplatObjectManager.ForDoc(e.Document).GetAllObjects().ToList();
                int syncedCount = 0;
                foreach (SplatObject splat in splats)
                {
                    if (splat.IsDeleted || splat.ProxyObjectId == Guid.Empty) continue;
                    RhinoObject proxy = e.Document.Objects.FindId(splat.ProxyObjectId);
                    if (proxy == null) continue;
                    string transformText = ImportPlyCommand.SerializeTransformForUserString(splat.ModelTransform);
                    proxy.Attributes.SetUserString(StringTable.GetString133(), transformText);
                    proxy.Attributes.SetUserString(StringTable.GetString134(), CutterAssignmentHelper.SerializeCutterIds(splat.Cutters));
                    proxy.Attributes.SetUserString(StringTable.GetString135(), CropVolumeAssignmentHelper.SerializeIds(splat.CropVolumes));
                    proxy.CommitChanges();
                    syncedCount++;
                }
                if (syncedCount > 0 && KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.GetString136() + syncedCount + StringTable.GetString137());
            }
            catch (Exception ex)
            {
                KrillLogger.Error($"Error in OnBeginSaveDocument: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle object addition to keep the scene cache and splat records in sync with block instances.
        /// </summary>
        private static void OnProxyDocAddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (e?.TheObject == null) return;
            // The document comes from the sender, then the object, then the active document; the
            // other object handlers use the same fallback chain.
            RhinoDoc doc = (sender as RhinoDoc) ?? e.TheObject.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;

            try
            {
                var binding = TryGetBinding(doc);
                if (binding != null)
                {
                    // Every added object is reported to the scene cache; only references to
                    // registered definitions also reach the splat manager and request the idle
                    // bounding box refresh.
                    binding.SceneCache.OnAddRhinoObject(e.TheObject.Id);
                    var iref = e.TheObject as InstanceObject;
                    if (iref != null && IsReferenceToRegisteredDefinition(iref, binding.Registry))
                    {
                        SplatObjectManager.ForDoc(doc).OnIRefAdded(iref);
                        _objectTransformed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] SceneGraphCache.OnAddRhinoObject failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle object deletion to prune the scene cache and the splat records of removed block instances.
        /// </summary>
        private static void OnProxyDocDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (e?.TheObject == null) return;
            RhinoDoc doc = (sender as RhinoDoc) ?? e.TheObject.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;

            try
            {
                var binding = TryGetBinding(doc);
                if (binding != null)
                {
                    binding.SceneCache.OnDeleteRhinoObject(e.TheObject.Id);
                    // Deleted objects are handed to the selection tracker as well, whether or not
                    // they are block references.
                    binding.CommandRecorder.TrackObject(e.TheObject);
                    var iref = e.TheObject as InstanceObject;
                    if (iref != null && IsReferenceToRegisteredDefinition(iref, binding.Registry))
                    {
                        // -1 marks an unknown count: it stays -1 when the definition is null or
                        // GetReferences throws, and is only used in the log line.
                        int remainingReferenceCount = -1;
                        try { remainingReferenceCount = iref.InstanceDefinition?.GetReferences(0)?.Length ?? -1; } catch { }
                        KrillLogger.Info(StringTable.GetString140() + iref.InstanceDefinition?.Name
                            + StringTable.GetString141() + remainingReferenceCount
                            + StringTable.GetString142() + StringTable.GetString143() + TransformEventHandler.IsTransformInProgress
                            + StringTable.GetString142() + StringTable.GetString144() + doc.UndoActive
                            + StringTable.GetString145() + doc.RedoActive
                            + StringTable.GetString9());
                        // Called for every deleted reference to a registered definition, with no
                        // filtering on undo, redo or transform state; those flags only appear in
                        // the log.
                        SplatObjectManager.ForDoc(doc).OnIRefRemoved(iref);
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] OnProxyDocDeleteRhinoObject failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle object undelete to restore splat records of recovered block instances.
        /// </summary>
        private static void OnProxyDocUndeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            // Mirrors the add handler but does not set _objectTransformed, so no idle bounding box
            // refresh is requested here.
            if (e?.TheObject == null) return;
            RhinoDoc doc = (sender as RhinoDoc) ?? e.TheObject.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;

            try
            {
                var binding = TryGetBinding(doc);
                if (binding != null)
                {
                    binding.SceneCache.OnUndeleteRhinoObject(e.TheObject.Id);
                    var iref = e.TheObject as InstanceObject;
                    if (iref != null && IsReferenceToRegisteredDefinition(iref, binding.Registry))
                        SplatObjectManager.ForDoc(doc).OnIRefAdded(iref);
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] OnProxyDocUndeleteRhinoObject failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Does this instance reference point at a definition that exists in the registry?
        /// </summary>
        private static bool IsReferenceToRegisteredDefinition(InstanceObject iref, KrillDefRegistry registry)
        {
            // True only when the reference's definition id is currently in the registry; a null
            // reference, registry or definition gives false.
            if (iref == null || registry == null) return false;
            var def = iref.InstanceDefinition;
            if (def == null) return false;
            return registry.TryGet(def.Id).HasValue;
        }

        /// <summary>
        /// Safe, best-effort read of the file path property that may not exist on some event args.
        /// </summary>
        private static string ExtractPathFromDocumentOpenArgs(object args)
        {
            // Reads a public instance string property by reflection, so any event args type can be
            // passed; a missing property, a non-string value or any exception gives null.
            try
            {
                var pi = args.GetType().GetProperty(StringTable.GetString148(), BindingFlags.Instance | BindingFlags.Public);
                if (pi == null) return null;
                return pi.GetValue(args) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// New documents are bound at once and the appearance state is reset.
        /// </summary>
        private static void OnNewDocument(object sender, DocumentEventArgs e)
        {
            if (e?.Document == null) return;
            try
            {
                EnsureBinding(e.Document);
                KrillAppearanceState.ResetForNewDocument();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString149() + ex.Message);
            }
        }

        private static void OnDocumentOpened(object sender, DocumentOpenEventArgs e)
        {
            if (e?.Document == null) return;
            try
            {
                KrillAppearanceState.ResetForNewDocument();

                DocumentContext b = EnsureBinding(e.Document);
                // The registry is rebuilt from the definition table and the whole scene cache
                // invalidated before legacy volumes are migrated and scoped layer visibility
                // applied.
                b.Registry.RebuildAll();
                b.SceneCache.InvalidateAll();

                CutterVisibilityHelper.MigrateLegacyCuttersLayerVolumes(e.Document);

                ApplyScopedLayerVisibility(e.Document);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] OnDocumentOpened: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps the definition registry and splat records in step with instance definition table events.
        /// </summary>
        static void OnInstanceDefinitionTableEvent(object sender, InstanceDefinitionTableEventArgs e)
        {
            if (e == null) return;
            RhinoDoc doc = (sender as RhinoDoc) ?? e.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            DocumentContext binding = TryGetBinding(doc);
            // Definition events in a document that was never bound are ignored entirely.
            if (binding == null) return;

            var registry = binding.Registry;
            try
            {
                InstanceDefinition inst = e.NewState;
                switch (e.EventType)
                {
                    // Every added definition goes to the registry; the splat manager only hears
                    // about it when ReadKrillBlockType finds a block type on it.
                    case InstanceDefinitionTableEventType.Added:
                        if (inst != null)
                        {
                            registry.OnDefAdded(inst);
                            if (KrillUserStringKeys.ReadKrillBlockType(inst) != null)
                                SplatObjectManager.ForDoc(doc).OnDefAdded(inst);
                        }
                        break;
                    case InstanceDefinitionTableEventType.Modified:
                        if (inst != null)
                        {
                            int objectCount = 0;
                            try { objectCount = inst.GetObjectIds()?.Length ?? 0; }
                            catch { }
                            if (KrillLogger.IsDebugEnabled)
                            {
                                KrillLogger.Debug(
                                    $"[AmbiguousDefTable][DIAG] Modified id={inst.Id:D}…  objects={objectCount} | " +
                                    $"InDefDragLatchedDefId={_inDefDragLatchedDefId:D}");
                            }
                            // Registry and splat manager are updated first, then proxy ids are
                            // rebound to the definition's current members, then the latched drag
                            // sync, then the in-session commit handling.
                            registry.OnDefModified(inst);
                            SplatObjectManager.ForDoc(doc).OnDefModified(inst);
                            RebindProxyIdsForDefinition(doc, inst);
                            // Consumes the latch set by an exit command after a drag: the
                            // attribute sync runs once for that definition and the latch is reset,
                            // so later Modified events skip it.
                            if (_inDefDragLatchedDefId == inst.Id)
                            {
                                if (KrillLogger.IsDebugEnabled)
                                {
                                    KrillLogger.Debug(StringTable.GetString156() + inst.Id.ToString(StringTable.GetString152())
                                        + StringTable.GetString142() + StringTable.GetString157());
                                }
                                TransformEventHandler.SyncDefinitionTransformAttributes(doc, inst.Id);
                                _inDefDragLatchedDefId = Guid.Empty;
                            }
                            else if (KrillLogger.IsDebugEnabled)
                            {
                                KrillLogger.Debug(
                                    $"[RestoreInDefTransform][SKIP] Modified id={inst.Id:D}…  != LatchedDefId={_inDefDragLatchedDefId:D}{StringTable.GetString160()}");
                            }

                            KrillBlockEditState editState = binding.EditState;
                            // Modified events for the definition being edited are handled as
                            // commits, unless the edit session guard is enabled and reports the
                            // session still open, in which case they are only logged.
                            if (editState != null && editState.InEdit && editState.EditingDefId != Guid.Empty && editState.EditingDefId == inst.Id)
                            {
                                if (EditSessionGuard.IsEnabled() && EditSessionGuard.IsSessionOpen())
                                {
                                    if (KrillLogger.IsDebugEnabled)
                                    {
                                        KrillLogger.Debug(StringTable.GetString161() + StringTable.GetString162()
                                            + inst.Id.ToString(StringTable.GetString152())
                                            + StringTable.GetString163() + StringTable.GetString164() + StringTable.GetString165());
                                    }
                                }
                                else
                                {
                                    // Debounce: a commit for the same definition within 100 ms is
                                    // ignored. Example: last commit at tick 5000, event at 5060
                                    // gives elapsed 60 and is skipped; at 5150 it commits and
                                    // stores 5150. A negative elapsed, as after TickCount wraps,
                                    // is never debounced.
                                    long now = Environment.TickCount;
                                    long elapsed = now - _lastCommitTick;
                                    bool debounced = _lastCommitDefId == inst.Id && elapsed >= 0 && elapsed <= CommitDebounceMs;
                                    if (!debounced)
                                    {
                                        _lastCommitTick = now;
                                        _lastCommitDefId = inst.Id;
                                        // The editing ids are read before OnCommitApply runs, so
                                        // the snapshot clear below uses the ids of the session as
                                        // they were at this event.
                                        Guid editingDefId = editState.EditingDefId;
                                        Guid editingIRefId = editState.EditingIRefId;
                                        // The attribute sync runs only if an in-definition drag
                                        // occurred in this session; otherwise the skip is only
                                        // logged.
                                        if (editState.AnyInDefDragOccurred)
                                        {
                                            TransformEventHandler.SyncDefinitionTransformAttributes(doc, editingDefId);
                                        }
                                        else if (KrillLogger.IsDebugEnabled)
                                        {
                                            KrillLogger.Debug(StringTable.GetString166() + editingDefId.ToString(StringTable.GetString152())
                                                + StringTable.GetString163() + StringTable.GetString167() + StringTable.GetString168());
                                        }
                                        editState.OnCommitApply();
                                        ClearInDefTransformSnapshots(doc, editingDefId, editingIRefId);
                                    }
                                }
                            }
                            if (KrillLogger.IsDebugEnabled)
                                KrillLogger.Debug(StringTable.GetString169() + inst.Id.ToString(StringTable.GetString152()));
                        }
                        break;
                    case InstanceDefinitionTableEventType.Deleted:
                        if (inst != null)
                        {
                            Guid removedDefId = inst.Id;
                            string removedFilePath = null;
                            // A file path is read from the members before the registry processes
                            // the delete; the first member with a non-empty path wins and any
                            // error leaves it null.
                            try
                            {
                                RhinoObject[] members = inst.GetObjects();
                                if (members != null)
                                {
                                    foreach (RhinoObject mem in members)
                                    {
                                        string fp = mem?.Attributes?.GetUserString(StringTable.GetString57());
                                        if (!string.IsNullOrEmpty(fp))
                                        {
                                            removedFilePath = fp;
                                            break;
                                        }
                                    }
                                }
                            }
                            catch { }

                            // Whether the definition was tracked is read before
                            // registry.OnDefDeleted, and only tracked definitions notify the splat
                            // manager, with the id and file path captured above.
                            bool removedTracked = KrillUserStringKeys.ReadKrillBlockType(inst) != null;
                            registry.OnDefDeleted(inst);
                            if (removedTracked)
                                SplatObjectManager.ForDoc(doc).OnDefDeleted(removedDefId, removedFilePath);
                        }
                        break;
                    case InstanceDefinitionTableEventType.Undeleted:
                        if (inst != null)
                        {
                            registry.OnDefUndeleted(inst);
                            if (KrillUserStringKeys.ReadKrillBlockType(inst) != null)
                                SplatObjectManager.ForDoc(doc).OnUndelete(inst);
                        }
                        break;
                    // A table sort rebuilds the registry and notifies the cache; any other event
                    // type only marks the cache dirty.
                    case InstanceDefinitionTableEventType.Sorted:
                        registry.RebuildAll();
                        binding.SceneCache.OnDefSorted();
                        break;
                    default:
                        binding.SceneCache.BumpDirty();
                        break;
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] InstanceDefinitionTable ({e.EventType}): {ex.Message}");
            }
        }

        /// <summary>Updates the splat record of a replaced registered block instance.</summary>
        private static void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e?.NewRhinoObject == null) return;
            // Replacements involving a snap point cloud, by either the new or the old id, are
            // ignored entirely, including by the scene cache.
            if (SnapPointManager.IsSnapCloudId(e.NewRhinoObject.Id) || SnapPointManager.IsSnapCloudId(e.ObjectId)) return;
            RhinoDoc doc = (sender as RhinoDoc) ?? e.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                var binding = TryGetBinding(doc);
                if (binding == null) return;
                binding.SceneCache.OnReplaceRhinoObject(e.NewRhinoObject.Id);
                var iref = e.NewRhinoObject as InstanceObject;
                if (iref != null && IsReferenceToRegisteredDefinition(iref, binding.Registry))
                {
                    SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
                    // Prefers the record already bound to this reference; otherwise takes the
                    // first record of the same definition with no reference bound, which then gets
                    // this reference's id.
                    SplatObject splat = manager.GetObjectByIRefId(iref.Id)
                        ?? manager.GetAllObjects().FirstOrDefault(o => o.DefId == iref.InstanceDefinition.Id && o.IRefObjectId == Guid.Empty);
                    if (splat != null)
                    {
                        splat.ModelTransform = iref.InstanceXform;
                        splat.IRefObjectId = iref.Id;
                        // The world box is recomputed from the untransformed box: an original box
                        // spanning x 0..1 under a translation of +10 in x gives 10..11. Without an
                        // original box the previous bounding box is kept.
                        if (splat.OriginalBoundingBox.HasValue)
                        {
                            BoundingBox bbox = splat.OriginalBoundingBox.Value;
                            bbox.Transform(splat.ModelTransform);
                            splat.BoundingBox = bbox;
                        }
                        manager.UpdateObject(splat);
                        SplatConduit.Instance?.UpdateBoundingBoxFromTransforms();
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] SceneGraphCache.OnReplaceRhinoObject failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Visibility or layer changes on a registered block instance mark the native visibility dirty.
        /// </summary>
        private static void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (e?.RhinoObject == null) return;
            RhinoDoc doc = (sender as RhinoDoc) ?? e.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                var binding = TryGetBinding(doc);
                if (binding == null) return;
                binding.SceneCache.OnModifyObjectAttributes(e.RhinoObject.Id);

                var iref = e.RhinoObject as InstanceObject;
                if (iref == null || !IsReferenceToRegisteredDefinition(iref, binding.Registry))
                    return;

                // Null attributes count as visible and as layer -1, so a missing attribute set on
                // both sides does not count as a change.
                bool visChanged = (e.OldAttributes?.Visible ?? true) != (e.NewAttributes?.Visible ?? true);
                bool layerChanged = (e.OldAttributes?.LayerIndex ?? -1) != (e.NewAttributes?.LayerIndex ?? -1);

                if (visChanged || layerChanged)
                    SplatConduit.Instance?.MarkNativeVisibilityDirty();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] OnModifyObjectAttributes visibility/layer handler failed: {ex.Message}");
            }
        }

        private static void OnLayerTableEvent(object sender, LayerTableEventArgs e)
        {
            if (e == null) return;
            RhinoDoc doc = (sender as RhinoDoc) ?? e.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            
            try
            {
                DocumentContext binding = TryGetBinding(doc);
                if (binding == null) return;

                // The scene cache sees every layer event; the remaining steps react only to
                // Modified events and, for the deferred pass, to Deleted events.
                binding.SceneCache.OnLayerTableEvent(e.LayerIndex);

                if (e.EventType == LayerTableEventType.Modified)
                {
                    // A visibility flip marks native visibility dirty only when the registry holds
                    // at least one definition; a null state counts as visible.
                    bool wasVis = e.OldState?.IsVisible ?? true;
                    bool isVis = e.NewState?.IsVisible ?? true;
                    if (wasVis != isVis && binding.Registry.Count > 0)
                        SplatConduit.Instance?.MarkNativeVisibilityDirty();
                }

                // Skip events raised while the scoped visibility is being applied.
                if (!_scopedLayerVisibilityActive)
                {
                    // Added events are never queued; Modified and Deleted are, and the deferral
                    // step filters them further by path.
                    if (e.EventType == LayerTableEventType.Modified || e.EventType == LayerTableEventType.Deleted)
                    {
                        DeferApplyScopedLayerVisibilityOnRhinoIdle(doc, e);
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[Plugin] SceneGraphCache.OnLayerTableEvent failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the full path the event concerns and queues it only if it starts with the scoped
        /// prefix from GetString175. Modified reads the layer now at the index; Deleted uses the
        /// old state's path, else the new state's.
        /// </summary>
        private static void DeferApplyScopedLayerVisibilityOnRhinoIdle(RhinoDoc doc, LayerTableEventArgs args)
        {
            string scopedFullPathAfterEvent = null;
            try
            {
                if (args.EventType == LayerTableEventType.Modified)
                {
                    // An index outside 0..Count-1 leaves the path null and the event is dropped.
                    if (args.LayerIndex >= 0 && args.LayerIndex < doc.Layers.Count)
                        scopedFullPathAfterEvent = doc.Layers[args.LayerIndex]?.FullPath;
                }
                else if (args.EventType == LayerTableEventType.Deleted)
                {
                    string p = args.OldState?.FullPath;
                    if (p == null) p = args.NewState?.FullPath;
                    scopedFullPathAfterEvent = p;
                }
            }
            catch { return; }

            if (string.IsNullOrEmpty(scopedFullPathAfterEvent)) return;
            if (!scopedFullPathAfterEvent.StartsWith(StringTable.GetString175(), StringComparison.OrdinalIgnoreCase)) return;

            // Queue and flag change under one lock: the first queued item subscribes the idle
            // handler, and later items only append until that handler runs.
            lock (_scopedLayerChanges)
            {
                _scopedLayerChanges.Add((doc, args.EventType, args.LayerIndex, scopedFullPathAfterEvent));
                if (!_scopedLayerVisibilityIdleScheduled)
                {
                    _scopedLayerVisibilityIdleScheduled = true;
                    RhinoApp.Idle += OnIdle_ApplyDeferredScopedLayerVisibility;
                }
            }
        }

        /// <summary>On Rhino idle after a scoped layer-table event: reapply visibility and recreate deleted internal layers.</summary>
        private static void OnIdle_ApplyDeferredScopedLayerVisibility(object sender, EventArgs e)
        {
            List<(RhinoDoc doc, LayerTableEventType eventType, int layerIndex, string scopedPath)> batch;
            lock (_scopedLayerChanges)
            {
                // Unsubscribes and resets the flag under the lock before copying the batch, so an
                // event arriving while the batch is processed schedules a new idle pass instead of
                // being lost.
                RhinoApp.Idle -= OnIdle_ApplyDeferredScopedLayerVisibility;
                _scopedLayerVisibilityIdleScheduled = false;
                batch = new List<(RhinoDoc doc, LayerTableEventType eventType, int layerIndex, string scopedPath)>(_scopedLayerChanges);
                _scopedLayerChanges.Clear();
            }
            foreach (var item in batch)
            {
                RhinoDoc doc = item.doc;
                if (doc == null) continue;
                try
                {
                    // Set per item and reset in finally, so layer events raised by the Modify
                    // calls below are not queued again, even if an item throws.
                    _scopedLayerVisibilityActive = true;
                    if (item.eventType == LayerTableEventType.Modified)
                    {
                        ApplyVisibilityRegisterForModifiedKrillScopedLayer(doc, item.scopedPath);
                    }
                    else if (item.eventType == LayerTableEventType.Deleted)
                    {
                        string p = item.scopedPath;
                        int idx = -1;
                        // For a deleted internal layer, the matching one of three known paths is
                        // recreated through CutterVisibilityHelper; any other scoped path leaves
                        // idx at -1 and nothing is done.
                        if (string.Equals(p, StringTable.GetString176(), StringComparison.OrdinalIgnoreCase))
                            idx = CutterVisibilityHelper.GetOrCreateInternalCuttersLayer(doc);
                        else if (string.Equals(p, StringTable.GetString177(), StringComparison.OrdinalIgnoreCase))
                            idx = CutterVisibilityHelper.GetOrCreateGlobalVolumesLayer(doc);
                        else if (string.Equals(p, StringTable.GetString178(), StringComparison.OrdinalIgnoreCase))
                            idx = CutterVisibilityHelper.GetOrCreateBlockLocalVolumesLayer(doc);
                        if (idx >= 0)
                        {
                            ApplyVisibilityRegisterForModifiedKrillScopedLayer(doc, p);
                            // After the layer is recreated and its visibility set, all volumes are
                            // moved to the new layer index and the moved count is logged as a
                            // warning.
                            int moved = CutterVisibilityHelper.RerouteAllKrillVolumesToInternalLayer(doc, idx);
                            KrillLogger.Warn(StringTable.GetString179() + p + StringTable.GetString180() + StringTable.GetString181() + moved + StringTable.GetString182());
                        }
                    }
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn($"[Plugin] DeferredScopedLayerVisibility batch handling failed: {ex.Message}");
                }
                finally
                {
                    _scopedLayerVisibilityActive = false;
                }
            }
        }

        /// <summary>
        /// Decides visibility per internal layer: the global volumes path follows
        /// KrillPanel.IsEditMode, the block-local path follows the document's InEdit, and any other
        /// path, or null or empty input, gives false.
        /// </summary>
        public static bool ComputeDesiredInternalLayerVisibility(RhinoDoc doc, string fullPath)
        {
            if (doc == null || string.IsNullOrEmpty(fullPath)) return false;
            if (string.Equals(fullPath, StringTable.GetString177(), StringComparison.OrdinalIgnoreCase))
                return KrillPanel.IsEditMode;
            if (string.Equals(fullPath, StringTable.GetString178(), StringComparison.OrdinalIgnoreCase))
            {
                // GetEditState goes through EnsureBinding, so this can create a binding for a
                // document that had none.
                KrillBlockEditState es = GetEditState(doc);
                return es != null && es.InEdit;
            }
            return false;
        }

        /// <summary>
        /// Looks the layer up by full path and does nothing if it is missing or already has the
        /// desired visibility; otherwise it sets the flag and commits with Modify, whose exceptions
        /// are swallowed.
        /// </summary>
        private static void ApplyVisibilityRegisterForModifiedKrillScopedLayer(RhinoDoc doc, string fullPath)
        {
            int li = doc.Layers.FindByFullPath(fullPath, -1);
            if (li < 0) return;
            Layer L = doc.Layers[li];
            if (L == null) return;

            bool desired = ComputeDesiredInternalLayerVisibility(doc, fullPath);
            if (L.IsVisible == desired) return;

            L.IsVisible = desired;
            try
            {
                // Modify raises a layer-table event; callers set _scopedLayerVisibilityActive
                // around this so OnLayerTableEvent does not queue it again.
                doc.Layers.Modify(L, li, true);
            }
            catch { }
            if (KrillLogger.IsDebugEnabled)
                KrillLogger.Debug($"[Plugin] Scoped layer visibility set to {desired}: {fullPath}{StringTable.GetString124()}");
        }

        /// <summary>Applies the desired visibility to the internal volume layers of <paramref name="doc"/>.</summary>
        public static void ApplyScopedLayerVisibility(RhinoDoc doc)
        {
            // Only the global and block-local volume layers are handled; the flag is reset in
            // finally even if the first layer throws, and the exception is then logged by the
            // outer catch.
            if (doc == null) return;
            try
            {
                _scopedLayerVisibilityActive = true;
                try
                {
                    ApplyVisibilityRegisterForModifiedKrillScopedLayer(doc, StringTable.GetString177());
                    ApplyVisibilityRegisterForModifiedKrillScopedLayer(doc, StringTable.GetString178());
                }
                finally
                {
                    _scopedLayerVisibilityActive = false;
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString186() + ex.Message);
            }
        }

        /// <summary>Remembers which splat record belongs to each registered block instance about to be transformed.</summary>
        private static void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            // Uses the active document, not the sender. For each reference to a registered
            // definition it records which splat record will follow the transform: the one bound to
            // this reference, else the first unbound record of the definition, else the reference
            // goes into _unmatchedTransformIrefs.
            if (e == null) return;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                DocumentContext binding = TryGetBinding(doc);
                if (binding == null) return;
                SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
                for (int i = 0; i < e.ObjectCount; i++)
                {
                    var iref = e.Objects[i] as InstanceObject;
                    if (iref == null) continue;
                    InstanceDefinition def = iref.InstanceDefinition;
                    if (def == null || !binding.Registry.TryGet(def.Id).HasValue) continue;
                    SplatObject splat = manager.GetObjectByIRefId(iref.Id);
                    if (splat != null)
                    {
                        _pendingTransformSplats[iref.Id] = splat.Id;
                        continue;
                    }
                    SplatObject unbound = manager.GetAllObjects().FirstOrDefault(o => o.DefId == def.Id && o.IRefObjectId == Guid.Empty);
                    if (unbound != null)
                        _pendingTransformSplats[iref.Id] = unbound.Id;
                    else
                        _unmatchedTransformIrefs.Add(iref.Id);
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString187() + ex.Message);
            }
        }

        private static void OnAfterTransformObjects(object sender, RhinoAfterTransformObjectsEventArgs e)
        {
            // Nothing was recorded before the transform, so there is nothing to apply.
            if (_pendingTransformSplats.Count == 0 && _unmatchedTransformIrefs.Count == 0) return;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // Without an active document the pending state is dropped so it does not carry
                // over into the next transform.
                _pendingTransformSplats.Clear();
                _unmatchedTransformIrefs.Clear();
                return;
            }
            try
            {
                DocumentContext binding = TryGetBinding(doc);
                if (binding == null) return;
                SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
                // Each recorded reference is looked up again after the transform and its new
                // InstanceXform becomes the record's model transform; references or records gone
                // since the Before event are skipped.
                foreach (KeyValuePair<Guid, Guid> pair in _pendingTransformSplats)
                {
                    var iref = doc.Objects.FindId(pair.Key) as InstanceObject;
                    if (iref == null) continue;
                    SplatObject splat = manager.GetObject(pair.Value);
                    if (splat == null) continue;
                    splat.ModelTransform = iref.InstanceXform;
                    splat.IRefObjectId = iref.Id;
                    if (splat.OriginalBoundingBox.HasValue)
                    {
                        BoundingBox bbox = splat.OriginalBoundingBox.Value;
                        bbox.Transform(splat.ModelTransform);
                        splat.BoundingBox = bbox;
                    }
                    manager.UpdateObject(splat);
                    binding.SceneCache.BumpDirty();
                    if (KrillLogger.IsDebugEnabled)
                        KrillLogger.Debug(StringTable.GetString188() + iref.Id + StringTable.GetString189() + splat.DisplayName + StringTable.GetString124());
                }
                if (_unmatchedTransformIrefs.Count > 0)
                {
                    binding.SceneCache.BumpDirty();
                    KrillLogger.Info(StringTable.GetString190() + _unmatchedTransformIrefs.Count + StringTable.GetString191() + StringTable.GetString192());
                }
                if (_pendingTransformSplats.Count > 0 || _unmatchedTransformIrefs.Count > 0)
                    SplatConduit.Instance?.UpdateBoundingBoxFromTransforms();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString193() + ex.Message);
            }
            finally
            {
                // Cleared on every path, including exceptions and an unbound document, so each
                // Before/After pair starts empty.
                _pendingTransformSplats.Clear();
                _unmatchedTransformIrefs.Clear();
            }
        }

        /// <summary>
        /// Called when an edit session begins: each live record of the definition keeps its current
        /// in-definition transform as the snapshot, and its undo and redo stacks are emptied.
        /// </summary>
        private static void CaptureInDefTransformSnapshots(RhinoDoc doc, Guid defId, Guid irefId)
        {
            if (doc == null || defId == Guid.Empty) return;
            try
            {
                foreach (SplatObject splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
                {
                    if (splat == null || splat.IsDeleted || splat.DefId != defId) continue;
                    splat.InDefTransformSnapshot = splat.InDefTransform;
                    splat.InDefTransformUndoStack.Clear();
                    splat.InDefTransformRedoStack.Clear();
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString194() + ex.Message);
            }
        }

        /// <summary>
        /// Called after a commit: the snapshot is dropped and both stacks emptied, so a later
        /// cancel has nothing to restore.
        /// </summary>
        private static void ClearInDefTransformSnapshots(RhinoDoc doc, Guid defId, Guid irefId)
        {
            if (doc == null || defId == Guid.Empty) return;
            try
            {
                foreach (SplatObject splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
                {
                    if (splat == null || splat.IsDeleted || splat.DefId != defId) continue;
                    splat.InDefTransformSnapshot = null;
                    splat.InDefTransformUndoStack.Clear();
                    splat.InDefTransformRedoStack.Clear();
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString195() + ex.Message);
            }
        }

        /// <summary>
        /// Called on cancel: each record with a snapshot gets its in-definition transform back and
        /// loses the snapshot; records without one are left as they are. The conduit bounding box
        /// is refreshed once at the end.
        /// </summary>
        private static void RestoreInDefTransformSnapshots(RhinoDoc doc, Guid defId, Guid irefId)
        {
            if (doc == null || defId == Guid.Empty) return;
            try
            {
                foreach (SplatObject splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
                {
                    if (splat == null || splat.IsDeleted || splat.DefId != defId) continue;
                    Transform? snapshot = splat.InDefTransformSnapshot;
                    if (!snapshot.HasValue) continue;
                    Transform restored = snapshot.GetValueOrDefault();
                    splat.InDefTransform = restored;
                    splat.InDefTransformSnapshot = null;
                    splat.InDefTransformUndoStack.Clear();
                    splat.InDefTransformRedoStack.Clear();
                    if (KrillLogger.IsDebugEnabled)
                    {
                        string numberFormat = StringTable.GetString199();
                        KrillLogger.Debug(StringTable.GetString196() + defId.ToString(StringTable.GetString152())
                            + StringTable.GetString197() + StringTable.GetString198()
                            + restored.M03.ToString(numberFormat) + StringTable.GetString118()
                            + restored.M13.ToString(numberFormat) + StringTable.GetString118()
                            + restored.M23.ToString(numberFormat) + StringTable.GetString73());
                    }
                }
                SplatConduit.Instance?.UpdateBoundingBoxFromTransforms();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString200() + ex.Message);
            }
        }

        private static void OnUndoRedo(object sender, UndoRedoEventArgs e)
        {
            if (e == null) return;
            // Acts only at the end of an undo or redo, and is skipped while the document is in a
            // block edit.
            if (!e.IsEndUndo) return;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                if (TryGetBinding(doc)?.EditState?.InEdit ?? false) return;
                DeleteOrphanProxyClouds(doc);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString201() + ex.Message);
            }
        }

        /// <summary>Deletes splat proxy point clouds that no splat record refers to.</summary>
        private static void DeleteOrphanProxyClouds(RhinoDoc doc)
        {
            // Builds the set of proxy ids referenced by live splat records, then deletes every
            // proxy-type point cloud not in it. Candidates are collected first and deleted
            // afterwards, so the object table is not changed during its enumeration.
            if (doc == null) return;
            SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
            var knownProxyIds = new HashSet<Guid>();
            foreach (SplatObject splat in manager.GetAllObjects())
            {
                if (splat != null && !splat.IsDeleted && splat.ProxyObjectId != Guid.Empty)
                    knownProxyIds.Add(splat.ProxyObjectId);
            }
            // Hidden and locked objects are included so orphans are found whatever their state;
            // deleted objects, lights and grips are excluded and only point sets are listed.
            var settings = new ObjectEnumeratorSettings
            {
                HiddenObjects = true,
                LockedObjects = true,
                NormalObjects = true,
                IncludeLights = false,
                IncludeGrips = false,
                DeletedObjects = false,
                ObjectTypeFilter = ObjectType.PointSet
            };
            List<Guid> orphans = null;
            foreach (RhinoObject ro in doc.Objects.GetObjectList(settings))
            {
                if (ro == null || ro.IsDeleted || !(ro.Geometry is PointCloud) || ro.Attributes == null) continue;
                if (!string.Equals(ro.Attributes.GetUserString(StringTable.GetString50()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)) continue;
                if (knownProxyIds.Contains(ro.Id)) continue;
                if (orphans == null) orphans = new List<Guid>();
                orphans.Add(ro.Id);
            }
            if (orphans == null) return;
            int deleted = 0;
            foreach (Guid id in orphans)
            {
                try
                {
                    if (doc.Objects.Delete(id, true))
                        deleted++;
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString202() + id.ToString(StringTable.GetString152()) + StringTable.GetString203() + ex.Message);
                }
            }
            if (deleted > 0)
                KrillLogger.Info(StringTable.GetString204() + deleted + StringTable.GetString205() + StringTable.GetString206());
        }

        /// <summary>Points splat records of <paramref name="def"/> at the proxy clouds now held by the definition.</summary>
        private static void RebindProxyIdsForDefinition(RhinoDoc doc, InstanceDefinition def)
        {
            // For each proxy member with a stored file path, every live record of this definition
            // whose FilePath matches case-insensitively but points at another proxy is moved to
            // this member.
            if (doc == null || def == null) return;
            try
            {
                Guid[] memberIds = def.GetObjectIds();
                if (memberIds == null || memberIds.Length == 0) return;
                SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
                int rebound = 0;
                foreach (Guid memberId in memberIds)
                {
                    RhinoObject member = doc.Objects.FindId(memberId);
                    if (member == null || member.Attributes == null || !(member.Geometry is PointCloud)) continue;
                    if (!string.Equals(member.Attributes.GetUserString(StringTable.GetString50()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)) continue;
                    string filePath = member.Attributes.GetUserString(StringTable.GetString57());
                    if (string.IsNullOrEmpty(filePath)) continue;
                    foreach (SplatObject splat in manager.GetAllObjects())
                    {
                        if (splat != null && !splat.IsDeleted && splat.DefId == def.Id
                            && string.Equals(splat.FilePath, filePath, StringComparison.OrdinalIgnoreCase)
                            && splat.ProxyObjectId != memberId)
                        {
                            splat.ProxyObjectId = memberId;
                            rebound++;
                        }
                    }
                }
                if (rebound > 0 && KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug(StringTable.GetString207() + rebound + StringTable.GetString208() + def.Id.ToString(StringTable.GetString152()));
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString209() + ex.Message);
            }
        }

        /// <summary>
        /// Gets or creates the binding, then handles in order: the paste guard, block edit entry,
        /// block edit exit or other tracked commands, and finally the selection tracker for names
        /// in TrackedCommandNames.
        /// </summary>
        private static void OnBeginCommand(object sender, CommandEventArgs e)
        {
            if (e == null) return;
            RhinoDoc doc = e.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            DocumentContext binding;
            try
            {
                binding = TryGetBinding(doc) ?? EnsureBinding(doc);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString210() + ex.Message);
                return;
            }
            try
            {
                string commandName = e.CommandEnglishName ?? string.Empty;
                GuardPasteDuringBlockEdit(doc, binding, commandName);
                if (_blockEditEnterCommands.Contains(commandName))
                {
                    Guid defId = Guid.Empty;
                    Guid irefId = Guid.Empty;
                    try
                    {
                        // The first selected instance reference supplies both the definition and
                        // reference ids; with none selected both stay empty and OnBeginBlockEdit
                        // is still called with empty ids.
                        foreach (RhinoObject selected in doc.Objects.GetSelectedObjects(false, false))
                        {
                            var iref = selected as InstanceObject;
                            InstanceDefinition def = iref?.InstanceDefinition;
                            if (def == null) continue;
                            defId = def.Id;
                            irefId = iref.Id;
                            break;
                        }
                        if (defId != Guid.Empty && irefId == Guid.Empty)
                        {
                            foreach (RhinoObject candidate in doc.Objects.GetObjectList(ObjectType.InstanceReference))
                            {
                                var iref = candidate as InstanceObject;
                                if (iref != null && iref.InstanceDefinition != null && iref.InstanceDefinition.Id == defId)
                                {
                                    irefId = iref.Id;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                    // Snapshots are captured only when a definition was found.
                    binding.EditState.OnBeginBlockEdit(defId, irefId);
                    if (defId != Guid.Empty)
                        CaptureInDefTransformSnapshots(doc, defId, irefId);
                }
                else if (_blockEditExitCommands.Contains(commandName))
                {
                    // Session ids and the drag flag are read before OnCommitApply below.
                    Guid defId = binding.EditState.EditingDefId;
                    Guid irefId = binding.EditState.EditingIRefId;
                    bool dragged = binding.EditState.AnyInDefDragOccurred;
                    bool isCancel = string.Equals(commandName, StringTable.GetString211(), StringComparison.OrdinalIgnoreCase);
                    // If the guarded command was attempted in this session and the definition is
                    // registered, a non-cancel exit is turned back: a message is written,
                    // keystrokes are sent and the method returns before OnCommitApply and the
                    // selection tracker, leaving the edit state unchanged.
                    if (!isCancel && binding.EditState.PasteAttemptedDuringSession && binding.Registry.TryGet(defId).HasValue)
                    {
                        RhinoApp.WriteLine(StringTable.GetString212());
                        if (KrillLogger.IsDebugEnabled)
                            KrillLogger.Debug(StringTable.GetString213() + StringTable.GetString214() + defId.ToString(StringTable.GetString152()) + StringTable.GetString215());
                        try
                        {
                            RhinoApp.SendKeystrokes(StringTable.GetString216(), false);
                        }
                        catch (Exception ex)
                        {
                            KrillLogger.Warn(StringTable.GetString217() + ex.Message);
                        }
                        return;
                    }
                    // Cancel restores the snapshots and clears the latch; an exit after a drag
                    // latches the definition for the next Modified event; any other exit clears
                    // the latch.
                    if (isCancel)
                    {
                        RestoreInDefTransformSnapshots(doc, defId, irefId);
                        _inDefDragLatchedDefId = Guid.Empty;
                    }
                    else if (dragged)
                    {
                        _inDefDragLatchedDefId = defId;
                    }
                    else
                    {
                        _inDefDragLatchedDefId = Guid.Empty;
                        if (KrillLogger.IsDebugEnabled)
                            KrillLogger.Debug(StringTable.GetString218() + defId.ToString(StringTable.GetString152())
                                + StringTable.GetString163() + StringTable.GetString167() + StringTable.GetString168());
                    }
                    // OnCommitApply runs for cancel and commit alike; snapshots are cleared here
                    // only on commit, since RestoreInDefTransformSnapshots already dropped them on
                    // cancel.
                    binding.EditState.OnCommitApply();
                    if (!isCancel)
                        ClearInDefTransformSnapshots(doc, defId, irefId);
                }
                else if (KrillBlockEditState.IsTrackedCommand(commandName))
                {
                    // Other commands that KrillBlockEditState tracks are reported to it as
                    // unrelated to the session.
                    binding.EditState.OnUnrelatedCommand(commandName);
                }
                if (SelectionTracker.TrackedCommandNames.Contains(commandName))
                    binding.CommandRecorder.BeginCommand(e);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString219() + e.CommandEnglishName + StringTable.GetString220() + ex.Message);
            }
        }

        /// <summary>
        /// Blocks a paste into a registered block being edited: the clipboard is emptied for the command
        /// and its content is put back on the next Rhino idle.
        /// </summary>
        private static void GuardPasteDuringBlockEdit(RhinoDoc doc, DocumentContext binding, string commandName)
        {
            // Applies only when the command is the guarded one, the document is in a block edit
            // and the edited definition is registered. It flags PasteAttemptedDuringSession,
            // copies every clipboard format with non-empty data, clears the clipboard for the
            // command and restores the copy on the next idle.
            if (doc == null || binding == null || string.IsNullOrEmpty(commandName)) return;
            if (!string.Equals(commandName, StringTable.GetString221(), StringComparison.OrdinalIgnoreCase)) return;
            if (binding.EditState == null || !binding.EditState.InEdit) return;
            if (binding.EditState.EditingDefId == Guid.Empty) return;
            KrillDefRegistry registry = binding.Registry;
            if (registry == null || !registry.TryGet(binding.EditState.EditingDefId).HasValue) return;

            binding.EditState.PasteAttemptedDuringSession = true;
            RhinoApp.WriteLine(StringTable.GetString222());
            try
            {
                var clipboard = new Eto.Forms.Clipboard();
                // A null Types array counts as no formats; a format that fails to read is logged
                // and left out of the copy.
                string[] types = clipboard.Types ?? Array.Empty<string>();
                var clipboardData = new Dictionary<string, byte[]>(types.Length);
                foreach (string type in types)
                {
                    if (string.IsNullOrEmpty(type)) continue;
                    try
                    {
                        byte[] data = clipboard.GetData(type);
                        if (data != null && data.Length != 0)
                            clipboardData[type] = data;
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn(StringTable.GetString223() + type + StringTable.GetString89() + ex.Message);
                    }
                }
                clipboard.Clear();
                if (KrillLogger.IsDebugEnabled)
                {
                    KrillLogger.Debug(StringTable.GetString224() + StringTable.GetString225() + clipboardData.Count
                        + StringTable.GetString226() + StringTable.GetString227() + binding.EditState.EditingDefId.ToString(StringTable.GetString152()));
                }

                EventHandler pasteIdleHandler = null;
                pasteIdleHandler = (s, args) =>
                {
                    RhinoApp.Idle -= pasteIdleHandler;
                    // One-shot handler that removes itself first; with nothing captured it returns
                    // at once and the clipboard stays empty.
                    if (clipboardData.Count == 0) return;
                    try
                    {
                        var restoreClipboard = new Eto.Forms.Clipboard();
                        int restored = 0;
                        foreach (KeyValuePair<string, byte[]> entry in clipboardData)
                        {
                            try
                            {
                                // Formats are put back one by one; a failing format is logged and
                                // the others are still restored.
                                restoreClipboard.SetData(entry.Value, entry.Key);
                                restored++;
                            }
                            catch (Exception ex)
                            {
                                KrillLogger.Warn(StringTable.GetString2439() + entry.Key + StringTable.GetString89() + ex.Message);
                            }
                        }
                        if (KrillLogger.IsDebugEnabled)
                        {
                            KrillLogger.Debug(StringTable.GetString2440() + restored + StringTable.GetText548() + clipboardData.Count
                                + StringTable.GetString153() + StringTable.GetString2441());
                        }
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn(StringTable.GetString2442() + ex.Message);
                    }
                };
                try
                {
                    RhinoApp.Idle += pasteIdleHandler;
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetString228() + ex.Message);
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString229() + ex.Message + StringTable.GetString230());
            }
        }

        /// <summary>
        /// Closes the selection tracker's command and, after a block edit exit command, schedules
        /// the mode restore for the next idle.
        /// </summary>
        private static void OnEndCommand(object sender, CommandEventArgs e)
        {
            if (e == null) return;
            RhinoDoc doc = e.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                DocumentContext binding = TryGetBinding(doc);
                if (binding == null) return;
                string commandName = e.CommandEnglishName ?? string.Empty;
                if (SelectionTracker.TrackedCommandNames.Contains(commandName))
                    binding.CommandRecorder.EndCommand(e);
                if (_blockEditExitCommands.Contains(commandName))
                    ScheduleModeRestore(doc, StringTable.GetString231() + commandName + StringTable.GetString111());
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString232() + e.CommandEnglishName + StringTable.GetString220() + ex.Message);
            }
        }

        private static void OnRhinoIdle(object sender, EventArgs e)
        {
            try
            {
                // Consumes the add flag: the bounding box refresh runs once per idle however many
                // references were added.
                if (_objectTransformed)
                {
                    _objectTransformed = false;
                    try
                    {
                        SplatConduit.Instance?.UpdateBoundingBoxFromTransforms();
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn(StringTable.GetString233() + ex.Message);
                    }
                }

                // The guard setting is read once per idle and applied to every binding.
                bool guardEnabled = EditSessionGuard.IsEnabled();
                foreach (DocumentContext binding in SnapshotBindings())
                {
                    try
                    {
                        // Lazy validation ticks for every binding, whether or not it is in an
                        // edit.
                        binding.EditState.TickLazyValidation();
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn(StringTable.GetString234() + ex.Message);
                    }

                    if (!guardEnabled || !binding.EditState.InEdit) continue;
                    try
                    {
                        // With the guard enabled, a binding still InEdit while the guard reports
                        // no open session is handled as a cancel: snapshots are restored when both
                        // ids are set, OnCancelExit runs and the views are redrawn.
                        if (EditSessionGuard.IsSessionOpen()) continue;
                        Guid defId = binding.EditState.EditingDefId;
                        Guid irefId = binding.EditState.EditingIRefId;
                        if (binding.Document != null && defId != Guid.Empty && irefId != Guid.Empty)
                            RestoreInDefTransformSnapshots(binding.Document, defId, irefId);
                        binding.EditState.OnCancelExit();
                        try
                        {
                            binding.Document?.Views.Redraw();
                        }
                        catch (Exception ex)
                        {
                            KrillLogger.Warn(StringTable.GetString235() + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn(StringTable.GetString236() + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.GetString237() + ex.Message);
            }
        }
    }
}
