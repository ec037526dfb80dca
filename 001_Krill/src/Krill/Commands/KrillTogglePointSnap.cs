using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using App.Mathematics;

namespace Krill.Commands
{
    /// <summary>
    /// Rhino command to toggle center-snap for splat proxy objects.
    /// Command GUID is fixed for Rhino automation.
    /// </summary>
    [Guid("8C4E19D2-5B37-4F6A-A1E8-72D9C0B4F3A5")]
    public sealed class KrillToggleSnapCommand : Command
    {
        public override string EnglishName => "KrillToggleSnap";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Static flag, shared by all documents; no redraw is issued because snapping applies
            // only while a command picks points.
            var enabled = !SnapPointManager.Enabled;
            SnapPointManager.Enabled = enabled;

            RhinoApp.WriteLine(enabled
                ? "Krill splat center-snap: ON (hover-pause inside a command with Point OSnap enabled)."
                : "Krill splat center-snap: OFF.");

            return Result.Success;
        }
    }
}
