/*
 * Removes cutter links between chosen cutter objects and Krill proxy point clouds. Targets come
 * first from the current selection, kept only when they are point clouds whose Krill_Proxy user
 * string is exactly "true". If none qualify, the user is prompted and the same filter is applied
 * to what they pick. The user then picks cutters (meshes, breps or extrusions). Each cutter is
 * unlinked from every target through CutterAssignmentHelper, and the per-cutter counts are summed
 * into the reported total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Krill.Data;
using Krill.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Krill.Commands
{
    /// <summary>
    /// Removes cutter assignments from Krill proxy point clouds.
    /// Command GUID is fixed for Rhino automation.
    /// </summary>
    [System.Runtime.InteropServices.Guid("C1D3B77D-5D5C-4A54-8B62-9C6B9E6B4B9A")]
    public class RemoveCutterCommand : Command
    {
        /// <summary>
        /// An object counts as a proxy only when this user string holds exactly "true"; any other
        /// value or a missing key excludes it.
        /// </summary>
        private const string KeyKrillProxy = "Krill_Proxy";

        public override string EnglishName => "KrillRemoveCutter";

        protected override Result RunCommand(RhinoDoc? doc, RunMode mode)
        {
            if (doc == null) return Result.Failure;

            // Preselected proxies win; the prompt appears only when nothing in the selection
            // passes the proxy filter.
            var targetIds = ResolveTargetProxyIds(doc);
            if (targetIds.Count == 0)
            {
                targetIds = PromptForTargetProxyIds(doc);
            }

            // An empty set here covers both a cancelled prompt and picks that all failed the proxy
            // filter.
            if (targetIds.Count == 0)
            {
                KrillLogger.Info("No splat proxies selected.");
                return Result.Nothing;
            }

            var cutterIds = PromptForCutterIds(doc);
            if (cutterIds.Count == 0)
            {
                KrillLogger.Info("No cutters selected.");
                return Result.Nothing;
            }

            var totalRemoved = 0;
            foreach (var cutterId in cutterIds)
            {
                // The count returned for each cutter is added to the total, so two cutters over
                // the same targets contribute two separate counts.
                totalRemoved += CutterAssignmentHelper.RemoveCutterFromObjects(cutterId, targetIds.ToArray());
            }

            KrillLogger.Info($"Removed cutter links: {totalRemoved} (Cutters: {cutterIds.Count}, Targets: {targetIds.Count}).");
            doc.Views.Redraw();
            // A run that unlinked nothing reports Nothing rather than Success, even though targets
            // and cutters were chosen.
            return totalRemoved > 0 ? Result.Success : Result.Nothing;
        }

        private static HashSet<Guid> ResolveTargetProxyIds(RhinoDoc doc)
        {
            var ids = new HashSet<Guid>();
            // The two false arguments leave lights and grips out of the selection.
            var selected = doc.Objects.GetSelectedObjects(false, false);
            if (selected == null) return ids;

            foreach (var obj in selected)
            {
                if (obj == null) continue;
                if (obj.Attributes.GetUserString(KeyKrillProxy) != "true") continue;
                // The geometry check is still needed because the user string alone could sit on an
                // object that is not a point cloud.
                if (obj.Geometry is not PointCloud) continue;
                ids.Add(obj.Id);
            }

            return ids;
        }

        private static HashSet<Guid> PromptForTargetProxyIds(RhinoDoc doc)
        {
            var ids = new HashSet<Guid>();

            var go = new GetObject();
            go.SetCommandPrompt("Select Krill splat proxy PointCloud(s) to remove cutters from");
            // The filter also admits single points, so the proxy and PointCloud checks below do
            // the real narrowing.
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Point | Rhino.DocObjects.ObjectType.PointSet;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;
            go.AcceptNothing(false);

            // GetMultiple(1, 0) asks for at least one object with no upper limit; cancel or any
            // other failure returns the empty set.
            if (go.GetMultiple(1, 0) == GetResult.Cancel) return ids;
            if (go.CommandResult() != Result.Success) return ids;

            foreach (var objRef in go.Objects())
            {
                var ro = objRef?.Object();
                if (ro == null) continue;
                if (ro.Attributes.GetUserString(KeyKrillProxy) != "true") continue;
                if (ro.Geometry is not PointCloud) continue;
                ids.Add(ro.Id);
            }

            return ids;
        }

        private static HashSet<Guid> PromptForCutterIds(RhinoDoc doc)
        {
            var ids = new HashSet<Guid>();

            var go = new GetObject();
            go.SetCommandPrompt("Select cutter object(s) to remove (Mesh, Brep, or Extrusion)");
            // Cutters get no user-string check, so any mesh, brep or extrusion picked is passed to
            // the helper.
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;
            go.AcceptNothing(false);

            if (go.GetMultiple(1, 0) == GetResult.Cancel) return ids;
            if (go.CommandResult() != Result.Success) return ids;

            foreach (var objRef in go.Objects())
            {
                var ro = objRef?.Object();
                if (ro == null) continue;
                // Using a HashSet drops an object picked twice, so each cutter is processed once.
                ids.Add(ro.Id);
            }

            return ids;
        }
    }
}
