using App.Mathematics;
using Clipping;
using Krill.Diagnostics;
using Krill.Rendering;
using Rhino;
using Rhino.Commands;

namespace Krill.Commands
{
    /// <summary>
    /// Toggle the microlag probe. Run once to start recording per-frame feed/plan cost while navigating, run again to
    /// stop and write a summary to the log.
    /// Command GUID is fixed for Rhino automation.
    /// </summary>
    [System.Runtime.InteropServices.Guid("b8a40f7b-d19a-4fb7-a256-30aec3752bc2")]
    [CommandStyle(Style.Hidden)]
    public sealed class KrillToggleMicrolagProbeCommand : Command
    {
        public override string EnglishName => "KrillToggleMicrolagProbe";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Reset runs before Enabled is set, so samples from an earlier session are cleared
            // before recording starts again.
            if (!MicrolagProbe.Enabled)
            {
                MicrolagProbe.Reset();
                MicrolagProbe.Enabled = true;
                KrillLogger.Info("[MicrolagProbe] ON - recording per-frame feed/plan cost. Navigate the repro (slow pitch), then run this command again to emit the summary.");
                RhinoApp.WriteLine("Krill: microlag probe ON. Navigate the scene, then run KrillToggleMicrolagProbe again to print the summary.");
            }
            else
            {
                // Recording is switched off before Summarize, so frames drawn while the summary is
                // built are not added to it.
                MicrolagProbe.Enabled = false;
                MicrolagProbe.Summarize();
                RhinoApp.WriteLine("Krill: microlag probe OFF. Summary written to the Krill log (share via KrillCopyDiagnostics).");
            }

            // Both branches redraw, so a frame is drawn right after the probe state changes.
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    /// <summary>
    /// Toggle the SH view-dependent color stream at runtime. Toggling invalidates the merged content cache and all cached
    /// per-object GPU data and redraws. Command GUID is fixed for Rhino automation.
    /// </summary>
    [System.Runtime.InteropServices.Guid("c4f8e1a2-3b96-4d07-8e15-6a2f9c3d5b70")]
    public sealed class KrillToggleSHCommand : Command
    {
        public override string EnglishName => "KrillToggleSH";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The flag is flipped before the caches are cleared, so data rebuilt afterwards reads
            // the new state.
            bool newState = !Data.KrillShStream.StreamEnabled;
            Data.KrillShStream.StreamEnabled = newState;
            var conduit = Conduits.SplatConduit.Instance;
            // Instance may be null; then only the flag is flipped and no cache is touched.
            conduit?.InvalidateMergedContentForShToggle();
            conduit?.ClearCachedDataAndUpdateGpu(doc);
            conduit?.MarkNativeVisibilityDirty();
            string state = newState ? "ON" : "OFF";
            KrillLogger.Info($"SH view-dependent color is now {state}.");
            RhinoApp.WriteLine($"Krill: SH view-dependent color {state}.");
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    /// <summary>
    /// Toggle the colorimetric-fidelity linear-workflow fix (degamma of splats) at runtime and redraw so the change is
    /// visible immediately. Command GUID is fixed for Rhino automation.
    /// </summary>
    [System.Runtime.InteropServices.Guid("b7e4d1c0-5a92-4f3e-9c18-2d6f8a3b41e7")]
    public sealed class KrillToggleColorFixCommand : Command
    {
        public override string EnglishName => "KrillToggleColorFix";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The toggle is relative to the current override value, so running the command twice
            // restores the previous state.
            bool newState = !IdleDispatcher.CalculatedObjectDrawColorsDegammaOverride;
            IdleDispatcher.CalculatedObjectDrawColorsDegammaOverride = newState;
            string state = newState ? "ON" : "OFF";
            KrillLogger.Info($"Color-fidelity fix (linear-workflow degamma) is now {state}.");
            RhinoApp.WriteLine($"Krill: color-fidelity fix is now {state} (degamma splats in linear-workflow modes - Arctic/Rendered/Technical/Pen/Raytraced and custom modes that adjust output gamma; no effect in Shaded/Wireframe).");
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    /// <summary>
    /// Toggle the NPR multi-fire dedup (render once per redraw in NPR display modes) at runtime and redraw.
    /// Command GUID is fixed for Rhino automation.
    /// </summary>
    [System.Runtime.InteropServices.Guid("f3a9c2e7-1b4d-4a8e-bc36-90d5e1f7a248")]
    public sealed class KrillToggleNprDedupCommand : Command
    {
        public override string EnglishName => "KrillToggleNprDedup";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            bool newState = !IdleDispatcher.NprMultiFireDedupOverride;
            IdleDispatcher.NprMultiFireDedupOverride = newState;
            string state = newState ? "ON" : "OFF";
            KrillLogger.Info($"NPR multi-fire dedup is now {state}.");
            RhinoApp.WriteLine($"Krill: NPR multi-fire dedup is now {state} (render-once-per-redraw in NPR display modes).");
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    /// <summary>
    /// Toggles whether splats are relit by the document's Rhino lights, notifies the relight subsystems and redraws.
    /// Command GUID is fixed for Rhino automation.
    /// </summary>
    [System.Runtime.InteropServices.Guid("c495c4d4-6f61-43f7-b00a-d1cf4a36af50")]
    public sealed class KrillToggleRelightCommand : Command
    {
        public override string EnglishName => "KrillToggleRelight";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If the guard refuses, the command cancels without changing the relight state.
            if (!Data.KrillExperimentalFeatures.GuardRelight()) return Result.Cancel;
            // The assignment flips the flag and keeps the new value, which is passed to the
            // subsystems before the redraw.
            var state = Data.KrillRelightState.RelightEnabled = !Data.KrillRelightState.RelightEnabled;

            Rendering.Relight.KrillRelightSubsystems.OnToggled(doc, state);

            var label = state ? "ON" : "OFF";
            KrillLogger.Info($"Relight is now {label}.");
            RhinoApp.WriteLine($"Krill: relight {label}.");
            // The shadow hint is printed only when relight is turned on, never when it is turned
            // off.
            if (state && Data.KrillRelightState.CastMode == 2)
                RhinoApp.WriteLine("Krill: unified shadows are active — turn OFF the display mode's own shadows (Options > View > Display Modes > ... > Shadows), or use a no-shadow preset. KrillRelightSpikeCastMode switches mode.");
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
