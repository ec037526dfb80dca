using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using App.Mathematics;
using Clipping;
using Krill.Commands;
using Krill.Conduits;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Parsing;
using Krill.Rendering;
using Krill.UI;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Xunit;

namespace Krill.Tests;

/// <summary>A document of its own for one test (Rhino raises NewDocument); closing it restores the active one.</summary>
internal sealed class ScratchDoc : IDisposable
{
    private readonly RhinoDoc _previous = RhinoDoc.ActiveDoc;

    public RhinoDoc Doc { get; } = RhinoDoc.Create();
    public RhinoView View => Doc.Views.ActiveView;
    public RhinoViewport Viewport => View.MainViewport;

    /// <summary>A PLY of <paramref name="count"/> splats on a 3 x 3 grid of columns, written by Krill's own writer.</summary>
    public static string WriteGridPly(int count)
    {
        var splats = new SplatData[count];
        for (int i = 0; i < count; i++)
            splats[i] = SplatData.Create(i % 3 * 0.2f, i / 3 % 3 * 0.2f, i / 9 * 0.2f, 0f, 0f, 0f, 1f, -3f, -3f, -3f, 0.2f, 0.4f, 0.6f, 0.9f);
        string path = Path.Combine(Path.GetTempPath(), "krill-tests", Guid.NewGuid().ToString("N") + ".ply");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        PlyWriter.Write(splats, path);
        return path;
    }

    /// <summary>Imports a fresh PLY as the plug-in does; <paramref name="legacy"/> leaves the proxy at the document root.</summary>
    public SplatObject Import(int count, bool legacy = false)
    {
        string path = WriteGridPly(count);
        Assert.True(ImportPlyCommand.ImportPlyFile(path, Doc, skipAutoFolder: legacy));
        return SplatObjectManager.ForDoc(Doc).GetAllObjects().Single(s => s.FilePath == path);
    }

    /// <summary>
    /// Imports and lets Krill's background optimisation of the file (its SOG sidecar) finish and activate on idle:
    /// the splats then carry the stable identity per-splat editing needs.
    /// </summary>
    public SplatObject ImportOptimised(int count)
    {
        SplatObject splat = Import(count);
        WaitForOptimisation(splat);
        return splat;
    }

    public static void WaitForOptimisation(SplatObject splat)
    {
        var watch = Stopwatch.StartNew();
        while (SogSidecarStore.IsDisplayOptimizationInFlight(splat.FilePath) && watch.ElapsedMilliseconds < 10000)
        {
            Thread.Sleep(10);
            RhinoApp.RaiseIdle();
        }
    }

    /// <summary>A proxy cloud as a saved document holds it: Krill's marks and its file, no splat record.</summary>
    public Guid AddSavedProxy(string filePath, string relativePath = null)
    {
        var attrs = new ObjectAttributes();
        attrs.SetUserString("Krill_Proxy", "true");
        attrs.SetUserString("Krill_FilePath", filePath);
        if (relativePath != null) attrs.SetUserString("Krill_RelativePath", relativePath);
        var cloud = new PointCloud();
        cloud.Add(new Point3d(0, 0, 0));
        cloud.Add(new Point3d(100, 100, 100));
        return Doc.Objects.AddPointCloud(cloud, attrs);
    }

    /// <summary>A Krill block as a saved document holds it: the tagged definition around a saved proxy, one instance.</summary>
    public Guid AddSavedBlock(string filePath, Transform placement, out Guid instanceId)
    {
        RhinoObject proxy = Doc.Objects.FindId(AddSavedProxy(filePath));
        int index = Doc.InstanceDefinitions.Add("Saved " + Guid.NewGuid().ToString("N"), "", Point3d.Origin,
            new[] { proxy.Geometry }, new[] { proxy.Attributes });
        Doc.Objects.Delete(proxy, true);
        Doc.InstanceDefinitions[index].SetUserString("Krill_BlockType", "splat");
        instanceId = Doc.Objects.AddInstanceObject(index, placement);
        return Doc.InstanceDefinitions[index].GetObjectIds()[0];
    }

