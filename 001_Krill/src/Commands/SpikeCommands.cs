/*
 * Rhino commands that switch or set Krill's static settings and probes, then log the new value and
 * redraw. Most commands read the current static value and work out the next one, either by cycling
 * or by asking the user. They write it back, report it through KrillLogger and the command line,
 * and call Views.Redraw so viewports render with it. The relight commands share KrillRelightState,
 * and all but the AO ones first pass KrillExperimentalFeatures.GuardRelight. The churn probe
 * instead hooks static handlers to RhinoDoc events on its first run and unhooks them on the next,
 * printing the counts gathered in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Krill.Conduits;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Rendering.Relight;
using Krill.Runtime.Hlod;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Krill.Commands;

/// <summary>
/// Turns the experimental features (relightable splats) on or off. Turning them off also
/// switches an active relight off.
/// </summary>
[Guid("f1d2c3b4-5a69-4e17-9c88-2b6f0a4d3e15")]
public sealed class KrillExperimentalCommand : Command
{
    public override string EnglishName => "KrillExperimental";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The new state is the negation of the static flag, so two runs in a row restore the
        // original setting.
        var enabled = !KrillExperimentalFeatures.RelightEnabled;
        KrillExperimentalFeatures.RelightEnabled = enabled;
        if (enabled)
        {
            Rhino.RhinoApp.WriteLine("Krill: experimental features ENABLED. Relightable splats are now available (KrillToggleRelight + the panel's Shadow tab) — this is an experimental feature still in development.");
        }
        else
        {
            // Disabling experimental features also turns off a relight that is on, and notifies
            // the subsystems through OnToggled(false), so relight cannot stay active while hidden.
            // OnToggled is called only when relight was actually on.
            if (KrillRelightState.RelightEnabled)
            {
                KrillRelightState.RelightEnabled = false;
                KrillRelightSubsystems.OnToggled(doc, false);
            }
            Rhino.RhinoApp.WriteLine("Krill: experimental features disabled. Relight is hidden and turned off.");
        }
        KrillLogger.Info("Experimental features (relight) = " + (enabled ? "ON" : "OFF") + ".");
        // The null-conditional call tolerates a null doc, which the other commands in this file do
        // not check for.
        doc?.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>
/// Picks the false-colour display mode for this session; Enter steps to the next mode.
/// </summary>
[Guid("7d3b9f41-52c8-4a6e-9b02-e14f8a7c3d55")]
public sealed class KrillFalseColorCommand : Command
{
    /// <summary>
    /// OptionNames is the same array as ModeNames, so option position i stands for mode index i.
    /// </summary>
    private static readonly string[] OptionNames = KrillAppearanceState.ModeNames;

    public override string EnglishName => "KrillFalseColor";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var current = KrillAppearanceState.FalseColorMode;
        var getter = new GetOption();
        // Clamp only guards the prompt text against an out-of-range stored mode. For example, with
        // four names a stored 9 displays name 3.
        getter.SetCommandPrompt("False colour mode <" + OptionNames[Math.Clamp(current, 0, OptionNames.Length - 1)] + "> (Enter = next mode)");
        for (var i = 0; i < OptionNames.Length; i++)
            getter.AddOption(OptionNames[i]);
        // Accepting nothing lets a bare Enter come back as GetResult.Nothing, which steps to the
        // next mode.
        getter.AcceptNothing(true);

        int next;
        var result = getter.Get();
        // OptionIndex is one-based here, hence the minus one. Enter wraps around: with four modes,
        // mode 3 goes to 0. Any other result, such as Escape, returns Cancel and leaves the mode
        // unchanged.
        if (result == GetResult.Option)
            next = getter.OptionIndex() - 1;
        else if (result == GetResult.Nothing)
            next = (current + 1) % OptionNames.Length;
        else
            return Result.Cancel;

        KrillAppearanceState.FalseColorMode = next;
        var name = KrillAppearanceState.ModeNames[next];
        KrillLogger.Info("False colour mode: " + name + ".");
        Rhino.RhinoApp.WriteLine("Krill: false colour — " + name + " (session-only, not saved in the file).");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>
/// Debug toggle that forces which HLOD LOD level every splat instance packs. Cycle:
/// AUTO (normal per-instance selection) -> each fixed level in turn -> FREEZE (each
/// instance holds its current level) -> AUTO. The same level applies to every instance
/// and every view until toggled again.
/// </summary>
[CommandStyle(Style.Hidden)]
[Guid("d2f81a6c-3e74-4b95-9a1c-6f0e8b53c2d7")]
public sealed class KrillForceLodCommand : Command
{
    public override string EnglishName => "KrillForceLod";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Six is the coarsest fixed level in the cycle.
        const int maxLevel = 6;
        var current = KrillActivePacketListBuilder.ForcedLevel;
        int next;
        // ForcedLevel encodes the mode: -1 is AUTO, 0 to 6 are fixed levels, and int.MinValue is
        // FREEZE. Traced: -1 goes to 0, 5 to 6, 6 to int.MinValue, and int.MinValue to -1. Any
        // other value, such as 9 or -4, also resets to -1.
        if (current == -1)
            next = 0;
        else if (current >= 0 && current < maxLevel)
            next = current + 1;
        else if (current == maxLevel)
            next = int.MinValue;
        else
            next = -1;

        KrillActivePacketListBuilder.ForcedLevel = next;
        var description = DescribeMode(next, maxLevel);
        KrillLogger.Info("HLOD LOD override is now " + description + ".");
        Rhino.RhinoApp.WriteLine("Krill: HLOD LOD override is now " + description + " (applies on the next redraw / camera move; KrillForceLod again to cycle).");
        doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// Fixed levels show R plus 1 shifted by the level. For example, 3 gives "FORCE L3 (R8)" and 6
    /// gives "FORCE L6 (R64 / coarsest)", while level 0 shows "leaves / finest".
    /// </summary>
    private static string DescribeMode(int mode, int maxLevel) => mode switch
    {
        -1 => "AUTO (normal per-instance selection)",
        int.MinValue => "FREEZE (hold each instance at its current level)",
        _ => $"FORCE L{mode} ({(mode == 0 ? "leaves / finest" : $"R{1 << mode}")}{(mode == maxLevel ? " / coarsest" : string.Empty)})",
    };
}

/// <summary>
/// Precision probe: while on, splats with a sigma above one metre or an aspect above 8:1
/// are packed at opacity 0; turning it off reports how many were packed and dropped.
/// </summary>
[CommandStyle(Style.Hidden)]
[Guid("12a5e5b7-eaba-404b-ad17-bf22f1333e45")]
public sealed class KrillProbeGiantSplatDropCommand : Command
{
    public override string EnglishName => "KrillProbeGiantSplatDrop";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!KrillPrecisionProbes.GiantSplatDrop)
        {
            // UnitScale from millimetres to model units gives model units per millimetre, and
            // times 1000 that is one metre in document units. A millimetre model gives 1000, and a
            // metre model gives 0.001 × 1000 = 1.
            var scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            var thresholdDoc = scale * 1e3;
            // The threshold is stored as a natural log; for a millimetre model that is ln(1000) ≈
            // 6.908.
            KrillPrecisionProbes.GiantLogSigmaMaxDocUnits = (float)Math.Log(thresholdDoc);
            // Counters are reset before the flag is raised so the reported counts cover only this
            // on-window.
            KrillPrecisionProbes.ResetGiantCounters();
            KrillPrecisionProbes.GiantSplatDrop = true;
            KrillLogger.Info($"[PRECISION-PROBE] giant-splat drop ON — logSigmaMax={KrillPrecisionProbes.GiantLogSigmaMaxDocUnits:F3} " +
                $"(sigma > {thresholdDoc:F0} " +
                "doc units) OR aspect > 8:1 pack at opacity 0.");
            Rhino.RhinoApp.WriteLine("Krill: giant-splat drop ON (sigma > 1 m or aspect > 8:1 hidden). Check the flicker, then run this command again for the drop counts.");
        }
        else
        {
            // Turning the probe off reports GiantSeen and GiantDropped as accumulated since the
            // matching turn-on.
            KrillPrecisionProbes.GiantSplatDrop = false;
            KrillLogger.Info($"[PRECISION-PROBE] giant-splat drop OFF — packed={KrillPrecisionProbes.GiantSeen:N0} dropped={KrillPrecisionProbes.GiantDropped:N0}.");
            Rhino.RhinoApp.WriteLine("Krill: giant-splat drop OFF. " +
                $"Packed {KrillPrecisionProbes.GiantSeen:N0} splats, dropped {KrillPrecisionProbes.GiantDropped:N0} (also in the Krill log).");
        }
        // Repack so the packed bytes de-facto reflect the toggle.
        SplatConduit.Instance?.MarkMergedDataDirty();
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>
/// Toggles the sort-depth logging probe. The message points the user to KrillCopyDiagnostics to
/// collect the log afterwards.
/// </summary>
[CommandStyle(Style.Hidden)]
[Guid("3e556f7b-0699-4bfe-a2ae-c3441f1ba248")]
public sealed class KrillProbeSortDepthLogCommand : Command
{
    public override string EnglishName => "KrillProbeSortDepthLog";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var enabled = !KrillPrecisionProbes.SortDepthLog;
        KrillPrecisionProbes.SortDepthLog = enabled;
        KrillLogger.Info("[PRECISION-PROBE] sort-depth log " + (enabled ? "ON" : "OFF") + ".");
        Rhino.RhinoApp.WriteLine(enabled
            ? "Krill: sort-depth log ON — navigate the scene, then share via KrillCopyDiagnostics."
            : "Krill: sort-depth log OFF.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>
/// Sets the relight blend factor between the baked colours (0) and the fully lit result (1).
/// </summary>
[Guid("8f4f5a0e-2f6f-4f4e-9a51-52b3a1c9d7e2")]
public sealed class KrillRelightBlendCommand : Command
{
    public override string EnglishName => "KrillRelightBlend";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // When GuardRelight returns false, the command cancels before any prompt.
        if (!KrillExperimentalFeatures.GuardRelight())
            return Result.Cancel;

        var current = KrillRelightState.BlendFactor;
        var value = (double)current;
        // GetNumber keeps the input within 0 to 1 and offers the current value. Any result other
        // than Success, such as a cancel, is returned as is and leaves BlendFactor untouched.
        var result = RhinoGet.GetNumber(
            $"Relight blend (0 = baked, 1 = fully lit; current {current:F2})",
            acceptNothing: false, ref value, 0, 1);
        if (result != Result.Success)
            return result;
        KrillRelightState.BlendFactor = (float)value;
        KrillLogger.Info($"Relight blend = {value:F2}.");
        Rhino.RhinoApp.WriteLine($"Krill: relight blend = {value:F2}.");
        // The value is stored even while relight is off; the command only warns that no effect
        // will show yet.
        if (!KrillRelightState.RelightEnabled)
            Rhino.RhinoApp.WriteLine(
                "Krill: relight is OFF — run KrillToggleRelight to see the effect.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>
/// Sets (or clears) the relight-class override for the active viewport's display mode:
/// Auto removes the override, Shaded / Rendered / Arctic store classes 1 / 2 / 3.
/// </summary>
[Guid("6c2e9c3d-8b1a-4f27-a6d4-0f3f9be21b74")]
public sealed class KrillRelightModeClassCommand : Command
{
    public override string EnglishName => "KrillRelightModeClass";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!KrillExperimentalFeatures.GuardRelight())
            return Result.Cancel;

        var view = doc.Views.ActiveView;
        var viewport = view?.ActiveViewport;
        // Overrides are keyed by display mode Id, and Guid.Empty covers a missing view, viewport
        // or display mode alike.
        var modeId = viewport?.DisplayMode?.Id ?? Guid.Empty;
        var modeName = viewport?.DisplayMode?.EnglishName ?? "(none)";
        if (modeId == Guid.Empty)
        {
            Rhino.RhinoApp.WriteLine(
                $"Krill: no active display mode to override.");
            return Result.Cancel;
        }

        var current = "Auto";
        // A mode with no entry in the dictionary is reported as Auto.
        if (KrillRelightState.ModeClassOverrides.TryGetValue(modeId, out var existing))
            current = ClassName(existing);

        var getter = new GetOption();
        getter.SetCommandPrompt($"Relight class for display mode '{modeName}' (current {current})");
        var autoIdx = getter.AddOption("Auto");
        var shadedIdx = getter.AddOption("Shaded");
        var renderedIdx = getter.AddOption("Rendered");
        // Arctic's index is not kept, because any choice that is not Auto, Shaded or Rendered
        // falls through to class 3.
        getter.AddOption("Arctic");
        getter.Get();
        // Escape or cancel returns the getter's result and leaves the overrides unchanged.
        if (getter.CommandResult() != Result.Success) return getter.CommandResult();
        var idx = getter.OptionIndex();
        if (idx == autoIdx)
        {
            // Choosing Auto when no override exists removes nothing and still logs and redraws.
            KrillRelightState.ModeClassOverrides.TryRemove(modeId, out _);
            KrillLogger.Info($"Relight mode-class override removed for '{modeName}'.");
            Rhino.RhinoApp.WriteLine(
                $"Krill: '{modeName}' relight class = Auto.");
        }
        else
        {
            // Classes are stored as floats: Shaded 1, Rendered 2, Arctic 3.
            var cls = idx == shadedIdx ? 1f : idx == renderedIdx ? 2f : 3f;
            KrillRelightState.ModeClassOverrides[modeId] = cls;
            KrillLogger.Info($"Relight mode-class override for '{modeName}' = {ClassName(cls)}.");
            Rhino.RhinoApp.WriteLine($"Krill: '{modeName}' relight class = {ClassName(cls)}.");
        }
        // Relight telemetry is invalidated after any class change, set or removed, as the
        // cast-mode command also does.
        KrillRelightTelemetry.Invalidate();
        doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// The switch matches only the exact floats 1, 2 and 3; any other stored value displays as
    /// Auto.
    /// </summary>
    private static string ClassName(float cls) => cls switch
    {
        1f => "Shaded",
        2f => "Rendered",
        3f => "Arctic",
        _ => "Auto",
    };
}

/// <summary>
/// Flips AoMechanismScreenSpace. The assignment expression yields the new value, where true means
/// screen-space AO and false means flat skylight.
/// </summary>
[Guid("b87466d6-d16c-4757-8e6b-3ed55afe573f")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeAoCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeAo";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var mech = KrillRelightState.AoMechanismScreenSpace = !KrillRelightState.AoMechanismScreenSpace;
        var label = mech ? "SCREEN-SPACE AO" : "FLAT SKYLIGHT";
        KrillLogger.Info($"Relight spike AO mechanism: {label}.");
        Rhino.RhinoApp.WriteLine($"Krill: relight spike AO mechanism = {label}.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>Sets the spike-AO strength multiplier directly (0 to 2).</summary>
[Guid("4d9627e6-e7b1-4cef-a310-8cc04d9d7ec7")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeAoTuneCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeAoTune";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The range is 0 to 2, so AO can be scaled up to twice the telemetry value. Unlike the
        // blend command, this runs without the relight guard.
        var current = KrillRelightState.AoStrengthScale;
        var value = (double)current;
        var result = RhinoGet.GetNumber(
            $"Relight AO strength scale (0 = no AO, 1 = full telemetry AO; current {current:F2})",
            acceptNothing: false, ref value, 0, 2);
        if (result != Result.Success) return result;
        KrillRelightState.AoStrengthScale = (float)value;
        KrillLogger.Info($"Relight spike AO strength scale = {value:F2}.");
        Rhino.RhinoApp.WriteLine($"Krill: relight AO strength scale = {value:F2}.");
        if (!KrillRelightState.RelightEnabled)
            Rhino.RhinoApp.WriteLine("Krill: relight is OFF — run KrillToggleRelight to see the effect.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>
/// Cycles the relight cast mode: BLEND (1) -> KRILL UNIFIED (2) -> RHINO ONLY (0) -> BLEND.
/// </summary>
[Guid("da077f76-bb9e-4737-9a5b-89d1ca43df2a")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeCastModeCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeCastMode";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The cycle is 1 to 2 to 0 to 1, and any unrecognised stored value restarts at 1 (BLEND).
        var next = KrillRelightState.CastMode switch
        {
            1 => 2,
            2 => 0,
            _ => 1,
        };
        KrillRelightState.CastMode = next;
        // Telemetry is invalidated right after the mode changes, before any message is printed.
        KrillRelightTelemetry.Invalidate();

        var describe = next switch
        {
            0 => "RHINO ONLY (no Krill cast)",
            2 => "KRILL UNIFIED (both casters via Krill — turn OFF the display mode's own shadows for the pure result)",
            _ => "BLEND (Krill + Rhino, guarded)",
        };
        KrillLogger.Info("Relight cast mode: " + describe + ".");
        Rhino.RhinoApp.WriteLine("Krill: relight cast mode = " + describe + ".");
        if (!KrillRelightState.RelightEnabled)
            Rhino.RhinoApp.WriteLine("Krill: relight is OFF — run KrillToggleRelight to see the effect.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>
/// Churn probe: counts document object and instance-definition events between two runs
/// and prints a summary, also to the Krill log.
/// </summary>
[Guid("b9399353-98f2-41ed-bfd7-c87cecc41d27")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeChurnCommand : Command
{
    /// <summary>
    /// Ids of objects seen by the add, delete, replace and undelete handlers. Like the counters, it
    /// is static, so it lives across command runs until the next Start clears it.
    /// </summary>
    private static readonly HashSet<Guid> _touchedIds = new HashSet<Guid>();
    private static bool _active;
    private static Stopwatch _watch;
    private static long _addCount;
    private static long _deleteCount;
    private static long _replaceCount;
    private static long _undeleteCount;
    private static long _transformCount;
    private static long _transformObjectCount;
    private static long _defTableCount;

    public override string EnglishName => "KrillRelightSpikeChurn";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // _active alone decides whether this run starts or stops the probe; the first run
        // subscribes and the next one prints the summary.
        if (!_active)
        {
            Start();
            Rhino.RhinoApp.WriteLine("Krill: relight churn probe STARTED — edit the doc normally, then run KrillRelightSpikeChurn again for the summary.");
        }
        else
        {
            Stop();
        }
        return Result.Success;
    }

    private static void Start()
    {
        // Counters and the Id set are reset only at Start, so a summary's values stay in place
        // until the probe is started again.
        _addCount = 0;
        _deleteCount = 0;
        _replaceCount = 0;
        _undeleteCount = 0;
        _transformCount = 0;
        _transformObjectCount = 0;
        _defTableCount = 0;
        _touchedIds.Clear();
        _watch = Stopwatch.StartNew();
        // The handlers are static methods, so the matching -= calls in Stop remove exactly these
        // subscriptions.
        RhinoDoc.AddRhinoObject += OnAdd;
        RhinoDoc.DeleteRhinoObject += OnDelete;
        RhinoDoc.ReplaceRhinoObject += OnReplace;
        RhinoDoc.UndeleteRhinoObject += OnUndelete;
        RhinoDoc.BeforeTransformObjects += OnTransform;
        RhinoDoc.InstanceDefinitionTableEvent += OnDefTable;
        _active = true;
    }

    private static void Stop()
    {
        RhinoDoc.AddRhinoObject -= OnAdd;
        RhinoDoc.DeleteRhinoObject -= OnDelete;
        RhinoDoc.ReplaceRhinoObject -= OnReplace;
        RhinoDoc.UndeleteRhinoObject -= OnUndelete;
        RhinoDoc.BeforeTransformObjects -= OnTransform;
        RhinoDoc.InstanceDefinitionTableEvent -= OnDefTable;
        _active = false;
        _watch?.Stop();

        // The window is clamped to at least one millisecond so the rate never divides by zero. For
        // example, 30 events in 10 s print 3.0/s.
        var seconds = Math.Max(0.001, _watch?.Elapsed.TotalSeconds ?? 0.001);
        // Transforms count once per batch here; _transformObjectCount is reported separately and
        // not added to the total.
        var total = _addCount + _deleteCount + _replaceCount + _undeleteCount + _transformCount + _defTableCount;
        foreach (var line in new[]
        {
            "[RelightSpike S2] churn probe summary",
            $"  window {seconds:F1} s, {total} events ({total / seconds:F1}/s)",
            $"  add {_addCount}, delete {_deleteCount}, replace {_replaceCount}, undelete {_undeleteCount}",
            $"  transform batches {_transformCount} (objects {_transformObjectCount}), def-table {_defTableCount}",
            $"  distinct objects touched: {_touchedIds.Count}",
        })
        {
            Rhino.RhinoApp.WriteLine(line);
            KrillLogger.Info(line);
        }
    }

    private static void OnAdd(object sender, RhinoObjectEventArgs e) { _addCount++; Touch(e.TheObject); }
    private static void OnDelete(object sender, RhinoObjectEventArgs e) { _deleteCount++; Touch(e.TheObject); }
    /// <summary>
    /// Only the replacing object's Id is recorded, and only when it is not null.
    /// </summary>
    private static void OnReplace(object sender, RhinoReplaceObjectEventArgs e)
    {
        _replaceCount++;
        if (e.NewRhinoObject != null) _touchedIds.Add(e.NewRhinoObject.Id);
    }
    private static void OnUndelete(object sender, RhinoObjectEventArgs e) { _undeleteCount++; Touch(e.TheObject); }
    /// <summary>
    /// Transform events add to the batch and object counts but record no Ids, so transformed
    /// objects do not appear in the distinct-object count.
    /// </summary>
    private static void OnTransform(object sender, RhinoTransformObjectsEventArgs e)
    {
        _transformCount++;
        _transformObjectCount += e.ObjectCount;
    }
    /// <summary>
    /// Instance-definition table events are only counted; they touch no Ids.
    /// </summary>
    private static void OnDefTable(object sender, InstanceDefinitionTableEventArgs e) { _defTableCount++; }
    /// <summary>
    /// Shared by the add, delete and undelete handlers; a null object is skipped, and a repeated Id
    /// does not grow the set.
    /// </summary>
    private static void Touch(Rhino.DocObjects.RhinoObject obj)
    {
        if (obj != null) _touchedIds.Add(obj.Id);
    }
}
