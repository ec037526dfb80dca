using System.Buffers.Binary;
using System.Reflection;
using System.Text;
using App.Mathematics;
using Eto.Forms;
using Krill.Commands;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Interaction;
using Krill.Parsing;
using Krill.Rendering;
using Krill.UI;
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

    [Fact]
    public void ImportDecodesACompressedPly()
    {
        string path = Path.Combine(Path.GetTempPath(), "krill-tests", Guid.NewGuid().ToString("N") + ".ply");
        WriteCompressedPly(path, (2047u << 21, 0xFF0000FFu), ((1023u << 11) | 2047u, 0x00FF00FFu));

        var splat = Import(path);

        Assert.Equal(2, splat.SplatData.Length);
        var a = splat.SplatData.Single(d => d.PositionX < -1000f);
        var b = splat.SplatData.Single(d => d.PositionY < -1000f);
        Assert.Equal((-2000f, 0f, 0f), (a.PositionX, a.PositionY + 0f, a.PositionZ + 0f));
        Assert.Equal((0f, -8000f, -4000f), (b.PositionX + 0f, b.PositionY, b.PositionZ));
        Assert.True(a.ColorR > a.ColorG);
        Assert.True(b.ColorG > b.ColorR);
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

    // ── KrillExportPly (behind the gate: the selection gather and the export the command runs) ──

    [Fact]
    public void ExportWritesTheSelectedInstanceAtItsWorldPlacement()
    {
        var splat = Import(KrillHost.WritePly(5));
        Doc.Objects.Transform(splat.IRefObjectId, Transform.Translation(1000, 0, 0), true);
        RhinoApp.RaiseIdle();

        var written = Export(splat.IRefObjectId, ExportPlyVolumeMode.None, out _);

        Assert.Equal(5, written.Length);
        written = written.OrderBy(w => w.PositionX).ToArray();
        for (int i = 0; i < 5; i++)
        {
            Assert.Equal(i * 0.1 - 1.0, written[i].PositionX, 4);
            Assert.Equal((0.5, -0.25), (Math.Round(written[i].PositionY, 4), Math.Round(written[i].PositionZ, 4)));
            Assert.Equal(-3.0, written[i].ScaleX, 4);
        }
    }

    [Fact]
    public void ExportWithGlobalVolumesDropsTheSplatsInsideACutter()
    {
        var splat = Import(KrillHost.WritePly(10));
        Guid cutter = AddBox(new Point3d(-450, 200, -600), new Point3d(10, 300, -400));
        try
        {
            KrillHost.Run("_KrillAddCutter " + cutter + " _Enter");

            var written = Export(splat.IRefObjectId, ExportPlyVolumeMode.Global, out string path);

            Assert.Equal(new[] { 0.5, 0.6, 0.7, 0.8, 0.9 }, written.Select(s => Math.Round(s.PositionX, 4)).Order());
            Assert.True(File.Exists(path + ".sog"));
        }
        finally
        {
            RemoveVolume(cutter);
        }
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

    [Theory]
    [InlineData(DialogResult.Yes)]
    [InlineData(DialogResult.No)]
    public void OpeningWithAMissingSplatFileRelinksItFromTheFolderOrTheFileTheUserPicks(DialogResult answer)
    {
        using var scratch = new ScratchDoc();
        string ply = KrillHost.WritePly(6);
        Guid proxy = scratch.AddSavedProxy(ply);
        string folder = Path.Combine(Path.GetDirectoryName(ply), Guid.NewGuid().ToString("N"));
        string moved = Path.Combine(folder, Path.GetFileName(ply));
        Directory.CreateDirectory(folder);
        File.Move(ply, moved);
        MessageBox.Answers.Enqueue(answer);
        if (answer == DialogResult.Yes)
            SelectFolderDialog.Folders.Enqueue(folder);
        else
            HostDialogs.FileNames.Enqueue(moved);
        try
        {
            Call(typeof(KrillPlugin), "NotifyPostOpenCorrections", scratch.Doc, Path.Combine(Path.GetDirectoryName(ply), "saved.3dm"));

            Assert.Equal(moved, scratch.Doc.Objects.FindId(proxy).Attributes.GetUserString("Krill_FilePath"));
            Assert.Equal(6, SplatObjectManager.ForDoc(scratch.Doc).GetObjectByProxyId(proxy).SplatData.Length);
        }
        finally
        {
            MessageBox.Answers.Clear();
            SelectFolderDialog.Folders.Clear();
            HostDialogs.FileNames.Clear();
        }
    }

    // ── KrillDeleteSplat ────────────────────────────────────────

    [Fact]
    public void DeleteSplatRemovesTheProxyMarksTheRecordAndPrunesTheDocumentList()
    {
        var splat = Import(KrillHost.WritePly(3), block: false);
        Assert.Contains(splat.ProxyObjectId.ToString(), Doc.Strings.GetValue("Krill_ProxyIds"));
        Doc.Objects.UnselectAll();

        KrillHost.Run("_KrillDeleteSplat " + splat.ProxyObjectId + " _Enter");

        Assert.True(Doc.Objects.FindId(splat.ProxyObjectId)?.IsDeleted ?? true);
        Assert.True(splat.IsDeleted);
        Assert.DoesNotContain(splat.ProxyObjectId.ToString(), Doc.Strings.GetValue("Krill_ProxyIds") ?? string.Empty);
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
    public void AddCutterInsideABlockEditStampsAVolumeLocalToThatBlock()
    {
        var splat = Import(KrillHost.WritePly(3));
        Guid box = AddBox(new Point3d(1e6, 0, 0), new Point3d(1e6 + 1, 1, 1));
        try
        {
            EnterBlockEdit(splat);

            KrillHost.Run("_KrillAddCutter " + box + " _Enter");

            var attrs = Doc.Objects.FindId(box).Attributes;
            Assert.Equal(("BlockLocal", splat.DefId.ToString("D")), (attrs.GetUserString("Krill_VolumeScopeKind"), attrs.GetUserString("Krill_VolumeScopeOwnerId")));
            Assert.DoesNotContain(box, CutterAssignmentHelper.GetGlobalCutIds(Doc));
        }
        finally
        {
            KrillPlugin.GetEditState(Doc).OnCancelExit();
            RemoveVolume(box);
        }
    }

    [Fact]
    public void ABlockLocalCutMadeInBlockEditCullsTheLocalExportOnceTheEditIsClosed()
    {
        var splat = Import(KrillHost.WritePly(10));
        EnterBlockEdit(splat);
        Guid cutter = AddBox(new Point3d(-450, 200, -600), new Point3d(10, 300, -400));
        try
        {
            KrillHost.Run("_KrillAddCutter " + cutter + " _Enter");
            KrillHost.Run("_BlockEditClose");

            var written = Export(splat.IRefObjectId, ExportPlyVolumeMode.Local, out _);

            Assert.Equal(new[] { 0.5, 0.6, 0.7, 0.8, 0.9 }, written.Select(s => Math.Round(s.PositionX, 4)).Order());
        }
        finally
        {
            KrillPlugin.GetEditState(Doc).OnCancelExit();
            RemoveVolume(cutter);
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

    // ── KrillBlockEdit ──────────────────────────────────────────

    [Fact]
    public void BlockEditEntersRhinosBlockEditOnTheBlockSelectedInThePanel()
    {
        var tree = PanelTree();
        var splat = Import(KrillHost.WritePly(3));
        tree.UnselectAll();
        Assert.Contains("select a Krill Block in the panel first", KrillHost.Run("_KrillBlockEdit"));
        foreach (var root in tree.DataStore.OfType<TreeGridItem>())
            root.Expanded = true;
        var rows = tree.VisibleRows;
        tree.SelectRow(Enumerable.Range(0, rows.Count).Single(i => rows[i] is KrillTreeNode n && n.DomainId == splat.DefId));
        try
        {
            KrillHost.Run("_KrillBlockEdit");

            var state = KrillPlugin.GetEditState(Doc);
            Assert.Equal((true, splat.DefId, splat.IRefObjectId), (state.InEdit, state.EditingDefId, state.EditingIRefId));
        }
        finally
        {
            KrillPlugin.GetEditState(Doc).OnCancelExit();
            tree.UnselectAll();
        }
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
        string path = Path.Combine(Path.GetTempPath(), "krill-tests", Guid.NewGuid().ToString("N") + ".ply");
        PlyWriter.Write(Enumerable.Range(0, 6).Select(i =>
            SplatData.Create(i * 0.1f, 0f, 0f, 0f, 0f, 0f, 1f, i % 2 == 0 ? -5f : 0f, -6f, -6f, 0.5f, 0.5f, 0.5f, 0.9f)).ToArray(), path);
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
    public void DiagnosticsReportDescribesTheBlockModelAndScrubsSplatNames()
    {
        string name = "diag-" + Guid.NewGuid().ToString("N");
        Import(KrillHost.WritePly(3, name));
        var command = typeof(KrillCopyDiagnosticsCommand);

        string report = PathRedactor.RedactPaths((string)Call(command, "BuildDiagnosticsReport"));
        report = PathRedactor.ReplaceSegments(report, (IEnumerable<string>)Call(command, "GetSplatDisplayNames"), "<splat_name>");

        Assert.StartsWith("Krill Diagnostics Report", report);
        Assert.Contains("Krill block defs: ", report);
        Assert.Contains("Block edit state: idle", report);
        Assert.Contains("Created splat object '<splat_name>'", report);
        Assert.DoesNotContain(name, report);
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
        Assert.Equal(splat.DefId, KrillPlugin.GetEditState(Doc).EditingDefId);
    }

    private static TreeGridView PanelTree()
    {
        Panels.OpenPanel(typeof(KrillPanel).GUID);
        var panel = Panels.GetPanel<KrillPanel>();
        RhinoApp.RaiseIdle();
        static IEnumerable<Control> Walk(Control c) => c.Controls.SelectMany(Walk).Prepend(c);
        return Walk(panel).OfType<TreeGridView>().First();
    }

    private static object Call(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    /// <summary>What KrillExportPly runs after its gate and dialogs: gather the selection, export it in meters.</summary>
    private SplatData[] Export(Guid selected, ExportPlyVolumeMode volumes, out string path)
    {
        Doc.Objects.UnselectAll();
        Doc.Objects.Select(selected);
        path = Path.Combine(Path.GetTempPath(), "krill-tests", Guid.NewGuid().ToString("N") + ".ply");
        var pairs = Call(typeof(ExportPlyCommand), "GatherSelectionPairs", Doc);
        var result = Call(typeof(ExportPlyCommand), "ExportPairs", Doc, pairs, ExportPlyScope.Selection, volumes, UnitSystem.Meters, path, true);
        Doc.Objects.UnselectAll();
        Assert.Equal(Rhino.Commands.Result.Success, result);
        var read = PlyParser.ParseFull(path);
        Assert.True(read.Success, read.ErrorMessage);
        return read.Splats;
    }

    /// <summary>A one-chunk compressed PLY (box 0..2, 0..4, 0..8; log scale -3) of (packed_position, packed_color) splats.</summary>
    private static void WriteCompressedPly(string path, params (uint Position, uint Color)[] splats)
    {
        string[] box = { "min_x", "min_y", "min_z", "max_x", "max_y", "max_z", "min_scale_x", "min_scale_y", "min_scale_z", "max_scale_x", "max_scale_y", "max_scale_z" };
        var header = new StringBuilder("ply\nformat binary_little_endian 1.0\nelement chunk 1\n");
        foreach (string column in box)
            header.Append("property float ").Append(column).Append('\n');
        header.Append($"element vertex {splats.Length}\nproperty uint packed_position\nproperty uint packed_rotation\nproperty uint packed_scale\nproperty uint packed_color\nend_header\n");
        using var stream = File.Create(path);
        stream.Write(Encoding.ASCII.GetBytes(header.ToString()));
        var bytes = new byte[4];
        foreach (float v in new[] { 0f, 0f, 0f, 2f, 4f, 8f, -3f, -3f, -3f, -3f, -3f, -3f })
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes, v);
            stream.Write(bytes);
        }
        foreach (var (position, color) in splats)
        {
            foreach (uint v in new[] { position, (3u << 30) | (512u << 20) | (512u << 10) | 512u, 0u, color })
            {
                BinaryPrimitives.WriteUInt32LittleEndian(bytes, v);
                stream.Write(bytes);
            }
        }
    }
}
