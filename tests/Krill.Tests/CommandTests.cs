using System.Reflection;
using App.Mathematics;
using Krill.Commands;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Interaction;
using Krill.Rendering;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace Krill.Tests;

/// <summary>The user commands of jobs.md section 1a; gated ones begin behind the gate.</summary>
[Collection("Krill")]
public class CommandTests
{
    private readonly KrillHost _host;

    public CommandTests(KrillHost host) => _host = host;

    private RhinoDoc Doc => _host.Doc;

    // ── KrillImportPly ──────────────────────────────────────────

    [Theory]
    [InlineData(null, "Meters", 1000.0)]
    [InlineData(UnitSystem.Feet, "Feet", 304.8)]
    public void ImportConvertsFromTheSourceUnitsIntoTheRhinoFrame(UnitSystem? sourceUnits, string stored, double scale)
    {
        var splat = Import(KrillHost.WritePly(3), sourceUnits: sourceUnits);

        var s = splat.SplatData.Single(d => d.PositionX < -0.15 * scale);
        Assert.Equal(-0.2 * scale, s.PositionX, 3);
        Assert.Equal(0.25 * scale, s.PositionY, 3);
        Assert.Equal(-0.5 * scale, s.PositionZ, 3);
        Assert.Equal(-3 + Math.Log(scale), s.ScaleX, 4);
        Assert.Equal(stored, Doc.Objects.FindId(splat.ProxyObjectId).Attributes.GetUserString("Krill_SourceUnits"));
    }

    [Fact]
    public void ReimportIntoAnExistingProxyKeepsItsStoredUnitsAndRestoresItsCutterLinks()
    {
        string path = KrillHost.WritePly(4);
        var splat = Import(path, block: false, sourceUnits: UnitSystem.Feet);
        var proxy = Doc.Objects.FindId(splat.ProxyObjectId);
        var cutterId = Guid.NewGuid();
        proxy.Attributes.SetUserString(CutterAssignmentHelper.KeyCutterIds, cutterId.ToString("D"));

        Assert.True(ImportPlyCommand.ImportPlyFile(path, Doc, splat.ProxyObjectId, skipAutoFolder: true, skipAutoZoom: true));

        Assert.Same(splat, SplatObjectManager.ForDoc(Doc).GetObjectByProxyId(proxy.Id));
        Assert.Equal(-0.3 * 304.8, splat.SplatData.Min(s => s.PositionX), 3);
        Assert.Equal(new[] { cutterId }, splat.Cutters);
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("ply\nformat binary_little_endian 1.0\nelement vertex 0\nproperty float x\nend_header\n")]
    public void ImportOfAMissingOrEmptyPlyFailsAndAddsNothing(string content)
    {
        string path = Path.Combine(Path.GetTempPath(), "krill-tests", Guid.NewGuid().ToString("N") + ".ply");
        if (content != "missing")
            File.WriteAllText(path, content);
        int before = SplatObjectManager.ForDoc(Doc).Count;

        Assert.False(ImportPlyCommand.ImportPlyFile(path, Doc));

        Assert.Equal(before, SplatObjectManager.ForDoc(Doc).Count);
    }

    // ── KrillRelinkSplatFile (behind the gate: ProxyFileStatusHelper) ──

    [Fact]
    public void RelinkPointsTheProxyAtAnotherPlyAndReloadsIt()
    {
        var splat = Import(KrillHost.WritePly(10));
        string other = KrillHost.WritePly(4);

        Assert.True(ProxyFileStatusHelper.RelinkAndReload(Doc, splat.ProxyObjectId, other));

        var proxy = Doc.Objects.FindId(splat.ProxyObjectId);
        Assert.Equal(other, proxy.Attributes.GetUserString("Krill_FilePath"));
        Assert.Equal((other, 4), (splat.FilePath, splat.SplatData.Length));
        Assert.Equal(2, ((PointCloud)proxy.Geometry).Count);
    }