    public System.Drawing.Point ToScreen(Point3d world)
    {
        Point2d p = Viewport.WorldToClient(world);
        return new System.Drawing.Point((int)Math.Round(p.X), (int)Math.Round(p.Y));
    }

    public void Dispose()
    {
        Doc.Close();
        if (_previous != null && RhinoDoc.OpenDocuments().Contains(_previous))
            RhinoDoc.ActiveDoc = _previous;
    }
}

/// <summary>Section 3: the conduits, mouse callbacks and tools the plug-in joins to Rhino's views.</summary>
[Collection("Krill")]
public class ViewportTests
{
    private readonly KrillHost _host;

    public ViewportTests(KrillHost host) => _host = host;

    private static Point3d Centre(SplatData s) => new Point3d(s.PositionX, s.PositionY, s.PositionZ);

    private static IEnumerable<DrawCall> Calls(RhinoView view, string method) =>
        view.LastFrame.DrawCalls.Where(c => c.Method == method);

    [Fact]
    public void WhileKrillOptimisesAFileItsProxyStandsInUnderAStatusLineThenHides()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10, legacy: true);   // a document-level proxy; the optimisation ends on idle
        Guid pointId = scratch.Doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(1, 2, 3)));
        List<Guid> Drawn() => Calls(scratch.View, "DrawObject").Select(c => ((RhinoObject)c.Arguments[0]).Id).ToList();
        bool Status() => Calls(scratch.View, "Draw2dText").Any(c => ((string)c.Arguments[0]).Contains(splat.DisplayName));

        scratch.View.Redraw();
        Assert.Contains(splat.ProxyObjectId, Drawn());
        Assert.True(Status());

        ScratchDoc.WaitForOptimisation(splat);
        scratch.View.Redraw();
        Assert.Contains(pointId, Drawn());
        Assert.DoesNotContain(splat.ProxyObjectId, Drawn());
        Assert.False(Status());
    }

    [Fact]
    public void ASelectedKrillBlockInstanceGetsCornerBracketsAtItsPlacedBox()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10);
        scratch.Doc.Objects.Transform(splat.IRefObjectId, Transform.Translation(50, 0, 0), true);
        RhinoObject instance = scratch.Doc.Objects.FindId(splat.IRefObjectId);
        instance.Select(true);

        scratch.View.Redraw();

        var brackets = Calls(scratch.View, "DrawLine").Where(c => (Color)c.Arguments[1] == Color.White)
            .Select(c => (Line)c.Arguments[0]).ToList();
        Assert.Equal(24, brackets.Count);
        foreach (Point3d corner in instance.Geometry.GetBoundingBox(true).GetCorners())
            Assert.Equal(3, brackets.Count(l => l.From.DistanceTo(corner) < 1e-6));
    }

    [Fact]
    public void InGlobalVolumeEditTheBlockEditorShowsGlobalVolumesAsMutedWires()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10);
        Guid cutter = scratch.Doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(-5, -5, -5), new Point3d(5, 5, 5))));
        KrillHost.Run($"_KrillAddCutter {cutter} _Enter");
        Assert.False(string.IsNullOrEmpty(scratch.Doc.Objects.FindId(cutter).Attributes.GetUserString("Krill_VolumeKind")));
        scratch.Doc.Objects.Select(splat.IRefObjectId);
        KrillHost.Run("_BlockEdit");
        KrillPanel.IsEditMode = true;
        try
        {
            scratch.View.Redraw();
        }
        finally
        {
            KrillPanel.IsEditMode = false;
        }

        var wires = Calls(scratch.View, "DrawMeshWires").ToList();
        Assert.NotEmpty(wires);
        Assert.All(wires, c => Assert.Equal(96, ((Color)c.Arguments[1]).A));
    }

    [Fact]
    public void ThePipelineDebugOverlayRunsTheSceneRendererOverTheDocumentsBlock()
    {
        // Enabled as a developer would: the only route into the scene renderer, SOG reader and packet traversal.
        using var scratch = new ScratchDoc();
        scratch.ImportOptimised(20);
        Phase3PipelineDebugConduit.Instance.Enabled = true;
        try
        {
            scratch.View.Redraw();
        }
        finally
        {
            Phase3PipelineDebugConduit.Instance.Enabled = false;
        }

        var text = Calls(scratch.View, "Draw2dText").Where(c => ((Point2d)c.Arguments[2]).X == 20).ToList();
        Assert.StartsWith("Krill Phase 3 pipeline", (string)text[0].Arguments[0]);
        Assert.Equal(Color.Cyan, (Color)text[0].Arguments[1]);
        Assert.StartsWith("Volumes: 1 ", (string)text[1].Arguments[0]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HoveringOverSplatsDuringAPointPickOffersTheirCentresAsASnapCloudUntilTheCommandEnds(bool pointSnap)
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(30);
        Point3d target = Centre(splat.SplatData[7]);
        KrillSplatIndexService.EnsureWorldIndexBuild(scratch.Doc);   // KrillImportPly's prewarm
        var watch = Stopwatch.StartNew();
        while (!KrillSplatIndexService.IsWorldIndexReady(scratch.Doc) && watch.ElapsedMilliseconds < 5000)
            Thread.Sleep(10);
        scratch.View.Redraw();
        RhinoObject cloud = null;
        string depthHint = null;
        GetPoint.WhileWaiting.Enqueue(() =>
        {
            MouseCallback.Send(MouseEvent.Move, scratch.View, scratch.ToScreen(target));
            Thread.Sleep(60);
            RhinoApp.RaiseIdle();   // the hover pause
            cloud = scratch.Doc.Objects.FirstOrDefault(o => o.Name == SnapPointManager.SnapPointsKey);
            DateTime probed = DateTime.Now;
            scratch.View.Redraw();  // the next frame answers the native snap probe with the splat's depth
            RhinoApp.RaiseIdle();
            depthHint = Krill.Diagnostics.KrillLogger.GetRecentEntries().LastOrDefault(e => e.Timestamp >= probed && e.Message.StartsWith("[Snap] Depth hint at"))?.Message;
        });
        var modes = Rhino.ApplicationSettings.ModelAidSettings.OsnapModes;
        if (!pointSnap)
            Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = modes & ~Rhino.ApplicationSettings.OsnapModes.Point;
        try
        {
            RhinoApp.RunScript("_Point 0,0,0", false);
        }
        finally
        {
            Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = modes;
        }

        Assert.Equal(pointSnap, cloud != null);
        if (!pointSnap) return;
        Assert.Matches(@"limit=\d", depthHint);
        Assert.Contains(((PointCloud)cloud.Geometry).GetPoints(), p => p.DistanceTo(target) < 1e-3);
        Assert.True(cloud.IsDeleted);
    }

    [Fact]
    public void InSplatEditADragReplacesTheSelectionShiftAddsToItAndCtrlTakesFromIt()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.ImportOptimised(12);
        scratch.Doc.Objects.Select(splat.IRefObjectId);
        KrillHost.Run("_BlockEdit");
        var screen = splat.SplatData.Select(s => scratch.Viewport.WorldToClient(Centre(s))).ToList();
        Point2d far = screen.OrderBy(p => Math.Abs(p.X - screen[0].X) + Math.Abs(p.Y - screen[0].Y)).Last();
        Rectangle Around(Point2d p) => new Rectangle((int)p.X - 6, (int)p.Y - 6, 12, 12);
        int Inside(Rectangle r) => screen.Count(p => p.X >= r.Left && p.X <= r.Right && p.Y >= r.Top && p.Y <= r.Bottom);
        Rectangle one = Around(screen[0]), two = Around(far);
        void Drag(Rectangle r, bool shift = false, bool ctrl = false)
        {
            MouseCallback.Send(MouseEvent.Down, scratch.View, r.Location, MouseButton.Left, shift, ctrl);
            MouseCallback.Send(MouseEvent.Up, scratch.View, new System.Drawing.Point(r.Right, r.Bottom), MouseButton.Left, shift, ctrl);
        }

        // What KrillSplatEdit starts once past its gate.
        Assert.True(SplatSelectionManager.StartSelection(scratch.Doc, splat));
        try
        {
            Drag(one);
            Assert.Equal(Inside(one), SplatSelectionManager.SelectedCount());
            Drag(two, shift: true);
            Assert.Equal(Inside(one) + Inside(two), SplatSelectionManager.SelectedCount());
            Drag(one, ctrl: true);
            Assert.Equal(Inside(two), SplatSelectionManager.SelectedCount());
            Drag(one);
            Assert.Equal(Inside(one), SplatSelectionManager.SelectedCount());

            // A shift-click adds the splat under the cursor: the native region pick answers on the next frame.
            var at = new System.Drawing.Point((int)Math.Round(far.X), (int)Math.Round(far.Y));
            MouseCallback.Send(MouseEvent.Down, scratch.View, at, MouseButton.Left, true, false);
            MouseCallback.Send(MouseEvent.Up, scratch.View, at, MouseButton.Left, true, false);
            scratch.View.Redraw();
            RhinoApp.RaiseIdle();
            Assert.Equal(Inside(one) + 1, SplatSelectionManager.SelectedCount());
        }
        finally
        {
            SplatSelectionManager.StopSelection();
        }
    }

    [Theory]
    [InlineData("splats", false, true)]
    [InlineData("splats", true, false)]
    [InlineData("a point object", false, false)]
    [InlineData("a proxy point", false, true)]
    public void APlainLeftClickOnSplatsGoesToTheNativePick(string underCursor, bool ctrl, bool picked)
    {
        using var scratch = new ScratchDoc();
        // First another block, of a greater extent, placed apart: each object's splats are packed against its own range.
        SplatObject other = scratch.Import(27);
        scratch.Doc.Objects.Transform(other.IRefObjectId, Transform.Translation(0, 0, 1000), true);
        SplatObject splat = scratch.Import(15, legacy: underCursor == "a proxy point");
        // A proxy point sits on a splat centre; 4 pixels beside it, beyond Rhino's point pick, there are only splats.
        Point3d target = Centre(splat.SplatData[14]);
        if (underCursor != "a proxy point" && scratch.Viewport.GetWorldToScreenScale(target, out double pixelsPerUnit))
            target += scratch.Viewport.CameraX * (4 / pixelsPerUnit);
        if (underCursor == "a point object")
            scratch.Doc.Objects.Add(new Rhino.Geometry.Point(target));
        scratch.View.Redraw();
        scratch.View.Redraw();
        var at = scratch.ToScreen(target);
        IdleDispatcher.SetTelemetryLevel(IdleDispatcher.SharedSurfaceMode.All);
        try
        {
            NativeLogBridge.ResetNativeLogBuffer();
            MouseCallback.Send(MouseEvent.Down, scratch.View, at, MouseButton.Left, false, ctrl);
            MouseCallback.Send(MouseEvent.Up, scratch.View, at, MouseButton.Left, false, ctrl);
            scratch.View.Redraw();
        }
        finally
        {
            IdleDispatcher.SetTelemetryLevel(IdleDispatcher.SharedSurfaceMode.Off);
        }

        Assert.Equal(picked, NativeLogBridge.CollectNativeLogBufferSnapshot().Any(l => l.Contains("ray pick") && l.Contains("kind 1")));
        // The pick selects what it hit: the Krill instance, or the proxy at the document root.
        Guid hit = underCursor == "a proxy point" ? splat.ProxyObjectId : splat.IRefObjectId;
        Assert.Equal(picked, scratch.Doc.Objects.FindId(hit).IsSelected(false) > 0);
    }

    [Fact]
    public void DoubleClickingAKrillBlockInstanceOpensTheBlockEditorOnIt()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(12);

        bool handled = MouseCallback.Send(MouseEvent.DoubleClick, scratch.View, scratch.ToScreen(Centre(splat.SplatData[4])));

        Assert.True(handled);
        var state = KrillPlugin.GetEditState(scratch.Doc);
        Assert.True(state.InEdit);
        Assert.Equal(splat.IRefObjectId, state.EditingIRefId);
    }

    [Fact]
    public void MovingADocumentLevelProxyMovesItsSplatsAndKeepsTheMatrixOnTheProxy()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10, legacy: true);
        var move = Transform.Translation(0, 0, 250);

        scratch.Doc.Objects.Transform(splat.ProxyObjectId, move, true);

        Assert.Equal(250, splat.ModelTransform.M23, 6);
        string stored = scratch.Doc.Objects.FindId(splat.ProxyObjectId).Attributes.GetUserString("Krill_ModelMatrix");
        Assert.Equal(250, ImportPlyCommand.DeserializeTransform(stored).M23, 6);
    }
}

