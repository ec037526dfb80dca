using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Krill.Data;
using Krill.Diagnostics;

namespace Krill.Commands
{
    internal static class AddVolumeCommandHelper
    {
        internal static Result Run(RhinoDoc doc, string kind, int maxTriangles)
        {
            if (doc == null)
                return Result.Failure;

            // Use pre-selected (noun-verb) selection if any, else prompt the user once.
            HashSet<Guid> selectedIds = CollectEligibleSelection(doc);
            if (selectedIds.Count == 0)
                selectedIds = PromptForGeometry(doc, kind);

            if (selectedIds.Count == 0)
            {
                RhinoApp.WriteLine("Krill: no eligible geometry selected. Nothing added.");
                return Result.Nothing;
            }

            (string targetScope, Guid? targetBlockDefinitionId) = KrillVolumeCreation.ResolveTargetScope(doc);
            bool isBlockLocal = string.Equals(targetScope, "BlockLocal", StringComparison.OrdinalIgnoreCase);

            bool isCrop = string.Equals(kind, "Crop", StringComparison.OrdinalIgnoreCase);
            string undoName = (isCrop ? "Krill Add Crop Volume" : "Krill Add Cut Volume")
                + (isBlockLocal ? " (Block-Local)" : "");

            uint undoRecord = doc.BeginUndoRecord(undoName);
            int added = 0;
            var stampedIds = new HashSet<Guid>();
            try
            {
                foreach (Guid id in selectedIds)
                {
                    RhinoObject obj = doc.Objects.FindId(id);
                    if (obj == null || obj.IsDeleted)
                        continue;
                    if (!KrillVolumeCreation.IsEligibleGeometry(obj))
                    {
                        KrillLogger.Warn($"Skipped {id}: not a closed mesh / solid brep / solid extrusion.");
                        continue;
                    }
                    if (!IsWithinTriangleBudget(obj, maxTriangles))
                    {
                        KrillLogger.Warn($"Skipped {id}: exceeds {maxTriangles:n0}-triangle cutter budget.");
                        continue;
                    }
                    if (KrillVolumeCreation.StampAsKrillVolume(doc, obj, kind, targetScope, targetBlockDefinitionId))
                    {
                        added++;
                        stampedIds.Add(id);
                    }
                }

                if (!isBlockLocal && added > 0)
                {
                    if (isCrop)
                        CropVolumeAssignmentHelper.AddGlobalCropIds(doc, stampedIds);
                    else
                        CutterAssignmentHelper.AddGlobalCutIds(doc, stampedIds);
                }
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }

            string scopeLabel = isBlockLocal ? $"block-local (def {targetBlockDefinitionId:D})" : "global";
            KrillLogger.Info($"Stamped {added} {scopeLabel} {kind.ToLowerInvariant()} volume(s).");
            RhinoApp.WriteLine($"Krill: added {added} {scopeLabel} {kind.ToLowerInvariant()} volume(s).");

            CutterVisibilityHelper.RefreshKrillVolumeColors(doc);
            KrillPlugin.ApplyScopedLayerVisibility(doc);
            if (isCrop)
            {
                foreach (Guid id in selectedIds)
                    CutterVisibilityHelper.ReconcileCropObjectState(doc, id);
            }

            Conduits.SplatConduit.Instance?.MarkMergedDataDirty();
            if (added > 0)
                Data.Selection.KrillSplatProxyMaskSync.SyncProxiesForVolumeChange(doc, isBlockLocal ? targetBlockDefinitionId ?? Guid.Empty : Guid.Empty);

            doc.Views.Redraw();
            return added > 0 ? Result.Success : Result.Nothing;
        }

        private static HashSet<Guid> CollectEligibleSelection(RhinoDoc doc)
        {
            var ids = new HashSet<Guid>();
            var selected = doc.Objects.GetSelectedObjects(false, false);
            if (selected == null)
                return ids;

            foreach (RhinoObject obj in selected)
            {
                if (obj == null || obj.IsDeleted)
                    continue;
                if (KrillVolumeCreation.IsEligibleGeometry(obj))
                    ids.Add(obj.Id);
            }
            return ids;
        }

        private static HashSet<Guid> PromptForGeometry(RhinoDoc doc, string kind)
        {
            var ids = new HashSet<Guid>();
            string prompt = string.Equals(kind, "Crop", StringComparison.OrdinalIgnoreCase)
                ? "Select crop volume object(s) (Mesh, Brep, or Extrusion)"
                : "Select cut volume object(s) (Mesh, Brep, or Extrusion)";

            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;
            go.AcceptNothing(false);

            var res = go.GetMultiple(1, 0);
            if (res == Rhino.Input.GetResult.Cancel)
                return ids;
            if (go.CommandResult() != Result.Success)
                return ids;

            foreach (ObjRef objRef in go.Objects())
            {
                RhinoObject obj = objRef?.Object();
                if (obj == null)
                    continue;
                if (KrillVolumeCreation.IsEligibleGeometry(obj))
                    ids.Add(obj.Id);
            }
            return ids;
        }

        private static bool IsWithinTriangleBudget(RhinoObject obj, int maxTriangles)
        {
            if (maxTriangles <= 0)
                return true;

            if (obj.Geometry is Mesh mesh)
                return CountTriangles(mesh) <= maxTriangles;

            Brep brep = obj.Geometry as Brep;
            if (brep == null && obj.Geometry is Extrusion extrusion)
            {
                try { brep = extrusion.ToBrep(); } catch { brep = null; }
            }
            if (brep == null)
                return true;

            Mesh[] meshes = Mesh.CreateFromBrep(brep, Data.CutterMeshingParametersHelper.Create(RhinoDoc.ActiveDoc));
            if (meshes == null)
                return true;

            int total = 0;
            foreach (Mesh m in meshes)
            {
                if (m == null) continue;
                total += CountTriangles(m);
                if (total > maxTriangles)
                    return false;
            }
            return true;
        }

        private static int CountTriangles(Mesh mesh)
        {
            if (mesh == null || mesh.Faces == null)
                return 0;
            int total = 0;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace face = mesh.Faces[i];
                total += face.IsQuad ? 2 : 1;
            }
            return total;
        }
    }
}
