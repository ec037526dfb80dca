using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Geometry;
using Krill.Rendering;
using Krill.Diagnostics;

namespace Krill.Commands
{
    /// <summary>
    /// Command to delete a selected splat object
    /// </summary>
    [System.Runtime.InteropServices.Guid("F1A2B3C4-D5E6-4F7A-8B9C-0D1E2F3A4B5C")]
    public class DeleteSplatCommand : Command
    {
        public override string EnglishName => "KrillDeleteSplat";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Prompt user to select a point cloud object
            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Select splat objects to delete");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.PointSet;
            go.SubObjectSelect = false;

            // Enable pre-selection so users can select objects first, then run the command
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;

            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            int deletedCount = 0;
            int skippedCount = 0;

            // Process all selected objects (pre-selected or manually selected)
            foreach (var objRef in go.Objects())
            {
                if (objRef != null && objRef.Object() != null)
                {
                    RhinoObject rhinoObject = objRef.Object();

                    // Check if it's a Krill proxy object
                    string isProxy = rhinoObject.Attributes.GetUserString("Krill_Proxy");
                    if (string.IsNullOrEmpty(isProxy) || isProxy != "true")
                    {
                        skippedCount++;
                        KrillLogger.Warn($"Skipped object {rhinoObject.Id} - not a Krill proxy.");
                        continue;
                    }

                    // Check if it's a point cloud
                    if (!(rhinoObject.Geometry is Rhino.Geometry.PointCloud))
                    {
                        skippedCount++;
                        KrillLogger.Warn($"Skipped object {rhinoObject.Id} - not a PointCloud.");
                        continue;
                    }

                    // Delete the splat object
                    if (DeleteSplatObjectHelper.DeleteSplatObject(rhinoObject.Id, doc))
                    {
                        deletedCount++;
                    }
                    else
                    {
                        skippedCount++;
                    }
                }
            }

            if (deletedCount > 0)
            {
                KrillLogger.Info($"Deleted {deletedCount} splat object(s).");
            }
            if (skippedCount > 0)
            {
                KrillLogger.Info($"Skipped {skippedCount} object(s) (not Krill proxies).");
            }
            if (deletedCount == 0 && skippedCount == 0)
            {
                KrillLogger.Info("No objects selected.");
            }

            doc.Views.Redraw();

            return Result.Success;
        }


    }
}