/// <summary>Section 4: the document event handlers the plug-in hangs on Rhino's document.</summary>
[Collection("Krill")]
public class DocumentEventTests
{
    private readonly KrillHost _host;

    public DocumentEventTests(KrillHost host) => _host = host;

    private static readonly string TestDir = Path.Combine(Path.GetTempPath(), "krill-tests");

    // What EndOpenDocument runs once the agreement has been accepted; before, the gate defers it to the acceptance.
    private static void RunPostOpenCorrections(RhinoDoc doc, string openedFile) =>
        typeof(KrillPlugin).GetMethod("NotifyPostOpenCorrections", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { doc, openedFile });

    [Fact]
    public void OpeningAKrillDocumentRegistersItsBlocksButLeavesItsProxiesForTheAgreement()
    {
        using var scratch = new ScratchDoc();
        Guid proxy = scratch.AddSavedProxy(ScratchDoc.WriteGridPly(5));
        var cloud = new PointCloud();
        cloud.Add(Point3d.Origin);
        int defIndex = scratch.Doc.InstanceDefinitions.Add("Scan", "", Point3d.Origin, new GeometryBase[] { cloud }, null);
        var def = scratch.Doc.InstanceDefinitions[defIndex];
        def.SetUserString("Krill_BlockType", "splat");   // as read from the file, without a table event
        Assert.Null(KrillPlugin.GetDefRegistry(scratch.Doc).TryGet(def.Id));

        scratch.Doc.Open(Path.Combine(TestDir, "saved.3dm"));

        Assert.NotNull(KrillPlugin.GetDefRegistry(scratch.Doc).TryGet(def.Id));
        Assert.Null(SplatObjectManager.ForDoc(scratch.Doc).GetObjectByProxyId(proxy));
    }

