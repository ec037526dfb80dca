using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Data
{
    /// <summary>
    /// Turns closed Rhino geometry into a Krill crop or cut volume: decides the scope a new volume gets and stamps
    /// the volume user strings on the object (KrillAddCropVolume / KrillAddCutter and the panel's add buttons).
    /// </summary>
    public static class KrillVolumeCreation
    {
        public const string ScopeGlobal = "Global";
        public const string ScopeBlockLocal = "BlockLocal";

        private const string KeyVolumeName = "Krill_VolumeName";
        private const string KeyVolumeScopeKind = "Krill_VolumeScopeKind";
        private const string KeyVolumeScopeOwnerId = "Krill_VolumeScopeOwnerId";

        /// <summary>A closed valid mesh, a solid brep or a solid extrusion.</summary>
        public static bool IsEligibleGeometry(RhinoObject obj)
        {
            if (obj == null || obj.Geometry == null) return false;
            if (obj.Geometry is Mesh mesh) return mesh.IsValid && mesh.IsClosed;
            if (obj.Geometry is Brep brep) return brep.IsValid && brep.IsSolid;
            if (obj.Geometry is Extrusion extrusion)
            {
                Brep extBrep = null;
                try { extBrep = extrusion.ToBrep(); } catch { }
                return extBrep != null && extBrep.IsValid && extBrep.IsSolid;
            }
            return false;
        }

        /// <summary>
        /// The scope of a volume added now: block-local to the definition being block-edited, otherwise global.
        /// </summary>
        public static (string ScopeKind, Guid? BlockDefinitionId) ResolveTargetScope(RhinoDoc doc)
        {
            var state = doc != null ? KrillPlugin.GetEditState(doc) : null;
            if (state != null && state.InEdit && state.EditingDefId != Guid.Empty)
                return (ScopeBlockLocal, state.EditingDefId);
            return (ScopeGlobal, null);
        }

        /// <summary>
        /// Marks <paramref name="obj"/> as a Krill volume of <paramref name="kind"/> ("Cut" or "Crop") in the given
        /// scope and names it "Cut n" / "Crop n" when it has no name yet. False when the object is not eligible.
        /// </summary>
        public static bool StampAsKrillVolume(RhinoDoc doc, RhinoObject obj, string kind, string scopeKind, Guid? blockDefinitionId)
        {
            if (doc == null || obj == null || obj.IsDeleted || !IsEligibleGeometry(obj)) return false;

            bool isCrop = string.Equals(kind, CropVolumeAssignmentHelper.VolumeKindCrop, StringComparison.OrdinalIgnoreCase);
            bool blockLocal = string.Equals(scopeKind, ScopeBlockLocal, StringComparison.OrdinalIgnoreCase)
                && blockDefinitionId.HasValue && blockDefinitionId.Value != Guid.Empty;
            string kindValue = isCrop ? CropVolumeAssignmentHelper.VolumeKindCrop : CropVolumeAssignmentHelper.VolumeKindCut;

            var attrs = obj.Attributes.Duplicate();
            attrs.SetUserString(CropVolumeAssignmentHelper.KeyVolumeKind, kindValue);
            attrs.SetUserString(Constants.KeyKrillType, isCrop ? Constants.TagCrop : Constants.TagCutter);
            attrs.SetUserString(CutterAssignmentHelper.KeyKrillCutter, isCrop ? null : KrillUserStringValues.True);
            attrs.SetUserString(KeyVolumeScopeKind, blockLocal ? ScopeBlockLocal : ScopeGlobal);
            attrs.SetUserString(KeyVolumeScopeOwnerId, blockLocal ? blockDefinitionId.Value.ToString("D") : null);
            attrs.SetUserString(KrillUserStringKeys.CutterInstanceId, obj.Id.ToString("D"));
            if (string.IsNullOrEmpty(attrs.GetUserString(KeyVolumeName)))
                attrs.SetUserString(KeyVolumeName, NextVolumeName(doc, obj.Id, kindValue));

            return doc.Objects.ModifyAttributes(obj, attrs, true);
        }

        private static string NextVolumeName(RhinoDoc doc, Guid self, string prefix)
        {
            int max = 0;
            foreach (RhinoObject other in doc.Objects)
            {
                if (other == null || other.IsDeleted || other.Id == self) continue;
                string name = other.Attributes.GetUserString(KeyVolumeName);
                if (!string.IsNullOrEmpty(name) && name.StartsWith(prefix, StringComparison.Ordinal)
                    && int.TryParse(name.Substring(prefix.Length).Trim(), out int n) && n > max)
                    max = n;
            }
            return $"{prefix} {max + 1}";
        }
    }
}
