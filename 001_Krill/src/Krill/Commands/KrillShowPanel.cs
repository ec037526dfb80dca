using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Krill.UI;
using Rhino.Input;
using Rhino.Input.Custom;
using Krill.Conduits;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Rendering;
using App.Mathematics;

namespace Krill.Commands
{
    /// <summary>
    /// Command for showing or closing the Krill Splat Viewer panel.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class ShowKrillPanelCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "KrillPanel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (EulaGate.EnsureAccepted()) return Result.Cancel;
            // The panel is addressed by the GUID of the KrillPanel type.
            var panelId = typeof(KrillPanel).GUID;

            // Acts as a toggle: a visible panel is closed, otherwise it is opened.
            if (Panels.IsPanelVisible(panelId))
            {
                // Close the panel container (acts like tapping X)
                Panels.ClosePanel(panelId);
                KrillLogger.Info("Panel closed.");
                return Result.Success;
            }

            // Panel wasn't visible - open it
            Panels.OpenPanel(panelId);
            KrillLogger.Info("Panel opened.");
            return Result.Success;
        }
    }
}