    [Theory]
    [InlineData("absolute")]
    [InlineData("beside the document")]
    [InlineData("in a block")]
    [InlineData("missing")]
    public void AfterOpeningEachProxyIsReloadedFromItsFileOrMarkedMissing(string where)
    {
        using var scratch = new ScratchDoc();
        string ply = ScratchDoc.WriteGridPly(7);
        string gone = Path.Combine(TestDir, "moved-away", Path.GetFileName(ply));
        Guid instance = Guid.Empty;
        Guid proxy = where switch
        {
            "absolute" => scratch.AddSavedProxy(ply),
            "beside the document" => scratch.AddSavedProxy(gone, Path.GetFileName(ply)),
            "in a block" => scratch.AddSavedBlock(ply, Transform.Translation(0, 0, 40), out instance),
            _ => scratch.AddSavedProxy(gone, "also-gone.ply"),
        };
        string saved = Path.Combine(TestDir, "saved.3dm");
        scratch.Doc.Open(saved);

        RunPostOpenCorrections(scratch.Doc, saved);

        SplatObject reloaded = SplatObjectManager.ForDoc(scratch.Doc).GetObjectByProxyId(proxy);
        Assert.Equal(where == "missing", ProxyFileStatusHelper.GetIsMissingFlag(scratch.Doc.Objects.FindId(proxy)));
        Assert.Equal(where == "missing" ? 0 : 7, reloaded?.SplatData.Length ?? 0);
        if (where != "in a block") return;
        Assert.Equal(instance, reloaded.IRefObjectId);
        Assert.Equal(40, reloaded.ModelTransform.M23, 6);
    }

