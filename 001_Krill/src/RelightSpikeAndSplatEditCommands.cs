using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using App.Mathematics;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering.Relight;

namespace Krill.Commands;

[System.Runtime.InteropServices.Guid("40f6585c-0bd7-42a7-b66e-78919c9b1d58")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeHarvestCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeHarvest";

    const ObjectType MeshBearingTypes =
        ObjectType.Mesh | ObjectType.Brep |
        ObjectType.SubD | ObjectType.Extrusion;

    sealed class HarvestStats
    {
        public int CandidateObjects;
        public int CachedMeshObjects;
        public int FallbackMeshedObjects;
        public int EmptyObjects;
        public int ExcludedKrill;
        public int ExcludedOtherType;
        public int ExcludedHidden;
        public long Triangles;
        public long Vertices;
        public long InstancedTriangles;
        public long InstancedVertices;
        public double CachedMs;
        public double FallbackMs;
        public readonly List<(string name, string kind, long tris)> Heaviest =
            new List<(string name, string kind, long tris)>();
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var stats = new HarvestStats();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var defMeasure = new Dictionary<int, (long tris, long verts)>();
        var defInstanceCounts = new Dictionary<int, int>();
        var needsCreate = new List<RhinoObject>();

        var cachedSw = System.Diagnostics.Stopwatch.StartNew();
        foreach (var obj in doc.Objects)
        {
            if (obj == null || obj.IsDeleted) continue;
            if (!obj.Visible) { stats.ExcludedHidden++; continue; }
            if (IsKrillObject(obj)) { stats.ExcludedKrill++; continue; }

            if (obj is InstanceObject inst)
            {
                var def = inst.InstanceDefinition;
                if (def == null) continue;
                if (KrillUserStringKeys.ReadKrillBlockType(def) != null)
                {
                    stats.ExcludedKrill++;
                    continue;
                }
                stats.CandidateObjects++;

                if (!defMeasure.TryGetValue(def.Index, out var m))
                {
                    m = MeasureDefinition(def, doc, stats, new HashSet<int>(), 0);
                    defMeasure[def.Index] = m;
                }
                defInstanceCounts.TryGetValue(def.Index, out var count);
                defInstanceCounts[def.Index] = count + 1;

                stats.InstancedTriangles += m.tris;
                stats.InstancedVertices += m.verts;
                RecordHeaviest(stats, obj, m.tris);
                continue;
            }

            if ((obj.ObjectType & MeshBearingTypes) == 0)
            {
                stats.ExcludedOtherType++;
                continue;
            }

            stats.CandidateObjects++;
            var meshes = obj.GetMeshes(MeshType.Render);
            if (meshes != null && meshes.Length > 0)
            {
                stats.CachedMeshObjects++;
                long tris = AccumulateMeshes(meshes, stats);
                RecordHeaviest(stats, obj, tris);
            }
            else
            {
                needsCreate.Add(obj);
            }
        }
        cachedSw.Stop();
        stats.CachedMs = cachedSw.Elapsed.TotalMilliseconds;

        var fallbackSw = System.Diagnostics.Stopwatch.StartNew();
        foreach (var obj in needsCreate)
        {
            var created = TryCreateRenderMeshes(obj);
            if (created != null && created.Length > 0)
            {
                stats.FallbackMeshedObjects++;
                long tris = AccumulateMeshes(created, stats);
                RecordHeaviest(stats, obj, tris);
            }
            else
            {
                stats.EmptyObjects++;
            }
        }
        fallbackSw.Stop();
        stats.FallbackMs = fallbackSw.Elapsed.TotalMilliseconds;

        sw.Stop();
        Report(doc, stats, defInstanceCounts, sw.Elapsed.TotalMilliseconds);
        return Result.Success;
    }

    static (long tris, long verts) MeasureDefinition(InstanceDefinition def, RhinoDoc doc,
        HarvestStats stats, HashSet<int> visited, int depth)
    {
        if (depth > 8 || !visited.Add(def.Index)) return (0, 0);
        long tris = 0, verts = 0;
        foreach (var child in def.GetObjects())
        {
            if (child == null || IsKrillObject(child)) continue;
            if (child is InstanceObject cinst)
            {
                var cdef = cinst.InstanceDefinition;
                if (cdef != null && KrillUserStringKeys.ReadKrillBlockType(cdef) == null)
                {
                    var got = MeasureDefinition(cdef, doc, stats, visited, depth + 1);
                    tris += got.tris;
                    verts += got.verts;
                }
                continue;
            }
            if ((child.ObjectType & MeshBearingTypes) == 0) continue;
            var meshes = child.GetMeshes(MeshType.Render);
            if (meshes == null || meshes.Length == 0)
                meshes = TryCreateRenderMeshes(child);
            if (meshes == null) continue;
            foreach (var mesh in meshes)
            {
                if (mesh == null) continue;
                tris += mesh.Faces.TriangleCount + 2L * mesh.Faces.QuadCount;
                verts += mesh.Vertices.Count;
            }
        }
        visited.Remove(def.Index);
        return (tris, verts);
    }

    static Mesh[] TryCreateRenderMeshes(RhinoObject obj)
    {
        try
        {
            int made = obj.CreateMeshes(MeshType.Render,
                MeshingParameters.FastRenderMesh, false);
            if (made <= 0) return null;
            return obj.GetMeshes(MeshType.Render);
        }
        catch (Exception ex)
        {
            KrillLogger.Info($"[RelightSpike S2] CreateMeshes failed for {obj.Id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Add the meshes' geometry footprint to the stats, returning just those meshes'
    /// triangles (for the heaviest-object list). Quads count as two triangles.</summary>
    static long AccumulateMeshes(Mesh[] meshes, HarvestStats stats)
    {
        long tris = 0;
        foreach (var mesh in meshes)
        {
            if (mesh == null) continue;
            long t = mesh.Faces.TriangleCount + 2L * mesh.Faces.QuadCount;
            tris += t;
            stats.Vertices += mesh.Vertices.Count;
        }
        stats.Triangles += tris;
        return tris;
    }

    static void RecordHeaviest(HarvestStats stats, RhinoObject obj, long tris)
    {
        if (tris <= 0) return;
        string name = string.IsNullOrEmpty(obj.Attributes.Name)
            ? obj.Id.ToString("N").Substring(0, 8)
            : obj.Attributes.Name;
        stats.Heaviest.Add((name, obj.ObjectType.ToString(), tris));
    }

    static bool IsKrillObject(RhinoObject obj)
    {
        var attrs = obj.Attributes;
        if (attrs == null) return false;
        return !string.IsNullOrEmpty(attrs.GetUserString("Krill_Proxy"))
            || !string.IsNullOrEmpty(attrs.GetUserString("Krill_VolumeKind"))
            || !string.IsNullOrEmpty(attrs.GetUserString("Krill_Cutter"));
    }

    static void Report(RhinoDoc doc, HarvestStats stats,
        Dictionary<int, int> defInstanceCounts, double totalMs)
    {
        long uniqueTris = stats.Triangles;
        long uniqueVerts = stats.Vertices;
        double uniqueMB = (uniqueVerts * 12.0
                           + uniqueTris * 12.0) / (1024.0 * 1024.0);
        double flatMB = ((uniqueVerts + stats.InstancedVertices) * 12.0
                         + (uniqueTris + stats.InstancedTriangles)
                           * 12.0) / (1024.0 * 1024.0);

        var lines = new List<string>
        {
            "[RelightSpike S2] mesh-harvest probe — " + doc.Name,
            $"  total {totalMs:F0} ms (cached pass {stats.CachedMs:F0} ms, fallback meshing {stats.FallbackMs:F0} ms)",
            $"  candidates {stats.CandidateObjects} (cached render meshes {stats.CachedMeshObjects}, fallback-meshed {stats.FallbackMeshedObjects}, empty {stats.EmptyObjects})",
            $"  excluded: krill {stats.ExcludedKrill}, non-mesh-type {stats.ExcludedOtherType}, hidden {stats.ExcludedHidden}",
            $"  unique geometry: {uniqueTris:N0} tris / {uniqueVerts:N0} verts -> est. upload {uniqueMB:F1} MB (pos+idx)",
            $"  with per-def instancing counted flat: {uniqueTris + stats.InstancedTriangles:N0} tris ({flatMB:F1} MB if NOT instanced — A3 uploads per-def, so the real cost is the unique line)",
            $"  block defs used: {defInstanceCounts.Count} (instances {defInstanceCounts.Values.Sum()})"
        };
        foreach (var h in stats.Heaviest.OrderByDescending(h => h.tris).Take(10))
            lines.Add($"    heavy: {h.tris,12:N0} tris  {h.kind,-10}  {h.name}");

        foreach (var line in lines)
        {
            RhinoApp.WriteLine(line);
            KrillLogger.Info(line);
        }
    }
}

/// <summary>Toggles coverage-weighted relight reception.</summary>
[System.Runtime.InteropServices.Guid("2bd7101d-27e2-459e-985b-be3be185ad79")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeOpacityWeightCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeOpacityWeight";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        bool weighted = KrillRelightState.OpacityWeightReception =
            !KrillRelightState.OpacityWeightReception;
        string receptionLabel = weighted ? "COVERAGE-WEIGHTED" : "FULL (all pixels)";
        KrillLogger.Info($"Relight opacity-weighted reception: {receptionLabel}.");
        RhinoApp.WriteLine($"Krill: relight opacity-weighted reception = {receptionLabel}.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>Seal-fill strength (0 = off, 1 = full).</summary>
[System.Runtime.InteropServices.Guid("3875023a-706b-4cba-bbb6-1a81de070e2c")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeSealFillCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeSealFill";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        double cur = KrillRelightState.SealFillStrength;
        double input = cur;
        var r = Rhino.Input.RhinoGet.GetNumber(
            $"Relight seal-fill strength (0 = off, 1 = full; current {cur:F2})",
            false, ref input, 0.0, 1.0);
        if (r != Result.Success) return r;

        KrillRelightState.SealFillStrength = (float)input;
        KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.SealFillPayload
        {
            Strength = (float)input
        });
        KrillLogger.Info($"Relight seal-fill strength = {input:F2}.");
        RhinoApp.WriteLine($"Krill: relight seal-fill strength = {input:F2}.");
        if (!KrillRelightState.RelightEnabled)
            RhinoApp.WriteLine("Krill: relight is OFF — run KrillToggleRelight to see the effect.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>Sets the proxy self-shadow receiver bias (0 to 0.05).</summary>
[System.Runtime.InteropServices.Guid("58817ca0-9a7a-4df9-a2c6-2a80ac6eebfd")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeSelfShadowBiasCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeSelfShadowBias";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        double cur = KrillRelightState.ProxySelfShadowBias;
        double input = cur;
        var r = Rhino.Input.RhinoGet.GetNumber(
            $"Proxy self-shadow receiver bias (0 = max acne, 0.05 = self-shadow ~off; current {cur:F4})",
            false, ref input, 0.0, 0.05);
        if (r != Result.Success) return r;

        KrillRelightState.ProxySelfShadowBias = (float)input;
        KrillLogger.Info($"Relight spike proxy self-shadow bias = {input:F4}.");
        RhinoApp.WriteLine($"Krill: relight proxy self-shadow bias = {input:F4}.");
        if (!KrillRelightState.RelightEnabled)
            RhinoApp.WriteLine("Krill: relight is OFF — run KrillToggleRelight to see the effect.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>Cycles the relight shadow-map resolution
/// (2048 -> 4096 -> 8192 -> 1024 -> 2048).</summary>
[System.Runtime.InteropServices.Guid("35dd76f4-6c1b-45eb-b3c3-c91793c3fc12")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeShadowResCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeShadowRes";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        int cur = KrillRelightState.ShadowMapSize;
        int next = cur == 2048 ? 4096 : cur == 4096 ? 8192 : cur == 8192 ? 1024 : 2048;
        KrillRelightState.ShadowMapSize = next;
        KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.ShadowMapSizePayload { Size = next });
        KrillLogger.Info($"Relight shadow-map resolution = {next}x{next}.");
        RhinoApp.WriteLine($"Krill: relight shadow-map resolution = {next}x{next}.");
        if (!KrillRelightState.RelightEnabled)
            RhinoApp.WriteLine("Krill: relight is OFF — the size applies when relight is enabled.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

/// <summary>Sets how much a fully-shadowed relit pixel darkens (0 = no
/// directional shadow darkening, 1 = shadowed goes black).</summary>
[System.Runtime.InteropServices.Guid("f3a80c15-6b2d-4f7e-9c44-8e15d0a2b761")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeShadowTuneCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeShadowTune";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        double cur = KrillRelightState.ShadowMaxDrop;
        double input = cur;
        var r = Rhino.Input.RhinoGet.GetNumber(
            $"Relight shadow max drop (0 = no darkening, 1 = black; current {cur:F2})",
            false, ref input, 0.0, 1.0);
        if (r != Result.Success) return r;

        KrillRelightState.ShadowMaxDrop = (float)input;
        KrillLogger.Info($"Relight spike shadow max drop = {input:F2}.");
        RhinoApp.WriteLine($"Krill: relight shadow max drop = {input:F2}.");
        if (!KrillRelightState.RelightEnabled)
            RhinoApp.WriteLine("Krill: relight is OFF — run KrillToggleRelight to see the effect.");
        doc.Views.Redraw();
        return Result.Success;
    }
}

[System.Runtime.InteropServices.Guid("9a23ec40-fc3d-4f85-a856-a522ffca7efa")]
[CommandStyle(Style.Hidden)]
public sealed class KrillRelightSpikeTelemetryCommand : Command
{
    public override string EnglishName => "KrillRelightSpikeTelemetry";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        KrillRelightTelemetry.Invalidate();
        var vp = doc.Views.ActiveView?.ActiveViewport;
        var snap = KrillRelightTelemetry.Get(doc, vp);

        void Emit(string line)
        {
            RhinoApp.WriteLine(line);
            KrillLogger.Info(line);
        }

        Emit($"[RelightSpike A1] active-viewport snapshot (mode '{vp?.DisplayMode?.EnglishName ?? "?"}')");
        Emit($"  modeClass={snap.ModeClass:F0} (0=off 1=Shaded 2=Rendered 3=Arctic)");
        Emit($"  sunDir=({snap.SunDirX:F3}, {snap.SunDirY:F3}, {snap.SunDirZ:F3})" +
             $" intensity={snap.SunIntensity:F2}");
        Emit($"  skylight={snap.SkylightIntensity:F2} ao={snap.AoStrength:F2} " +
             $"shadowIntensity={snap.ShadowIntensity:F2} shadowColor=({snap.ShadowColorR:F2}, {snap.ShadowColorG:F2}, {snap.ShadowColorB:F2})");

        Emit("[RelightSpike A1] class map for all installed modes (saved defs by Id):");
        foreach (var desc in DisplayModeDescription.GetDisplayModes())
        {
            var attrs = DisplayModeDescription.GetDisplayMode(desc.Id)?.DisplayAttributes;
            float cls = KrillRelightTelemetry.ClassifyLighting(attrs);
            string scheme = attrs?.LightingScheme.ToString() ?? "?";
            string shadows = attrs?.ShadowsOn.ToString() ?? "?";
            Emit($"  class={cls:F0}  scheme={scheme,-18} shadowsOn={shadows,-5} {desc.EnglishName}");
        }
        return Result.Success;
    }
}

/// <summary>
/// <c>KrillSplatEdit</c> — starts splat selection on the splats of the Krill block being edited.
/// Running it again while active stops the selection.
/// </summary>
public sealed class KrillSplatEditCommand : Command
{
    public override string EnglishName => "KrillSplatEdit";

    /// <summary>True while splat selection runs on an edited Krill block.</summary>
    internal static bool IsSessionActive() => SplatSelectionManager.IsActive();

    /// <summary>The splat object of the running selection session, or null.</summary>
    internal static SplatObject ActiveSelectedObject
    {
        get
        {
            var doc = RhinoDoc.ActiveDoc;
            System.Guid defId = SplatSelectionManager.ActiveDefId();
            if (doc == null || defId == System.Guid.Empty) return null;
            return SplatObjectManager.ForDoc(doc).GetAllObjects()
                .FirstOrDefault(o => o != null && !o.IsDeleted && o.DefId == defId && o.SplatData is { Length: > 0 });
        }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (doc == null) return Result.Failure;

        if (SplatSelectionManager.IsActive()) { SplatSelectionManager.StopSelection(); return Result.Success; }

        if (EulaGate.EnsureAccepted())
            return Result.Cancel;

        System.Guid defId = System.Guid.Empty;
        var editState = KrillPlugin.GetEditState(doc);
        if (editState is { InEdit: true, EditingDefId: var d }) defId = d;
        if (defId == System.Guid.Empty)
        {
            Rhino.RhinoApp.WriteLine("KrillSplatEdit: enter a block edit on a Krill block first (double-click the block), then run this command.");
            return Result.Cancel;
        }

        var splatObject = SplatObjectManager.ForDoc(doc).GetAllObjects()
            .FirstOrDefault(o => o != null && !o.IsDeleted && o.DefId == defId && o.SplatData is { Length: > 0 });
        if (splatObject == null)
        {
            Rhino.RhinoApp.WriteLine("KrillSplatEdit: the selected block carries no loaded splat data.");
            return Result.Cancel;
        }

        if (!SplatSelectionManager.StartSelection(doc, splatObject)) return Result.Cancel;
        return Result.Success;
    }
}

/// <summary>Hide the splats selected in the splat edit mode.</summary>
public sealed class KrillSplatDeleteSelectedCommand : Command
{
    public override string EnglishName => "KrillSplatDeleteSelected";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!SplatSelectionManager.IsActive())
        {
            Rhino.RhinoApp.WriteLine("KrillSplatDeleteSelected: run KrillSplatEdit first.");
            return Result.Cancel;
        }
        if (SplatSelectionManager.SelectedCount() == 0)
        {
            Rhino.RhinoApp.WriteLine("KrillSplatDeleteSelected: no splats selected.");
            return Result.Cancel;
        }
        return SplatSelectionManager.HideSelectedSplats() > 0 ? Result.Success : Result.Nothing;
    }
}

/// <summary>Restore every hidden splat.</summary>
public sealed class KrillSplatRestoreAllCommand : Command
{
    public override string EnglishName => "KrillSplatRestoreAll";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!SplatSelectionManager.IsActive())
        {
            Rhino.RhinoApp.WriteLine("KrillSplatRestoreAll: run KrillSplatEdit first.");
            return Result.Cancel;
        }
        int n = SplatSelectionManager.UnhideAllSplats();
        Rhino.RhinoApp.WriteLine(n > 0 ? $"Krill: {n:N0} splat(s) restored." : "Krill: nothing to restore.");
        return Result.Success;
    }
}
