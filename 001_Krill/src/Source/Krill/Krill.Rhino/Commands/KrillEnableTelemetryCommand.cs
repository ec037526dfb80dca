using System.Runtime.InteropServices;
using Clipping;
using Krill.Diagnostics;
using Rhino;
using Rhino.Commands;

namespace Krill.Commands;

/// <summary>
/// Toggles native telemetry level (off / all). Controls native duplication detection,
/// tile-range logging, and stage timing logs for the shared-surface path.
/// </summary>
[Guid("63643880-94e4-4c41-a402-8a2b00e7b761")]
public sealed class KrillEnableTelemetryCommand : Command
{
    public override string EnglishName => "KrillEnableTelemetry";

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Toggle: when off, switch everything on; any other level switches off.
        var newLevel = IdleDispatcher.GetTelemetryLevel() == IdleDispatcher.TelemetryLevel.Off
            ? IdleDispatcher.TelemetryLevel.All
            : IdleDispatcher.TelemetryLevel.Off;
        IdleDispatcher.SetTelemetryLevel(newLevel);

        var status = newLevel == IdleDispatcher.TelemetryLevel.Off ? "OFF" : "ALL";
        KrillLogger.Info($"TP5 telemetry is now {status}.");
        KrillLogger.Info("This controls TP5 duplication, tile-range, and stage-timing logs for the shared-surface path.");

        // Forces a redraw so the display path runs under the new level right away.
        doc.Views.Redraw();
        return Rhino.Commands.Result.Success;
    }
}