    [Fact]
    public void ANewDocumentStartsWithFalseColourOff()
    {
        KrillHost.Run("_KrillFalseColor _ByDepth");
        Assert.NotEqual(0, KrillAppearanceState.FalseColorMode);

        using var scratch = new ScratchDoc();

        Assert.Equal(0, KrillAppearanceState.FalseColorMode);
    }

    [Fact]
    public void DeletingAKrillBlockDefinitionRetiresItsSplatsAndUndoBringsThemBack()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10);
        var registry = KrillPlugin.GetDefRegistry(scratch.Doc);
        var def = scratch.Doc.InstanceDefinitions.FindId(splat.DefId);

        uint record = scratch.Doc.BeginUndoRecord("Purge");
        Assert.True(scratch.Doc.InstanceDefinitions.Delete(def.Index, true, false));
        scratch.Doc.EndUndoRecord(record);

        Assert.Null(registry.TryGet(def.Id));
        Assert.True(splat.IsDeleted);

        scratch.Doc.Undo();
        RhinoApp.RaiseIdle();

        Assert.NotNull(registry.TryGet(def.Id));
        Assert.False(splat.IsDeleted);
    }

    [Fact]
    public void MovingAKrillBlockInstanceCarriesItsSplatsAlongAndUndoBringsThemBack()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10);
        BoundingBox before = splat.BoundingBox.Value;

        uint record = scratch.Doc.BeginUndoRecord("Move");
        scratch.Doc.Objects.Transform(splat.IRefObjectId, Transform.Translation(500, 0, 0), true);
        scratch.Doc.EndUndoRecord(record);

        Assert.Equal(500, splat.ModelTransform.M03, 6);
        Assert.Equal(before.Min.X + 500, splat.BoundingBox.Value.Min.X, 6);
        Assert.Equal(before.Min.X + 500, SplatConduit.Instance.GetBoundingBox().Value.Min.X, 6);

        scratch.Doc.Undo();

        Assert.True(splat.ModelTransform.IsIdentity);
        Assert.Equal(before.Min.X, SplatConduit.Instance.GetBoundingBox().Value.Min.X, 6);
    }

    [Theory]
    [InlineData("hide the instance", true)]
    [InlineData("move it to another layer", true)]
    [InlineData("turn its layer off", true)]
    [InlineData("rename it", false)]
    public void ShowingOrHidingAKrillInstanceRefreshesTheNativeVisibility(string change, bool refreshed)
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(8);
        int layer = scratch.Doc.Layers.Add(new Layer { Name = "Scans" });
        RhinoObject instance = scratch.Doc.Objects.FindId(splat.IRefObjectId);
        var attrs = instance.Attributes.Duplicate();
        attrs.LayerIndex = layer;
        scratch.Doc.Objects.ModifyAttributes(instance, attrs, true);
        GpuRenderer renderer = SplatConduit.Instance.GetGpuRenderer();
        ulong generation = renderer.Snapshot().Generation;

        attrs = instance.Attributes.Duplicate();
        switch (change)
        {
            case "hide the instance": attrs.Visible = false; break;
            case "move it to another layer": attrs.LayerIndex = 0; break;
            case "rename it": attrs.Name = "Renamed"; break;
        }
        if (change == "turn its layer off")
        {
            var off = scratch.Doc.Layers[layer].Duplicate();
            off.IsVisible = false;
            scratch.Doc.Layers.Modify(off, layer, true);
        }
        else
            scratch.Doc.Objects.ModifyAttributes(instance, attrs, true);

        Assert.Equal(refreshed, renderer.Snapshot().Generation != generation);
    }

    [Fact]
    public void TurningOnKrillsInternalVolumeLayerIsUndoneOnIdle()
    {
        using var scratch = new ScratchDoc();
        int index = CutterVisibilityHelper.GetOrCreateGlobalVolumesLayer(scratch.Doc);
        RhinoApp.RaiseIdle();
        Assert.False(scratch.Doc.Layers[index].IsVisible);

        var on = scratch.Doc.Layers[index].Duplicate();
        on.IsVisible = true;
        scratch.Doc.Layers.Modify(on, index, true);
        RhinoApp.RaiseIdle();

        Assert.False(scratch.Doc.Layers[index].IsVisible);
    }

    [Fact]
    public void AfterAnUndoProxyCloudsThatNoSplatRecordOwnsAreRemoved()
    {
        using var scratch = new ScratchDoc();
        SplatObject live = scratch.Import(6, legacy: true);
        Guid orphan = scratch.AddSavedProxy(Path.Combine(TestDir, "orphan.ply"));
        uint record = scratch.Doc.BeginUndoRecord("Delete");
        scratch.Doc.Objects.Delete(orphan, true);
        scratch.Doc.EndUndoRecord(record);

        scratch.Doc.Undo();

        Assert.True(scratch.Doc.Objects.FindId(orphan).IsDeleted);
        Assert.False(scratch.Doc.Objects.FindId(live.ProxyObjectId).IsDeleted);
    }

    [Fact]
    public void SavingWritesMasksMatricesAndPathsRelativeToTheDocumentOntoTheProxies()
    {
        using var scratch = new ScratchDoc();
        SplatObject block = scratch.Import(9);
        SplatObject loose = scratch.Import(4, legacy: true);
        scratch.Doc.Objects.Transform(block.IRefObjectId, Transform.Translation(0, 70, 0), true);
        KrillSplatMaskEditor.HideSplats(scratch.Doc, block, new uint[] { 2, 5 });
        string saveAs = Path.Combine(TestDir, "project", "scene.3dm");

        scratch.Doc.Save(saveAs);

        ObjectAttributes blockProxy = scratch.Doc.Objects.FindId(block.ProxyObjectId).Attributes;
        Assert.Equal(new uint[] { 2, 5 }, SplatMaskCodec.DecodeMask(blockProxy.GetUserString(KrillSplatMaskTables.ProxyUserStringKey)).OrderBy(i => i));
        Assert.Equal(70, ImportPlyCommand.DeserializeTransform(blockProxy.GetUserString("Krill_ModelMatrix")).M13, 6);
        foreach (SplatObject splat in new[] { block, loose })
        {
            string relative = scratch.Doc.Objects.FindId(splat.ProxyObjectId).Attributes.GetUserString("Krill_RelativePath");
            Assert.Equal(Path.GetFullPath(splat.FilePath), Path.GetFullPath(Path.Combine(Path.GetDirectoryName(saveAs), relative)));
            Assert.StartsWith("..", relative);
        }
    }

    [Fact]
    public void ClosingADocumentReleasesItsSplatRecords()
    {
        var scratch = new ScratchDoc();
        scratch.Import(5);
        SplatObjectManager manager = SplatObjectManager.ForDoc(scratch.Doc);

        scratch.Dispose();

        Assert.Empty(manager.GetAllObjects());
    }
}
