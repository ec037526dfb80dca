using System.Diagnostics;
using System.Drawing;
using App.Mathematics;
using Krill.Commands;
using Krill.Conduits;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Rendering;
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

    /// <summary>A PLY of <paramref name="count"/> splats on a 3 x 3 grid of columns.</summary>
    public static string WriteGridPly(int count)
    {
        var splats = new SplatData[count];
        for (int i = 0; i < count; i++)
            splats[i] = SplatData.Create(i % 3 * 0.2f, i / 3 % 3 * 0.2f, i / 9 * 0.2f, 0f, 0f, 0f, 1f, -3f, -3f, -3f, 0.2f, 0.4f, 0.6f, 0.9f);
        return KrillHost.WritePly(splats);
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
        GetPoint.WhileWaiting.Enqueue(() =>
        {
            MouseCallback.Send(MouseEvent.Move, scratch.View, scratch.ToScreen(target));
            Thread.Sleep(60);
            RhinoApp.RaiseIdle();   // the hover pause
            cloud = scratch.Doc.Objects.FirstOrDefault(o => o.Geometry is PointCloud && !ProxyFileStatusHelper.IsKrillProxy(o));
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
}

/// <summary>Section 4: the document event handlers the plug-in hangs on Rhino's document.</summary>
[Collection("Krill")]
public class DocumentEventTests
{
    private readonly KrillHost _host;

    public DocumentEventTests(KrillHost host) => _host = host;

    private static readonly string TestDir = Path.Combine(Path.GetTempPath(), "krill-tests");

    [Fact]
    public void OpeningAKrillDocumentRegistersItsBlocks()
    {
        using var scratch = new ScratchDoc();
        var cloud = new PointCloud();
        cloud.Add(Point3d.Origin);
        int defIndex = scratch.Doc.InstanceDefinitions.Add("Scan", "", Point3d.Origin, new GeometryBase[] { cloud }, null);
        var def = scratch.Doc.InstanceDefinitions[defIndex];
        def.SetUserString("Krill_BlockType", "splat");   // as read from the file, without a table event
        Assert.Null(KrillPlugin.GetDefRegistry(scratch.Doc).TryGet(def.Id));

        scratch.Doc.Open(Path.Combine(TestDir, "saved.3dm"));

        Assert.NotNull(KrillPlugin.GetDefRegistry(scratch.Doc).TryGet(def.Id));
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
    public void DeletingOneOfTwoBlockDefinitionsOfAFileKeepsTheFileForTheOther()
    {
        using var scratch = new ScratchDoc();
        string path = ScratchDoc.WriteGridPly(6);
        Assert.True(ImportPlyCommand.ImportPlyFile(path, scratch.Doc));
        Assert.True(ImportPlyCommand.ImportPlyFile(path, scratch.Doc));
        SplatObjectManager manager = SplatObjectManager.ForDoc(scratch.Doc);
        Guid[] defIds = manager.GetAllObjects().Where(s => s.FilePath == path).Select(s => s.DefId).Distinct().ToArray();
        Assert.Equal(2, defIds.Length);

        Assert.True(scratch.Doc.InstanceDefinitions.Delete(scratch.Doc.InstanceDefinitions.FindId(defIds[0]).Index, true, false));

        Assert.NotNull(manager.TryGetBuffer(path));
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

    [Fact]
    public void TurningAndStretchingAKrillBlockInstanceTurnsAndSizesItsSplats()
    {
        using var scratch = new ScratchDoc();
        string path = KrillHost.WritePly(new[] { SplatData.Create(0.5f, 0f, 0f, 0f, 0f, 0f, 1f, -1f, -3f, -3f, 0.2f, 0.4f, 0.6f, 0.9f) });
        SplatObject splat = KrillHost.Import(scratch.Doc, path);
        double[] Sizes(SplatData s) => new double[] { s.ScaleX, s.ScaleY, s.ScaleZ }.Select(Math.Exp).OrderBy(v => v).ToArray();
        double[] before = Sizes(splat.SplatData[0]);

        // A quarter turn about Z lays the long axis along Y, so stretching X by 2 doubles a short axis.
        Transform stretch = Transform.Identity;
        stretch.M00 = 2;
        scratch.Doc.Objects.Transform(splat.IRefObjectId, stretch * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin), true);
        double[] after = Sizes(splat.GetTransformedSplatData()[0]);

        Assert.Equal(1, after[0] / before[0], 4);
        Assert.Equal(2, after[1] / before[1], 4);
        Assert.Equal(1, after[2] / before[2], 4);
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
    public void SavingWritesTheDeletionMasksOntoTheProxies()
    {
        using var scratch = new ScratchDoc();
        SplatObject block = scratch.Import(9);
        KrillSplatMaskEditor.HideSplats(scratch.Doc, block, new uint[] { 2, 5 });
        string saveAs = Path.Combine(TestDir, "project", "scene.3dm");

        scratch.Doc.Save(saveAs);

        ObjectAttributes blockProxy = scratch.Doc.Objects.FindId(block.ProxyObjectId).Attributes;
        Assert.Equal(new uint[] { 2, 5 }, SplatMaskCodec.DecodeMask(blockProxy.GetUserString(KrillSplatMaskTables.ProxyUserStringKey)).OrderBy(i => i));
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
