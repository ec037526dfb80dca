/*
 * Records the object mode of Krill block-like objects in a document and later restores those
 * modes. CaptureModes replaces any earlier record with one entry per matching object. RestoreModes
 * looks each id up again and changes attributes only where the mode now differs, so a capture must
 * come first; the record stays until Clear or the next capture. Errors in either step are logged
 * as warnings rather than thrown.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Krill.Diagnostics;
using Rhino;
using Rhino.DocObjects;

namespace App.Mathematics
{
    internal sealed class ModeSnapshotTracker
    {
        private readonly List<ModeEntry> _capturedModes = new List<ModeEntry>();

        /// <summary>
        /// An object id paired with the mode it had at capture time.
        /// </summary>
        private readonly struct ModeEntry
        {
            public readonly Guid ObjectId;
            public readonly ObjectMode Mode;
            public ModeEntry(Guid id, ObjectMode mode) { ObjectId = id; Mode = mode; }
        }

        public int EntryCount => _capturedModes.Count;

        public void CaptureModes(RhinoDoc doc)
        {
            _capturedModes.Clear();
            if (doc == null) return;
            try
            {
                // Hidden and locked objects are included because those are exactly the modes being
                // recorded; lights, grips and deleted objects are left out.
                var settings = new ObjectEnumeratorSettings
                {
                    HiddenObjects = true,
                    LockedObjects = true,
                    NormalObjects = true,
                    IncludeLights = false,
                    IncludeGrips = false,
                    DeletedObjects = false,
                };
                foreach (var obj in doc.Objects.GetObjectList(settings))
                {
                    if (obj == null || obj.IsDeleted || obj.Attributes == null) continue;
                    if (!LooksLikeInsertedKrillBlock(obj)) continue;
                    _capturedModes.Add(new ModeEntry(obj.Id, obj.Attributes.Mode));
                }
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"{StringTable.QN()}{_capturedModes.Count}{StringTable.Qn()}");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.QO() + ex.Message);
                // Clearing after a failure means a partial list is never restored.
                _capturedModes.Clear();
            }
        }

        public void RestoreModes(RhinoDoc doc)
        {
            if (doc == null) return;
            int restored = 0;
            try
            {
                foreach (var entry in _capturedModes)
                {
                    var obj = doc.Objects.FindId(entry.ObjectId);
                    if (obj == null || obj.IsDeleted || obj.Attributes == null) continue;
                    // Objects already in their recorded mode are skipped, so restored counts only
                    // real changes.
                    if (obj.Attributes.Mode == entry.Mode) continue;
                    var attr = obj.Attributes.Duplicate();
                    attr.Mode = entry.Mode;
                    if (doc.Objects.ModifyAttributes(obj, attr, true)) restored++;
                }
                if (KrillLogger.IsDebugEnabled)
                    KrillLogger.Debug($"{StringTable.Qo()}{restored}{StringTable.GetText548()}{_capturedModes.Count}{StringTable.Qn()}");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.QP() + ex.Message);
            }
        }

        public void Clear()
        {
            _capturedModes.Clear();
        }

        /// <summary>
        /// An instance object counts only if its live definition carries a Krill block type. Any
        /// other object counts if one user string key has a non-empty value, or another key equals
        /// a table value ignoring case. Any exception counts as no match.
        /// </summary>
        private static bool LooksLikeInsertedKrillBlock(RhinoObject obj)
        {
            try
            {
                var iref = obj as InstanceObject;
                if (iref != null)
                {
                    var idef = iref.InstanceDefinition;
                    if (idef == null || idef.IsDeleted) return false;
                    return Krill.Data.KrillUserStringKeys.ReadKrillBlockType(idef) != null;
                }
                if (obj.Attributes == null) return false;
                if (!string.IsNullOrEmpty(obj.Attributes.GetUserString(StringTable.GetText501()))) return true;
                if (string.Equals(obj.Attributes.GetUserString(StringTable.GetText533()), StringTable.GetString51(), StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
