using Krill.Data;
using Krill.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Mathematics
{
    /// <summary>
    /// Tracks KrillLink instances during Rhino work sessions (Block Editor).
    /// When a tracked command starts, selected KrillLink instances are deselected and counted;
    /// instances selected during the session are counted as pending conversions.
    /// </summary>
    internal sealed class SelectionTracker : IDisposable
    {
        private readonly RhinoDoc _doc;
        private readonly KrillDefRegistry _registry;
        
        // Commands that start a tracked work session
        internal static readonly HashSet<string> TrackedCommandNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "BlockEdit",
            "_BLockEdit", // Command may be invoked with underscore prefix
        };

        /// <summary>
        /// Set only by BeginCommand for a tracked command and cleared only by EndCommand for one.
        /// </summary>
        private bool _isInWorkSession = false;
        private int _pendingConversionCount = 0;
        private int _selectedInstanceCount = 0;

        public SelectionTracker(RhinoDoc doc, KrillDefRegistry registry)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>
        /// Called before any Rhino command runs to detect if it's a work session command.
        /// </summary>
        public void BeginCommand(CommandEventArgs? e)
        {
            if (e == null) return;

            // A null name becomes empty, which is never in the tracked set.
            string commandName = e.CommandEnglishName ?? string.Empty;
            if (!TrackedCommandNames.Contains(commandName))
                return;

            _isInWorkSession = true;
            // Counters restart at each tracked start, so counts from an earlier session that never
            // ended do not carry over.
            _pendingConversionCount = 0;
            _selectedInstanceCount = 0;

            RhinoObject[] selected;
            try
            {
                // The selection is copied to an array before any deselection happens below, so
                // deselecting does not disturb what is being iterated.
                selected = _doc.Objects.GetSelectedObjects(false, false).ToArray();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"[WorkSession] Error during BEGIN_COMMAND: {ex.Message}");
                // The session stays marked active with zero counts, and EndCommand still closes
                // it.
                return;
            }

            // Deselect and count instances that will be affected
            foreach (var obj in selected)
            {
                if (obj is InstanceObject inst && IsKrillInstance(inst))
                {
                    try
                    {
                        // Deselects the instance. If this fails, the instance is logged and left
                        // out of the count.
                        inst.Select(false, true, true, false, false, false);
                        _selectedInstanceCount++;
                    }
                    catch (Exception ex)
                    {
                        KrillLogger.Warn($"[WorkSession] Failed to deselect KrillLink instance {inst.Id}: {ex.Message}");
                    }
                }
            }

            if (_selectedInstanceCount > 0)
            {
                LogInfo($"Work session started: {commandName}. Monitoring {_selectedInstanceCount} KrillLink(s) for conversion.");
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"Work session '{commandName}' monitoring {_selectedInstanceCount} instances.");
            }
        }

        /// <summary>
        /// Called when an object is selected during a work session to track conversions.
        /// </summary>
        public void TrackObject(RhinoObject? obj)
        {
            // Every selection event is counted, so selecting the same instance twice counts twice.
            if (!_isInWorkSession || obj == null) return;

            // When an object is selected in a work session, it may be converted
            if (obj is InstanceObject inst && IsKrillInstance(inst))
            {
                _pendingConversionCount++;
            }
        }

        /// <summary>
        /// Called when a Rhino command ends to finalize the work session.
        /// If the command succeeded after KrillLink instances were selected during it, the command is undone.
        /// </summary>
        public void EndCommand(CommandEventArgs? e)
        {
            if (e == null) return;

            string commandName = e.CommandEnglishName ?? string.Empty;
            if (!TrackedCommandNames.Contains(commandName))
                return;

            // An end without a matching begin is ignored.
            if (!_isInWorkSession)
                return;

            _isInWorkSession = false;

            // If command succeeded and we had pending conversions, undo it
            if (e.CommandResult == Result.Success && _pendingConversionCount > 0)
            {
                // Undo runs only on success with at least one Krill instance selected during the
                // session. Instances deselected at the start do not trigger it.
                try
                {
                    _doc.Undo();
                    LogInfo("Work session undone. KrillLink instances restored.");
                    KrillLogger.Warn($"[WorkSession] Undid {_pendingConversionCount} KrillLink conversion(s) after work session '{commandName}'.");
                }
                catch (Exception ex)
                {
                    KrillLogger.Error($"[WorkSession] Error during undo: {ex.Message}");
                }
            }
            else if (_selectedInstanceCount > 0 && e.CommandResult == Result.Cancel)
            {
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug("Work session '" + commandName + "' cancelled.");
            }

            // Reset for next session
            _pendingConversionCount = 0;
            // Both counters are cleared whether or not the undo succeeded.
            _selectedInstanceCount = 0;
        }

        private bool IsKrillInstance(InstanceObject instance)
        {
            if (instance == null) return false;
            var idef = instance.InstanceDefinition;
            if (idef == null) return false;
            
            // Check if the instance definition is registered in Krill registry
            var def = _registry.TryGet(idef.Id);
            // An instance counts as Krill only when its definition Id is in the registry.
            return def.HasValue;
        }

        private static void LogInfo(string message)
        {
            RhinoApp.WriteLine(message);
        }

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