    [Theory]
    [InlineData(".txt", true)]
    [InlineData(".ply", false)]
    public void RelinkRefusesANonPlyOrMissingFileAndLeavesTheProxy(string extension, bool exists)
    {
        var splat = Import(KrillHost.WritePly(3));
        string target = Path.Combine(Path.GetTempPath(), "krill-tests", Guid.NewGuid().ToString("N") + extension);
        if (exists)
            File.WriteAllText(target, "ply");

        Assert.False(ProxyFileStatusHelper.RelinkAndReload(Doc, splat.ProxyObjectId, target));

        Assert.Equal(splat.FilePath, Doc.Objects.FindId(splat.ProxyObjectId).Attributes.GetUserString("Krill_FilePath"));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public void RelinkFromAFolderFindsTheFileByNameUnlessItIsAmbiguous(int copies, bool relinked)
    {
        string path = KrillHost.WritePly(3);
        var splat = Import(path);
        string folder = Path.Combine(Path.GetTempPath(), "krill-tests", Guid.NewGuid().ToString("N"));
        string found = null;
        for (int i = 0; i < copies; i++)
        {
            Directory.CreateDirectory(Path.Combine(folder, "sub" + i));
            found = Path.Combine(folder, "sub" + i, Path.GetFileName(path));
            File.Copy(path, found);
        }

        Assert.Equal(relinked, ProxyFileStatusHelper.RelinkFromFolder(Doc, splat.ProxyObjectId, folder, true));

        Assert.Equal(relinked ? found : path, Doc.Objects.FindId(splat.ProxyObjectId).Attributes.GetUserString("Krill_FilePath"));
    }

    // ── KrillDeleteSplat ────────────────────────────────────────

    [Fact]
    public void DeleteSplatRemovesTheProxyMarksTheRecordAndPrunesTheDocumentList()
    {
        var splats = new[] { Import(KrillHost.WritePly(3), block: false), Import(KrillHost.WritePly(3), block: false) };
        Assert.Contains(splats[0].ProxyObjectId.ToString(), Doc.Strings.GetValue("Krill_ProxyIds"));
        Doc.Objects.UnselectAll();

        KrillHost.Run("_KrillDeleteSplat " + splats[0].ProxyObjectId + " " + splats[1].ProxyObjectId + " _Enter");

        foreach (var splat in splats)
        {
            Assert.True(Doc.Objects.FindId(splat.ProxyObjectId)?.IsDeleted ?? true);
            Assert.True(splat.IsDeleted);
            Assert.DoesNotContain(splat.ProxyObjectId.ToString(), Doc.Strings.GetValue("Krill_ProxyIds") ?? string.Empty);
        }
    }

    // ── KrillAddCutter / KrillAddCropVolume ─────────────────────

    [Theory]
    [InlineData("KrillAddCutter", "Cut", "Cutter", CutterAssignmentHelper.KeyGlobalCutIds)]
    [InlineData("KrillAddCropVolume", "Crop", "Crop", CropVolumeAssignmentHelper.KeyGlobalCropIds)]
    public void AddVolumeStampsAClosedMeshAsAGlobalVolume(string command, string kind, string type, string globalKey)
    {
        Guid box = AddBox(new Point3d(1e6, 0, 0), new Point3d(1e6 + 1, 1, 1));
        try
        {
            string output = KrillHost.Run("_" + command + " " + box + " _Enter");

            var attrs = Doc.Objects.FindId(box).Attributes;
            Assert.Contains($"added 1 global {kind.ToLowerInvariant()} volume(s)", output);
            Assert.Equal((kind, type, "Global"), (attrs.GetUserString("Krill_VolumeKind"), attrs.GetUserString("Krill_Type"), attrs.GetUserString("Krill_VolumeScopeKind")));
            Assert.StartsWith(kind + " ", attrs.GetUserString("Krill_VolumeName"));
            Assert.Contains(box.ToString("D"), Doc.Strings.GetValue(globalKey));
        }
        finally
        {
            RemoveVolume(box);
        }
    }

    [Fact]
    public void AddCutterRefusesAnOpenMesh()
    {
        var open = new Mesh();
        open.Vertices.Add(0, 0, 0);
        open.Vertices.Add(1, 0, 0);
        open.Vertices.Add(0, 1, 0);
        open.Faces.AddFace(0, 1, 2);
        Guid id = Doc.Objects.Add(open, null);
        Doc.Objects.UnselectAll();

        string output = KrillHost.Run("_KrillAddCutter " + id + " _Enter");

        Assert.Contains("no eligible geometry selected", output);
        Assert.Null(Doc.Objects.FindId(id).Attributes.GetUserString("Krill_VolumeKind"));
    }

    // ── KrillRemoveCutter ───────────────────────────────────────

    [Fact]
    public void RemoveCutterUnlinksTheCutterFromTheProxy()
    {
        var splat = Import(KrillHost.WritePly(3), block: false);
        Guid cutter = AddBox(new Point3d(1e6, 0, 0), new Point3d(1e6 + 1, 1, 1));
        splat.Cutters.Add(cutter);
        CutterAssignmentHelper.SyncCutterIdsToProxy(Doc, splat);
        Doc.Objects.UnselectAll();

        KrillHost.Run($"_KrillRemoveCutter {splat.ProxyObjectId} _Enter {cutter} _Enter");

        Assert.Empty(splat.Cutters);
        Assert.Empty(CutterAssignmentHelper.GetCutterIdsFromProxy(Doc.Objects.FindId(splat.ProxyObjectId)));
    }

    // ── KrillBlockVariant ───────────────────────────────────────

    [Fact]
    public void BlockVariantDuplicatesTheBlockWithSharedSplatDataAndPlacesItWhereTheSourceIs()
    {
        var splat = Import(KrillHost.WritePly(3));
        Doc.Objects.Transform(splat.IRefObjectId, Transform.Translation(0, 500, 0), true);
        Doc.Objects.UnselectAll();
        string name = "Look " + Guid.NewGuid().ToString("N");

        KrillHost.Run($"_KrillBlockVariant {splat.IRefObjectId} \"{name}\"");

        var def = Doc.InstanceDefinitions.Find(name);
        Assert.Equal("splat", def.GetUserString("Krill_BlockType"));
        var variant = SplatObjectManager.ForDoc(Doc).GetAllObjects().Single(o => o.DefId == def.Id);
        Assert.Same(splat.SplatData, variant.SplatData);
        var instance = (InstanceObject)Doc.Objects.FindId(variant.IRefObjectId);
        Assert.Equal(((InstanceObject)Doc.Objects.FindId(splat.IRefObjectId)).InstanceXform, instance.InstanceXform);
        Assert.Equal(variant.Id.ToString("D"), Doc.Objects.FindId(variant.ProxyObjectId).Attributes.GetUserString("Krill_SplatId"));
    }

    // ── KrillSplatEdit / KrillSplatDeleteSelected / KrillSplatRestoreAll ──

    [Fact]
    public void SplatEditSelectsByRectangleThenDeleteSelectedHidesAndRestoreAllUnhides()
    {
        string path = KrillHost.WritePly(10);
        var splat = Import(path);
        EnterBlockEdit(splat);
        try
        {
            Assert.True(SplatSelectionManager.StartSelection(Doc, splat));
            var view = Doc.Views.ActiveView;
            MouseCallback.Send(MouseEvent.Down, view, new System.Drawing.Point(0, 0));
            MouseCallback.Send(MouseEvent.Move, view, new System.Drawing.Point(600, 400));
            MouseCallback.Send(MouseEvent.Up, view, new System.Drawing.Point(1199, 799));
            Assert.Equal(10, SplatSelectionManager.SelectedCount());

            KrillHost.Run("_KrillSplatDeleteSelected");
            Assert.Equal(10, splat.DeletionMask.HiddenCount);

            Assert.Contains("10 splat(s) restored", KrillHost.Run("_KrillSplatRestoreAll"));
            Assert.True(splat.DeletionMask.IsEmpty);
        }
        finally
        {
            KrillHost.Run("_KrillSplatEdit");
            KrillPlugin.GetEditState(Doc).OnCancelExit();
        }
        Assert.False(SplatSelectionManager.IsActive());
    }

    [Fact]
    public void SizeFilterAcceptDeletesTheSplatsOutsideTheLiveDeleteRange()
    {
        Assert.Contains("run KrillSplatEdit first", KrillHost.Run("_KrillSplatSizeFilterAccept"));
        string path = KrillHost.WritePly(Enumerable.Range(0, 6).Select(i =>
            SplatData.Create(i * 0.1f, 0f, 0f, 0f, 0f, 0f, 1f, i % 2 == 0 ? -5f : 0f, -6f, -6f, 0.5f, 0.5f, 0.5f, 0.9f)).ToArray());
        var splat = Import(path);
        EnterBlockEdit(splat);
        try
        {
            Assert.True(SplatSelectionManager.StartSelection(Doc, splat));
            float small = (float)splat.SplatData.Min(d => KrillSplatSizeFilter.LocalSigma(d));
            KrillSplatSizeFilter.Apply(Doc, splat, KrillSplatSizeFilterMode.DeletePreview, small * 0.9f, small * 1.1f);

            Assert.Contains("3 splat(s) deleted by size filter", KrillHost.Run("_KrillSplatSizeFilterAccept"));
            Assert.Equal(3, splat.DeletionMask.HiddenCount);
            Assert.Equal(KrillSplatSizeFilterMode.SelectionFilter, KrillSplatSizeFilter.Mode);
        }
        finally
        {
            KrillSplatSizeFilter.Reset(Doc);
            KrillHost.Run("_KrillSplatEdit");
            KrillPlugin.GetEditState(Doc).OnCancelExit();
        }
    }

    // ── KrillCopyDiagnostics (behind the gate: the report builder) ──

    [Fact]
    public void DiagnosticsReportDescribesTheBlockModel()
    {
        Import(KrillHost.WritePly(3));
        int blocks = KrillPlugin.GetDefRegistry(Doc).Count;

        string report = (string)Call(typeof(KrillCopyDiagnosticsCommand), "BuildDiagnosticsReport");

        Assert.StartsWith("Krill Diagnostics Report", report);
        Assert.Contains($"Krill block defs: {blocks} ({blocks} splat)", report);
        Assert.Contains("Block edit state: idle", report);
    }

    // ── KrillToggleSnap / KrillFalseColor ───────────────────────

    [Fact]
    public void ToggleSnapFlipsSplatCentreSnapping()
    {
        bool before = SnapPointManager.Enabled;

        string output = KrillHost.Run("_KrillToggleSnap");

        Assert.Equal(!before, SnapPointManager.Enabled);
        Assert.Contains(before ? "center-snap: OFF" : "center-snap: ON", output);
        KrillHost.Run("_KrillToggleSnap");
        Assert.Equal(before, SnapPointManager.Enabled);
    }

    [Theory]
    [InlineData(0, "ByDepth", 2)]
    [InlineData(6, "_Enter", 0)]
    public void FalseColorPicksAModeOrStepsToTheNext(int current, string input, int expected)
    {
        KrillAppearanceState.FalseColorMode = current;
        try
        {
            string output = KrillHost.Run("_KrillFalseColor " + input);

            Assert.Equal(expected, KrillAppearanceState.FalseColorMode);
            Assert.Contains("Krill: false colour — ", output);
        }
        finally
        {
            KrillAppearanceState.FalseColorMode = 0;
        }
    }

    // ── KrillOpenCullingConfig ──────────────────────────────────

    [Fact]
    public void OpenCullingConfigEnsuresTheConfigAndReportsItsPathWhenNoOpenerExists()
    {
        string pathVariable = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Path.GetTempPath(), "krill-tests", "no-opener"));
        try
        {
            KrillHost.Run("_KrillOpenCullingConfig");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", pathVariable);
        }

        var recent = KrillLogger.GetRecentEntries(5).Select(e => e.Message).ToList();
        Assert.Contains(recent, m => m.StartsWith("Failed to open culling config."));
        Assert.Contains("Config file = " + CullingProfileConfigService.ConfigFilePath, recent);
        Assert.True(CullingProfileConfigService.TryReloadFromDisk(out string error), error);
    }

    // ── helpers ─────────────────────────────────────────────────

    private SplatObject Import(string path, bool block = true, UnitSystem? sourceUnits = null) =>
        KrillHost.Import(Doc, path, sourceUnits, block);

    private Guid AddBox(Point3d min, Point3d max)
    {
        var mesh = Mesh.CreateFromBrep(Brep.CreateFromBox(new BoundingBox(min, max)), null)[0];
        Guid id = Doc.Objects.Add(mesh, null);
        Doc.Objects.UnselectAll();
        return id;
    }

    private void RemoveVolume(Guid id)
    {
        CutterAssignmentHelper.RemoveGlobalCutIds(Doc, new[] { id });
        CropVolumeAssignmentHelper.RemoveGlobalCropIds(Doc, new[] { id });
        Doc.Objects.Delete(id, true);
    }

    private void EnterBlockEdit(SplatObject splat)
    {
        Doc.Objects.UnselectAll();
        Doc.Objects.Select(splat.IRefObjectId);
        KrillHost.Run("_BlockEdit");
    }

    private static object Call(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
}
